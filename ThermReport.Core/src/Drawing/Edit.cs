using System;
using System.Collections.Generic;
using System.Linq;

namespace ThermReport.Core.Drawing;

/// <summary>The editor's tools: Trim, Extend, Fillet, Chamfer, Stretch, Array
/// and transforms. Pure geometry, no UI: each takes the picked lines and
/// returns a Change, the lines to take away and the lines to put instead, so
/// the caller can put it on the undo stack as one reversible step.</summary>
public static class Edit
{
    /// <summary>A reversible result: the lines to take away and the lines to put
    /// instead (already on DRAWN, or construction). Everything the editor does is this.</summary>
    public sealed record Change(List<Seg> Remove, List<Seg> Add, string What);

    /// <summary>The drawn line nearest to the click within tol, or null.</summary>
    public static Seg? Pick(DrawingDoc doc, Vec p, double tol)
    {
        Seg? best = null;
        double bestD = tol;
        foreach (var s in doc.SourceSegments())
        {
            double d = Geom.Dist(s, p);
            if (d < bestD) { bestD = d; best = s; }
        }
        return best;
    }

    /// <summary>The edges the trim/extend commands run against: the drawing's own
    /// lines (bar the one being edited) plus its XLINEs.</summary>
    private static IEnumerable<Seg> Edges(DrawingDoc doc, Seg except)
        => doc.SourceSegments().Where(s => s != except)
            .Concat(doc.XLines.Select(x => Geom.XLineSeg(x, 1e6)));

    /// <summary>A line to the construction layer if the lines it came from were
    /// construction ones, otherwise to DRAWN.</summary>
    private static string Lay(params Seg[] from)
        => from.All(x => x.Layer == Construction) ? Construction : "DRAWN";

    /// <summary>The layer of construction lines, drawn so things can be lined up
    /// against them.</summary>
    public const string Construction = "CONSTRUCTION";

    // A result goes on DRAWN with no part; a construction line stays construction.
    private static Seg Drawn(Seg s) =>
        s with { Layer = s.Layer == Construction ? Construction : "DRAWN", Part = "" };

    /// <summary>Trim: pick a line near the piece to cut; the piece between the
    /// nearest crossings either side of the pick goes, the rest of the line
    /// stays. If nothing crosses it it's taken away whole.</summary>
    public static Change Trim(DrawingDoc doc, Seg target, Vec pick)
    {
        double pick_t = Geom.Param(target, pick);
        double lo = 0.0, hi = 1.0;
        bool crossed = false;
        foreach (var other in Edges(doc, target))
            foreach (var (p, tOther, tHere) in Geom.Intersect(target, other))
                if (tOther is > 1e-7 and < 1 - 1e-7)
                {
                    crossed = true;
                    // lo and hi close in on the crossings nearest the pick from either side. They
                    // start at the target's ends, so with a crossing on one side only, the cut
                    // runs to the far end.
                    if (tOther < pick_t && tOther > lo) lo = tOther;
                    if (tOther > pick_t && tOther < hi) hi = tOther;
                }
        var added = new List<Seg>();
        if (crossed)
        {
            // A kept piece shorter than the tolerance is dropped, so cutting up to an end leaves
            // no sliver.
            if (lo > 1e-7) added.Add(Drawn(Geom.Sub(target, 0, lo)));
            if (hi < 1 - 1e-7) added.Add(Drawn(Geom.Sub(target, hi, 1)));
        }
        return new(new() { target }, added,
            crossed ? "Trimmed" : "Trimmed (nothing crossed it: removed the whole piece)");
    }

