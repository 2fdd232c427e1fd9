using System.Collections.Generic;
using System.Linq;

namespace DICOMView;

/// <summary>  
/// The model of all the globals.
/// </summary>
internal sealed class AppModel : Observable
{
	/// <summary>The loaded DICOM studies.</summary>
	public Library Library { get; } = new();

	/// <summary>Interactive display state for the current series.</summary>
	public ViewerState Viewer { get; } = new();

	/// <summary>The selected series' id.</summary>
	private string? _selectedSeriesId;
	/// <summary>The selected series' id.</summary>
	public string? SelectedSeriesId
	{
		get => _selectedSeriesId;
		set
		{
			// Set returns false when the id is unchanged, so the viewer is not reset and nothing
			// is raised when the same series is picked again.
			if (!Set(ref _selectedSeriesId, value, nameof(SelectedSeriesId))) return;
			// A null or unknown id gives Show a null series, which empties the viewer.
			Viewer.Show(Library.AllSeries.FirstOrDefault(s => s.Id == value));
			Raise(nameof(SelectedSeries));
		}
	}

	/// <summary>The selected series.</summary>
	public Series? SelectedSeries => Library.AllSeries.FirstOrDefault(s => s.Id == _selectedSeriesId);

	/// <summary>Subscribes to the library's selection requests.</summary>
	private AppModel()
	{
		Library.SeriesToSelect += series =>
		{
			// Reassigning the same id would be ignored by the setter, so the viewer is told
			// directly that the series it already shows has changed.
			if (SelectedSeriesId == series.Id) Viewer.SeriesDidChange();
			else SelectedSeriesId = series.Id;
		};
	}

	/// <summary>Opens the paths given.</summary>
	public void Open(IReadOnlyList<string> paths)
	{
		if (!LicenseManager.Shared.CanUseApp) return;
		Library.Open(paths);
	}

	/// <summary>Closes all the studies open.</summary>
	public void ClearAll()
	{
		SelectedSeriesId = null;
		Viewer.Show(null);
		Viewer.ClearMeasurements(allFrames: true);
		Library.Clear();
	}

	/// <summary>Moves selection to the previous or next series.</summary>
	public void SelectAdjacentSeries(int delta)
	{
		var list = Library.AllSeries.ToList();
		if (list.Count == 0) return;
		// With no selection FindIndex gives -1, so a delta of 1 selects the first series; the
		// clamp keeps any delta inside the list rather than wrapping.
		int i = list.FindIndex(s => s.Id == SelectedSeriesId) + delta;
		i = System.Math.Clamp(i, 0, list.Count - 1);
		SelectedSeriesId = list[i].Id;
	}

	/// <summary>The current image, adjusted with the display aspect ratio.</summary>
	public DicomCore.RenderedImage? RenderedCurrentImage()
	{
		if (Viewer.Rendered is not { } rendered) return null;
		double aspect = 1;
		// The ratio is used only when both spacings are positive; a ratio outside 0.2 to 5, or
		// within 0.001 of 1, is treated as square pixels.
		if (Viewer.PixelSpacing is (var x, var y) && y > 0 && x > 0)
		{
			double a = x / y;
			if (a > 0.2 && a < 5 && System.Math.Abs(a - 1) > 0.001) aspect = a;
		}
		return Transform(rendered, aspect, Viewer.Rotation, Viewer.FlipH, Viewer.FlipV);
	}

	/// <summary>Applies the aspect ratio, the flips and the rotation with bilinear resampling.</summary>
	private static DicomCore.RenderedImage Transform(DicomCore.RenderedImage img, double aspect, int rotation, bool flipH, bool flipV)
	{
		int w = img.Width, h = img.Height, comp = img.Components;
		double nw = w;
		// Only the height is stretched: with x/y spacing 0.5/1.0 the aspect is 0.5, so a 512×512
		// image becomes 512×256.
		double nh = System.Math.Round(h * aspect, System.MidpointRounding.AwayFromZero);
		// Rotation counts quarter turns; an odd count swaps the output width and height.
		bool swap = rotation % 2 == 1;
		int outW = (int)(swap ? nh : nw), outH = (int)(swap ? nw : nh);
		// The output size is computed before this early return, but the untransformed image is
		// returned as it is, without copying.
		if (aspect == 1 && rotation == 0 && !flipH && !flipV) return img;
		// This matrix maps source pixels to output pixels: centre the source, stretch, mirror,
		// rotate, then move to the output centre. It is inverted so each output pixel can look up
		// its source.
		var forward = Avalonia.Matrix.CreateTranslation(-w / 2.0, -h / 2.0)
						* Avalonia.Matrix.CreateScale(1, aspect)
						* Avalonia.Matrix.CreateScale(flipH ? -1 : 1, flipV ? -1 : 1)
						* Avalonia.Matrix.CreateRotation(rotation * System.Math.PI / 2)
						* Avalonia.Matrix.CreateTranslation(outW / 2.0, outH / 2.0);
		var transform = forward.Invert();
		var src = img.Pixels;
		var dest = new byte[outW * outH * comp];
		for (int y = 0; y < outH; y++)
			for (int x = 0; x < outW; x++)
			{
				// Pixel centres sit at +0.5, so the sample point is shifted in and back out to
				// keep the image from moving by half a pixel.
				var q = new Avalonia.Point(x + 0.5, y + 0.5).Transform(transform);
				// Clamping repeats the edge pixels for samples that fall outside the source.
				double sx = System.Math.Clamp(q.X - 0.5, 0, w - 1);
				double sy = System.Math.Clamp(q.Y - 0.5, 0, h - 1);
				int x0 = (int)sx, y0 = (int)sy;
				// On the last row or column the second neighbour is the pixel itself, which keeps
				// the index inside the buffer.
				int x1 = System.Math.Min(x0 + 1, w - 1), y1 = System.Math.Min(y0 + 1, h - 1);
				double fx = sx - x0, fy = sy - y0;
				for (int c = 0; c < comp; c++)
				{
					double top = src[(y0 * w + x0) * comp + c] * (1 - fx) + src[(y0 * w + x1) * comp + c] * fx;
					double bot = src[(y1 * w + x0) * comp + c] * (1 - fx) + src[(y1 * w + x1) * comp + c] * fx;
					dest[(y * outW + x) * comp + c] = (byte)System.Math.Clamp(System.Math.Round(top * (1 - fy) + bot * fy, System.MidpointRounding.AwayFromZero), 0, 255);
				}
			}
		return new DicomCore.RenderedImage(outW, outH, comp, dest);
	}

