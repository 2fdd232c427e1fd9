using System;
using System.IO;

namespace DICOMView;

internal static class AppPaths
{
    /// <summary>
    /// On Windows the data lives in the roaming application data folder.
    /// </summary>
    public static string DataFolder => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DICOM View")
        // Cache rather than Application Support: macOS is free to purge these,
        // and nothing here is irreplaceable.
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Caches", "DICOMView-win", "appdata");
    /// <summary>
    /// The file name is part of where settings are found; renaming it loses users' saved settings.
    /// </summary>
    public static string SettingsFile => Path.Combine(DataFolder, "impostazioni.json");

    /// <summary>Where the application itself lives, as opposed to the user's profile.</summary>
    public static string ProgramFolder => AppContext.BaseDirectory;
}
