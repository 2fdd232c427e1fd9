using Avalonia;
using System.Reflection;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DICOMView.Tests.TestApp))]
// The model, the licence manager and the trial store are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DICOMView.Tests;

/// <summary>The program's own App on Avalonia's headless platform, drawn with Skia so images can be read back.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont();

    /// <summary>
    /// Makes the window the main window of a classic desktop lifetime, as the program's start does;
    /// Avalonia's headless session starts the app without one and offers no public way to set it.
    /// </summary>
    internal static void UseAsMainWindow(MainWindow window)
    {
        var field = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        field.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = window });
    }

    /// <summary>
    /// Starts a fresh trial the way the activation screen does, in a namespace of the tests' own so
    /// the machine's real trial record is left alone.
    /// </summary>
    public static void StartTrial()
    {
        TrialStore.Namespace = ".tests";
        TrialStore.ResetAll();
        LicenseManager.Shared.StartTrial();
    }

    /// <summary>
    /// Opens fixtures in the shared model, as the Open command does, and runs the UI thread until
    /// the viewer has rendered the frame it shows (the decode runs in the background).
    /// </summary>
    public static void Open(params string[] names)
    {
        AppModel.Shared.ClearAll();
        AppModel.Shared.Open(names.Select(Fixture).ToList());
        WaitFor(() => AppModel.Shared.Viewer.Rendered != null);
    }

    /// <summary>Runs the UI thread's jobs until the condition holds, for ten seconds at most.</summary>
    public static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Assert.True(condition());
    }

    /// <summary>Runs the UI thread's jobs for half a second, so background work that finishes late has posted back.</summary>
    public static void Settle()
    {
        for (var i = 0; i < 50; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// <summary>The fixtures folder, copied beside the test assembly.</summary>
    public static string Fixture(string name) => Path.Combine(AppContext.BaseDirectory, "fixtures", name);
}
