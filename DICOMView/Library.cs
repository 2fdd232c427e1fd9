/*
 * Loads the files and folders the user opens into studies and series, and keeps the sidebar list
 * and thumbnails in step with them. Open walks the given paths, unpacking zip archives, and drops
 * paths that were loaded before. It then reads headers in parallel batches of 64, reporting
 * progress, and Merge groups the images by series and study. A generation counter shared by Open
 * and Clear lets a newer open or a clear abandon an older load at each of its checks. Failures
 * reach the UI through LastErrorMessage and ErrorOccurred, and the first series this open touched
 * goes out through SeriesToSelect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using DicomCore;

namespace DICOMView;

/// <summary>
/// Owns what we have opened and how it's organised.
/// </summary>
internal sealed class Library : Observable
{
    /// <summary>
    /// After each Merge this is sorted by patient name, then newest study first; Clear swaps in a
    /// new list rather than emptying this one.
    /// </summary>
    public List<Study> Studies { get; private set; } = new();
    /// <summary>
    /// A flat list in which each study is followed directly by its own series, rebuilt from Studies
    /// by RebuildSidebar.
    /// </summary>
    public ObservableCollection<object> SidebarItems { get; } = new();
    public IEnumerable<Series> AllSeries => Studies.SelectMany(s => s.Series);

    /// <summary>
    /// Only files that parsed as images are recorded here, so a non-image file in a reopened folder
    /// is read again.
    /// </summary>
    private readonly HashSet<string> _knownPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the SOP Instance UIDs already merged, so a second file with the same UID is dropped;
    /// files without that UID are never deduplicated.
    /// </summary>
    private readonly HashSet<string> _knownInstances = new();

    // Never DICOM in practice: don't waste cycles opening them.
    private static readonly HashSet<string> SkippedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".pdf", ".txt", ".xml", ".html", ".htm", ".exe", ".dll",
        ".js", ".css", ".ini", ".inf", ".plist", ".json", ".md", ".rtf", ".doc", ".docx", ".app",
        ".dylib", ".ico", ".icns", ".bmp", ".tif", ".tiff", ".mp4", ".avi", ".mov", ".msi", ".cab",
        ".sys", ".lnk", ".url", ".bat", ".cmd", ".chm", ".ocx", ".manifest", ".config"
    };

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        // LoadingText depends on IsLoading, so both change notices go out together.
        private set { if (Set(ref _isLoading, value)) Raise(nameof(LoadingText)); }
    }
    /// <summary>
    /// Files read so far and files to read; a total of 0 means the search is still running.
    /// </summary>
    private (int read, int total) _progress;
    /// <summary>
    /// Non-null while an archive is being unpacked, and it then takes priority over the read
    /// counts.
    /// </summary>
    private string? _extractingName;

    public string LoadingText
    {
        get
        {
            // Example: with no archive being unpacked and progress (128, 300), this shows "Reading
            // 128 of 300…"; with a total of 0 it shows the search message.
            if (_extractingName != null)
                return L.F("Extracting {0}…", _extractingName);
            return _progress.total <= 0
                ? L.T("Searching files…")
                : L.F("Reading {0} of {1}…", _progress.read, _progress.total);
        }
    }
    public string? LastErrorMessage { get; set; }

    public event Action? ErrorOccurred;
    public event Action<Series>? SeriesToSelect;
    public bool IsEmpty => Studies.Count == 0;
    /// <summary>
    /// Bumped by every Open and Clear; an Open keeps its own value and stops at its next check once
    /// the two differ.
    /// </summary>
    private int _generation;

    public void Clear()
    {
        _generation++;      // anything still reading in the background is ignored
        Studies = new();
        SidebarItems.Clear();
        _knownPaths.Clear();
        _knownInstances.Clear();
        IsLoading = false;
        ArchiveExtractor.CleanUp();
        Raise(nameof(IsEmpty));
    }

    /// <summary>
    /// Callers learn the outcome only through events and property changes. An empty list returns
    /// before recent items or loading state are touched.
    /// </summary>
    public async void Open(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return;
        // Recorded before any loading, so a path that turns out to hold nothing still shows up as
        // recent.
        RecentItems.Shared.Add(paths);
        var generation = ++_generation;     // a load still running from an earlier open gives up
        IsLoading = true;
        // Reset so LoadingText shows the search message while files are enumerated.
        _progress = (0, 0);
        Raise(nameof(LoadingText));

        // Finding files and extracting archives can take seconds for a big
        // disc copy, so it runs off the UI thread.
        var (files, errors) = await Task.Run(() => Enumerate(paths,
            name => Avalonia.Threading.Dispatcher.UIThread.Post(() => { _extractingName = name; Raise(nameof(LoadingText)); })));
        if (generation != _generation) return;      // the user cleared or reopened meanwhile
        // Lets LoadingText fall back to the read counts.
        _extractingName = null;

        // Drops paths that an earlier open already parsed as images.
        var newFiles = files.Where(f => !_knownPaths.Contains(f)).ToList();
        _progress = (0, newFiles.Count);
        Raise(nameof(LoadingText));

        // Reading headers is the slow part - hundreds of files for any disc -
        // and each one is independent, so it runs in parallel. Chunked so the
        // status line can be honest about progress: a spinner for half a
        // minute reads as a hang.
        var parsed = new List<ImageItem>();
        // Example: 300 new files make batches of 64, 64, 64, 64 and 44, and the progress after the
        // last batch is Math.Min(320, 300) = 300.
        const int chunk = 64;
        for (var start = 0; start < newFiles.Count; start += chunk)
        {
            var batch = newFiles.GetRange(start, Math.Min(chunk, newFiles.Count - start));
            parsed.AddRange(await Task.Run(() => Parse(batch)));
            // Checked after every batch, so a clear or reopen stops this load within one batch and
            // its parsed items are discarded.
            if (generation != _generation) return;
            _progress = (Math.Min(start + chunk, newFiles.Count), newFiles.Count);
            Raise(nameof(LoadingText));
        }
        // Runs only after every batch finished with a matching generation, so an abandoned load
        // records no paths.
        foreach (var item in parsed) _knownPaths.Add(item.Path);

        // Must come before GenerateThumbnails, which works on the series Merge creates.
        var firstNew = Merge(parsed);
        IsLoading = false;
        // When nothing loaded, the first archive error explains it best; otherwise the message
        // tells "nothing on disk" apart from "files but no images". Files already loaded are
        // images, so a reopen that brings nothing new is no error.
        if (parsed.Count == 0 && newFiles.Count == files.Count)
        {
            // Reached only when nothing parsed and none of the found files had been loaded before.
            // An archive error then takes precedence, and otherwise the message separates "no
            // files" from "files but no images".
            LastErrorMessage = errors.Count > 0
                ? errors[0]
                : files.Count == 0 ? L.T("No files found.") : L.T("No DICOM images found in the selected items.");
            ErrorOccurred?.Invoke();
        }
        else if (errors.Count > 0)
        {
            // Partial success: every archive error is shown, one per line.
            LastErrorMessage = string.Join("\n", errors);
            ErrorOccurred?.Invoke();
        }
        // Only when this open created or extended a series.
        if (firstNew != null) SeriesToSelect?.Invoke(firstNew);
        // Only series without a thumbnail get one, so series from earlier opens are not redone.
        GenerateThumbnails();
    }

    /// <summary>
    /// Returns the non-archive files in walk order plus one message per failed extraction; a path
    /// that is neither a directory nor a file is skipped without a message.
    /// </summary>
    private static (List<string> files, List<string> errors) Enumerate(IReadOnlyList<string> paths, Action<string> extracting)
    {
        var result = new List<string>();
        var errors = new List<string>();
        // Hidden and system entries are skipped, and unreadable subdirectories are passed over
        // instead of ending the listing.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            ReturnSpecialDirectories = false
        };

        // A directory is listed recursively in one call, so Walk itself recurses only into
        // extracted archives.
        void Walk(string path, int depth)
        {
            if (Directory.Exists(path))
            {
                IEnumerable<string> list;
                // ToList runs the enumeration inside the try, so a failure while listing skips
                // that directory as a whole.
                try { list = Directory.EnumerateFiles(path, "*", options).ToList(); }
                catch { return; }
                foreach (var f in list)
                {
                    // Skips the __MACOSX folders that macOS zip tools add next to the real
                    // content.
                    if (f.Contains($"{Path.DirectorySeparatorChar}__MACOSX{Path.DirectorySeparatorChar}", StringComparison.Ordinal)) continue;
                    Add(f, depth);
                }
            }
            else if (File.Exists(path))
            {
                Add(path, depth);
            }
        }

        void Add(string file, int depth)
        {
            // A non-archive goes straight into the result; an archive is extracted and its folder
            // walked one level deeper.
            if (!ArchiveExtractor.IsZip(file)) { result.Add(file); return; }
            // Example: a top-level zip has depth 0 and its contents are walked at 1, so four
            // nested levels are unpacked and a zip found at depth 4 is ignored.
            if (depth >= 4) return;     // zip in zip in zip… a server mistake, not data
            // Sent before extraction, so the status line names the archive while it is being
            // unpacked.
            extracting(Path.GetFileName(file));
            // Only ExtractException is turned into a user message.
            try { Walk(ArchiveExtractor.Extract(file), depth + 1); }
            catch (ArchiveExtractor.ExtractException e) { errors.Add(e.Message); }
        }

        foreach (var p in paths) Walk(p, 0);
        return (result, errors);
    }

    /// <summary>
    /// Header reads run in parallel, but each result carries its input index so the list comes back
    /// in input order.
    /// </summary>
    private static List<ImageItem> Parse(List<string> paths)
    {
        var items = new ConcurrentBag<(int order, ImageItem item)>();
        Parallel.For(0, paths.Count, i =>
        {
            var path = paths[i];
            // Rejected by name alone, before any file is opened.
            if (!IsCandidate(path)) return;
            try
            {
                var file = DicomFile.Open(path);
                // Files without pixel data are dropped here rather than
                // surfacing as an error - the user selected a whole CD, and it
                // is expected to contain things like DICOMDIR indexes.
                if (file.HasPixelData && !file.IsDicomDir)
                    items.Add((i, new ImageItem(path, file)));
            }
            catch { /* not DICOM */ }
        });
        // A ConcurrentBag keeps no order, so sorting by the saved index restores it.
        return items.OrderBy(t => t.order).Select(t => t.item).ToList();
    }

    private static bool IsCandidate(string path)
    {
        if (SkippedExtensions.Contains(Path.GetExtension(path))) return false;
        if (Path.GetFileName(path).Equals("DICOMDIR", StringComparison.OrdinalIgnoreCase)) return false;   // the disc's index, not an image
        return true;
    }

    /// <summary>
    /// The first pass groups images by series in the order each series first appears, and the
    /// second attaches each group to a new or existing study. Returns the first series touched, or
    /// null when every image was a duplicate.
    /// </summary>
    private Series? Merge(List<ImageItem> items)
    {
        var grouped = new Dictionary<string, List<ImageItem>>();
        var order = new List<string>();
        foreach (var item in items)
        {
            var instance = item.Dataset.String(DicomTag.SopInstanceUID);
            if (instance != null && !_knownInstances.Add(instance)) continue;      // another copy of the same image
            // Without a Series Instance UID, files in the same folder form one series; the "dir:"
            // prefix keeps such keys apart from real UIDs.
            var key = item.Dataset.String(DicomTag.SeriesInstanceUID) ?? "dir:" + Path.GetDirectoryName(item.Path);
            if (!grouped.TryGetValue(key, out var list))
            {
                grouped[key] = list = new List<ImageItem>();
                order.Add(key);
            }
            list.Add(item);
        }

        Series? first = null;
        foreach (var key in order)
        {
            var members = grouped[key];
            var sample = members[0];
            // The study falls back to the patient ID, then to the folder of the group's first
            // image.
            var studyKey = sample.Dataset.String(DicomTag.StudyInstanceUID)
                ?? "patient:" + (sample.Dataset.String(DicomTag.PatientID) ?? Path.GetDirectoryName(sample.Path));
            // Existing studies and series are reused, so a later open adds to what an earlier one
            // loaded.
            var study = Studies.FirstOrDefault(s => s.Id == studyKey);
            if (study == null) { study = new Study(studyKey, sample); Studies.Add(study); }
            var series = study.SeriesFor(key);
            if (series == null) { series = new Series(key, studyKey, sample); study.Add(series); }
            series.Add(members);
            // The first key in order belongs to the first parsed image, so its series is the one
            // selected.
            first ??= series;
        }

        // Example: "Patient 2" sorts before "Patient 10". For equal names, DICOM dates (YYYYMMDD)
        // compared as strings in reverse put the newest first, and a missing date sorts last.
        Studies.Sort((a, b) =>
        {
            var c = NaturalComparer.Instance.Compare(a.PatientName, b.PatientName);
            if (c != 0) return c;
            return string.CompareOrdinal(b.StudyDateRaw ?? "", a.StudyDateRaw ?? "");   // most recent first
        });
        RebuildSidebar();
        Raise(nameof(IsEmpty));
        return first;
    }

    private void RebuildSidebar()
    {
        SidebarItems.Clear();
        foreach (var study in Studies)
        {
            SidebarItems.Add(study);
            foreach (var series in study.Series) SidebarItems.Add(series);
        }
    }

    private void GenerateThumbnails()
    {
        // ToList takes a snapshot before any task can set a thumbnail.
        foreach (var series in AllSeries.Where(s => s.Thumbnail == null).ToList())
        {
            var frames = series.Frames;
            if (frames.Count == 0) continue;
            // The middle frame: 5 frames give index 2, and a single frame gives index 0.
            var reference = frames[frames.Count / 2];
            // Not awaited; each thumbnail is set on the UI thread whenever its own render
            // finishes.
            Task.Run(() =>
            {
                var thumb = Thumbnailer.Make(reference, 96);
                if (thumb != null)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => series.Thumbnail = thumb);
            });
        }
    }
}

