/*
 * Declares records for surface nodes and boundary edges, plus a mesh class holding node
 * coordinates and temperatures keyed by integer, element node arrays, per-element material, centre
 * and flux lists, and boundary edges.
 */
namespace ThermReport.Core.Thm;

public sealed record SurfaceNode(int Node, double X, double Y, double Temperature);
public sealed record BoundaryEdge(int NodeA, int NodeB, double H, double Temperature, int BcPolygon);
public sealed class Mesh
{
    public Dictionary<int, (double X, double Y, double T)> Nodes { get; } = new();
    public List<int[]> Elements { get; } = [];
    public List<int> ElementMaterial { get; } = [];
    public List<(double X, double Y)> ElementCentre { get; } = [];
    public List<(double Fx, double Fy)> ElementFlux { get; } = [];
    public List<BoundaryEdge> BoundaryEdges { get; } = [];
}
