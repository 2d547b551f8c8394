using ThermReport.Core.Thm;

namespace ThermReport.Core.Calc;

/// <summary>Bb-dimensioned quantities driven straight from the geometry — equivalent lengths (B.2) and flat
/// thickness behind a chain (B.1.2) — used by the WinCalc entry rows and by the Temperature Factor Method
/// data sheets.</summary>
public static class Dims
{
    /// <summary>
    /// Unit direction from a to b. A zero-length span divides by 1 instead of 0, so coincident
    /// points give (0, 0) rather than NaN.
    /// </summary>
    static (double X, double Y) Dir(Pt a, Pt b) { var dx = b.X - a.X; var dy = b.Y - a.Y; var L = Math.Sqrt(dx * dx + dy * dy); if (L == 0) L = 1; return (dx / L, dy / L); }

    /// <summary>Chain `bc-Part` polyline segments end-to-end (a frame's sides + head/sill) into separate
    /// polylines — a greedy union that does not assume the result encloses a closed area.</summary>
    static List<List<Pt>> Chain(IEnumerable<IReadOnlyList<Pt>> segments)
    {
        // Only each segment's two end points take part in matching; its interior vertices are
        // carried along into the chain.
        var ends = segments.Select(s => (A: s[0], B: s[s.Count - 1], P: s.ToList())).ToList();
        var chains = new List<List<Pt>>();
        while (ends.Count > 0)
        {
            // Seeds a chain from the last remaining segment. Each pass joins one abutting segment
            // onto either end of the chain and then rescans, until nothing is within 0.6 of either
            // end.
            var (_, _, p) = ends[^1]; ends.RemoveAt(ends.Count - 1); var poly = new List<Pt>(p); bool grew = true;
            while (grew) { grew = false; for (int i = 0; i < ends.Count; i++) { var (pa, pb, pp) = ends[i];
                // Order matters: the tail end is tried before the head. A segment touching both
                // ends (a closed loop) attaches at the tail, so the loop's first point appears
                // twice.
                if (Leg.Dist(pa, poly[^1]) < 0.6) { poly.AddRange(pp.Skip(1)); } else if (Leg.Dist(pb, poly[^1]) < 0.6) { poly.AddRange(Enumerable.Reverse(pp).Skip(1)); } else if (Leg.Dist(pb, poly[0]) < 0.6) { poly.InsertRange(0, pp.Take(pp.Count - 1)); } else if (Leg.Dist(pa, poly[0]) < 0.6) { poly.InsertRange(0, Enumerable.Reverse(pp).Take(pp.Count - 1)); } else continue;
                // Removing at i invalidates the loop index, so the scan breaks and restarts from
                // zero.
                ends.RemoveAt(i); grew = true; break; } }
            chains.Add(poly);
        }
        return chains;
    }

    /// <summary>Split a corner-chained frame (e.g. the glazing outline) into its straight individual
    /// pieces: whenever consecutive unit directions turn by more than <paramref name="angleTolDeg"/>, or fold
    /// back along themselves, a corner belongs between the two pieces — matches how the user draws a glazing
    /// outline as four single-segment `bc-Part`s that the tool merges into one.</summary>
    static List<(Pt A, Pt B)> StraightRuns(List<Pt> line, double angleTolDeg = 0.5)
    {
        var runs = new List<(Pt A, Pt B)>();
        int runStart = 0;   // first point index of the current run
        // A line with two points never enters the loop and yields a single run.
        for (int i = 1; i < line.Count - 1; i++)
        {
            // Measured from the run's start rather than the previous point, so many tiny turns
            // still add up past the tolerance and split the run.
            var d1 = Dir(line[runStart], line[i]);
            var d2 = Dir(line[i], line[i + 1]);
            double cross = d1.X * d2.Y - d1.Y * d2.X; double dot = d1.X * d2.X + d1.Y * d2.Y;
            // Asin of the cross product alone cannot tell 10° from 170°. The dot < 0 test below
            // catches those fold-backs.
            double angle = Math.Abs(Math.Asin(Math.Clamp(cross, -1, 1)) * 180 / Math.PI);
            if (angle > angleTolDeg || dot < 0) { runs.Add((line[runStart], line[i])); runStart = i; }
        }
        runs.Add((line[runStart], line[^1]));
        // Tolerance of 0.5 (drawing units, mm per the summaries). Corner splits can leave a
        // degenerate run at a shared vertex.
        return runs.Where(r => Leg.Dist(r.A, r.B) > 0.5).ToList();   // drop zero/near-zero-length runs
    }

    /// <summary>Individual straight <b>frame legs</b> from the model's <c>bc-Part</c> segments whose Uf tag
    /// contains <paramref name="tagWord"/> (case-insensitive) — e.g. <c>"Wall"</c> for the lowest
    /// floor/ceiling Bb5 chains and <c>"Window"</c> for the window Bb11 glazing outline. Each polyline
    /// segment that chains with a neighbour is first broken down into its own straight runs (see
    /// <see cref="StraightRuns"/>) — this is what makes a separately-drawn, corner-chained glazing outline
    /// re-detect cleanly as the four glass sides. Sub-mm runs are dropped; legs come longest first.</summary>
    public static List<Leg> Legs(ThmModel m, string tagWord) =>
        Chain(m.BcSegments.Where(s => s.UFactorTag.ToLowerInvariant().Contains(tagWord.ToLowerInvariant())).Select(s => s.Points))
            .SelectMany(l => StraightRuns(l).Select(r => new Leg { A = r.A, B = r.B }))
            .OrderByDescending(l => l.Length).ToList();

