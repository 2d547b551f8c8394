/*
 * A leg is a straight segment from A to B with optional flags and measurements. Its length is
 * recomputed from the endpoints on each read, so it always follows A and B.
 */
using ThermReport.Core.Thm;

namespace ThermReport.Core.Calc;

public sealed class Leg
{
    public required Pt A { get; init; }
    public required Pt B { get; init; }
    public double Length => Dist(A, B);
    /// <summary>A flanking leg.</summary>
    public bool Flanking { get; set; }
    /// <summary>A window/door leg.</summary>
    public bool Window { get; set; }
    public double? Thickness { get; set; }
    /// <summary>How far the leg's contact is extended.</summary>
    public double? Extended { get; set; }
    public double? DdMeasured { get; set; }
    public string? DdKind { get; set; }
    /// <summary>
    /// Straight-line distance, so (0,0) to (3,4) gives 5.
    /// </summary>
    internal static double Dist(Pt a, Pt b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
