using ThermReport.Core.Engine;

namespace ThermReport.Core.Drawing;

/// The wizard's infinite-ground sketch and its enforced boundaries.
public sealed record GroundSetup(double BDashM, double WallMm,
    double CornerX, double CornerY, bool BuildingLeft, string Material)
{
    /// <summary>
    /// B′ and the wall are in metres and millimetres, but drawing coordinates are in millimetres,
    /// hence the ×1000 below. Example: B′ 8 m and wall 300 mm give 4.3 m.
    /// </summary>
    public double HalfM => BDashM / 2 + WallMm / 1000;   // corner → centre line
    /// <summary>
    /// At least 20 m. Example: HalfM 4.3 gives max(20, 21.5) = 21.5 m.
    /// </summary>
    public double OutM => Math.Max(20, 5 * HalfM);       // far side from corner
    public double DepthM => Math.Max(20, 5 * HalfM);     // depth below corner
    /// The building's centre-line X, half-width in from the picked corner.
    public double CentreX => CornerX + (BuildingLeft ? -1 : 1) * HalfM * 1000;
    public double FarX => CornerX + (BuildingLeft ? 1 : -1) * OutM * 1000;
    public double BottomY => CornerY - DepthM * 1000;

    public string Describe()
        => $"Ground model: B′ {BDashM:0.00} m, wall {WallMm:0} mm → 0.5·B′ + wall = {HalfM:0.000} m in from the top outer corner " +
           $"to the centre line (adiabatic); out {OutM:0.00} m and down {DepthM:0.00} m = max(20 m, 5 × (0.5·B′ + wall) = {5 * HalfM:0.00} m); far side and bottom adiabatic; ground surface Rse 0.04; {Material}.";
}

public static class GroundModel
{
    /// Outline as a closed 4-segment ring on layer GROUND.
    public static List<Seg> Outline(GroundSetup g)
    {
        Vec tl = new(g.CentreX, g.CornerY), tr = new(g.FarX, g.CornerY),
            br = new(g.FarX, g.BottomY), bl = new(g.CentreX, g.BottomY);
        return [new Seg(tl, tr, 0, "GROUND", "GROUND"),
                new Seg(tr, br, 0, "GROUND", "GROUND"),
                new Seg(br, bl, 0, "GROUND", "GROUND"),
                new Seg(bl, tl, 0, "GROUND", "GROUND")];
    }

    /// Add the polygon and tag every material cell inside with the soil.
    public static int Apply(DrawingDoc doc, GroundSetup g)
    {
        doc.UserSegs.AddRange(Outline(g));
        // Rebuild must run before the cells are scanned, so that the new outline has split the
        // drawing into cells.
        doc.Rebuild();
        double x0 = Math.Min(g.CentreX, g.FarX), x1 = Math.Max(g.CentreX, g.FarX);
        int filled = 0;
        for (int ci = 0; ci < doc.Count; ci++)
        {
            Vec c = doc.InsidePoint(ci);
            // Cells that already have a material, or that are deleted, are left alone. The test is
            // strict, so cells on the outline lines are not counted.
            if (c.X > x0 && c.X < x1 && c.Y > g.BottomY && c.Y < g.CornerY && doc.Material[ci] is null && !doc.Deleted[ci])
            {
                doc.Material[ci] = g.Material;
                filled++;
            }
        }
        SetBoundaries(doc, g);
        doc.Ground = g;
        return filled;
    }

    /// Ground surface outside the building gets the exterior boundary; centre,
    /// far and bottom edges are adiabatic, inferred from geometry.
    public static void SetBoundaries(DrawingDoc doc, GroundSetup g)
    {
        foreach ((long key, int a, int b) in doc.BoundaryEdges())
        {
            Vec pa = doc.Net.V[a], pb = doc.Net.V[b];
            Vec mid = (pa + pb) * 0.5;
            // The tolerances of 0.5 are in drawing units (mm). They match edges lying on the model
            // lines despite small rounding.
            bool topEdge = Math.Abs(pa.Y - g.CornerY) < 0.5 && Math.Abs(pb.Y - g.CornerY) < 0.5;
            bool interior = g.BuildingLeft ? mid.X > g.CornerX + 0.5 : mid.X < g.CornerX - 0.5;
            bool adiabaticEdge =
                (Math.Abs(pa.X - g.CentreX) < 0.5 && Math.Abs(pb.X - g.CentreX) < 0.5)
                || (Math.Abs(pa.X - g.FarX) < 0.5 && Math.Abs(pb.X - g.FarX) < 0.5)
                || (Math.Abs(pa.Y - g.BottomY) < 0.5 && Math.Abs(pb.Y - g.BottomY) < 0.5);
            // The exterior condition takes priority: a top edge outside the building stays
            // exterior even if it also touches the far side. Removing the entry leaves an
            // adiabatic edge with no boundary condition.
            if (topEdge && interior) doc.BcOf[key] = Bc.Exterior.Name;
            else if (adiabaticEdge) doc.BcOf.Remove(key);
        }
    }
}