    /// <summary>Extend: pick a line near the end to grow; that end runs on along
    /// the line to the nearest edge ahead of it - a drawn line it actually
    /// meets there, or an XLINE.</summary>
    public static Change? Extend(DrawingDoc doc, Seg target, Vec pick, out string why)
    {
        why = null;
        if (target.IsArc) return ExtendArc(doc, target, pick, out why);
        bool atB = Vec.Dist(pick, target.B) <= Vec.Dist(pick, target.A);
        double bestT = double.MaxValue;
        foreach (var other in Edges(doc, target))
            foreach (var (p, tOther) in Geom.CrossInfinite(target, other))
            {
                // A drawn edge counts only where the infinite-line crossing lies on that edge.
                // XLINEs come in as very long segments and are taken wherever they cross.
                if (other.Layer != "XLINE" && Geom.Dist(other, p) > 1e-6) continue;  // misses the drawn edge
                // A hit at or behind the picked end is skipped, so a line already touching the
                // edge gives no extension.
                if (atB ? tOther <= 1 + 1e-7 : tOther >= -1e-7) continue;            // wrong way (or already there)
                // The gap is measured in target lengths beyond the picked end. Past B that is
                // tOther-1; before A it is -tOther.
                double gap = atB ? tOther - 1 : -tOther;                             // start of target is t = 0
                if (gap < bestT) bestT = gap;
            }
        if (bestT == double.MaxValue) { why = "Nothing to extend to in that direction"; return null; }
        var d = target.B - target.A;
        // bestT is a fraction of the target's own length, so B moves by d * bestT. Example: A=(0,0),
        // B=(10,0), an edge meeting the line at x=14 gives tOther=1.4, bestT=0.4, B=(14,0).
        Seg grown = atB ? target with { B = target.B + d * bestT }
                        : target with { A = target.A - d * bestT };
        return new(new() { target }, new() { Drawn(grown) },
            $"Extended by {d.Len * bestT:0.##} mm");
    }

    /// <summary>Fillet: pick a line then another, give a radius. The lines meet
    /// (extended to meet if need be) at a corner; the corner is replaced by an
    /// arc exactly tangent to both at the set-back distance, or by a plain
    /// corner at radius 0. Nearly parallel lines and radii that don't fit
    /// between the corner and both ends are refused, saying why.</summary>
    public static Change? Fillet(Seg l1, Vec p1, Seg l2, Vec p2, double r, out string why)
    {
        why = null;
        // An arc in either pick goes to the arc fillets.
        if (l1.IsArc && !l2.IsArc) return FilletLineArc(l2, p2, l1, p1, r, out why);
        if (!l1.IsArc && l2.IsArc) return FilletLineArc(l1, p1, l2, p2, r, out why);
        if (l1.IsArc && l2.IsArc) return FilletArcArc(l1, p1, l2, p2, r, out why);
        if (l1 == l2) { why = "Pick two different lines"; return null; }
        var xs = Geom.CrossInfinite(l1, l2);
        if (xs.Count == 0) { why = "Those lines are parallel"; return null; }
        var X = xs[0].p;
        // Of each line keep the end on the side of the crossing that was picked.
        Vec Keep(Seg l, Vec pick) { var dir = pick - X; return Vec.Dot(l.A - X, dir) >= Vec.Dot(l.B - X, dir) ? l.A : l.B; }
        var P = Keep(l1, p1);
        var Q = Keep(l2, p2);
        double r1 = Vec.Dist(P, X), r2 = Vec.Dist(Q, X);
        // A kept end sitting on the crossing leaves nothing to round or cut, so the pick is
        // refused.
        if (r1 < 1e-9 || r2 < 1e-9) { why = "Pick each line on the part to keep"; return null; }
        var U1 = (P - X) * (1 / r1);
        var U2 = (Q - X) * (1 / r2);
        if (r <= 1e-9)
            return new(new() { l1, l2 }, new() {
                Drawn(l1 with { A = P, B = X, Bulge = 0 }),
                Drawn(l2 with { A = X, B = Q, Bulge = 0 }) },
                "Corner (fillet radius 0)");
        double angle = Math.Acos(Math.Clamp(Vec.Dot(U1, U2), -1, 1));
        if (angle < 1e-6 || angle > Math.PI - 1e-6)
        {
            why = "Those lines are in line: nothing to round";
            return null;
        }
        // The set-back from the corner to each tangent point is r / tan(angle/2). Example: at a
        // right angle with r=5, back=5, so both lines must be at least 5 long from the corner.
        double back = r / Math.Tan(angle / 2.0);
        if (back > r1 + 1e-9 || back > r2 + 1e-9)
        {
            why = $"Radius {r:0.##} mm is too big for those lines";
            return null;
        }
        var T1 = X + U1 * back;
        var T2 = X + U2 * back;
        // The arc runs from T1 to T2, turning PI - angle, with its bulge to the
        // side the corner turns to.
        double minor = Math.PI - angle;
        // The sign of the cross product gives the way the corner turns, and the bulge sign follows
        // it.
        bool left = Vec.Cross(X - T1, T2 - X) > 0;
        var fillet = new Seg(T1, T2, Math.Tan(minor / 4) * (left ? 1 : -1), Lay(l1, l2), "");
        return new(new() { l1, l2 }, new() {
            Drawn(l1 with { A = P, B = T1, Bulge = 0 }),
            fillet,
            Drawn(l2 with { A = T2, B = Q, Bulge = 0 }) },
            $"Fillet radius {r:0.##} mm");
    }

