/*
 * Works out circle-arc and straight-line geometry for segments that store an arc as a bulge on the
 * chord A→B. Arc turns a bulge into centre, radius, start angle and sweep, and the arc branches of
 * At, Param, ArcParamRaw and CrossInfinite call it again each time instead of caching it.
 * CrossInfinite crosses a's whole line or circle with b's through LineCircle or CircleCircle, and
 * Intersect then keeps only the points that lie on both finite pieces. The move, rotate and mirror
 * helpers build new segments with `with`.
 */
namespace ThermReport.Core.Drawing;

/// Circular-arc analysis. Bulge b = tan(θ/4), θ = signed sweep.
public static class Geom
{
    /// <summary>
    /// Slack on the reach tests in CircleCircle.
    /// </summary>
    const double Eps = 1e-9;

    /// centre,radius,start,sweep.
    public static (Vec c, double r, double start, double sweep) Arc(Seg s)
    {
        // Sweep comes from the bulge: a bulge of 1 gives 4·atan(1) = π, a half circle, and the
        // sign of the bulge sets the turning direction.
        double sweep = 4 * Math.Atan(s.Bulge), d = Vec.Dist(s.A, s.B);
        // The chord is 2·r·|sin(sweep/2)|, so for a half circle r = d/2.
        double r = d / (2 * Math.Abs(Math.Sin(sweep / 2)));
        Vec n = (s.B - s.A);
        Vec left = new Vec(-n.Y, n.X) * (1 / d);            // left normal (perp of A→B)
        // The centre sits off the chord midpoint by r·cos(sweep/2), on the side given by the
        // sweep's sign. When |sweep| > π the cosine is negative and the centre moves across the
        // chord.
        Vec c = (s.A + s.B) * 0.5
                + left * (r * Math.Cos(sweep / 2) * Math.Sign(sweep));
        // The start angle is the direction of A seen from the centre, so At(s, 0) gives back A.
        return (c, r, Math.Atan2(s.A.Y - c.Y, s.A.X - c.X), sweep);
    }

    public static Vec At(Seg s, double t)
    {
        // A straight segment is interpolated linearly, and an arc walks the fraction t of its
        // sweep from the start angle.
        if (!s.IsArc) return s.A + (s.B - s.A) * t;
        (Vec c, double r, double a0, double sw) = Arc(s);
        double ang = a0 + sw * t;
        return c + new Vec(Math.Cos(ang), Math.Sin(ang)) * r;
    }

    /// Project p onto the segment: 0..1, clamped.
    public static double Param(Seg s, Vec p)
    {
        if (!s.IsArc)
        {
            Vec d = s.B - s.A;
            return Math.Clamp((Vec.Dot(p - s.A, d)) / Math.Max(Vec.Dot(d, d), 1e-30), 0, 1);
        }
        (Vec c, _, double a0, double sw) = Arc(s);
        bool ccw = sw > 0;
        // The loops below put the angle into [0, 2π) for a counter-clockwise arc and into (−2π, 0]
        // for a clockwise one, so ang/sw is never negative.
        double ang = Math.Atan2(p.Y - c.Y, p.X - c.X) - a0;
        while (ccw && ang < 0) ang += 2 * Math.PI;
        while (ccw && ang >= 2 * Math.PI) ang -= 2 * Math.PI;
        while (!ccw && ang > 0) ang -= 2 * Math.PI;
        while (!ccw && ang <= -2 * Math.PI) ang += 2 * Math.PI;
        double t = ang / sw;
        if (t <= 1) return Math.Max(0, t);
        // past an end: clamp to the nearer end
        double fullTurn = 2 * Math.PI / Math.Abs(sw);
        // fullTurn is the t of a whole circle. For sw = π/2 it is 4, so t = 2 snaps to 1 and t =
        // 3.5 snaps to 0.
        return (t - 1) < (fullTurn - t) ? 1 : 0;
    }

