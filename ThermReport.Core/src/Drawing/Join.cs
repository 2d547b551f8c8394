/*
 * Cleans a list of line and arc segments (an arc is given by its bulge) and turns it into traced
 * outlines. Endpoints within `weld` are unioned on a spatial grid and replaced by their centroid,
 * and zero-length and duplicate edges are dropped. The remaining stages then edit the shared `V`
 * and `E` lists in a fixed order: close gaps between open ends, snap or extend leftover ends onto
 * nearby edges and split those edges, merge collinear line chains, and peel dead-end branches.
 * Each later stage rebuilds adjacency from `E`, because the earlier stages change edges and vertex
 * positions.
 */
namespace ThermReport.Core.Drawing;

public static class Join
{
    /// <summary>
    /// `weld` is the distance at which points count as the same point. `gap` is the largest
    /// distance a free end may be moved or extended.
    /// </summary>
    public static JoinResult Run(IReadOnlyList<Seg> input, double weld = 1e-2, double gap = .5)
    {
        var r = new JoinResult { SegmentsIn = input.Count };
        // Point `2k` is the start of segment `k` and `2k+1` is its end; later `Find(2 * k)`
        // lookups rely on this layout.
        var P = new List<Vec>(input.Count * 2);
        foreach (var s in input)
        {
            P.Add(s.A); P.Add(s.B);
        }

        var parent = Enumerable.Range(0, P.Count).ToArray();

        // ——— weld endpoints (union-find over a grid) ———
        var grid0 = new Dictionary<(long, long), List<int>>();
        // The cell size equals `weld`, so any point within `weld` lies in one of the nine
        // neighbouring cells. A point is inserted only after it has been compared, so each pair is
        // tested once. Example: with `weld` 0.01, (0.015,0) in cell (1,0) and (0.006,0) in cell
        // (0,0) are 0.009 apart and get unioned.
        for (var i = 0; i < P.Count; i++)
        {
            var (gx, gy) = Cell(P[i], weld);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (grid0.TryGetValue((gx + dx, gy + dy), out var g))
                        foreach (var j in g)
                            if (Vec.Dist(P[i], P[j]) <= weld) parent[Find(i)] = Find(j);
            if (!grid0.TryGetValue((gx, gy), out var gg)) grid0[(gx, gy)] = gg = new();
            gg.Add(i);
        }

        // Sums the coordinates and the count per root, so each welded vertex is the centroid of
        // its group; for example (0,0) and (0.006,0) become (0.003,0).
        var wsum = new Dictionary<int, (double, double, int)>();
        for (var i = 0; i < P.Count; i++)
        {
            var cr = Find(i);
            var t = wsum.GetValueOrDefault(cr);
            wsum[cr] = (t.Item1 + P[i].X, t.Item2 + P[i].Y, t.Item3 + 1);
        }
        var remap = new Dictionary<int, int>();
        var V = new List<Vec>();
        foreach (var (cr, (sx, sy, n)) in wsum) { remap[cr] = V.Count; V.Add(new(sx / n, sy / n)); }
        for (var i = 0; i < P.Count; i++) if (Vec.Dist(P[i], V[remap[Find(i)]]) > 1e-12) r.EndsWelded++;

        var E = new List<Edge>();
        // The key is the unordered vertex pair plus the bulge, rounded to 1e-6. The bulge sign is
        // normalised to the direction from the lower index to the higher one, so an arc drawn in
        // both directions gives one key.
        var dupes = new HashSet<(int, int, long, string)>();
        for (var k = 0; k < input.Count; k++)
        {
            var s = input[k];
            var A = remap[Find(2 * k)]; var B = remap[Find(2 * k + 1)];
            // Both ends welded into the same vertex means the segment has collapsed to zero
            // length.
            if (A == B) { r.ZeroDropped++; continue; }
            var bulge = A < B ? s.Bulge : -s.Bulge;
            if (!dupes.Add((Math.Min(A, B), Math.Max(A, B), (long)Math.Round(bulge * 1e6), "")))
            {
                r.DuplicatesDropped++; continue;
            }
            E.Add(new(A, B, s.Bulge, s.Layer, s.Part));
        }

        var adj0 = Adjacency();

        // ——— close gaps between open ends ———
        var ends = Enumerable.Range(0, V.Count).Where(v => adj0[v].Count == 1).ToList();
        var pairs = new List<(double, int, int)>();
        var gridE = new Dictionary<(long, long), List<int>>();
        foreach (var v in ends)
        {
            var (gx, gy) = Cell(V[v], gap);
            if (!gridE.TryGetValue((gx, gy), out var gg)) gridE[(gx, gy)] = gg = new();
            gg.Add(v);
        }
        // Collects end pairs within `gap`. `w > v` keeps each pair once. The `OtherEnd` test skips
        // the two ends of one lone edge; since each end has degree 1, `adj0[v][0]` is its only
        // edge.
        foreach (var v in ends)
        {
            var (gx, gy) = Cell(V[v], gap);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (gridE.TryGetValue((gx + dx, gy + dy), out var g))
                        foreach (var w in g)
                            if (w > v && Vec.Dist(V[v], V[w]) <= gap && OtherEnd(E[adj0[v][0]], v) != w)
                                pairs.Add((Vec.Dist(V[v], V[w]), v, w));
        }
        var paired = new HashSet<int>();
        // Moves end `a` to the meeting point `M` and reattaches `nb`'s edge to `a`, which leaves
        // `nb` with no edges. `M` is the midpoint unless both edges are lines whose extensions
        // meet ahead of both ends within `gap`.
        void ext(int a, int nb)
        {
            paired.Add(a); paired.Add(nb);
            var ea = E[adj0[a][0]]; var eb = E[adj0[nb][0]];
            var M = (V[a] + V[nb]) * .5;
            if (!ea.IsArc && !eb.IsArc) // if this is a line to line intersect then this sets true value
            {
                var d1 = V[a] - V[OtherEnd(ea, a)]; var d2 = V[nb] - V[OtherEnd(eb, nb)];
                var den = Vec.Cross(d1, d2);
                if (Math.Abs(den) > 1e-9 * d1.Len * d2.Len)
                {
                    // Solves `V[a] + d1*q = V[nb] + d2*s`. Example: `a`=(0,0) coming from (-1,0),
                    // and `nb`=(0.3,0.3) coming from (0.3,1), meet at (0.3,0). That point is 0.3
                    // from each end, lies ahead of both, and so becomes `M`.
                    var q = Vec.Cross(V[nb] - V[a], d2) / den;
                    var int2 = V[a] + d1 * q;
                    if (Vec.Dot(int2 - V[a], d1) >= -1e-9 && Vec.Dot(int2 - V[nb], d2) >= -1e-9 &&
                        Vec.Dist(int2, V[a]) <= gap && Vec.Dist(int2, V[nb]) <= gap) 
                        M = int2;
                }
            }
            r.Fixes.Add((V[a], M)); r.Fixes.Add((V[nb], M));
            V[a] = M;
            var e = adj0[nb][0]; var ed = E[e];
            E[e] = ed.A == nb ? ed with { A = a } : ed with { B = a };
            r.GapsClosed++;
        }
        // Greedy shortest-first matching: each end is used in at most one pair.
        foreach (var (_, a, nb) in pairs.OrderBy(x => x.Item1))
        {
            if (paired.Contains(a) || paired.Contains(nb)) continue;
            ext(a, nb);
        }
        var adj1 = Adjacency();

        // ——— unmatched end to nearby edge ———
        var bmax = Math.Max(gap * 4, 2.0);
        var grid = new Dictionary<(long, long), List<int>>();
        for (var k = 0; k < E.Count; k++)
        {
            if (!E[k].Alive) continue;
            var (x0, y0, x1, y1) = Box(E[k], V);
            for (var gx = (long)Math.Floor((x0 - gap) / bmax); gx <= (long)Math.Floor((x1 + gap) / bmax); gx++)
                for (var gy = (long)Math.Floor((y0 - gap) / bmax); gy <= (long)Math.Floor((y1 + gap) / bmax); gy++)
                {
                    if (!grid.TryGetValue((gx, gy), out var g)) grid[(gx, gy)] = g = new();
                    g.Add(k);
                }
        }

        var onLine = new List<int>();
        // Endpoints still open after gap closing
        foreach (var v in Enumerable.Range(0, V.Count).Where(v => adj1[v].Count == 1).ToList())
        {
            var own = adj1[v][0];
            var cellV = ((long)Math.Floor(V[v].X / bmax), (long)Math.Floor(V[v].Y / bmax));
            if (!grid.TryGetValue(cellV, out var cand)) { r.OpenEnds.Add(V[v]); continue; }
            var bestD = double.MaxValue; var best = new Vec();
            foreach (var k in cand)
            {
                // The end's own edge and any edge already touching the vertex cannot be a target.
                if (k == own || !E[k].Alive || E[k].A == v || E[k].B == v) continue;
                var (q, t) = Nearest(E[k], V, V[v]);
                if (q < bestD) { bestD = q; best = t; }
            }
            // Within `weld`, the end is simply placed on the edge and queued for a split. Beyond
            // `gap`, it stays open.
            if (bestD <= weld) { r.EndsOnLine++; V[v] = best; onLine.Add(v); continue; }
            else if (bestD > gap) { r.OpenEnds.Add(V[v]); continue; }

            var target = best;
            // For a line, the code first tries a straight extension: `t >= 0` keeps it forward and
            // `u` in [0,1] keeps the hit on the other segment. The first hit found is taken;
            // otherwise the nearest point is used.
            if (!E[own].IsArc)
            { // extend along the own direction onto a line
                var d = V[v] - V[OtherEnd(E[own], v)];
                foreach (var k in cand)
                {
                    if (k == own || !E[k].Alive || E[k].IsArc) continue;
                    var A = V[E[k].A]; var B = V[E[k].B];
                    var den = Vec.Cross(d, B - A);
                    if (Math.Abs(den) < 1e-12) continue;
                    var t = Vec.Cross(A - V[v], B - A) / den;
                    var u = Vec.Cross(A - V[v], d) / den;
                    var q = V[v] + d * t;
                    if (t >= 0 && u >= -1e-9 && u <= 1 + 1e-9 && Vec.Dist(q, V[v]) <= gap)
                        { target = q; break; }
                }
            }
            r.Fixes.Add((V[v], target));
            V[v] = target;
            r.EndsToLine++;
            // If the target lands on an existing connected vertex, the own edge is reattached to
            // that vertex instead of splitting an edge, and `v` is left without edges.
            var self = Enumerable.Range(0, V.Count).Where(w => w != v && adj1[w].Count > 0 && Vec.Dist(V[w], target) <= weld)
                             .Select(w => (int?)w).FirstOrDefault();
            if (self is int sw)
            {
                E[own] = E[own].A == v ? E[own] with { A = sw } : E[own] with { B = sw };
                continue;
            }

            onLine.Add(v);
        }
        // Splits the nearest live edge that neither ends at nor near `v`, if it is within
        // 2×`weld`. The old edge keeps A→v and a new edge takes v→B. Edges appended here can be
        // split again by later vertices in `onLine`.
        foreach (var v in onLine)
        { // apply
            var (bk, bt) = (-1, double.MaxValue);
            for (var k = 0; k < E.Count; k++)
            {
                if (!E[k].Alive || E[k].A == v || E[k].B == v || Vec.Dist(V[E[k].A], V[v]) <= weld || Vec.Dist(V[E[k].B], V[v]) <= weld)
                    continue;
                var (q, _) = Nearest(E[k], V, V[v]);
                if (q < bt) { bk = k; bt = q; }
            }
            if (bk >= 0 && !(bt > weld * 2))
            {
                var f = E[bk];
                // Both halves get their bulge from `SubBulge`, which uses the edge's current
                // vertex positions.
                E[bk] = f with { B = v, Bulge = SubBulge(V[f.A], V[f.B], f.Bulge, V[v], true) };
                E.Add(f with { A = v, Bulge = SubBulge(V[f.A], V[f.B], f.Bulge, V[v], false) });
            }
        }

        // ——— conservative chain merge (degree‑2 joins) ———
        var changed = true;
        // Restarts after every merge because the adjacency becomes stale. A vertex is merged away
        // only when it joins two lines on the same layer and part, with different far ends, no
        // doubling back, and it sits within 0.001 of line p–q. Example: p(0,0), v(1,0.0005),
        // q(2,0) merges.
        while (changed)
        {
            changed = false;
            var adj = Adjacency(); // rebuild after edits
            for (var v = 0; v < V.Count; v++)
            {
                if (adj[v].Count != 2) continue;
                var (e1, e2) = (adj[v][0], adj[v][1]);
                var a = E[e1]; var b = E[e2];
                if (a.IsArc || b.IsArc || a.Layer != b.Layer || a.Part != b.Part) continue; // arcs are never merged
                var (p, q) = (OtherEnd(a, v), OtherEnd(b, v));
                if (p == q) continue;
                // Only merge if it is really collinear
                var d1 = V[v] - V[p]; var d2 = V[q] - V[v]; var d3 = V[q] - V[p];
                if (d3.Len < 1e-12 || Vec.Dot(d1, d2) <= 0) continue;
                if (Math.Abs(Vec.Cross(V[v] - V[p], d3)) / d3.Len <= .001)
                {
                    // `e1` now spans p→q and `e2` is killed, so `v` keeps no live edges.
                    E[e1] = a with { A = p, B = q, Bulge = 0 };
                    E[e2] = b with { Alive = false };
                    r.Merged++;
                    changed = true;
                    break;
                }
            }
        }

        // ——— dead‑end overhang (degree counting peel) ———
        var adjF = Adjacency();
        // Repeatedly removes the edge of a degree-1 vertex, which can expose a new degree-1
        // vertex; what survives are cycles and the paths between them. Stale stack entries are
        // skipped by the `deg` check.
        var deg = adjF.Select(a => a.Count).ToArray();
        var peeled = new bool[E.Count];
        var st = new Stack<int>(Enumerable.Range(0, V.Count).Where(v => deg[v] == 1));
        while (st.Count > 0)
        {
            var v = st.Pop();
            if (deg[v] != 1) continue;
            var e = adjF[v].First(x => !peeled[x]);
            peeled[e] = true; deg[v]--;
            var o = OtherEnd(E[e], v);
            if (--deg[o] == 1) st.Push(o);
        }

        // ——— emit traced outlines ———
        r.Overhangs = Enumerable.Range(0, E.Count).Where(k => E[k].Alive && peeled[k])
            .Select(k => new Seg(V[E[k].A], V[E[k].B], E[k].Bulge, E[k].Layer, E[k].Part)).ToList();
        var done = new bool[E.Count];
        // The first pass starts at ends and junctions, so open chains are traced whole. The second
        // pass covers edges left over, which lie on loops made only of degree-2 vertices.
        for (var v = 0; v < V.Count; v++)
        {
            if (adjF[v].Count == 2) continue;
            foreach (var s in adjF[v])
            {
                if (done[s]) continue;
                r.Outlines.Add(Trace(v, s));
            }
        }
        for (var k = 0; k < E.Count; k++)
        {
            if (E[k].Alive && !done[k]) r.Outlines.Add(Trace(E[k].A, k));
        }

        r.Segments = r.Outlines.SelectMany(o => o.Segs).ToList();

        return r;

        // Path halving: each step points a node at its grandparent.
        int Find(int i)
        {
            while (parent[i] != i) i = parent[i] = parent[parent[i]];
            return i;
        }

        // Lists, per vertex, the indices of live edges touching it.
        List<int>[] Adjacency()
        {
            var a = new List<int>[V.Count];
            for (var i = 0; i < V.Count; i++) a[i] = new();
            for (var k = 0; k < E.Count; k++)
            {
                if (!E[k].Alive) continue;
                a[E[k].A].Add(k);
                a[E[k].B].Add(k);
            }
            return a;
        }

        // Walks from `start` through degree-2 vertices and reverses segments so that each one runs
        // away from the current vertex. It stops at a junction, an end, or on returning to
        // `start`, and reports the outline as closed only when it returns to `start` with no
        // peeled edge.
        Outline Trace(int start, int k)
        {
            var segs = new List<Seg>();
            var closed = true;
            var cur = start;
            do
            {
                done[k] = true;
                if (peeled[k]) closed = false;
                var ed = E[k];
                var s = new Seg(V[ed.A], V[ed.B], ed.Bulge, ed.Layer, ed.Part);
                if (ed.A != cur) s = s.Reversed();
                segs.Add(s);
                cur = OtherEnd(ed, cur);
                if (cur == start || adjF[cur].Count != 2) break;
                k = adjF[cur][0] == k ? adjF[cur][1] : adjF[cur][0];
            } while (!done[k]);
            return new Outline(segs, closed && cur == start);
        }
    }