    /// <summary>Cut planes (adiabatic `bc-Part`s — the 2D cross-section cuts made on the floor, ceiling and
    /// every wall that meets this frame) chained just like frame legs: a cut plane is drawn as several
    /// separate adiabatic polylines, one per construction layer, which abut to form one continuous cut
    /// line. Same corner-splitting, so an L-shaped cut plane comes back as several straight legs, each a
    /// candidate reference edge for that leg's thickness (<see cref="ExtendedLength"/>).</summary>
    public static List<Leg> CutPlanes(ThmModel m) =>
        Chain(m.BcSegments.Where(s => s.Bc.ToLowerInvariant().StartsWith("adiabatic")).Select(s => s.Points))
            .SelectMany(l => StraightRuns(l).Select(r => new Leg { A = r.A, B = r.B }))
            .ToList();

    /// <summary>B.2 — the frame-side's thermal length in the section (cross-section) model: the frame leg's
    /// length extended out along its own line to wherever the nearest <i>other</i> leg's line crosses it just
    /// past its end (at most 500 mm further, otherwise its real length), so a wall/floor meeting the frame's
    /// surface adds the wall's thickness too.</summary>
    /// <param name="atCut">Whether the leg's endpoint <see cref="Leg.A"/> (<c>true</c>) or
    /// <see cref="Leg.B"/> (<c>false</c>) is the one — of the leg's two ends — that lies on a cut plane
    /// rather than the open exterior.</param>
    public static double ExtendedLength(Leg e, IEnumerable<Leg> otherFlanking, Func<Pt, bool> atCut)
    {
        // Decides which end extends: the line grows from the open end away from the cut, so t is
        // measured from the cut end.
        bool aAtCut = atCut(e.A);   // the leg's endpoint lying on a cut plane, not out in the open
        var cut = aAtCut ? e.A : e.B; var end = aAtCut ? e.B : e.A;
        double L0 = e.Length; var dir = Dir(cut, end);
        double best = double.NaN;
        foreach (var o in otherFlanking)
        {
            // Reference identity only. A value-equal copy of e in the list would hit the parallel
            // test and be skipped anyway.
            if (ReferenceEquals(o, e)) continue;
            double ex = o.B.X - o.A.X, ey = o.B.Y - o.A.Y;
            double denom = dir.X * ey - dir.Y * ex;
            // Tolerance scales with o's length, because denom carries that length (dir is unit,
            // o's vector is not).
            if (Math.Abs(denom) < 1e-6 * Math.Sqrt(ex * ex + ey * ey)) continue;   // parallel — an extended leg never lands on it
            // t is the distance from the cut end along dir to o's infinite line. Example: with L0
            // = 1200, a crossing at t = 1450 returns 1450.
            double t = ((o.A.X - cut.X) * ey - (o.A.Y - cut.Y) * ex) / denom;
            // A 1-unit slack lets a line crossing exactly at the leg's end (t ≈ L0) count.
            if (t < L0 - 1 || t > L0 + 500) continue;                              // behind the leg / far down its line — not the cut it abuts just past its end
            if (double.IsNaN(best) || Math.Abs(t - L0) < Math.Abs(best - L0)) best = t;
        }
        return double.IsNaN(best) ? L0 : best;
    }

    /// <summary>B.1.2 — flat glazing thickness: the perpendicular distance from a glazing outline's midpoint
    /// to the nearest exterior line running parallel to it. <c>null</c> when none found within
    /// <paramref name="maxMm"/>.</summary>
    public static double? ThicknessBehind(Leg leg, IEnumerable<Leg> exterior, double maxMm = 3000)
    {
        // Dir is unit, so the dot product with normal gives a true perpendicular distance in
        // drawing units.
        var dir = Dir(leg.A, leg.B); var normal = (X: -dir.Y, Y: dir.X);
        var mid = new Pt((leg.A.X + leg.B.X) / 2, (leg.A.Y + leg.B.Y) / 2);
        double? best = null;
        foreach (var e in exterior)
        {
            var ed = Dir(e.A, e.B);
            // Cross of two unit vectors is sin of the angle, so 0.01 allows about 0.57° of skew.
            // Antiparallel lines pass too.
            if (Math.Abs(dir.X * ed.Y - dir.Y * ed.X) > 0.01) continue;                                       // not parallel
            // Measured to e's infinite line. e need not overlap the midpoint's projection.
            double d = Math.Abs((e.A.X - mid.X) * normal.X + (e.A.Y - mid.Y) * normal.Y);                      // normal distance
            // d == 0 excludes a line collinear with the glazing edge itself.
            if (d <= 0 || d >= maxMm) continue;                                                                 // coincident or far away
            if (best is null || d < best) best = d;
        }
        return best;
    }
}