    /// Unclamped arc parameter of p (for infinite-extension intersections).
    static double ArcParamRaw(Seg s, Vec p)
    {
        (Vec c, _, double a0, double sw) = Arc(s);
        double ang = Math.Atan2(p.Y - c.Y, p.X - c.X) - a0;
        bool ccw = sw > 0;
        while (ccw && ang < -1e-12) ang += 2 * Math.PI;
        while (ccw && ang >= 2 * Math.PI) ang -= 2 * Math.PI;
        while (!ccw && ang > 1e-12) ang -= 2 * Math.PI;
        while (!ccw && ang <= -2 * Math.PI) ang += 2 * Math.PI;
        // The result can run up to 2π/|sw|. The 1e-12 slack keeps a point just before the start as
        // a tiny negative t instead of one near a full turn.
        return ang / sw;
    }

    /// Sub-segment between two parameters, bulge preserved.
    public static Seg Sub(Seg s, double t0, double t1)
    {
        Vec a = At(s, t0), b = At(s, t1);
        if (!s.IsArc) return s with { A = a, B = b, Bulge = 0 };
        // The sweep is scaled by the parameter span. Bulge 1 cut to [0, 0.5] gives sweep π/2 and
        // bulge tan(π/8) ≈ 0.414.
        double sw = 4 * Math.Atan(s.Bulge) * (t1 - t0);
        return s with { A = a, B = b, Bulge = Math.Tan(sw / 4) };
    }

    /// <summary>
    /// For an arc, a point whose angle is off the arc is measured to the end that Param picks.
    /// </summary>
    public static double Dist(Seg s, Vec p) => Vec.Dist(p, At(s, Param(s, p)));

    /// Intersections of two segments' geometry; returns (point, tA, tB) with
    /// both params clamped to [0,1], including the arc case.
    public static List<(Vec p, double ta, double tb)> Intersect(Seg a, Seg b)
    {
        var outList = new List<(Vec, double, double)>();
        foreach ((Vec p, double ta) in CrossInfinite(a, b))
        {
            if (ta < -1e-9 || ta > 1 + 1e-9) continue;
            // ArcParamRaw is used for arcs because Param would clamp a point that is off the arc
            // onto one of its ends.
            double tb = b.IsArc ? ArcParamRaw(b, p) : Param(b, p);
            if (tb < -1e-9 || tb > 1 + 1e-9) continue;
            // For a straight b, Param has already clamped tb, so this distance test is what
            // rejects crossings beyond b's ends.
            if (Vec.Dist(At(b, Math.Clamp(tb, 0, 1)), p) > 1e-6 * Math.Max(1, p.Len)) continue;
            outList.Add((p, Math.Clamp(ta, 0, 1), Math.Clamp(tb, 0, 1)));
        }
        return outList;
    }

    /// Infinite-line/finite-geometry crossings: returns (point, t-of-a) with a's
    /// t possibly outside [0,1] (for overhang calculation / pre-extend).
    public static List<(Vec p, double ta)> CrossInfinite(Seg a, Seg b)
    {
        var outList = new List<(Vec, double)>();
        if (!a.IsArc && !b.IsArc)
        {
            Vec d1 = a.B - a.A, d2 = b.B - b.A;
            double den = Vec.Cross(d1, d2);
            // The parallel test is scaled by both lengths, so it does not depend on the drawing
            // units.
            if (Math.Abs(den) <= 1e-15 * d1.Len * d2.Len) return outList;
            // This solves a.A + t·d1 = b.A + u·d2 for t by taking cross products with d2.
            double ta = Vec.Cross(b.A - a.A, d2) / den;
            outList.Add((a.A + d1 * ta, ta));
            return outList;
        }
        if (!a.IsArc && b.IsArc)
        {
            (Vec c, double r, _, _) = Arc(b);
            foreach ((Vec p, double t) x in LineCircle(a.A, a.B, c, r))
                outList.Add((x.p, x.t));   // x.t is the line param == ta
            return outList;
        }
        if (a.IsArc && !b.IsArc)
        {
            (Vec c, double r, _, _) = Arc(a);
            foreach ((Vec p, double _) in LineCircle(b.A, b.B, c, r))
                outList.Add((p, ArcParamRaw(a, p)));
            return outList;
        }
        (Vec c1, double r1, _, _) = Arc(a);
        (Vec c2, double r2, _, _) = Arc(b);
        foreach (Vec p in CircleCircle(c1, r1, c2, r2))
            outList.Add((p, ArcParamRaw(a, p)));
        return outList;
    }

