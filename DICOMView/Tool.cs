/*
 * Lists the mouse tools with their toolbar titles and icon resource keys. All holds the values in
 * declaration order.
 */
using System;

namespace DICOMView;

/// <summary>
/// The active mouse tool. Keep them in this order - the toolbar order
/// follows it.
/// </summary>
internal enum Tool
{
    WindowLevel,
    Pan,
    Zoom,
    Measure,
    Angle,
    Probe
}

internal static class ToolInfo
{
    public static readonly Tool[] All = Enum.GetValues<Tool>();

    /// <summary>
    /// Probe falls to the default arm, as would any value without its own arm.
    /// </summary>
    public static string Title(this Tool t) => t switch
    {
        Tool.WindowLevel => L.T("Window/Level"),
        Tool.Pan => L.T("Pan"),
        Tool.Zoom => L.T("Zoom"),
        Tool.Measure => L.T("Length"),
        Tool.Angle => L.T("Angle"),
        _ => L.T("Pixel Value"),
    };

    /// <summary>
    /// These keys name icon resources; Probe again takes the default arm.
    /// </summary>
    public static string IconKey(this Tool t) => t switch
    {
        Tool.WindowLevel => "IconWindowLevel",
        Tool.Pan => "IconPan",
        Tool.Zoom => "IconZoom",
        Tool.Measure => "IconRuler",
        Tool.Angle => "IconAngle",
        _ => "IconProbe",
    };
}