    private static int OtherEnd(Edge e, int v)
    {
        return e.A == v ? e.B : e.A;
    }

    /// <summary>
    /// Bulge is tan(sweep/4), so `d` is the sweep angle, `R` = L/(2|sin(d/2)|), and the centre is
    /// offset along the left normal. `s` is the sweep from `a` to `p` in the arc's own direction.
    /// Example: bulge 1 from (-1,0) to (1,0) gives centre (0,0); `p`=(0,-1) gives `s`=π/2, so both
    /// halves get tan(π/8)≈0.414.
    /// </summary>
    private static double SubBulge(Vec a, Vec b, double bulge, Vec p, bool first)
    {
        if (Math.Abs(bulge) < 1e-12) return 0;
        var d = 4 * Math.Atan(bulge);
        var L = Vec.Dist(a, b);
        var R = L / (2 * Math.Abs(Math.Sin(d / 2)));
        var perp = new Vec(-(b.Y - a.Y), b.X - a.X) * (1 / L);
        var cen = (a + b) * .5 + perp * (R * Math.Cos(d / 2) * Math.Sign(d));
        double ang(Vec q) => Math.Atan2(q.Y - cen.Y, q.X - cen.X);
        var s = ang(p) - ang(a);
        if (d > 0) { while (s < 0) s += 2 * Math.PI; }
        else { while (s > 0) s -= 2 * Math.PI; }
        return Math.Tan((first ? s : d - s) / 4);
    }