	/// <summary>The name of the file to export.</summary>
	public string ExportBaseName => SanitizeFileName(Viewer.Series?.Title ?? L.T("Image"));

	private static string SanitizeFileName(string s)
	{
		// Windows' reserved characters are added explicitly, since the invalid set from
		// GetInvalidFileNameChars depends on the platform.
		foreach (char c in System.IO.Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|'])) s = s.Replace(c, '-');
		// Trailing dots are removed because Windows drops them from file names.
		return s.Trim().TrimEnd('.');
	}

	/// <summary>Exports the image shown to the path given.</summary>
	public bool ExportImage(string path)
	{
		if (RenderedCurrentImage() is not { } rendered) return false;
		var stamped = Watermark.Stamped(rendered);
		try { ImageFiles.Save(stamped, path); return true; }
		catch { return false; }
	}

	/// <summary>Copies the current image to the clipboard.</summary>
	public bool CopyImage()
	{
		if (RenderedCurrentImage() is not { } rendered) return false;
		return ClipboardImage.Set(Watermark.Stamped(rendered));
	}

	/// <summary>Exports the series to the folder given, as PNG images; false when an image could not be saved.</summary>
	public async System.Threading.Tasks.Task<bool> ExportSeries(string folder)
	{
		if (Viewer.Series is not { } series || Viewer.DisplayParameters is not { } baseParameters) return false;
		var saved = true;
		var frames = series.Frames;
		var baseName = ExportBaseName;
		// Each frame's own stored window is used only when the window shown is the first stored
		// one, so a window the user adjusted applies to every frame instead.
		bool useStored = !Viewer.IsColor && Viewer.Window is { Name: not null } w && Viewer.StoredWindows.Count > 0 && Viewer.StoredWindows[0] == w;
		await System.Threading.Tasks.Task.Run(() =>
		{
			for (int number = 0; number < frames.Count; number++)
			{
				var frame = frames[number];
				try
				{
					var image = frame.Item.Image();
					var decoded = image.DecodeFrame(frame.Frame);
					var (slope, intercept) = image.Rescale(frame.Frame);
					// Slope and intercept can differ from frame to frame, so they are read again
					// for each one.
					var parameters = baseParameters with { Slope = slope, Intercept = intercept };
					if (decoded.IsColor)
					{
						// Full-range identity.
						parameters = parameters with { Window = DicomCore.Renderer.ColorIdentity };
					}
					else if (useStored)
					{
						var stored = image.StoredWindows(frame.Frame);
						if (stored is not null && stored.Count > 0) parameters = parameters with { Window = stored[0] };
					}
					// A frame that does not render or decode is skipped, and its number is left
					// unused in the file names.
					if (DicomCore.Renderer.Render(decoded, parameters) is not { } rendered) continue;
					// Numbers start at 1 and are padded to four digits so the files list in order,
					// as in "Series 2 0001.png".
					// A frame that cannot be written, as in a full or read-only folder, fails the export.
					try { ImageFiles.Save(Watermark.Stamped(rendered), System.IO.Path.Combine(folder, $"{baseName} {number + 1:0000}.png")); }
					catch { saved = false; }
				}
				catch { }
			}
		});
		// This runs after all frames are done, even if some of them failed to decode.
		if (saved) Platform.ShowInFileManager(folder, isFile: false);
		return saved;
	}

	/// <summary>The shared model.</summary>
	public static AppModel Shared { get; } = new();
}
