using ThermReport.Core.Engine;

namespace ThermReport.Core.Drawing;

/// <summary>One material slab crossed by the 1-D line, in the line's order from the first boundary.</summary>
public sealed record CutLayer(string Material, double Mm, double Lambda);

/// <summary>
/// The layers and total resistance along the user's 1-D line, ready to use as a constituent of a project.
/// <c>Mm</c> is rounded to 0.01 mm. <c>OutsideFirst</c> is set when the boundary at the line's start is colder
/// than the one at its end. The stations are the same slabs in the same physical order either way (1-D
/// conduction), just described from the other end.
/// </summary>
public sealed record CutResult(double U, double Rsi, double Rse,
                               List<CutLayer> Layers, string Note, bool OutsideFirst = false)
{
    /// <summary>
    /// Example: Rsi 0.13 + 100 mm at λ 0.04 (2.5) + Rse 0.04 gives R 2.67 and U about 0.375.
    /// </summary>
    public double R => Rsi + Layers.Sum(l => l.Mm / 1000 / l.Lambda) + Rse;
    public string Summary => string.Join(" + ", Layers.Select(l => $"{l.Mm:0.#} mm {l.Material}"));
}

/// <summary>
/// Cut "in 1-D" anywhere there is a drawing: the user draws one straight line across the construction;
/// the layers it cuts through are the wall they want.
/// </summary>
public static class OneDFromDrawing
{
    /// <summary>
    /// Sample the drawing along the line: each crossing with a region becomes a slab, each boundary
    /// with its condition becomes R(si)/R(se). Air cavities are only taken when <c>allowCavity</c> is set
    /// and the drawing has been solved. Every region on the cut needs a material.
    /// </summary>
    public static CutResult Cut(DrawingDoc doc, double[] seg, out string why, bool allowCavity = false)
    {
        why = "";
        var a = new Vec(seg[0], seg[1]); var b = new Vec(seg[2], seg[3]); var d = b - a;
        double len = d.Len; if (len < 1e-6) { why = "the 1D line has no length"; return null; }
        var mid = (a + b) * 0.5; var n = new Vec(-d.Y / len, d.X / len);

        // Midline orientation: the probe must sit in material, whatever side "left" of the line's
        // direction is (the user doesn't know the surface's own handedness).
        int? Region(Vec at)
        {
            int? r = doc.HitTest(at);
            return r != null && !doc.Deleted[r.Value] ? r : null;
        }
        // Flip the normal so the probe walks into material; if neither side has any, the line
        // isn't on a face.
        if (Region(mid + n * 0.5) == null) n = n * -1;
        if (Region(mid + n * 0.5) == null)
        { why = "no material either side of the 1D line's middle: draw it on a face of the element"; return null; }

        var notes = new List<string>();
        double Rs(Vec at, double fallback, string side)
        {
            foreach (var (e, v0, v1) in doc.BoundaryEdges())
            {
                if (DistToSeg(at, doc.Net.V[v0], doc.Net.V[v1]) > 0.5) continue;
                var b = DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(e));
                // Adiabatic or zero-coefficient edges are skipped so 1/H never divides by zero;
                // the first qualifying edge within reach wins.
                if (!b.Adiabatic && b.H > 0) return 1 / b.H;
            }
            notes.Add($"no boundary condition on the {side} face at the cut: R{side[0]} {fallback:0.00} assumed");
            return fallback;
        }

        var hits = new List<(double t, int? region)>();   // region entered at t = hits[i].t (null = outside)
        var p0 = mid + n * 0.001; var start = Region(p0);
        if (start == null) { why = "the 1D line's middle isn't on a face of the element: draw it on the face"; return null; }
        // The probe starts 0.001 off the line, so the first slab is measured from there; hits[0]
        // at t = 0 anchors the first thickness.
        var inReg = start; double tIn = 0.001; hits.Add((0, start));
        // Walks outward in 0.5 steps up to 5000 from the line's middle; a slab thinner than one
        // step can be jumped over unseen.
        for (double t = 0.5; t <= 5000; t += 0.5)
        {
            var p = mid + n * t; var r = Region(p);
            if (r == inReg) { tIn = t; continue; }                          // still where it was: remember where we last were
            double lo = tIn, hi = t;
            // Bisection narrows the crossing to within 0.001, so a boundary position is accurate
            // to that before rounding to 0.01 mm.
            while (hi - lo > 1e-3)
            {
                double m = (lo + hi) / 2;
                if (Region(mid + n * m) == inReg) lo = m; else hi = m;
            }
            // hi is the first point known to be outside the old region, recorded as where the new
            // one starts.
            hits.Add((hi, r)); inReg = r; tIn = t;
            if (r == null) break;
        }
        // Reaching 5000 while still inside a region gives no far surface, so the cut is refused.
        if (inReg != null) { why = "the cut runs more than 5 m without coming out the other side"; return null; }

