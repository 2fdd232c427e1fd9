using System;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;

namespace DICOMView;

/// <summary>"About / license" dialog.</summary>
internal sealed class AboutWindow : Window {
    public AboutWindow() {
        Title = L.T("About DICOM View");
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://DICOMView/Assets/DICOMView.ico")));

        // If the assembly version is null, each `ver?.` part interpolates as empty, so the label
        // reads "Version ..".
        var ver = typeof(AboutWindow).Assembly.GetName().Version;

        var ok = Ui.Button("OK", Close, primary: true);
        // Setting both flags makes Enter and Escape trigger the same Close action.
        ok.IsDefault = ok.IsCancel = true;
        ok.HorizontalAlignment = HorizontalAlignment.Center;

        // The fixed 340 width, together with wrapping in Muted, keeps long translated lines inside
        // the dialog instead of widening it through SizeToContent.
        Content = new StackPanel {
            Spacing = 6, Margin = new Thickness(36, 24), Width = 340,
            Children = {
                new Image{ Source = LicenseUi.AppIcon, Width = 80, Height = 80 },
                new TextBlock{ Text = EditionInfo.AppName, FontSize = 20, FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center },
                Muted(EditionInfo.Title + " · " + L.F("Version {0}", $"{ver?.Major}.{ver?.Minor}.{ver?.Build}")),
                new Border{ Height = 8 },
                Muted(LicenseManager.Shared.StatusText),
                new SelectableTextBlock{ Text = L.T("Code of this computer") + ": " + LicenseCore.ThisMachine.Code, FontSize = 11, Opacity = 0.7, TextAlignment = TextAlignment.Center,
                    IsVisible = !EditionInfo.IsStudents },
                new Border{ Height = 8 },
                Muted(L.T("DICOM View is not a medical device and must not be used for diagnosis.")),
                new Border{ Height = 8 },
                Muted("Copyright © 2026 Sydevio Network - Software Division."),
                Muted(L.T("All rights reserved.")),
                new Border{ Height = 10 },
                ok,
            },
        };
    }

    /// <summary>
    /// Builds the secondary-line style: small, 70% opacity, centered and wrapping text.
    /// </summary>
    internal static TextBlock Muted(string t) => new TextBlock { Text = t, FontSize = 11, Opacity = 0.7, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
}

/// <summary>
/// Edition note: this build is free for personal use (patients and students);
/// anyone else must license the Teachers Edition.
/// </summary>
internal sealed class StudentsEditionNote : StackPanel {
    public StudentsEditionNote() {
        Spacing = 6;
        HorizontalAlignment = HorizontalAlignment.Center;
        // The alpha of 40 out of 255 gives roughly 16% opacity, so the blue only tints the badge
        // behind the bold uppercase edition title.
        var badge = new Border {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 3), HorizontalAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(40, 0, 120, 215)),
            Child = new TextBlock { Text = EditionInfo.Title.ToUpperInvariant(), FontWeight = FontWeight.Black },
        };
        var more = new HyperlinkButton { Content = L.T("Learn more"), Padding = new Thickness(2, 0) };
        // The link does nothing inside the app itself; it only hands the purchase URL to
        // Platform.OpenUrl.
        more.Click += (_, _) => Platform.OpenUrl(Product.PurchaseUrl);
        var info = Ui.Row(4,
            new TextBlock { Text = L.T("For teaching or professional use you need the Teachers Edition."), Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center },
            more);
        // Ui.Row's result is centered here so that the text and the link sit together under the
        // badge.
        info.HorizontalAlignment = HorizontalAlignment.Center;
        // Children are added in display order: badge, personal-use note, then the row with the
        // teaching notice and link.
        Children.Add(badge);
        Children.Add(new TextBlock { Text = L.T("Free for personal use (patients and students)."), Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center });
        Children.Add(info);
    }
}