    /// <summary>
    /// Arcs are sampled with `Points(.05)` and boxed by their samples.
    /// </summary>
    private static (double minX, double minY, double maxX, double maxY) Box(Edge e, List<Vec> V)
    {
        var s = e.IsArc ? new Seg(V[e.A], V[e.B], e.Bulge, "", "").Points(.05) : [V[e.A], V[e.B]];
        return (s.Min(p => p.X), s.Min(p => p.Y), s.Max(p => p.X), s.Max(p => p.Y));
    }

    /// <summary>
    /// Arcs are approximated by a fine polyline; the point is projected onto each piece with
    /// clamping. The 1e-30 floor avoids dividing by zero on a zero-length piece.
    /// </summary>
    private static (double Dist, Vec Nearest) Nearest(Edge e, List<Vec> V, Vec p)
    {
        var pts = e.IsArc ? new Seg(V[e.A], V[e.B], e.Bulge, "", "").Points(5e-4) : [V[e.A], V[e.B]];
        var b = double.MaxValue; var t = new Vec();
        for (var i = 0; i + 1 < pts.Count; i++)
        {
            var d = pts[i + 1] - pts[i];
            var u = Math.Clamp(Vec.Dot(p - pts[i], d) / Math.Max(Vec.Dot(d, d), 1e-30), 0, 1);
            var q = pts[i] + d * u;
            var dd = Vec.Dist(p, q);
            if (dd < b) { b = dd; t = q; }
        }

        return (b, t);
    }

    /// <summary>
    /// `Math.Floor` maps negative coordinates to the right cell: -0.005 with `h`=0.01 gives -1, not
    /// 0.
    /// </summary>
    internal static (long, long) Cell(Vec p, double h) { return ((long)Math.Floor(p.X / h), (long)Math.Floor(p.Y / h)); }

    /// <summary>
    /// `A` and `B` index into `V`. Merged edges are marked dead rather than removed, so the edge
    /// indices held in adjacency lists stay valid.
    /// </summary>
    private sealed record Edge(int A, int B, double Bulge, string Layer, string Part, bool Alive = true)
    {
        public bool IsArc => Math.Abs(Bulge) > 1e-12;
    }
}
