using System.Collections.Generic;

namespace DICOMView;

/// <summary>
/// Center and Width are in the units of the rescaled pixel values, which for CT are Hounsfield
/// units.
/// </summary>
internal sealed record WindowPreset(string Name, double Center, double Width)
{
    /// <summary>
    /// The numbers are the same for everyone; the display names go through
    /// the translation table like every other label.
    /// </summary>
    public static IReadOnlyList<WindowPreset> Ct =>
    [
        new WindowPreset(L.T("Brain"), 40, 80),
        new WindowPreset(L.T("Subdural"), 75, 215),
        new WindowPreset(L.T("Soft Tissue"), 50, 400),
        new WindowPreset(L.T("Liver"), 60, 160),
        new WindowPreset(L.T("Lung"), -600, 1500),
        new WindowPreset(L.T("Mediastinum"), 50, 350),
        new WindowPreset(L.T("Bone"), 400, 1800),
    ];
}
