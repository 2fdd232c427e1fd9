using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace DICOMView;

/// <summary>What the licence, activation and about screens share: the icon, the clipboard and the licence agreement.</summary>
internal static class LicenseUi
{
    /// <summary>The file of the licence agreement, shipped beside the program.</summary>
    private const string AgreementFileName = "LicenseAgreement.txt";

    /// <summary>The application icon as a bitmap.</summary>
    public static Bitmap AppIcon => new(AssetLoader.Open(new Uri("avares://DICOMView/Assets/DICOMView.ico")));

    /// <summary>Puts the text on the clipboard of the window that holds the control.</summary>
    public static async Task Copy(Control control, string text)
    {
        if (TopLevel.GetTopLevel(control)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }

    /// <summary>Opens the licence agreement in the system's viewer.</summary>
    public static void OpenLicenseAgreement()
        => Platform.OpenUrl(Path.Combine(AppPaths.ProgramFolder, AgreementFileName));
}
