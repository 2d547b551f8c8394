namespace ThermReport.Core.Drawing;

/// A chain of segments, closed or open, with per-edge bulges preserved.
public sealed record Outline(List<Seg> Segs, bool Closed)
{
    /// <summary>
    /// The length counts every segment, so whether the chain is closed does not change it.
    /// </summary>
    public double Length => Segs.Sum(s => s.Length);
}

public sealed class JoinResult
{
    /// <summary>
    /// Counters for the join operation, reported alongside the resulting segments, outlines and
    /// open ends.
    /// </summary>
    public int SegmentsIn, EndsWelded, ZeroDropped, DuplicatesDropped, Merged;
    public int GapsClosed, EndsToLine, EndsOnLine;
    public List<Seg> Segments = [];
    public List<Outline> Outlines = [];
    public List<Vec> OpenEnds = [];
    public List<Seg> Overhangs = [];
    public List<(Vec from, Vec to)> Fixes = [];
}
