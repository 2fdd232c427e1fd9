using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DICOMView;

/// <summary>A DICOM image file.</summary>
internal sealed class ImageItem
{
	/// <summary>The opened DICOM image.</summary>
	private DicomCore.DicomImage? _cachedImage;
		/// <summary>The stored error.</summary>
		private Exception? _imageError;
	/// <summary>Initializes the DICOM image item.</summary>
	public ImageItem(string path, DicomCore.DicomFile file)
	{
		Path = path;
		File = file;
		var ds = file.Dataset;
		// Values that do not fit in an int are truncated by the cast.
		InstanceNumber = ds.Int(DicomCore.DicomTag.InstanceNumber) is long n ? (int)n : null;
		// Sorts by the position along the slice normal, not by the Z (the image
		// might have a tilted gantry, then the axial plane is not the axis of the slice).
		var position = ds.Doubles(DicomCore.DicomTag.ImagePositionPatient);
		var orientation = ds.Doubles(DicomCore.DicomTag.ImageOrientationPatient);
		if (position.Length >= 3 && orientation.Length >= 6)
		{
			var normal = new[]
			{
				orientation[1] * orientation[5] - orientation[2] * orientation[4],
				orientation[2] * orientation[3] - orientation[0] * orientation[5],
				orientation[0] * orientation[4] - orientation[1] * orientation[3],
			};
			// The normal is the cross product of the row and column directions; its dot product
			// with the position gives the distance along the normal, which still orders tilted
			// slices correctly.
			SortPosition = position[0] * normal[0] + position[1] * normal[1] + position[2] * normal[2];
		}
		else
		{
			// Without both tags, SortPosition is the slice location, which may be null.
			SortPosition = ds.Double(DicomCore.DicomTag.SliceLocation);
		}
	}

	/// <summary>The path of the file.</summary>
	public string Path { get; }

	/// <summary>The DICOM file.</summary>
	public DicomCore.DicomFile File { get; }

	/// <summary>The dataset of the image.</summary>
	public DicomCore.DicomDataset Dataset => File.Dataset;

	/// <summary>The DICOM image.</summary>
	public DicomCore.DicomImage Image()
	{
		// Creation and the cached result are guarded so several threads build the image only once.
		using var scope = _lock.EnterScope();
		if (_cachedImage is not null) return _cachedImage;
		// The first failure is cached and thrown again, so a broken file is not decoded on every
		// call.
		if (_imageError is not null) throw _imageError;
		try
		{
			_cachedImage = new DicomCore.DicomImage(File);
			return _cachedImage;
		}
		catch (System.Exception ex)
		{
			_imageError = ex;
			throw;
		}
	}

	/// <summary>The number of frames in the image.</summary>
	public int FrameCount
	{
		// An image that cannot be opened still counts as one frame, so it keeps its place in the
		// series.
		get { try { return Image().FrameCount; } catch { return 1; } }
	}

	/// <summary>The instance number of the image, a sorting key when available.</summary>
	public int? InstanceNumber { get; }
	/// <summary>The position of the slice along its normal.</summary>
	public double? SortPosition { get; }

        /// <summary>Prevents the concurrent access to images from multiple threads.</summary>
        private readonly System.Threading.Lock _lock = new();
}

/// <summary>An image referred to as an item and a frame. Hashable, as the key of the measurements and of the decoded-frame cache.</summary>
internal readonly record struct FrameRef(ImageItem Item, int Frame)
{
	/// <summary>Compares the items by reference and the frames.</summary>
	public bool Equals(FrameRef other) => ReferenceEquals(Item, other.Item) && Frame == other.Frame;

	/// <summary>The hash of the item reference and the frame.</summary>
	public override int GetHashCode() => HashCode.Combine(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Item), Frame);
}

/// <summary>A DICOM series: the images grouped as a folder in the list.</summary>
internal sealed class Series : Observable
{
	/// <summary>The identifier of the series.</summary>
	public string Id { get; }

	/// <summary>The study of the series</summary>
	public string StudyId { get; }

	/// <summary>The images of the series, in order.</summary>
	public List<ImageItem> Items { get; } = [];

	/// <summary>The frames of all the images, in order.</summary>
	public IReadOnlyList<FrameRef> Frames { get; private set; } = [];

	/// <summary>The localized count of the images.</summary>
	public string CountText
	{
		get
		{
			if (FrameCount != 1) return L.F("{0} images", FrameCount);
			return L.T("1 image");
		}
	}

	/// <summary>A bitmap thumbnail, or <c>null</c> as there hadn't been rendered yet.</summary>
	private Avalonia.Media.Imaging.Bitmap? _thumbnail;
	/// <summary>The thumbnail of the series.</summary>
	public Avalonia.Media.Imaging.Bitmap? Thumbnail
	{
		get => _thumbnail;
		set { if (Set(ref _thumbnail, value, nameof(Thumbnail))) Raise(nameof(HasThumbnail)); }
	}

