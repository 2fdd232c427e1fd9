using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DICOMView;

/// <summary>Modal message boxes.</summary>
internal static class Dialogs
{
    /// <summary>Shows a message with an OK button over the owner and waits until it is closed.</summary>
    public static Task Message(Window owner, string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        var ok = Ui.Button("OK", dialog.Close, primary: true);
        // Enter and Escape both press OK, so either key closes the dialog.
        ok.IsDefault = ok.IsCancel = true;
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        dialog.Content = new StackPanel
        {
            Spacing = 16, Margin = new Thickness(24, 20), MaxWidth = 460,
            Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, ok },
        };
        // The returned task completes when the dialog closes, so a caller that awaits it is
        // blocked until then.
        return dialog.ShowDialog(owner);
    }
}