    /// <summary>Chamfer: pick a line then another, give two set-back distances.
    /// Like a fillet but the corner is a straight cut across, with the first
    /// distance measured along the first line and the second along the other.</summary>
    public static Change? Chamfer(Seg l1, Vec p1, Seg l2, Vec p2, double d1, double d2, out string why)
    {
        why = null;
        if (l1.IsArc || l2.IsArc) { why = "Chamfer works on two straight lines"; return null; }
        if (l1 == l2) { why = "Pick two different lines"; return null; }
        var xs = Geom.CrossInfinite(l1, l2);
        if (xs.Count == 0) { why = "Those lines are parallel"; return null; }
        var X = xs[0].p;
        Vec Keep(Seg l, Vec pick) { var dir = pick - X; return Vec.Dot(l.A - X, dir) >= Vec.Dot(l.B - X, dir) ? l.A : l.B; }
        var P = Keep(l1, p1);
        var Q = Keep(l2, p2);
        double r1 = Vec.Dist(P, X), r2 = Vec.Dist(Q, X);
        if (r1 < 1e-9 || r2 < 1e-9) { why = "Pick each line on the part to keep"; return null; }
        if (d1 > r1 + 1e-9 || d2 > r2 + 1e-9)
        {
            why = "The chamfer is longer than the lines";
            return null;
        }
        // Each cut point sits d along its line from the crossing. Example: d1=3 on a kept length
        // r1=10 puts A1 at 30% of the way toward P.
        var A1 = X + (P - X) * (d1 / r1);
        var A2 = X + (Q - X) * (d2 / r2);
        var added = new List<Seg> {
            Drawn(l1 with { A = P, B = A1, Bulge = 0 }),
            Drawn(l2 with { A = A2, B = Q, Bulge = 0 }) };
        // With both distances 0 the cut points meet at the crossing and no zero-length line is
        // added.
        if (Vec.Dist(A1, A2) > 1e-9)
            added.Add(new Seg(A1, A2, 0, Lay(l1, l2), ""));
        return new(new() { l1, l2 }, added,
            $"Chamfer {d1:0.##} × {d2:0.##} mm");
    }

