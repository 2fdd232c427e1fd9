using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace DICOMView;

internal sealed class Measurement
{
    public enum MeasurementKind { Length, Angle }

    /// <summary>
    /// Gives each measurement its own identity, so two with identical points can still be told
    /// apart.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public MeasurementKind Kind { get; }
    /// <summary>Image pixels, not screen points - so a measurement survives zooming and
    /// panning.</summary>
    public List<Point> Points { get; }

    public Measurement(MeasurementKind kind, IEnumerable<Point> points)
    {
        Kind = kind;
        Points = points.ToList();
    }
}
