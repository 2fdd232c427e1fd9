namespace DicomCore;

/// <summary>
/// One progression order change (POC entry): the resolution, component and layer ranges it
/// covers, each end exclusive, and the progression order used for them.
/// </summary>
internal struct ProgressionChange
{
    public int ResolutionStart;
    public int ComponentStart;
    public int LayerEnd;
    public int ResolutionEnd;
    public int ComponentEnd;
    public int Order;
}
