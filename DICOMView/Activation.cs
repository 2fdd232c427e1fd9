/*
 * Builds the Avalonia screens and cards for licensing, all of which read their state from the
 * shared LicenseManager. ActivationView and LicenseWindow each combine a MachineCodeView card with
 * a LicenseEntryView form. The form passes pasted or file text to the manager's Activate and
 * raises Activated only when that call returns null. ActivationView picks its heading and text
 * from the license state once, when it is constructed. TrialBanner instead re-reads the state on
 * every PropertyChanged from the manager and shows itself only during a trial, while LicenseWindow
 * shows the license details when licensed and otherwise shows the entry form, closing itself after
 * a successful activation.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using LicenseCore;

namespace DICOMView;

/// <summary>
/// The first-run screen when no license is present: a trial button plus the regular
/// license-entry form (paste, or open a .txt file). Also shown when the trial has ended
/// or the license belongs to another computer.
/// </summary>
internal sealed class ActivationView : ScrollViewer
{
    /// <summary>
    /// The layout is built once from the state read at construction; this view never rebuilds
    /// itself when the state changes later.
    /// </summary>
    public ActivationView()
    {
        var licenses = LicenseManager.Shared;

        var panel = new StackPanel { Spacing = 16, Margin = new Thickness(40), HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 600 };
        panel.Children.Add(new Image { Source = LicenseUi.AppIcon, Width = 96, Height = 96 });

        // OtherComputer carries the license, so its serial and licensee can be quoted. Any state
        // other than OtherComputer and TrialExpired falls to the welcome branch, the only one with
        // a trial button.
        switch (licenses.State)
        {
            case LicenseState.OtherComputer other:
                panel.Children.Add(Heading(L.T("License of another computer")));
                panel.Children.Add(Blurb(L.F("License no. {0} of {1} is valid only on the computer it was issued for.\nTo use DICOM View on this computer, request a license transfer at {2} quoting the code of this computer.", other.License.SerialString, other.License.Licensee, Product.SupportEmail)));
                break;
            case LicenseState.TrialExpired:
                panel.Children.Add(Heading(L.T("The trial period has ended")));
                panel.Children.Add(Blurb(L.T("Enter your license code to keep using DICOM View.")));
                break;
            default:
                panel.Children.Add(Heading(L.T("Welcome to DICOM View")));
                panel.Children.Add(new TextBlock { Text = EditionInfo.Title, FontSize = 18, FontWeight = FontWeight.Medium, TextAlignment = TextAlignment.Center });
                panel.Children.Add(Blurb(L.T("For teachers, practices and companies: a perpetual license for this computer. Schools and universities with several workstations: School Edition.")));

                // IsDefault makes Enter press the trial button.
                var trial = new Button { Content = new TextBlock { Text = L.F("Free trial for {0} days", Product.TrialDays), FontSize = 16, FontWeight = FontWeight.SemiBold }, Padding = new Thickness(28, 10), HorizontalAlignment = HorizontalAlignment.Center, IsDefault = true };
                trial.Classes.Add("accent");
                // Only asks the manager to start the trial; this view does nothing further with
                // the result.
                trial.Click += (_, _) => licenses.StartTrial();
                panel.Children.Add(trial);

                var gotLicense = Blurb(L.T("Already bought a license? Enter it below."));
                gotLicense.Margin = new Thickness(0, 12, 0, 0);
                panel.Children.Add(gotLicense);
                break;
        }

        // These come after the switch, so every branch ends with the machine code card, the entry
        // form and the footer lines.
        panel.Children.Add(new MachineCodeView());
        panel.Children.Add(new LicenseEntryView());
        panel.Children.Add(Blurb(L.T("For personal use (patients and students) download the free Students Edition.")));

        var warning = new TextBlock { Text = L.T("DICOM View is not a medical device and must not be used for diagnosis."), FontSize = 11, Opacity = 0.65, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        panel.Children.Add(warning);

        panel.Children.Add(new TextBlock { Text = L.F("Copyright © 2026 {0}. All rights reserved.", "Example Vendor Ltd."), FontSize = 11, Opacity = 0.65, TextAlignment = TextAlignment.Center });

        Content = panel;
    }

    /// <summary>
    /// Returns a new TextBlock on each call, because an Avalonia control can have only one parent
    /// and each heading needs its own instance.
    /// </summary>
    internal static TextBlock Heading(string t)
        => new() { Text = t, FontSize = 26, FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Same pattern as Heading: a fresh, centered, wrapping block at 70% opacity on each call.
    /// </summary>
    internal static TextBlock Blurb(string t)
        => new() { Text = t, Opacity = 0.7, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
}

/// <summary>
/// The card shown in the license sections: "this computer's code" with a copy button, and a
/// short note that the license is per machine. The code is the one this copy sends to the
/// store automatically and the one the seller asks for when transferring a license.
/// </summary>
internal sealed class MachineCodeView : Border
{
    public MachineCodeView()
    {
        Padding = new Thickness(12);
        CornerRadius = new CornerRadius(8);
        // A mid-grey at alpha 22 of 255, about 9% opacity, gives the card only a faint tint over
        // what lies behind it.
        Background = new SolidColorBrush(Color.FromArgb(22, 128, 128, 128));
        ToolTip.SetTip(this, L.F("The license is single-seat: it is issued for this computer. If you buy from the website without going through the app, send this code to {0}.", Product.SupportEmail));

        var icon = Ui.Icon("IconComputer", 28);
        icon.Opacity = 0.7;
        icon.VerticalAlignment = VerticalAlignment.Center;

        var copy = new Button { Content = L.T("Copy"), VerticalAlignment = VerticalAlignment.Center };
        // Copies ThisMachine.Code through LicenseUi.Copy, passing this control, then relabels the
        // button; the label stays "Copied" from then on.
        copy.Click += async (_, _) => { await LicenseUi.Copy(this, ThisMachine.Code); copy.Content = L.T("Copied"); };

        var details = new StackPanel { Spacing = 2, Margin = new Thickness(14, 0) };
        details.Children.Add(new TextBlock { Text = L.T("Code of this computer"), FontSize = 11, Opacity = 0.65 });
        // SelectableTextBlock lets the code be selected by hand as well as copied. The font list
        // falls back from Consolas to Menlo to the generic monospace.
        details.Children.Add(new SelectableTextBlock { Text = ThisMachine.Code, FontSize = 18, FontWeight = FontWeight.SemiBold, FontFamily = new FontFamily("Consolas, Menlo, monospace") });
        details.Children.Add(new TextBlock { Text = L.T("The license is valid for this computer only. When you buy with the «Buy» button the code is sent automatically."), FontSize = 11, Opacity = 0.65, TextWrapping = TextWrapping.Wrap });

        // A DockPanel fills the remaining space with its last child, so the icon and the copy
        // button are docked first and details, added last, takes the middle.
        var dock = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(copy, Dock.Right);
        dock.Children.Add(icon);
        dock.Children.Add(copy);
        dock.Children.Add(details);
        Child = dock;
    }
}

/// <summary>
/// The shared license-entry card: big paste box, error line, an "Activate License" button
/// and a row with "Open License File…", "License Agreement", "Buy a License" and
/// "School Edition". Raises <see cref="Activated"/> when a valid license is entered.
/// </summary>
internal sealed class LicenseEntryView : StackPanel
{
    private readonly TextBox _text;
    private readonly TextBlock _error;
    public event Action? Activated;

    public LicenseEntryView()
    {
        Spacing = 12;
        var licenses = LicenseManager.Shared;

        _text = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 150,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            Watermark = L.F("Paste the license code here ({0}…)", "DV1-")
        };
        _error = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, IsVisible = false };

        // The text is read at click time, with null turned into an empty string. The button starts
        // disabled until the TextChanged handler enables it.
        var activate = Ui.Button(L.T("Activate License"), () => Activate(_text.Text ?? ""), true);
        activate.IsEnabled = false;

        // Any edit hides the previous error. Activate is enabled only for non-whitespace text, so
        // "   " leaves it disabled.
        _text.TextChanged += (_, _) =>
        {
            _error.IsVisible = false;
            activate.IsEnabled = !string.IsNullOrWhiteSpace(_text.Text);
        };

        var secondary = Ui.Row(8,
            Ui.Button(L.T("Open License File…"), () => OpenFile(), accent: false),
            Ui.Button(L.T("License Agreement"), LicenseUi.OpenLicenseAgreement, accent: false),
            Ui.Button(L.T("Buy a License"), licenses.OpenStore, accent: false),
            Ui.Button(L.T("School Edition"), () => Platform.OpenUrl(Product.SchoolUrl), accent: false));

        // Same docking order as the machine card: activate sits on the right and the secondary row
        // fills the rest.
        var buttons = new DockPanel();
        DockPanel.SetDock(activate, Dock.Right);
        buttons.Children.Add(activate);
        buttons.Children.Add(secondary);

        Children.Add(_text);
        Children.Add(_error);
        Children.Add(buttons);
    }

    /// <summary>
    /// Returns without doing anything if the view is not attached to a top-level yet, if the picker
    /// returns no file, or if the chosen file has no local path.
    /// </summary>
    private async void OpenFile()
    {
        if (TopLevel.GetTopLevel(this) is not { } root) return;
        var files = await root.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Choose the DICOM View license file"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(L.T("Text files")) { Patterns = new[] { "*.txt" } }, FilePickerFileTypes.All }
        });
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        string text;
        // A failed read is swallowed, leaving the box and the error line as they were.
        try { text = await File.ReadAllTextAsync(path); }
        catch { return; }
        // Setting the text raises TextChanged, which hides the error before Activate runs, so the
        // result of this attempt is the one left showing.
        _text.Text = text;
        Activate(text);
    }

    /// <summary>
    /// The manager returns null on success or a message otherwise. The error line is made visible
    /// only for a non-null result, and Activated fires only on success.
    /// </summary>
    private void Activate(string text)
    {
        var failure = LicenseManager.Shared.Activate(text);
        _error.Text = "⚠ " + failure;
        _error.IsVisible = failure is not null;
        if (failure is null) Activated?.Invoke();
    }
}

/// <summary>Trial banner (days left + buttons) shown above the toolbar during the trial.</summary>
internal sealed class TrialBanner : Border
{
    private readonly TextBlock _text;

    /// <summary>
    /// enterLicense is supplied by the owner and is wired straight to the second button.
    /// </summary>
    public TrialBanner(Action enterLicense)
    {
        _text = new TextBlock { FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center };
        Padding = new Thickness(16, 6);

        var buyButton = Ui.Button(L.T("Buy"), LicenseManager.Shared.OpenStore, accent: false);
        var enterButton = Ui.Button(L.T("Enter License…"), enterLicense, accent: false);
        var buttons = Ui.Row(8, buyButton, enterButton);

        var row = Ui.Row(10, Ui.Icon("IconClock", 16), _text);
        row.VerticalAlignment = VerticalAlignment.Center;

        var dock = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        dock.Children.Add(buttons);
        dock.Children.Add(row);
        Child = dock;

        // Update re-runs on every PropertyChanged from the shared manager, whichever property
        // changed.
        LicenseManager.Shared.PropertyChanged += (_, _) => Update();
        Update();
    }

    private void Update()
    {
        // The banner is visible only in the Trial state. A DaysLeft of 1 gets its own singular
        // text, while 5 gives "5 days left". The orange alpha is 85 when DaysLeft is 3 or less and
        // 48 otherwise, so at 4 days it is 48 and at 3 days it is 85.
        if (LicenseManager.Shared.State is LicenseState.Trial trial)
        {
            IsVisible = true;
            _text.Text = trial.DaysLeft == 1 ? L.T("Trial version: last day") : L.F("Trial version: {0} days left", trial.DaysLeft);
            // Stronger orange in the last days so it isn't overlooked.
            Background = new SolidColorBrush(Color.FromArgb((byte)(trial.DaysLeft <= 3 ? 85 : 48), 255, 149, 0));
        }
        else
        {
            IsVisible = false;
        }
    }
}

/// <summary>License status / activation window, opened from the toolbar and the menu.</summary>
internal sealed class LicenseWindow : Window
{
    public LicenseWindow()
    {
        Title = L.T("License");
        // The panel has a fixed width of 580 plus a margin of 24, so the window's width is fixed
        // and its height follows the content of whichever branch is built.
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        // CenterOwner centers on the owner window when the window is shown with one.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://DICOMView/Assets/DICOMView.ico")));

        var panel = new StackPanel { Spacing = 14, Margin = new Thickness(24), Width = 580 };

        var close = Ui.Button(L.T("Close"), Close, accent: false);
        // IsCancel lets Escape press the Close button.
        close.IsCancel = true;
        var buttons = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        buttons.Children.Add(close);

        // The branch is chosen once at construction; the window is not rebuilt if the state
        // changes while it is open.
        if (LicenseManager.Shared.State is LicenseState.Licensed licensed)
        {
            var license = licensed.License;
            panel.Children.Add(Ui.Text(L.T("License"), 20, FontWeight.SemiBold));

            // The five Auto rows match the five entries below. Column 0 sizes to the labels and
            // column 1 takes the rest.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto") };
            // Site licenses are shown as School Edition, and their "Valid for" row shows a site
            // text instead of the machine code.
            bool school = license.Kind == LicenseKind.Site;
            (string, string)[] rows =
            {
                (L.T("Licensee"), license.Licensee),
                (L.T("Type"), school ? L.T("School Edition (multiple workstations)") : L.T("Single computer")),
                (L.T("Serial no."), license.SerialString),
                (L.T("Valid for"), school ? L.T("All workstations of the licensed site") : license.MachineCode),
                (L.T("Issued on"), license.IssuedString)
            };
            // Each tuple goes to row i. The label stays in the default column 0 and the value is
            // placed in column 1.
            for (int i = 0; i < rows.Length; i++)
            {
                var label = new TextBlock { Text = rows[i].Item1, Opacity = 0.65, Margin = new Thickness(0, 3, 16, 3) };
                var value = new SelectableTextBlock { Text = rows[i].Item2, Margin = new Thickness(0, 3) };
                Grid.SetRow(label, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
                grid.Children.Add(label);
                grid.Children.Add(value);
            }
            panel.Children.Add(grid);

            buttons.Children.Add(Ui.Row(8,
                Ui.Button(L.T("License Agreement"), LicenseUi.OpenLicenseAgreement, accent: false),
                Ui.Button(L.T("Show License File"), () => Platform.ShowInFileManager(LicenseManager.FilePath, true), accent: false)));
        }
        else
        {
            panel.Children.Add(Ui.Text(L.T("Enter the License"), 20, FontWeight.SemiBold));
            panel.Children.Add(new MachineCodeView());
            var entry = new LicenseEntryView();
            // A successful activation closes the window, so it never switches to the licensed
            // layout while open.
            entry.Activated += Close;
            panel.Children.Add(entry);
        }

        // Added last in both branches, so the button row always sits at the bottom.
        panel.Children.Add(buttons);
        Content = panel;
        // Closes the window when an Escape KeyDown reaches the window.
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };
    }
}
