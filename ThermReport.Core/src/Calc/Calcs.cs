using ThermReport.Core.Thm;

namespace ThermReport.Core.Calc;

/// <summary>The interior and exterior boundary conditions of a model and their temperatures.</summary>
public sealed record DesignTemps(
    string? InteriorBc, double? ThetaI, string? ExteriorBc, double? ThetaE);

/// <summary>The coolest interior surface and its fRsi.</summary>
public sealed record SurfaceMin(
    double ThetaSiMin, double Frsi, bool AboveLimit,
    Pt At, IReadOnlyList<string> Materials);

/// <summary>A mould check over the interior surface.
/// <see cref="AllInteriorSurfaces"/> covers every interior surface.
/// <see cref="ExcludingWindowComponent"/> leaves the window unit's materials out; null when no
/// window materials were given. <see cref="Governing"/> is what the report cites.</summary>
public sealed record MouldCheck(
    DesignTemps Temps, double Limit, SurfaceMin? AllInteriorSurfaces, SurfaceMin? ExcludingWindowComponent)
{
    public SurfaceMin? Governing => ExcludingWindowComponent ?? AllInteriorSurfaces;
}

/// <summary>Boundary-condition and surface-temperature calculations on a thermal model.</summary>
public static partial class Calcs
{
    /// <summary>
    /// Returns each material whose outline passes within the tolerance of the point; a node on a
    /// shared edge reports both materials.
    /// </summary>
    public static HashSet<string> MaterialsAt(ThmModel m, Pt p)
    {
        const double tol = 0.6;                       // mm — surface nodes sit on the material lines
        var set = new HashSet<string>();
        foreach (var poly in m.Polygons)
        {
            var pts = poly.Points;
            for (var i = 0; i < pts.Count; i++)
                if (NearSegment(p, pts[i], pts[(i + 1) % pts.Count], tol))
                {
                    set.Add(poly.Material); break;
                }
        }
        return set;
    }

    static bool NearSegment(Pt p, Pt a, Pt b, double tol)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        // A zero-length segment is kept off a divide by zero; t then clamps and the test becomes
        // plain distance to point a.
        var len2 = dx * dx + dy * dy; if (len2 == 0) len2 = 1e-12;
        var t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        var ddx = a.X + t * dx - p.X; var ddy = a.Y + t * dy - p.Y;
        // Squared distances avoid a square root; with tol 0.6 the limit is 0.36 mm².
        return ddx * ddx + ddy * ddy < tol * tol;
    }

    static (string? Bc, double? Theta) TagBc(ThmModel m, string word)
    {
        // Tags match by substring, case-insensitively, and the first segment found wins; a tag
        // with no matching boundary condition is skipped, not failed.
        foreach (var seg in m.BcSegments)
            if (seg.UFactorTag.ToLowerInvariant().Contains(word))
                foreach (var bc in m.BoundaryConditions)
                    if (bc.Name == seg.Bc) return (bc.Name, bc.Temperature);
        return (null, null);
    }

    public static DesignTemps DesignTemperatures(ThmModel m)
    {
        var (i, ti) = TagBc(m, "int");
        var (e, te) = TagBc(m, "ext");
        return new DesignTemps(i, ti, e, te);
    }

    /// <summary>The coolest surface node on the tags that contain <paramref name="tagWord"/>
    /// (case-insensitive), with the materials it touches. A node whose materials are all in
    /// <paramref name="exclude"/> is left out. Null when no node qualifies.</summary>
    public static (SurfaceNode Node, IReadOnlyList<string> Materials)? MinSurfaceTemperature(ThmModel m, string tagWord,
        IReadOnlyCollection<string>? exclude = null)
    {
        (SurfaceNode Node, IReadOnlyList<string> Materials)? best = null;
        foreach (var (tag, nodes) in m.SurfaceNodes)
        {
            if (!tag.Contains(tagWord, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var n in nodes)
            {
                if (best is { } b && n.Temperature >= b.Node.Temperature) continue;
                var mats = MaterialsAt(m, new Pt(n.X, n.Y));
                if (exclude is { Count: > 0 } && mats.Count > 0 && mats.All(exclude.Contains)) continue;
                best = (n, [.. mats]);
            }
        }
        return best;
    }

    /// <summary>EN ISO 13788 fRsi. Temperatures in °C.</summary>
    public static double Frsi(double thetaSiMin, double thetaI, double thetaE) =>
        (thetaSiMin - thetaE) / (thetaI - thetaE);

    /// <param name="windowMaterials">
    /// Materials of the window unit. When given and not empty, a second check leaves them out;
    /// null or empty keeps only the whole-surface check.</param>
    public static MouldCheck Mould(ThmModel m, double limit, IReadOnlyCollection<string>? windowMaterials = null)
    {
        var t = DesignTemperatures(m);

        SurfaceMin? Survey(IReadOnlyCollection<string>? excl)
        {
            var hit = MinSurfaceTemperature(m, "int", exclude: excl);
            // With either design temperature missing no fRsi can be formed, so the check is null
            // rather than guessed.
            if (hit is null || t.ThetaI is null || t.ThetaE is null) return null;
            var f = Frsi(hit.Value.Node.Temperature, t.ThetaI.Value, t.ThetaE.Value);
            // The limit itself counts as a pass.
            return new SurfaceMin(hit.Value.Node.Temperature, f, f >= limit,
                new Pt(hit.Value.Node.X, hit.Value.Node.Y), hit.Value.Materials);
        }

        var all = Survey(null);
        // An empty list is treated like null so no second, identical survey runs.
        var excluding = windowMaterials is { Count: > 0 } ? Survey(windowMaterials) : null;
        return new MouldCheck(t, limit, all, excluding);
    }
}