    /// Infinite line a→b (direction-vector form) with circle: params may be
    /// outside [0,1].
    public static List<(Vec p, double t)> LineCircle(Vec a, Vec b, Vec c, double r)
    {
        Vec d = b - a, f = a - c;
        // These are the coefficients of |a + t·d − c|² = r². For the line (0,0)→(1,0) and the unit
        // circle at the origin they are A = 1, B = 0, C = −1, so t = −1 and t = 1.
        double A = Vec.Dot(d, d), B = 2 * Vec.Dot(f, d), C = Vec.Dot(f, f) - r * r;
        double disc = B * B - 4 * A * C;
        var outList = new List<(Vec, double)>();
        if (disc < -1e-12 * A * r * r || A < 1e-30) return outList;
        // A nearly tangent line has its discriminant clamped to zero, so the same point is added
        // twice.
        disc = Math.Sqrt(Math.Max(disc, 0));
        foreach (double t in new[] { (-B - disc) / (2 * A), (-B + disc) / (2 * A) })
            outList.Add((a + d * t, t));
        return outList;
    }

    /// Circle/circle intersection points (c1=centre).
    public static List<Vec> CircleCircle(Vec c1, double r1, Vec c2, double r2)
    {
        double d = Vec.Dist(c1, c2);
        var pts = new List<Vec>();
        if (d < 1e-12 || d > r1 + r2 + Eps || d < Math.Abs(r1 - r2) - Eps) return pts;
        // a is the distance from c1 to the chord foot. For radius-5 circles whose centres are 8
        // apart, a = 4 and h = 3, which gives the points (4, ±3).
        double a = (r1 * r1 - r2 * r2 + d * d) / (2 * d);
        double h = Math.Sqrt(Math.Max(r1 * r1 - a * a, 0));
        Vec p0 = c1 + (c2 - c1) * (a / d);
        Vec perp = new Vec(-(c2.Y - c1.Y) / d, (c2.X - c1.X) / d);
        pts.Add(p0 + perp * h);
        // A touching pair gives only the one point.
        if (h > 1e-12) pts.Add(p0 - perp * h);
        return pts;
    }

    /// Construction line converted to a long segment for intersection use (± half along its direction).
    public static Seg XLineSeg((Vec basePt, Vec dir) x, double half = 1e6)
        => new(x.basePt - x.dir * half, x.basePt + x.dir * half, 0, "XLINE", "");

    /// Rigid motions applied to segments' endpoints (bulges unchanged by
    /// translation/rotation; negated by mirror).
    public static Seg Move(Seg s, Vec d) => s with { A = s.A + d, B = s.B + d };
    public static Vec Rotate(Vec p, Vec about, double rad)
    {
        Vec d = p - about;
        double c = Math.Cos(rad), sn = Math.Sin(rad);
        return about + new Vec(d.X * c - d.Y * sn, d.X * sn + d.Y * c);
    }
    public static Seg Rotate(Seg s, Vec about, double rad)
        => s with { A = Rotate(s.A, about, rad), B = Rotate(s.B, about, rad) };
    public static Vec Mirror(Vec p, Vec a, Vec b)
    {
        Vec q = b - a;
        double t = Vec.Dot(p - a, q) / Math.Max(Vec.Dot(q, q), 1e-30);
        // The point is reflected through its foot on line a→b. Across the x-axis, (1,1) has foot
        // (1,0) and maps to (1,−1).
        return a + q * t is var foot ? foot * 2 - p : p;
    }
    public static Seg Mirror(Seg s, Vec a, Vec b)
        => s with { A = Mirror(s.A, a, b), B = Mirror(s.B, a, b), Bulge = -s.Bulge };
}