    /// <summary>Extend an arc: pick it near the end to grow; it runs on round its
    /// own centre to the nearest edge ahead of that end, short of closing the
    /// circle. An arc that ends up past a semicircle is put in as two pieces.</summary>
    public static Change? ExtendArc(DrawingDoc doc, Seg arc, Vec pick, out string why)
    {
        var (c, r, startA, sweep) = Geom.Arc(arc);
        Vec P(double a) => c + new Vec(Math.Cos(a), Math.Sin(a)) * r;
        why = null;
        bool atB = Vec.Dist(pick, arc.B) <= Vec.Dist(pick, arc.A);
        // full is one whole turn in arc-length units: a quarter-circle arc gives full=4. A
        // crossing at t lies (t-1) sweeps past B, or (full-t) sweeps before A.
        double full = 2 * Math.PI / Math.Abs(sweep);
        double best = double.MaxValue;
        foreach (var other in Edges(doc, arc))
            foreach (var (p, _) in Geom.CrossInfinite(arc, other))
            {
                if (other.Layer != "XLINE" && Geom.Dist(other, p) > 1e-6) continue;
                // This keeps only points on the arc's own circle, with the tolerance scaled by the
                // radius.
                if (Math.Abs(Vec.Dist(p, c) - r) > 1e-6 * Math.Max(1, r)) continue;
                double a = Math.Atan2(p.Y - c.Y, p.X - c.X) - startA;
                // The angle is wrapped into one turn in the arc's own direction, so t starts at 0
                // at A and increases along the sweep.
                if (sweep > 0) { while (a < 0) a += 2 * Math.PI; while (a >= 2 * Math.PI) a -= 2 * Math.PI; }
                else { while (a > 0) a -= 2 * Math.PI; while (a <= -2 * Math.PI) a += 2 * Math.PI; }
                double t = a / sweep;       // intersection in extended-arc parameters
                // Hits already on the arc, or back at its start after a full turn, give no
                // extension.
                if (t <= 1 + 1e-7 || t >= full - 1e-7) continue;   // on the arc already, or back at its start
                double gap = atB ? t - 1 : full - t;
                if (gap < best) best = gap;
            }
        if (best == double.MaxValue) { why = "Nothing to extend to along that arc"; return null; }
        double newSweep = sweep * (1 + best);
        if (Math.Abs(newSweep) >= 2 * Math.PI - 1e-6) { why = "That would close the circle"; return null; }
        // When growing at A, the start angle moves back by the extra sweep, and B stays fixed.
        double from = atB ? startA : startA - sweep * best;
        // Past a semicircle the sweep is split in halves. Each half keeps a bulge of at most
        // tan(PI/4) = 1.
        int pieces = Math.Abs(newSweep) > Math.PI ? 2 : 1;   // keep each piece short of a semicircle
        var added = new List<Seg>();
        for (int i = 0; i < pieces; i++)
        {
            double a0 = from + newSweep * i / pieces, a1 = from + newSweep * (i + 1) / pieces;
            // The fixed end reuses its exact stored point, not a recomputed one, so it still meets
            // the lines it touched.
            var A = i == 0 ? (atB ? arc.A : P(a0)) : P(a0);
            var B = i == pieces - 1 ? (atB ? P(a1) : arc.B) : P(a1);
            added.Add(new Seg(A, B, Math.Tan((a1 - a0) / 4), Lay(arc), ""));
        }
        return new(new() { arc }, added,
            $"Extended the arc by {Math.Abs(sweep * best) * 180 / Math.PI:0.#}°");
    }

