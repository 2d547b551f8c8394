using ThermReport.Core.Drawing;

namespace ThermReport.Core.Engine;

/// <summary>
/// Input to the two-dimensional steady heat conduction solve: the mesh points, the
/// regions with one conductivity each, and the boundary runs with their surface
/// conditions, plus the mesh refinement settings.
/// </summary>
public sealed class HeatInput
{
    /// <summary>The mesh points and, per region, the indices of its points.</summary>
    public List<Vec> V = new();
    /// <summary>
    /// Parallel to Lambda: region i uses Lambda[i], so both lists must keep the same length and
    /// order.
    /// </summary>
    public List<List<int>> Regions = new();
    /// <summary>
    /// Conductivity in W/(m·K) while coordinates are in millimetres, so the solver has to convert
    /// units between them.
    /// </summary>
    public List<double> Lambda = new();           // one λ per region, W/(m·K)

    // Boundary conditions: mesh edges with their surface condition and name;
    // h ≤ 0 means adiabatic (a cut boundary).
    public List<(int A, int B, Bc Bc, string Name)> Boundary = new();

    /// <summary>Global mesh fineness.</summary>
    public double Fineness = 1.0;
    /// <summary>Convergence target on the change in the surface heat flows between successive
    /// mesh rounds.</summary>
    public double Tolerance = 0.005;
    /// <summary>Largest number of mesh refinements (each halving the triangle size).</summary>
    public int MaxRounds = 3;
}
