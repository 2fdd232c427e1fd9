/*
 * Sets up the desktop app: it loads the XAML, calls ArchiveExtractor.CleanUp at start and again on
 * exit, creates the main window and opens any files passed at launch. Startup files are posted to
 * the UI thread, and opened again when licensing first allows use if the library is still empty.
 * On Windows, paths from later launches arrive through SingleInstance and are opened in this
 * window. StartupPaths must be set before framework initialization completes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace DICOMView
{
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Runs before the window exists, so extracted data left from an earlier session is
                // removed before anything can be opened.
                ArchiveExtractor.CleanUp();

                var mainWindow = new MainWindow();
                desktop.MainWindow = mainWindow;
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

                desktop.Exit += (_, _) => ArchiveExtractor.CleanUp();

                if (StartupPaths.Count > 0)
                {
                    // Background priority delays the open until higher-priority UI work, such as
                    // showing the window, has run.
                    Dispatcher.UIThread.Post(() => AppModel.Shared.Open(StartupPaths), DispatcherPriority.Background);
                    // On a first run the files wait behind the activation screen, and open once
                    // the trial or a licence lets the app be used.
                    void OpenWhenUsable(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
                    {
                        // Ignores changes to other properties and changes of CanUseApp to false.
                        if (e.PropertyName != nameof(LicenseManager.CanUseApp) || !LicenseManager.Shared.CanUseApp) return;
                        // Unsubscribes first, so the startup files are opened at most once through
                        // this path.
                        LicenseManager.Shared.PropertyChanged -= OpenWhenUsable;
                        // Skips the open if the posted call already filled the library.
                        if (AppModel.Shared.Library.IsEmpty) AppModel.Shared.Open(StartupPaths);
                    }
                    LicenseManager.Shared.PropertyChanged += OpenWhenUsable;
                }

                if (OperatingSystem.IsWindows())
                {
                    SingleInstance.Listen(paths =>
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            // A minimized window is restored before activation so it becomes
                            // visible.
                            if (mainWindow.WindowState == WindowState.Minimized)
                                mainWindow.WindowState = WindowState.Normal;
                            mainWindow.Activate();

                            if (paths.Length > 0)
                                AppModel.Shared.Open(paths);
                        });
                    });
                }
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Stays empty unless set before startup, and then nothing is opened at launch.
        /// </summary>
        public static IReadOnlyList<string> StartupPaths { get; set; } = System.Array.Empty<string>();
    }
}
