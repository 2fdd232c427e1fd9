using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DICOMView;

/// <summary>
/// Small builders for the controls the windows share: rows, icons, tooltips, text and buttons.
/// </summary>
internal static class Ui
{
    /// <summary>A horizontal row of controls, centred vertically.</summary>
    public static StackPanel Row(double spacing, params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = VerticalAlignment.Center };
        row.Children.AddRange(children);
        return row;
    }

    /// <summary>
    /// An icon drawn from the geometry resource of that key; a key with no resource gives a blank
    /// icon of the same size.
    /// </summary>
    public static PathIcon Icon(string key, double size)
    {
        var icon = new PathIcon { Width = size, Height = size };
        if (Avalonia.Application.Current?.TryFindResource(key, out var value) == true && value is Geometry geometry)
            icon.Data = geometry;
        return icon;
    }

    /// <summary>Sets the tooltip and returns the same control, so it can be added inline.</summary>
    public static T Tip<T>(T control, string text) where T : Control
    {
        ToolTip.SetTip(control, text);
        return control;
    }

    public static TextBlock Text(string text, double size, FontWeight weight, string? cssClass = null)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap };
        if (cssClass != null)
            block.Classes.Add(cssClass);
        return block;
    }

    /// <summary>A button running the action; primary or accent give it the accent style.</summary>
    public static Button Button(string text, Action action, bool primary = false, bool accent = false)
    {
        var button = new Button { Content = text };
        if (primary || accent)
            button.Classes.Add("accent");
        button.Click += (_, _) => action();
        return button;
    }
}
