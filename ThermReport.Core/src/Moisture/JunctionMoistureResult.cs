/*
 * Holds a junction moisture run's output: mesh points and triangles with their regions, each
 * node's maximum mould value, a summary and the material mapping.
 */
using ThermReport.Core.Drawing;

namespace ThermReport.Core.Moisture;

public sealed class JunctionMoistureResult
{
    /// <summary>
    /// Computed from Points, so it always matches the mesh.
    /// </summary>
    public int Nodes => Points.Count;
    public bool Quick { get; set; }
    public double? FullMinutesEstimate { get; set; }
    public int FullYears { get; set; }
    public MoistureResult Summary { get; set; } = new();
    public List<Vec> Points { get; set; } = new();
    public List<int[]> Triangles { get; set; } = new();
    public List<int> TriangleRegion { get; set; } = new();
    public double[] NodeMaxMould { get; set; } = Array.Empty<double>();
    public List<(string Name, string MaterialKey, bool AnalysisMaterial, string Status)> MaterialMap { get; set; } = new();
}
