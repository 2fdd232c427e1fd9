using System.Diagnostics;

namespace DICOMView;

/// <summary>
/// Hands links and folders to the system's opener: explorer on Windows, open on macOS, xdg-open
/// elsewhere.
/// </summary>
internal static class Platform
{
    /// <summary>The tooltip of the buttons that show a file in the file manager.</summary>
    public static string FileManagerName => OperatingSystem.IsWindows() ? L.T("Show in File Explorer")
        : OperatingSystem.IsMacOS() ? L.T("Show in Finder") : L.T("Show in File Manager");

    /// <summary>Opens a web page or mail link in the default program.</summary>
    public static void OpenUrl(string url)
    {
        if (OperatingSystem.IsWindows())
            Start(new ProcessStartInfo(url) { UseShellExecute = true });
        else
            Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [url]));
    }

    /// <summary>Shows a file selected in its folder, or opens a folder.</summary>
    public static void ShowInFileManager(string path, bool isFile)
    {
        if (OperatingSystem.IsWindows())
            Start(new ProcessStartInfo("explorer.exe", isFile ? $"/select,\"{path}\"" : $"\"{path}\""));
        else if (OperatingSystem.IsMacOS())
            Start(new ProcessStartInfo("open", isFile ? ["-R", path] : [path]));
        else
            // xdg-open cannot select a file, so the folder that holds it is opened.
            Start(new ProcessStartInfo("xdg-open", [isFile ? Path.GetDirectoryName(path) ?? path : path]));
    }

    /// <summary>A missing opener is ignored: there is nothing else to show the link with.</summary>
    private static void Start(ProcessStartInfo info)
    {
        try { Process.Start(info)?.Dispose(); }
        catch (Exception) { }
    }
}
