using ThermReport.Core.Drawing;

namespace ThermReport.Core.Engine;

/// <summary>A still sealed air layer as an equivalent conductivity, from its convective and radiative heat
/// transfer coefficients (the cavity method of ISO 10077-2).</summary>
public static class AirCavity
{
    // λ = d (h_a + h_r); h_a = max(C1/d, C2 ΔT^(1/3)), or C1/d alone for b < 5 mm;
    // h_r = 4 σ Tm³ E F with E = 1/(1/ε₁ + 1/ε₂ − 1) and F = 0.5 (1 + sqrt(1 + (d/b)²) − d/b).
    public const double C1 = 0.025, C2 = 0.73, DeltaT = 10, Tm = 283, Sigma = 5.67e-8;

    /// <summary>The equivalent conductivity plus the derived cavity dimensions d (along the heat flow) and
    /// b (across it), in mm.</summary>
    public static (double Lambda, double DMm, double BMm) Equivalent(IReadOnlyList<Vec> pts, Vec flow,
                                                                     double eps1 = 0.9, double eps2 = 0.9)
    {
        // u is the unit flow direction and v is perpendicular to it; a zero flow vector gives u =
        // (0, 0).
        Vec u = flow * (1 / Math.Max(flow.Len, 1e-12)), v = new Vec(-u.Y, u.X);
        double l = pts.Max(p => Vec.Dot(p, u)) - pts.Min(p => Vec.Dot(p, u));
        double t = pts.Max(p => Vec.Dot(p, v)) - pts.Min(p => Vec.Dot(p, v));
        double area = 0;
        for (int i = 0; i < pts.Count; i++) { Vec p = pts[i], q = pts[(i + 1) % pts.Count]; area += p.X * q.Y - q.X * p.Y; }
        area = Math.Abs(area) / 2;
        // Gives a rectangle with the cavity's area and the bounding-box aspect ratio: d·b = area
        // and d/b = l/t.
        double dMm = Math.Sqrt(area * l / Math.Max(t, 1e-9)), bMm = Math.Sqrt(area * t / Math.Max(l, 1e-9));
        return (Lambda(dMm, bMm, eps1, eps2), dMm, bMm);
    }

    public static double Lambda(double dMm, double bMm, double eps1 = 0.9, double eps2 = 0.9) => Parts(dMm, bMm, eps1, eps2).Lambda;

    /// <summary>Every part of the equivalent conductivity: the convective and radiative coefficients, the
    /// emissivity factor, the view factor and the resulting conductivity.</summary>
    public static (double Ha, double Hr, double E, double F, double Lambda) Parts(
        double dMm, double bMm, double eps1 = 0.9, double eps2 = 0.9)
    {
        double d = dMm / 1000, b = bMm / 1000;
        // d and b are in m; the width test uses mm. At d = 20 mm, C1/d = 1.25, and C2·10^(1/3) ≈
        // 1.57 wins.
        double ha = bMm < 5 ? C1 / d : Math.Max(C1 / d, C2 * Math.Pow(DeltaT, 1.0 / 3.0));
        double e = 1 / (1 / eps1 + 1 / eps2 - 1);
        double q = d / b, f = 0.5 * (1 + Math.Sqrt(1 + q * q) - q);
        // 4 · 5.67e-8 · 283³ ≈ 5.14 W/(m²K); with ε = 0.9 on both sides E ≈ 0.818.
        double hr = 5.1404644116 * e * f;             // 4 σ Tm³ at Tm = 283 K
        return (ha, hr, e, f, d * (ha + hr));
    }
}

/// <summary>An air-layer model for comparison whose convective coefficient depends on the direction of the
/// heat flow.</summary>
public static class AirLayerPhpp
{
    /// <summary>The (convective coefficient, radiative coefficient, equivalent conductivity) for the heat-flow
    /// direction "up", "down" or "horizontal".</summary>
    public static (double Hc, double Hr, double Lambda) Parts(double dMm, string direction,
                                                                             double eps1, double eps2)
    {
        double c = direction switch
        {
            "up" => Math.Max(1.95, 25 / dMm),
            "down" => Math.Max(0.12 * Math.Pow(dMm / 1000, -0.44), 25 / dMm),
            _ => Math.Max(1.25, 25 / dMm),
        };
        // At ε₁ = ε₂ = 0.9 this gives 5.1 · 0.818 ≈ 4.17.
        double r = 5.1 / (1 / eps1 + 1 / eps2 - 1);
        return (c, r, (dMm / 1000) * (c + r));
    }

    /// <summary>The heat-flow direction ("up", "down" or "horizontal") from the exterior-to-interior vector
    /// and the way gravity points in the section; "into" (gravity normal to the section) is always
    /// horizontal.</summary>
    public static string Direction(Vec extToInt, string gravity = "down")
    {
        // The vector is reversed so that "up" means heat flowing from interior to exterior against
        // gravity; g points against gravity in drawing coordinates, where +Y points up.
        Vec t = extToInt * -1, g = gravity switch
        { "up" => new Vec(0, -1), "left" => new Vec(1, 0), "right" => new Vec(-1, 0), _ => new Vec(0, 1) },
            h = new Vec(-g.Y, g.X);                                // across gravity
        double along = Vec.Dot(t, g), across = Math.Abs(Vec.Dot(t, h));
        // Exact diagonals (along equal to across) count as horizontal.
        return gravity == "into" ? "horizontal" : along > across ? "up" : -along > across ? "down" : "horizontal";
    }
}