    /// <summary>Fillet between a line and an arc: pick both; a circle of radius r
    /// tangent to both is centred r off the line and r outside or inside the
    /// arc, the one nearest the picks. The line end is the foot of the
    /// perpendicular from that centre to the line; the arc is cut back to
    /// its tangency point.</summary>
    public static Change? FilletLineArc(Seg line, Vec pl, Seg arc, Vec pa, double r, out string why)
    {
        why = null;
        if (r <= 1e-9) { why = "A line and an arc need a radius above 0"; return null; }
        var (C, R, startA, sweep) = Geom.Arc(arc);

        // Candidate fillet centres: at distance r from the line, and from the arc.
        var d = line.B - line.A;
        var normal = new Vec(-d.Y, d.X) * (1 / d.Len);
        var candidates = new List<Vec>();
        foreach (double side in new[] { 1.0, -1.0 })
        {
            var lineOff = line.A + normal * (r * side);          // a point on the offset line
            // Tangent outside the arc puts the centre at R+r from C, and tangent inside puts it at
            // |R-r|. Both sides of the line are tried, giving up to eight candidates.
            foreach (double ra in new[] { R + r, Math.Abs(R - r) })
            {
                if (ra < 1e-9) continue;
                foreach (var (p, _) in Geom.LineCircle(lineOff, lineOff + d, C, ra))
                    candidates.Add(p);
            }
        }
        if (candidates.Count == 0) { why = $"No fillet of radius {r:0.##} mm fits there"; return null; }

        // Of all the tangent circles, the one nearest the midpoint of the two picks is chosen.
        Vec target = (pl + pa) * 0.5;
        var F = candidates.MinBy(p => Vec.Dist(p, target));
        var T1 = line.A + d * (Vec.Dot(F - line.A, d) / Vec.Dot(d, d));     // foot on the line
        // The tangency point on the arc lies on the line from the arc's centre through the fillet
        // centre, at distance R.
        var T2 = C + (F - C) * (R / Vec.Dist(F, C));                        // on the arc
        double tA = Vec.Dot(T1 - line.A, d) / Vec.Dot(d, d);
        if (tA < -1e-7 || tA > 1 + 1e-7) { why = "The fillet would land beyond the line: extend it first"; return null; }
        double t1 = Geom.Param(arc, T2);
        // Param lands at a point that is not T2 when T2 lies off the drawn part of the arc, so
        // this mismatch rejects the fillet.
        if (Vec.Dist(Geom.At(arc, t1), T2) > 1e-6) { why = "The fillet would land beyond the arc: extend it first"; return null; }

        // The line keeps the end that was picked; the arc keeps the end that was
        // picked - the middle goes.
        var lineKeep = Vec.Dot(pl - T1, d) >= 0 ? line with { A = T1, Bulge = 0 } : line with { B = T1, Bulge = 0 };
        // The arc keeps the part on the pick's side of the tangency point.
        var arcKeep = Geom.Param(arc, pa) >= t1 ? Geom.Sub(arc, t1, 1.0) : Geom.Sub(arc, 0.0, t1);
        // The turn is taken as the signed angle from T1 to T2 about F, wrapped into (-PI, PI], so
        // the fillet is always the shorter way round.
        double turn = Math.Atan2(T2.Y - F.Y, T2.X - F.X) - Math.Atan2(T1.Y - F.Y, T1.X - F.X);
        while (turn > Math.PI) turn -= 2 * Math.PI;
        while (turn <= -Math.PI) turn += 2 * Math.PI;
        var fillet = new Seg(T1, T2, Math.Tan(turn / 4), Lay(line, arc), "");
        var added = new List<Seg> { Drawn(lineKeep), Drawn(arcKeep), fillet };
        return new(new() { line, arc }, added, $"Fillet radius {r:0.##} mm (line to arc)");
    }

    /// <summary>Fillet between two arcs: a fillet circle centre is r outside or
    /// inside each; each arc is cut back to its tangency point on the picked side.</summary>
    public static Change? FilletArcArc(Seg a1, Vec p1, Seg a2, Vec p2, double r, out string why)
    {
        why = null;
        if (r <= 1e-9) { why = "Two arcs need a radius above 0"; return null; }
        if (a1 == a2) { why = "Pick two different arcs"; return null; }
        var (c1, r1, _, _) = Geom.Arc(a1);
        var (c2, r2, _, _) = Geom.Arc(a2);
        var candidates = new List<Vec>();
        // Each arc allows an outer (r+ri) or inner (|ri-r|) tangent circle. The four pairs are
        // intersected to find possible centres.
        foreach (double ra in new[] { r1 + r, Math.Abs(r1 - r) })
            foreach (double rb in new[] { r2 + r, Math.Abs(r2 - r) })
                candidates.AddRange(Geom.CircleCircle(c1, ra, c2, rb));
        if (candidates.Count == 0) { why = $"No fillet of radius {r:0.##} mm fits between those arcs"; return null; }
        Vec target = (p1 + p2) * 0.5;
        var F = candidates.MinBy(p => Vec.Dist(p, target));
        var T1 = c1 + (F - c1) * (r1 / Vec.Dist(F, c1));
        var T2 = c2 + (F - c2) * (r2 / Vec.Dist(F, c2));
        double t1 = Geom.Param(a1, T1), t2 = Geom.Param(a2, T2);
        if (Vec.Dist(Geom.At(a1, t1), T1) > 1e-6 || Vec.Dist(Geom.At(a2, t2), T2) > 1e-6)
        { why = "The fillet would land beyond an arc: extend it first"; return null; }

        var keep1 = Geom.Param(a1, p1) >= t1 ? Geom.Sub(a1, t1, 1.0) : Geom.Sub(a1, 0.0, t1);
        var keep2 = Geom.Param(a2, p2) >= t2 ? Geom.Sub(a2, t2, 1.0) : Geom.Sub(a2, 0.0, t2);
        double turn = Math.Atan2(T2.Y - F.Y, T2.X - F.X) - Math.Atan2(T1.Y - F.Y, T1.X - F.X);
        while (turn > Math.PI) turn -= 2 * Math.PI;
        while (turn <= -Math.PI) turn += 2 * Math.PI;
        var fillet = new Seg(T1, T2, Math.Tan(turn / 4), Lay(a1, a2), "");
        var removed = new List<Seg> { a1, a2 };
        var added = new List<Seg> { Drawn(keep1), Drawn(keep2), fillet };
        return new(removed, added, $"Fillet radius {r:0.##} mm (arc to arc)");
    }

