using Avalonia;

namespace DICOMView;

internal static class Program
{
    /// <summary>
    /// Starts the program with the DICOM files, folders or archives given; --selftest runs the
    /// licence and trial checks instead and exits with their result.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--selftest")
            return SelfTest.Run(Console.Out);

        // On Windows a second launch passes its files to the copy already running.
        if (OperatingSystem.IsWindows() && SingleInstance.Send(args))
            return 0;

        App.StartupPaths = args;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