        var layers = new List<CutLayer>();
        for (int i = 0; i + 1 < hits.Count; i++)
        {
            // Every hit except the last enters a region, and the scan stops at the first exit, so
            // only the last entry is null and this Value is present for every slab.
            int r = hits[i].region.Value;
            // Slab thickness is the gap between consecutive entry positions in drawing units;
            // pieces under 0.01 are dropped, not merged.
            double mm = hits[i + 1].t - hits[i].t; if (mm < 0.01) continue;   // numerical sliver at a bend
            var name = doc.Material[r];
            if (name == null) { why = "a region on the cut has no material yet: paint it first"; return null; }
            var mat = Materials.Find(name);
            if (mat == null) { why = $"material \"{name}\" isn't in the library"; return null; }
            if (mat.Cavity != "" || name.StartsWith("frame cavity", StringComparison.OrdinalIgnoreCase))
            {
                // An air cavity counts as a slab only when the caller allows it, with the equivalent λ
                // the last solve found for its region.
                var ai = doc.LastRegions.IndexOf(r);
                if (!allowCavity) { why = $"the cut crosses an air cavity ({name}): draw the element and solve it (Draw it…) instead"; return null; }
                if (ai < 0 || ai >= doc.LastLambda.Count) { why = "solve the drawing first (the air cavity's equivalent λ comes from the solve)"; return null; }
                // Adjacent pieces of the same cavity merge into one slab keeping the λ of the
                // first piece.
                if (layers.Count > 0 && layers[^1].Material == name) layers[^1] = layers[^1] with { Mm = layers[^1].Mm + mm };
                else layers.Add(new CutLayer(name, Math.Round(mm, 2), doc.LastLambda[ai]));
            }
            else if (layers.Count > 0 && layers[^1].Material == name)                // same brick on either side of a line continuation
                layers[^1] = layers[^1] with { Mm = layers[^1].Mm + mm };
            else
                layers.Add(new CutLayer(name, Math.Round(mm, 2), mat.Lambda));
        }
        if (layers.Count == 0) { why = "nothing to cut through"; return null; }

        var qEnd = mid + n * hits[^1].t;
        // Rsi is looked up at the line's middle, where the probe starts; fallbacks 0.13 and 0.04
        // apply when no heat-exchanging condition lies within 0.5.
        double rsi = Rs(mid, 0.13, "si"), rse = Rs(qEnd, 0.04, "se");
        double rsiAt = rsi, rseAt = rse; bool outside = false;
        // The drawn line may start on the cold side: then the two surface resistances swap places
        // and the result is marked as described from the outside.
        {
            var bcMid = BcAt(doc, mid); var bcEnd = BcAt(doc, qEnd);
            // Only when both ends carry a condition and the start is colder are Rsi and Rse
            // swapped; otherwise the start is taken as inside.
            if (bcMid != null && bcEnd != null && bcMid.TempC < bcEnd.TempC) { (rseAt, rsiAt) = (rsi, rse); outside = true; }
        }
        var res = new CutResult(0, rsiAt, rseAt, layers, string.Join("; ", notes), outside);
        return res with { U = 1 / res.R };
    }

    static Bc BcAt(DrawingDoc doc, Vec p)                     // the boundary condition on the edge the point sits on
    {
        foreach (var (e, v0, v1) in doc.BoundaryEdges())
            if (DistToSeg(p, doc.Net.V[v0], doc.Net.V[v1]) <= 0.5 && doc.BcOf.TryGetValue(e, out var bc))
                return DrawingDoc.BcNamed(bc);
        return null;
    }

    static double DistToSeg(Vec p, Vec a, Vec b)              // distance from p to the segment a–b
    {
        var ab = b - a; double l2 = ab.X * ab.X + ab.Y * ab.Y;
        // A zero-length edge degenerates to a point, avoiding division by a zero squared length.
        if (l2 < 1e-12) return Vec.Dist(p, a);
        double t = Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / l2, 0, 1);
        return Vec.Dist(p, a + ab * t);
    }

    /// <summary>
    /// U from a solved drawing: the heat flow through the warm (interior) faces per kelvin between
    /// the warmest and the coldest boundary, per metre of warm face.
    /// </summary>
    public static double? UFromSolve(DrawingDoc doc, HeatResult r, out string why)
    {
        why = "";
        var bcs = r.FlowByBc.Keys.Select(DrawingDoc.BcNamed).Where(b => !b.Adiabatic).ToList();
        // 10 °C splits warm from cold; a solve without boundaries on both sides has no temperature
        // difference to divide by.
        if (!bcs.Any(b => b.TempC > 10) || !bcs.Any(b => b.TempC <= 10))
        { why = "set a warm (interior) and a cold (exterior) boundary before solving"; return null; }
        double tMax = bcs.Where(b => b.TempC > 10).Max(b => b.TempC), tMin = bcs.Where(b => b.TempC <= 10).Min(b => b.TempC);
        // q sums only the flow into warm boundaries, matching the warm-face length used as the
        // area.
        double q = r.FlowByBc.Where(kv => DrawingDoc.BcNamed(kv.Key).TempC > 10).Sum(kv => kv.Value);
        double area = 0;
        foreach (var (e, v0, v1) in doc.BoundaryEdges())
            if (doc.BcOf.TryGetValue(e, out var bc) && DrawingDoc.BcNamed(bc) is { Adiabatic: false } b && b.TempC > 10)
                area += Vec.Dist(doc.Net.V[v0], doc.Net.V[v1]) / 1000.0;   // W per metre of depth over an interior face = m²/m
        if (area <= 0) { why = "no interior face found"; return null; }
        return q / (tMax - tMin) / area;
    }
}