	/// <summary>True when the thumbnail has been rendered.</summary>
	public bool HasThumbnail => _thumbnail is not null;

	/// <summary>The number of frames in the list.</summary>
	private int _frameCount;
	/// <summary>The number of frames in the list.</summary>
	public int FrameCount
	{
		get => _frameCount;
		private set { if (Set(ref _frameCount, value, nameof(FrameCount))) Raise(nameof(CountText)); }
	}

	/// <summary>The series number.</summary>
	public int? Number { get; }

	/// <summary>The name of the modality.</summary>
	public string Modality { get; }

	/// <summary>The description of the series.</summary>
	public string SeriesDescription { get; }

	/// <summary>The name of the series.</summary>
	public string Title => SeriesDescription.Length > 0 ? SeriesDescription
		: (Number is int n ? L.F("Series {0}", n) : L.T("Series"));

	/// <summary>Initializes the series given the first image.</summary>
	public Series(string id, string studyId, ImageItem first)
	{
		Id = id;
		StudyId = studyId;
		var ds = first.Dataset;
		Number = ds.Int(DicomCore.DicomTag.SeriesNumber) is long v ? (int)v : null;
		Modality = ds.String(DicomCore.DicomTag.Modality) ?? "OT";
		SeriesDescription = ds.String(DicomCore.DicomTag.SeriesDescription)
			?? ds.String(DicomCore.DicomTag.ProtocolName) ?? "";
	}

	/// <summary>Adds the images given that are not known yet, and sorts them.</summary>
	public void Add(IEnumerable<ImageItem> newItems)
	{
		// Duplicates are found by path, ignoring case, so opening a file again does not add it
		// twice.
		var known = Items.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
		Items.AddRange(newItems.Where(i => !known.Contains(i.Path)));
		// Orders the slices: by the instance number, then along the slice normal, then by file name.
		Items.Sort((a, b) =>
		{
			// Each key applies when the values differ, an item without it coming first; otherwise
			// the next key decides, and the file name breaks the final tie. Missing keys take part,
			// so the order stays consistent when only some items have them.
			if (Nullable.Compare(a.InstanceNumber, b.InstanceNumber) is int n and not 0) return n;
			if (Nullable.Compare(a.SortPosition, b.SortPosition) is int p and not 0) return p;
			return NaturalComparer.Instance.Compare(System.IO.Path.GetFileName(a.Path), System.IO.Path.GetFileName(b.Path));
		});
		// Frames and the count are rebuilt from the sorted items every time, so they always follow
		// the item order.
		Frames = Items.SelectMany(item => Enumerable.Range(0, Math.Max(1, item.FrameCount))
			.Select(f => new FrameRef(item, f))).ToList();
		FrameCount = Frames.Count;
	}
}

/// <summary>A study in the studies hierarchy.</summary>
internal sealed class Study : Observable
{
	/// <summary>The identifier of the study</summary>
	public string Id { get; }

	/// <summary>The name of the patient</summary>
	public string PatientName { get; }

	/// <summary>The identifier of the patient</summary>
	public string PatientId { get; }

	/// <summary>The date of the investigation</summary>
	public string StudyDate { get; }

	/// <summary>The date of the investigation as a raw DICOM string</summary>
	public string StudyDateRaw { get; }

	/// <summary>The description of the investigation</summary>
	public string StudyDescription { get; }

	/// <summary>The series of the investigation.</summary>
	public List<Series> Series { get; } = [];

	/// <summary>Initializes the study given the first image.</summary>
	public Study(string id, ImageItem first)
	{
		Id = id;
		var ds = first.Dataset;
		PatientName = DicomCore.DicomFormat.PersonName(ds.String(DicomCore.DicomTag.PatientName) ?? "");
		PatientId = ds.String(DicomCore.DicomTag.PatientID) ?? "";
		StudyDateRaw = ds.String(DicomCore.DicomTag.StudyDate);
		StudyDate = DicomCore.DicomFormat.Date(StudyDateRaw);
		StudyDescription = ds.String(DicomCore.DicomTag.StudyDescription) ?? "";
	}

	/// <summary>Finds the series in the investigation.</summary>
	public Series? SeriesFor(string id) => Series.FirstOrDefault(s => s.Id == id);

	/// <summary>Adds the series given, sorting the existing members.</summary>
	public void Add(Series s)
	{
		Series.Add(s);
		Series.Sort((a, b) =>
		{
			// Series without a number sort after the numbered ones, then by title.
			int c = (a.Number ?? int.MaxValue).CompareTo(b.Number ?? int.MaxValue);
			return c != 0 ? c : string.CompareOrdinal(a.Title, b.Title);
		});
	}

	/// <summary>The list of the modalities used in the investigation.</summary>
	public string Modalities => string.Join(", ", Series.Select(s => s.Modality).Distinct());

	/// <summary>The summary of the study (description, date, modalities).</summary>
	public string Subtitle => string.Join(" · ", new[]
	{
		StudyDescription, StudyDate ?? "", Modalities,
	}.Where(s => s.Length > 0));
}
