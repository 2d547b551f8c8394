using ThermReport.Core.Drawing;

namespace ThermReport.Core.Engine;

/// <summary>A conforming triangle mesh of the input regions.</summary>
public sealed class TriMesh
{
    public List<Vec> P = new();
    public List<int[]> Tri = new();           // counter-clockwise triangles (vertex indexes)
    public List<int> TriRegion = new();       // region index per triangle
    public List<int> BuilderTri = new();
    public Dictionary<long, int> OnInputEdge = new();    // mesh edge key -> input segment index
    public Dictionary<long, int> InputEdges = new();     // input edge key -> input segment index

    /// <summary>
    /// Independent of order, so (a, b) and (b, a) give the same key; indexes must be non-negative.
    /// </summary>
    public static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

    /// <summary>
    /// Positive for counter-clockwise triangles.
    /// </summary>
    public double Area(int t) { var tr = Tri[t]; return Vec.Cross(P[tr[1]] - P[tr[0]], P[tr[2]] - P[tr[0]]) / 2; }
    public double MinAngleDeg(int t)
    {
        var tr = Tri[t]; double m = 180;
        for (int i = 0; i < 3; i++)
        {
            var a = P[tr[i]]; var b = P[tr[(i + 1) % 3]]; var c = P[tr[(i + 2) % 3]];
            var e1 = b - a; var e2 = c - a;
            // Atan2 of the cross and dot products stays accurate at angles near 0° and 180°.
            double ang = Math.Abs(Math.Atan2(Vec.Cross(e1, e2), Vec.Dot(e1, e2))) * 180 / Math.PI;
            m = Math.Min(m, ang);
        }
        return m;
    }
}
