namespace DicomCore;

/// <summary>A display window (center and width in modality units).</summary>
public readonly record struct WindowLevel
{
    public double Center { get; init; }
    public double Width { get; init; }
    public string? Name { get; init; }

    public WindowLevel(double center, double width, string? name = null)
    {
        this.Center = center;
        // A width below 1 is raised to 1, so for example a width of 0 becomes 1 and is never zero
        // or negative.
        this.Width = Math.Max(width, 1);
        this.Name = name;
    }
}
