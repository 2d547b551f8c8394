/*
 * Models drawing cross-sections as straight or bulge-arc segments tagged by layer and part, with
 * true arc length and arc flattening into points within a sag tolerance, and collects the results
 * of a DXF import: segments, hatch edges and regions, per-reason skip counts, warnings and header
 * details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ThermReport.Core.Drawing;

/// <summary>A straight or arc (bulge) segment of a cross-section, tagged with its layer and part.</summary>
public sealed record Seg(Vec A, Vec B, double Bulge, string Layer, string Part)
{
    public bool IsArc => Math.Abs(Bulge) > 1e-12;
    public double Length
    {
        get
        {
            double c = Vec.Dist(A, B);
            if (!IsArc || c == 0) return c;
            // Bulge is tan(θ/4), so θ = 4·atan(bulge) and its sign gives the turning direction.
            double th = 4 * Math.Atan(Bulge);
            // For example, bulge 1 gives θ = π, so chord 2 gives R = 1 and length π.
            return Math.Abs(th) * c / (2 * Math.Abs(Math.Sin(th / 2)));   // R·θ
        }
    }
    /// <summary>
    /// Negating the bulge keeps the same arc when traced backwards.
    /// </summary>
    public Seg Reversed() => this with { A = B, B = A, Bulge = -Bulge };

    /// <summary>Point set approximating the arc (polyline for straight).</summary>
    public List<Vec> Points(double sag = 0.01)
    {
        if (!IsArc) return [A, B];
        double c = Vec.Dist(A, B), th = 4 * Math.Atan(Bulge);
        double R = c / (2 * Math.Abs(Math.Sin(th / 2)));
        Vec mid = (A + B) * 0.5, dir = B - A;
        Vec nrm = new Vec(-dir.Y, dir.X) * (1 / c);
        double d = R * Math.Cos(th / 2);
        // The centre lies d from the chord midpoint along the normal, on the side set by θ's sign.
        Vec C = mid + nrm * (d * Math.Sign(th));
        double a0 = Math.Atan2(A.Y - C.Y, A.X - C.X);
        // Sagitta R(1−cos(step/2)) ≤ sag sets the largest step; the clamps keep acos in range.
        double stepMax = 2 * Math.Acos(Math.Max(-1, Math.Min(1, 1 - sag / Math.Max(R, sag))));
        int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(th) / Math.Max(stepMax, 0.001)));
        List<Vec> pts = new(n + 1) { A };
        for (int i = 1; i < n; i++)
        {
            double a = a0 + th * i / n;
            pts.Add(new Vec(C.X + R * Math.Cos(a), C.Y + R * Math.Sin(a)));
        }
        pts.Add(B);
        return pts;
    }
}

/// <summary>Parsed DXF drawing data.</summary>
public sealed class DxfImport
{
    public List<Seg> Segments { get; } = [];
    public List<Seg> HatchEdges { get; } = [];                 // hatch-boundary segments
    public List<(string layer, string part, List<Vec> pts)> Hatches { get; } = [];  // part-tagged HATCH regions
    public Dictionary<string, int> Ignored { get; } = [];
    public List<string> Warnings { get; } = [];
    public string Version { get; set; } = "";
    public string Units { get; set; } = "mm (assumed)";
    public int FlattenedZ { get; set; }
    public int Tilted { get; set; }
    /// <summary>
    /// Counts occurrences per reason, starting from zero.
    /// </summary>
    public void Skip(string why) => Ignored[why] = Ignored.GetValueOrDefault(why) + 1;
}
