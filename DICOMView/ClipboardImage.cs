using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using DicomCore;

namespace DICOMView;

/// <summary>Puts images on the system clipboard as PNG.</summary>
internal static class ClipboardImage
{
    /// <summary>The clipboard format of PNG data on this system.</summary>
    public static string PngFormat => OperatingSystem.IsWindows() ? "PNG"
        : OperatingSystem.IsMacOS() ? "public.png" : "image/png";

    /// <summary>Copies the image as PNG; false when there is no clipboard to copy to.</summary>
    public static bool Set(RenderedImage image)
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window?.Clipboard is not { } clipboard)
            return false;
        var data = new DataObject();
        data.Set(PngFormat, ImageFiles.Png(image));
        _ = clipboard.SetDataObjectAsync(data);
        return true;
    }
}