    /// <summary>Stretch: every selected line with an end inside the box has that
    /// end (or both) moved by d, as one undo step; lines with neither end
    /// inside the box aren't touched.</summary>
    public static Change Stretch(IEnumerable<Seg> selection, Vec boxMin, Vec boxMax, Vec d)
    {
        // The box test includes the edges, with a small tolerance, so ends lying exactly on the
        // box border are moved.
        bool In(Vec p) => p.X >= boxMin.X - 1e-9 && p.X <= boxMax.X + 1e-9 && p.Y >= boxMin.Y - 1e-9 && p.Y <= boxMax.Y + 1e-9;
        var remove = new List<Seg>();
        var add = new List<Seg>();
        foreach (var s in selection)
        {
            bool a = In(s.A), b = In(s.B);
            if (!a && !b) continue;        // outside the box: doesn't move
            remove.Add(s);
            // With both ends inside the box the whole line moves. With one end inside, only that
            // end moves and the line stretches.
            add.Add(Drawn(s with { A = a ? s.A + d : s.A, B = b ? s.B + d : s.B }));
        }
        return new(remove, add, $"Stretched {remove.Count} object{(remove.Count == 1 ? "" : "s")} by ({d.X:0.##}, {d.Y:0.##}) mm");
    }

    /// <summary>Array: copies of the selection in a rows × cols grid, rowSpacing
    /// and colSpacing apart. The originals stay where they are; only the copies
    /// are added.</summary>
    public static Change Array(IEnumerable<Seg> selection, int rows, int cols, double rowSpacing, double colSpacing)
    {
        var sel = selection.ToList();
        var added = new List<Seg>();
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                // Cell (0,0) is the original itself, so it is not copied. rows or cols of 0 or
                // less give no copies.
                if (r == 0 && c == 0) continue;
                var d = new Vec(c * colSpacing, r * rowSpacing);
                added.AddRange(sel.Select(s => Drawn(Geom.Move(s, d))));
            }
        return new(new(), added, $"Array {rows} × {cols} ({added.Count} copies of lines)");
    }

    /// <summary>A line scaled by factor k about a fixed point (both ends).</summary>
    public static Seg Scale(Seg s, Vec about, double k) =>
        s with { A = about + (s.A - about) * k, B = about + (s.B - about) * k };

    /// <summary>A selection mapped line by line through an edit: the inputs stay
    /// if keepOriginals is set (a copy), otherwise they go, and the results
    /// are DRAWN (construction lines stay construction).</summary>
    public static Change Transform(IEnumerable<Seg> selection, Func<Seg, Seg> f, bool keepOriginals, string what)
    {
        var olds = selection.ToList();
        // With keepOriginals nothing is removed, so the result is a copy made as one undoable
        // step.
        return new Change(keepOriginals ? new() : olds,
            olds.Select(s => Drawn(f(s))).ToList(), what);
    }
}
