/*
 * Persists settings as JSON in the data folder. They are loaded once on first use of Shared, with
 * defaults when the file is missing or unreadable. Save writes to a temp file and then moves it
 * over the old one, so an interrupted write leaves the previous file in place. RecentItems keeps
 * up to ten paths, newest first, and copies them into Settings and saves on every change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DICOMView;

/// <summary>
/// The state that has to live between runs, kept as JSON the user can
/// delete - and deleting it is the reset button.
/// </summary>
internal sealed class Settings
{
    /// <summary>
    /// Loaded once, the first time the class is used.
    /// </summary>
    public static Settings Shared { get; } = Load();

    public List<string> RecentItems { get; set; } = new();
    public bool Smoothing { get; set; } = true;
    public bool ShowOverlay { get; set; } = true;
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 820;
    public bool WindowMaximized { get; set; }

    private static Settings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new Settings();
        }
        catch { /* a corrupt file just means defaults */ }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataFolder);
            var temp = AppPaths.SettingsFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            // Swaps the finished file in one step, so readers never see a half-written file.
            File.Move(temp, AppPaths.SettingsFile, overwrite: true);
        }
        catch { /* not being able to remember is not worth telling the user about */ }
    }
}

internal sealed class RecentItems
{
    public static RecentItems Shared { get; } = new();

    public ObservableCollection<string> Paths { get; }

    private RecentItems()
    {
        // Seeded from the saved list, which makes RecentItems depend on Settings.Shared loading
        // first.
        Paths = new ObservableCollection<string>(Settings.Shared.RecentItems);
    }

    public void Add(IEnumerable<string> paths)
    {
        var list = Paths.ToList();
        // Walking the paths in reverse and inserting each at the front keeps their given order:
        // adding [a, b] to [c] gives [a, b, c]. Existing case-insensitive matches move up instead
        // of repeating.
        foreach (var p in paths.Reverse())
        {
            list.RemoveAll(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, p);
        }
        // Only the ten most recent are kept.
        Replace(list.Take(10));
    }

    public void Clear() => Replace(Array.Empty<string>());

    private void Replace(IEnumerable<string> items)
    {
        Paths.Clear();
        foreach (var p in items) Paths.Add(p);
        // Every change is copied into Settings and saved at once.
        Settings.Shared.RecentItems = Paths.ToList();
        Settings.Shared.Save();
    }
}