internal static class Thumbnailer
{
    /// <summary>
    /// Renders with the first stored window, or the full value range when none is stored, and with
    /// an identity window for colour frames. Any failure returns null.
    /// </summary>
    public static Bitmap? Make(FrameRef reference, int size)
    {
        try
        {
            var image = reference.Item.Image();
            var frame = image.DecodeFrame(reference.Frame);
            var (slope, intercept) = image.Rescale(reference.Frame);
            var windows = image.StoredWindows(reference.Frame);
            var display = new DisplayParameters(windows.Count > 0 ? windows[0] : Renderer.FullRangeWindow(frame, slope, intercept));
            if (frame.IsColor) display.Window = Renderer.ColorIdentity;
            display.Slope = slope;
            display.Intercept = intercept;
            display.VoiFunction = image.VoiFunction;
            display.Monochrome1 = image.Descriptor.IsMonochrome1;
            var rendered = Renderer.Render(frame, display);
            if (rendered == null) return null;
            // Example: a 512×256 render with size 96 gives a scale of 0.1875 and a 96×48
            // thumbnail.
            var scale = (double)size / Math.Max(rendered.Width, rendered.Height);
            // Keeps at least one pixel per side: a 1000×2 render would otherwise shrink to 96×0.
            var width = Math.Max(1, (int)(rendered.Width * scale));
            var height = Math.Max(1, (int)(rendered.Height * scale));
            return ImageConvert.ToBitmap(ImageConvert.Downscale(rendered, width, height));
        }
        catch { return null; }
    }
}
