using System.Text.RegularExpressions;

namespace ThermReport.Core.Thm;

/// <summary>
/// Document-order view of a heat model: materials, boundary conditions, material polygons,
/// boundary-condition segments, surface nodes, the mesh, and U-factor results.
/// </summary>
public sealed class ThmModel
{
    public required string File { get; init; }
    public string? Version { get; set; }
    public string? CrossSection { get; set; }
    public string? Gravity { get; set; }
    /// <summary>
    /// An explicit Gravity wins; otherwise jamb and vertical divider or meeting sections, matched
    /// case-insensitively, get "into" and every other section "down".
    /// </summary>
    public string GravityDir => Gravity ?? (Regex.IsMatch(CrossSection ?? "", "jamb|vertical (divider|meeting)", RegexOptions.IgnoreCase) ? "into" : "down");
    public List<Material> Materials { get; } = [];
    public List<BoundaryCondition> BoundaryConditions { get; } = [];
    public List<MaterialPolygon> Polygons { get; } = [];
    public List<BcSegment> BcSegments { get; } = [];          // geometry BC segments (Bc != 0)
    public List<UFactor> UFactors { get; } = [];
    public Dictionary<string, List<SurfaceNode>> SurfaceNodes { get; } = new();
    public Mesh? Mesh { get; set; }
    public List<(Pt A, Pt B)>? Outlines { get; set; }          // outer polygon edges, for the diagram
    /// <summary>
    /// Probes with no nodes are dropped, because Min throws on an empty sequence; the dictionary is
    /// rebuilt on every read.
    /// </summary>
    public Dictionary<string, double> MinSurfaceTemp => SurfaceNodes.Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => kv.Value.Min(n => n.Temperature));
}
