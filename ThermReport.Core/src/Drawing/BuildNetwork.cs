/*
 * Plain data holders: NetworkResult carries vertices V, edges E as index pairs into V, per-step
 * counters and the found regions, while Region keeps integer lists for its outline and holes
 * together with its area and perimeter.
 */
namespace ThermReport.Core.Drawing;

public sealed class Region
{
    public List<int> Outer = new();

    public double Area;

    public double Perimeter;

    /// <summary>
    /// Twice the area over the perimeter; e.g. area 10 and perimeter 22 give 20/22 ≈ 0.91, and a
    /// perimeter of zero or below yields 0 instead of dividing.
    /// </summary>
    public double Thickness => Perimeter > 0d ? 2d * Area / Perimeter : 0d;

    public List<List<int>> Holes = new();
}

public sealed class NetworkResult
{
    public List<Vec> V = new();

    public List<(int, int)> E = new();

    public int PointsAveraged;

    public int PointsAdded;

    public double MaxMove;

    public int Crossings;

    public int DuplicateEdges;

    public int PointsSnapped;

    public int WedgesFolded;

    public int SpikesRemoved;

    public int TailsRemoved;

    public int PointsRemoved;

    public int PointsMerged;

    public int CrossingsAfterSimplify;

    public int SliversMerged;

    public List<Region> Regions = new();

    /// <summary>
    /// Rebuilt on every enumeration by looking each edge's two indices up in V, so any index
    /// outside V throws.
    /// </summary>
    public IEnumerable<Seg> Segments => E.Select(e => new Seg(V[e.Item1], V[e.Item2], 0d, "0", ""));

    public List<(Vec Before, Vec After)> Moves = new();

    public int Cuts;
}
