/*
 * Turns a set of drawn segments into a planar graph of vertices, edges and closed regions. Build
 * takes the points each segment yields for the given sag and welds coincident ones. It snaps
 * vertices onto nearby edges of other parts, splits crossings, drops dangling and one-sided edges,
 * traces faces, bridges holes and merges thin slivers. Rebuild renumbers vertices, so indices from
 * one stage are not valid after the next Rebuild. Simplify takes a Build result and applies
 * merging, Douglas–Peucker straightening, spike removal and wedge folding in up to six rounds,
 * then repeats the hole and sliver steps; LabelParts assigns the Part labels Build uses, and every
 * stage adds to a shared NetworkResult.
 */
using SkiaSharp;

namespace ThermReport.Core.Drawing;

/// <summary>Построение графа из набора штриховых «перьев».</summary>
public static class Network
{
    /// <summary>Склеивает штрихи в граф, разбирает на грани, режет выступы и пережабы.</summary>
    public static NetworkResult Build(
        IEnumerable<Seg> segs, double overlap = 0.5, double sag = 0.01,
        double snap = 0.005, double sliverMm = 0.05)
    {
        var r = new NetworkResult();
        var pos = new List<Vec>();
        var edges = new List<(int, int)>();
        // Weld radius 1e-6: points from different segments closer than this become one vertex,
        // which is how segments sharing an end get connected.
        var grid = new PointIndex(1e-6);

        foreach (var s in segs)
        {
            var p = s.Points(sag);
            // Each consecutive pair of a segment's points becomes an edge; a pair that welds to
            // one vertex is skipped, so no self-loop enters.
            for (var i = 0; i + 1 < p.Count; i++)
            {
                int a = grid.Get(p[i], pos), b = grid.Get(p[i + 1], pos);
                if (a != b) edges.Add((a, b));
            }
        }
        // Drops repeated undirected edges where two segments retrace the same stretch.
        edges = Dedupe(edges, out _);

        // пары вершин, которым связь не разрешена: одна жила одного блока — нельзя
        var partOf = new Dictionary<int, HashSet<string>>();
        // Each vertex collects the Part label of every segment that passes through it, and Get
        // finds the vertices created above for the same points. Skip is true when two vertices
        // share any label, which stops Average from snapping a part onto its own edges.
        foreach (var s in segs) foreach (var p in s.Points(sag))
        {
            var i = grid.Get(p, pos);
            if (!partOf.TryGetValue(i, out var h)) partOf[i] = h = new HashSet<string>();
            h.Add(s.Part);
        }
        bool Skip(int u, int v) =>
            partOf.TryGetValue(u, out var a) && partOf.TryGetValue(v, out var b) && a.Overlaps(b);

        // пересечения режем до фиксированной точки, не более четырёх проходов
        void CutCrossings()
        {
            // Each pass creates new vertices, and Rebuild can move points so edges cross again;
            // splitting repeats until nothing is found or four passes are done.
            for (var pass = 0; pass < 4; pass++)
            {
                var more = SplitCrossings(pos, edges, snap);
                if (more.Count == 0) break;
                // A proper crossing adds one entry to each of its two edges, hence the halving.
                r.Crossings += more.Sum(f => f.Value.Count) / 2;
                (pos, edges) = Rebuild(pos, ApplySplits(edges, more), snap, r);
            }
        }

        (pos, edges) = Average(pos, edges, overlap, snap, (v, a) => Skip(v, a), r);
        CutCrossings();
        // Peel removes dangling branches first, so Untail only sees edges that lie on or between
        // cycles.
        edges = Peel(pos.Count, edges);
        edges = Untail(pos, edges, r);
        // Faces is traced after Peel and Untail, so every edge left has two different traced faces
        // on its sides.
        var faces = Faces(pos, edges);
        (pos, edges, faces) = CutHoles(pos, edges, faces, snap, snap, r);
        (edges, faces) = MergeSlivers(pos, edges, faces, sliverMm, r);
        r.V = pos; r.E = edges; r.Regions = faces;
        return r;
    }

    // ---------- усреднение ----------

    private static (List<Vec>, List<(int a, int b)>) Average(
        List<Vec> pos, List<(int a, int b)> edges, double tol, double snap,
        Func<int, int, bool> skip, NetworkResult r)
    {
        double eps = tol;
        // The size is only a starting guess; Find grows the array when projection vertices
        // appended below get indices past it.
        var uf = new UnionFind(pos.Count * 3 + 16);
        // Starts as a copy of the input; projected points are appended, so original indices stay
        // valid.
        var outPos = new List<Vec>(pos);
        // Edge index mapped to the new points placed on it, each with its parameter along the
        // edge.
        var onEdge = new Dictionary<int, List<(double t, int p)>>();

        // Cells are at least twice eps and every edge is padded by eps, so an edge within eps of a
        // vertex is always registered in the vertex's own cell and only that cell is searched.
        double h = Math.Max(eps * 2, 1.0);          // сетка по рёбрам вместо перебора всех пар вершин
        var bucket = EdgeGrid(edges, pos, h, eps);
        for (var p = 0; p < pos.Count; p++)
        {
            // Only an edge strictly closer than eps can win; edges touching the vertex, or ending
            // in a vertex of the same part, are ignored.
            var best = eps;
            int bk = -1; double bt = 0;
            var cell = Cell(pos[p], h);
            if (bucket.TryGetValue(cell, out var near))
                foreach (var k in near)
                {
                    var (u, v) = edges[k];
                    if (u == p || v == p || skip(p, u) || skip(p, v)) continue;
                    var (d, t) = Project(pos[p], pos[u], pos[v]);
                    if (d < best) { best = d; bk = k; bt = t; }
                }
            if (bk < 0) continue;

            var (x, y) = edges[bk];
            // Example with overlap 0.5: vertex (0,0.3) and edge (-1,0)-(1,0) give d 0.3, t 0.5, q
            // (0,0). q is 1 from both ends, more than max(0.005, 0.025), so a new vertex is added
            // at q, joined with the vertex, and both end up at the mean (0,0.15).
            var q = pos[x] + (pos[y] - pos[x]) * bt;
            // совпавшее с уже существующим концом — просто объединяем, новый узел ни к чему
            if (Vec.Dist(q, pos[x]) <= Math.Max(snap, eps * 0.05)) uf.Union(p, x);
            else if (Vec.Dist(q, pos[y]) <= Math.Max(snap, eps * 0.05)) uf.Union(p, y);
            else
            {
                // The projection becomes a vertex recorded on edge bk, so that edge is split there
                // below; p joins it rather than either end.
                int id = outPos.Count; outPos.Add(q);
                if (!onEdge.TryGetValue(bk, out var l)) onEdge[bk] = l = new();
                l.Add((bt, id));
                uf.Union(p, id);
                r.PointsAdded++;
            }
        }

        // Every cluster is replaced by the mean of its members, original vertices and projection
        // points alike.
        var agg = new Dictionary<int, (double sx, double sy, int n)>();
        for (var i = 0; i < outPos.Count; i++)
        {
            var root = uf.Find(i);
            var (sx, sy, n) = agg.GetValueOrDefault(root);
            agg[root] = (sx + outPos[i].X, sy + outPos[i].Y, n + 1);
        }
        var newPos = new Vec[outPos.Count];
        for (var i = 0; i < outPos.Count; i++)
        {
            var (sx, sy, n) = agg[uf.Find(i)];
            newPos[i] = new Vec(sx / n, sy / n);
            // The statistics cover only input vertices that actually joined a cluster.
            if (i < pos.Count && n > 1)
            {
                r.PointsAveraged++;
                var mv = Vec.Dist(outPos[i], newPos[i]);
                if (mv > r.MaxMove) r.MaxMove = mv;
                if (mv > 1e-9) r.Moves.Add((outPos[i], newPos[i]));
            }
        }

        // Each edge is rebuilt as a chain through its projection points in increasing t, so a
        // vertex snapped onto an edge splits it there.
        var ne = new List<(int, int)>();
        for (var k = 0; k < edges.Count; k++)
        {
            var chain = new List<int> { edges[k].Item1 };
            if (onEdge.TryGetValue(k, out var l))
                chain.AddRange(l.OrderBy(x => x.t).Select(x => x.p));
            chain.Add(edges[k].Item2);
            for (var i = 0; i + 1 < chain.Count; i++) ne.Add((chain[i], chain[i + 1]));
        }
        // Rebuild welds points that averaging brought within snap, drops unused vertices and
        // duplicate edges, and renumbers everything.
        return Rebuild(newPos.ToList(), ne, snap, r);
    }

    // ---------- слияние слоёв у выступов ----------

    /// <summary>Если у мелкой грани откольная сторона длиннее грани — накладку не сделать.
    /// Сдвигаем ребро до соседа, объединяя слой с полосой.</summary>
    private static (List<(int, int)>, List<Region>) MergeSlivers(
        List<Vec> pos, List<(int, int)> edges, List<Region> faces, double sliverMm, NetworkResult r)
    {
        // Up to six passes, since a merge changes neighbouring faces and can leave new thin ones.
        for (var pass = 0; pass < 6; pass++)
        {
            // Thickness is read from each Region; faces with holes are never merged here.
            var sliv = faces.Where(f => f.Thickness < sliverMm && f.Holes.Count == 0).ToList();
            if (sliv.Count == 0) break;

            // сколько граней окружают каждое ребро
            var around = new Dictionary<(int, int), int>();
            // Counts how many face loops, outer or hole, run along each undirected edge; an edge
            // counted once borders only one traced region and is never removed.
            foreach (var f in faces)
                foreach (var L in new[] { f.Outer }.Concat(f.Holes))
                    for (var i = 0; i < L.Count; i++)
                    {
                        var k = (Math.Min(L[i], L[(i + 1) % L.Count]),
                                 Math.Max(L[i], L[(i + 1) % L.Count]));
                        around[k] = around.GetValueOrDefault(k) + 1;
                    }

            var drop = new HashSet<(int, int)>();
            foreach (var f in sliv)
            {
                (int, int)? best = null;
                double bd = -1;
                // Picks the longest outer edge shared with another region and not already chosen
                // in this pass; removing it joins the sliver to the region on its other side.
                for (var i = 0; i < f.Outer.Count; i++)
                {
                    int u = f.Outer[i], v = f.Outer[(i + 1) % f.Outer.Count];
                    var k = (Math.Min(u, v), Math.Max(u, v));
                    if (around.GetValueOrDefault(k) < 2 || drop.Contains(k)) continue;
                    double d = Vec.Dist(pos[u], pos[v]);
                    if (d > bd) { bd = d; best = k; }
                }
                // Each sliver drops at most one edge per pass.
                if (best is { } e) { drop.Add(e); r.SliversMerged++; }
            }
            // With no removable edge, further passes would find the same slivers.
            if (drop.Count == 0) break;
            // After removal, dangling ends and one-sided edges are cleared again and faces
            // retraced, so the next pass sees the merged regions.
            edges = Peel(pos.Count, edges.Where(e => !drop.Contains((Math.Min(e.Item1, e.Item2),
                                                                    Math.Max(e.Item1, e.Item2)))).ToList());
            edges = Untail(pos, edges, r);
            faces = Faces(pos, edges);
        }
        return (edges, faces);
    }

    // ---------- дыры ----------

    private static (List<Vec>, List<(int, int)>, List<Region>) CutHoles(
        List<Vec> pos, List<(int a, int b)> edges, List<Region> faces,
        double snap, double vertexSnap, NetworkResult r)
    {
        // ray-cast для обеих сторон одновременно: при сегментах одной ширины край
        // крайней точки может остаться фантомной дыркой. Делаем до исчерпания.
        for (var pass = 0; pass < 8 && faces.Any(f => f.Holes.Count > 0); pass++)
        {
            // Per pass: split points for existing edges and the bridge edges to add.
            var added = new Dictionary<int, List<(double t, int p)>>();
            var extra = new List<(int, int)>();
            foreach (var h in faces.SelectMany(f => f.Holes))
            {
                // Leftmost and rightmost hole vertices; a horizontal bridge from each splits the
                // surrounding region, so the hole becomes part of ordinary face boundaries.
                int L = h.MinBy(v => pos[v].X), R = h.MaxBy(v => pos[v].X);
                // A hole is bridged only when both rays hit something; otherwise it stays a hole.
                if (Ray(pos, edges, L, -1, snap) is null) continue;
                if (Ray(pos, edges, R, +1, snap) is null) continue;

                foreach (var (from, dir) in new[] { (L, -1), (R, +1) })
                {
                    if (Ray(pos, edges, from, dir, snap) is not { } hitInfo) continue;
                    var (k, t, hit, snapTo) = hitInfo;
                    var (u, v) = edges[k];
                    // A ray that lands on a vertex uses it directly; a hit within vertexSnap of an
                    // edge end uses that end; otherwise a new vertex is placed at the hit and the
                    // edge is split there.
                    int end = snapTo
                        ?? (Vec.Dist(hit, pos[u]) < vertexSnap ? u
                          : Vec.Dist(hit, pos[v]) < vertexSnap ? v : -1);
                    if (end >= 0) extra.Add((from, end));
                    else
                    {
                        // pos is the list passed in, so adding here grows the caller's list too.
                        int q = pos.Count; pos.Add(hit);
                        if (!added.TryGetValue(k, out var l)) added[k] = l = new();
                        l.Add((t, q));
                        extra.Add((from, q));
                    }
                    r.Cuts++;
                }
            }
            // Split points refer to edge indices from the start of the pass, so they are applied
            // before the bridges are appended.
            var newEdges = ApplySplits(edges, added);
            newEdges.AddRange(extra);

            (pos, edges) = Rebuild(pos, newEdges, snap, r);
            // точки перекрытия рёбер, попавшие на уже существующие совпадают в пределах eps
            // длинное ребро пережимается по пути и проходит поверх узлов — режем до фиксированной точки
            for (var i3 = 0; i3 < 4; i3++)
            {
                // Bridges may cross other edges or pass over vertices; these are split the same
                // way as in Build.
                var more = SplitCrossings(pos, edges, snap);
                if (more.Count == 0) break;
                r.Crossings += more.Sum(f => f.Value.Count) / 2;
                (pos, edges) = Rebuild(pos, ApplySplits(edges, more), snap, r);
            }
            // Peel and Faces are redone so the loop condition sees whether holes remain.
            edges = Peel(pos.Count, edges);
            faces = Faces(pos, edges);
        }
        return (pos, edges, faces);
    }

    /// <summary>
    /// Replaces each edge that has split points with a chain from its first end through the points
    /// sorted by t to its second end, so t must be measured from the first vertex. Edges without
    /// splits stay as they are. A point listed twice on one edge gives a self-loop, which the
    /// Dedupe inside Rebuild removes.
    /// </summary>
    private static List<(int, int)> ApplySplits(
        List<(int a, int b)> edges, Dictionary<int, List<(double t, int p)>> found)
    {
        var ne = new List<(int, int)>();
        for (var k = 0; k < edges.Count; k++)
        {
            var (a, b) = edges[k];
            if (!found.TryGetValue(k, out var l)) { ne.Add((a, b)); continue; }
            var chain = new List<int> { a };
            chain.AddRange(l.OrderBy(x => x.t).Select(x => x.p));
            chain.Add(b);
            for (var i = 0; i + 1 < chain.Count; i++) ne.Add((chain[i], chain[i + 1]));
        }
        return ne;
    }

    /// <summary>Первое ребро по горизонтали. Возвращает ребро, точку пересечения,
    /// координату и вершину-ребро, в которую попали.</summary>

    private static (int k, double t, Vec p, int? snapVertex)? Ray(
        List<Vec> pos, List<(int a, int b)> edges, int from, int dir, double snap)
    {
        // Scans every edge not touching the start vertex and keeps the nearest hit more than snap
        // away along dir; bestD is shared by vertex hits and edge crossings, so the nearest of
        // either kind wins.
        var P = pos[from];
        double bestD = double.MaxValue;
        (int, double, Vec, int?)? best = null;
        for (var k = 0; k < edges.Count; k++)
        {
            var (a, b) = edges[k];
            if (a == from || b == from) continue;
            var A = pos[a]; var B = pos[b];
            // вершина на луче — её и берём, новую делать не обязательно
            foreach (var (vi, vp) in new[] { (a, A), (b, B) })
            {
                // A vertex on the ray's line within 1e-9 counts as a hit on that vertex, reported
                // with t 0 and its index.
                if (Math.Abs(vp.Y - P.Y) <= 1e-9 && (vp.X - P.X) * dir > snap
                    && Math.Abs(vp.X - P.X) < bestD)
                {
                    bestD = Math.Abs(vp.X - P.X);
                    best = (k, 0, vp, vi);
                }
            }
            // Only edges with ends strictly on opposite sides of the line are crossed; an edge
            // touching the line with one end is handled by the vertex test above.
            if ((A.Y - P.Y) * (B.Y - P.Y) >= 0) continue;
            // Example: start (0,0), dir +1, edge (2,-1)-(4,1) give t 0.5, x 3 and d 3, so the hit
            // is (3,0).
            double t = (P.Y - A.Y) / (B.Y - A.Y);
            double x = A.X + (B.X - A.X) * t;
            double d = (x - P.X) * dir;
            if (d > snap && d < bestD) { bestD = d; best = (k, t, new Vec(x, P.Y), null); }
        }
        // Null when no edge lies ahead of the start along the ray.
        return best;
    }
    /// <summary>Набор правил на графе. Фиксированные точки (тройники) состав не меняют,
    /// через них пересчитываем в обратную сторону.</summary>
    public static NetworkResult Simplify(NetworkResult net, double minEdge = 0.1,
        double tol = 0.02, double spikeDeg = 15)
    {
        // Build's counters are carried over; the simplification counters start at zero.
        var r = new NetworkResult
        {
            PointsAveraged = net.PointsAveraged, PointsAdded = net.PointsAdded,
            MaxMove = net.MaxMove, Crossings = net.Crossings, DuplicateEdges = net.DuplicateEdges,
            Cuts = net.Cuts, SliversMerged = net.SliversMerged, Moves = net.Moves,
        };
        var pos = net.V.ToList();
        var edges = net.E.ToList();
        // Vertex count before simplification; PointsRemoved is measured against it and is negative
        // if more points are added than removed.
        int n0 = pos.Count;

        // точки слоя для каждого ребра не сохраняются — после слияния соседей состав ребра
        // обязан пересчитаться, иначе накладка повиснет в воздухе
        List<Region> faces = new();
        // Up to six rounds of all rules; the loop ends early once a round splits, cuts and folds
        // nothing and no edge is shorter than minEdge.
        for (var pass = 0; pass < 6; pass++)
        {
            // 1) соседи ближе minEdge сливаем накоротко, независимо от проекции:
            // чашке это не вредит, а в тесноте штукатурку не разложить
            var snapped = new NetworkResult();
            // Average with tolerance minEdge and no part restriction pulls any vertex within
            // minEdge of a foreign edge onto it; only its averaged count is kept, the other
            // counters of snapped are discarded.
            var (pos0, edges0) = Average(pos, edges, minEdge, minEdge * 0.2,
                                        (_, _) => false, snapped);
            pos = pos0; edges = edges0;
            r.PointsSnapped += snapped.PointsAveraged;

            // 1) короткие рёбра складывать в точку, общую для тех концов, что шли по ним
            for (var pass3 = 0; pass3 < 10; pass3++)
            {
                // Edges shorter than minEdge union their ends; distances are measured before
                // anything moves, so a chain of short edges collapses into one point even when it
                // spans more than minEdge.
                var uf = new UnionFind(pos.Count);
                bool any = false;
                foreach (var (u, v) in edges)
                    if (Vec.Dist(pos[u], pos[v]) < minEdge && uf.Find(u) != uf.Find(v))
                    { uf.Union(u, v); any = true; }
                if (!any) break;
                var agg = new Dictionary<int, (double sx, double sy, int n)>();
                for (var i = 0; i < pos.Count; i++)
                {
                    var root = uf.Find(i);
                    var (sx, sy, n) = agg.GetValueOrDefault(root);
                    agg[root] = (sx + pos[i].X, sy + pos[i].Y, n + 1);
                }

                var remap = new Dictionary<int, int>();
                var newPos = new List<Vec>();
                foreach (var (root, (sx, sy, n)) in agg)
                {
                    remap[root] = newPos.Count;
                    newPos.Add(new Vec(sx / n, sy / n));
                }
                // Edges are remapped to cluster indices; an edge whose ends fell into one cluster
                // becomes a self-loop that Dedupe drops, e.g. (0,0)-(0.05,0) with minEdge 0.1
                // turns into the single point (0.025,0).
                edges = Dedupe(edges.Select(e => (remap[uf.Find(e.Item1)], remap[uf.Find(e.Item2)])).ToList(), out _);
                pos = newPos;
                // Counts passes that merged something, not individual points.
                r.PointsMerged++;
            }

            // 2) точки на прямой делаем лишними: между ними — одно ребро.
            // Тройник удерживается второй ветвью: 3 ребра из него сюда всё равно не попадают,
            // промежуточные защищаем явно.
            var adj = new List<int>[pos.Count];
            // Incident edge indices per vertex, built for this round's edges.
            for (var i = 0; i < pos.Count; i++) adj[i] = new();
            for (var i = 0; i < edges.Count; i++)
            { adj[edges[i].Item1].Add(i); adj[edges[i].Item2].Add(i); }
            // done marks edges already covered by a chain; kept collects simplified edges. Chains
            // start at every vertex whose degree is not two, one per unvisited incident edge, so
            // ends and branching points are always retained.
            var done = new bool[edges.Count];
            var kept = new List<(int, int)>();

            // 2) вершины степени 2 обязаны оставаться — гоним цепочку,
            // поворот удерживаем прямыми рекурсивного Дугласа—Пекера.
            for (var i = 0; i < pos.Count; i++)
                if (adj[i].Count != 2)
                    foreach (var k0 in adj[i]) if (!done[k0]) WalkOut(i, k0);
            // Edges still not walked form closed cycles of degree-two vertices; each is walked
            // from one end of its first unvisited edge.
            for (var k = 0; k < edges.Count; k++)
                if (!done[k]) WalkOut(edges[k].Item1, k);
            (pos, edges) = Rebuild(pos, kept, 1e-9, r);

            // 3) штырёк: вершина степени 2, на концах которой рёбра сходятся к ней под
            // острым углом, — срезается. Вершина степени 1 в него не попадает — это концы.
            var adj2 = new List<int>[pos.Count];
            for (var i = 0; i < pos.Count; i++) adj2[i] = new();
            // Neighbour lists per vertex for the spike test.
            foreach (var (x, y) in edges) { adj2[x].Add(y); adj2[y].Add(x); }
            var tips = new HashSet<int>();
            for (var i = 0; i < pos.Count; i++)
            {
                // Only degree-two vertices can be spikes; ends and branching points are kept.
                if (adj2[i].Count != 2) continue;
                var a0 = adj2[i][0]; var b0 = adj2[i][1];
                // A vertex next to an already marked spike is skipped, so two adjacent spikes are
                // never removed in one round.
                if (tips.Contains(a0) || tips.Contains(b0)) continue;
                var p0 = pos[a0] - pos[i]; var p1 = pos[b0] - pos[i];
                // Atan2 of cross and dot gives the angle between the two edges, 0 to 180 degrees;
                // neighbours in directions (1,0) and (1,0.2) give about 11.3, under the default
                // 15, so the vertex is cut.
                double ang = Math.Abs(Math.Atan2(Vec.Cross(p0, p1), Vec.Dot(p0, p1))) * 180 / Math.PI;
                if (ang < spikeDeg) tips.Add(i);
            }
            if (tips.Count > 0)
            {
                // Both edges at each spike are replaced by one edge joining its neighbours.
                var ne = edges.Where(e => !tips.Contains(e.Item1) && !tips.Contains(e.Item2)).ToList();
                foreach (var i in tips) ne.Add((adj2[i][0], adj2[i][1]));
                (pos, edges) = Rebuild(pos, ne, 1e-9, r);
                r.SpikesRemoved += tips.Count;
            }

            // 5) лепесток: узкий треугольник, свисающий с длинного ребра. Узкий хвост грани
            // (внутренний треугольник, к общему ребру которого примыкает только она) — та же
            // беда в другом углу.
            var fe = new Dictionary<(int, int), int>();
            // Undirected edge to index, so a face corner's side can be mapped back to the edge it
            // splits.
            for (var i = 0; i < edges.Count; i++)
                fe[(Math.Min(edges[i].Item1, edges[i].Item2), Math.Max(edges[i].Item1, edges[i].Item2))] = i;

            // A vertex takes part in at most one fold per round.
            var usedV = new HashSet<int>();
            var extra = new Dictionary<int, List<(double, int)>>();
            var moveTo = new Dictionary<int, int>();
            int folded = 0;
            foreach (var f in Faces(pos, edges))
            {
                var L = f.Outer;
                for (var i = 0; i < L.Count; i++)
                {
                    // Corner a with previous p0 and next b along the outer loop; p0 equal to b
                    // means the loop turns back along one edge, and it is skipped.
                    int a = L[i], p0 = L[(i - 1 + L.Count) % L.Count], b = L[(i + 1) % L.Count];
                    if (p0 == b || usedV.Contains(a) || usedV.Contains(p0) || usedV.Contains(b)) continue;
                    var e1 = pos[p0] - pos[a]; var e2 = pos[b] - pos[a];
                    double ang = Math.Abs(Math.Atan2(Vec.Cross(e1, e2), Vec.Dot(e1, e2))) * 180 / Math.PI;
                    if (ang >= spikeDeg) continue;
                    // тонкий — только у которого катет существенно длиннее основания
                    var (far, near) = e1.Len <= e2.Len ? (p0, b) : (b, p0);
                    var (d0, t0) = Project(pos[far], pos[a], pos[near]);
                    // Example with minEdge 0.1: a (0,0), near (10,0), far (3,0.2) give t0 0.3 and
                    // d0 0.2, within 0.3, so a point is added at (3,0), the longer edge is split
                    // there and every edge at far is redirected to it.
                    if (d0 > 3 * minEdge || t0 <= 0 || t0 >= 1) continue;
                    if (!fe.TryGetValue((Math.Min(a, near), Math.Max(a, near)), out var k)) continue;
                    int q = pos.Count;
                    pos.Add(pos[a] + (pos[near] - pos[a]) * t0);
                    if (!extra.TryGetValue(k, out var lst)) extra[k] = lst = new();
                    // t0 is measured from a, so it is flipped when the edge is stored in the other
                    // direction.
                    lst.Add((edges[k].Item1 == a ? t0 : 1 - t0, q));
                    // After the split, far is replaced in every edge; Rebuild drops the unused far
                    // vertex, and Dedupe removes the short side where it now repeats part of the
                    // split edge.
                    moveTo[far] = q;
                    usedV.Add(a); usedV.Add(p0); usedV.Add(b);
                    folded++;
                }
            }
            if (folded > 0)
            {
                var foldedEdges = ApplySplits(edges, extra)
                    .Select(e => (moveTo.GetValueOrDefault(e.Item1, e.Item1),
                                  moveTo.GetValueOrDefault(e.Item2, e.Item2))).ToList();
                (pos, edges) = Rebuild(pos, foldedEdges, 1e-9, r);
                r.WedgesFolded += folded;
            }

            // The rules above can create new crossings; they are split with a near-zero snap and
            // counted apart from Build's.
            var more = SplitCrossings(pos, edges, 1e-6);
            r.CrossingsAfterSimplify += more.Sum(f => f.Value.Count) / 2;
            if (more.Count > 0)
                (pos, edges) = Rebuild(pos, ApplySplits(edges, more), 1e-6, r);
            // Peel and Untail clear branches and one-sided edges the rules left behind.
            edges = Peel(pos.Count, edges);
            edges = Untail(pos, edges, r);
            // 0.999 leaves room for rounding in edges that sit right at minEdge.
            if (more.Count == 0 && tips.Count == 0 && folded == 0 && edges.All(e => Vec.Dist(pos[e.Item1], pos[e.Item2]) >= minEdge * 0.999)) break;

            void WalkOut(int start, int k0)
            {
                // Follows edges through degree-two vertices from start, marking them done, until
                // it reaches a vertex of other degree, returns to start or meets a walked edge;
                // chain holds the visited vertices in order.
                var chain = new List<int> { start };
                int cur = start, k = k0;
                do
                {
                    done[k] = true;
                    cur = edges[k].Item1 == cur ? edges[k].Item2 : edges[k].Item1;
                    chain.Add(cur);
                    if (cur == start || adj[cur].Count != 2) break;
                    k = adj[cur][0] == k ? adj[cur][1] : adj[cur][0];
                }
                while (!done[k]);

                // The chain ends are always kept, so the simplified path still joins the same
                // vertices.
                var keep = new bool[chain.Count];
                keep[0] = keep[^1] = true;
                // петля: концы слиты в одну точку, DouglasPeucker нарезал половину
                if (chain[0] == chain[^1] && chain.Count > 3)
                {
                    // петля без нарезанных углов разрывается посерединке — иначе равномерная
                    // окружность обращается вся в прямые отрезки между концами
                    int k1 = Enumerable.Range(1, chain.Count - 2).MaxBy(i =>
                        Vec.Dist(pos[chain[i]], pos[chain[0]]));
                    // A closed chain's chord has zero length, so the vertex farthest from the
                    // start is kept and each half is simplified against its own chord.
                    keep[k1] = true;
                    DouglasPeucker(chain, 0, k1, keep);
                    DouglasPeucker(chain, k1, chain.Count - 1, keep);
                }
                else DouglasPeucker(chain, 0, chain.Count - 1, keep);
                // An interior vertex kept by DouglasPeucker is dropped again when it lies within
                // minEdge of the previous kept vertex or of the chain end, so only the edge
                // between the two ends can stay shorter than minEdge.
                int last = 0;
                for (var i = 1; i < chain.Count - 1; i++)
                {
                    if (!keep[i]) continue;
                    if (Vec.Dist(pos[chain[i]], pos[chain[last]]) < minEdge
                        || Vec.Dist(pos[chain[i]], pos[chain[^1]]) < minEdge)
                    { keep[i] = false; continue; }
                    last = i;
                }
                {
                    // Emits edges between successive kept vertices; two equal vertices, as in a
                    // loop reduced to its start, give no edge.
                    int p = 0;
                    for (var i = 1; i < chain.Count; i++)
                    {
                        if (!keep[i]) continue;
                        if (chain[p] != chain[i]) kept.Add((chain[p], chain[i]));
                        p = i;
                    }
                }
            }
        }

        // самая далёкая от хорды точка остаётся, если отходит дальше tol
        void DouglasPeucker(List<int> chain, int i0, int i1, bool[] keep)
        {
            // No interior vertex between i0 and i1: nothing to decide.
            if (i1 - i0 < 2) return;
            // pos is the enclosing method's variable, read at call time, so it sees the current
            // round's positions.
            var a = pos[chain[i0]]; var b = pos[chain[i1]];
            double worst = -1;
            int wi = -1;
            for (var i = i0 + 1; i < i1; i++)
            {
                // Project clamps to the segment, so this is the distance to the chord segment, not
                // to its infinite line.
                var d = Project(pos[chain[i]], a, b).d;
                if (d > worst) { worst = d; wi = i; }
            }
            // Example with tol 0.02: chord (0,0)-(2,0) and interior point (1,0.01) give worst
            // 0.01, so the point is dropped and the chain becomes one edge.
            if (worst <= tol) return;
            keep[wi] = true;
            DouglasPeucker(chain, i0, wi, keep);
            DouglasPeucker(chain, wi, i1, keep);
        }

        // After the rounds, holes and slivers are handled with this method's tolerances: a
        // near-zero snap, minEdge as vertex snap for bridges and half of minEdge as sliver
        // thickness.
        faces = Faces(pos, edges);
        (pos, edges, faces) = CutHoles(pos, edges, faces, 1e-6, minEdge, r);
        (edges, faces) = MergeSlivers(pos, edges, faces, minEdge / 2, r);

        r.V = pos; r.E = edges; r.Regions = faces;
        // Removed points are counted against the starting vertex count.
        r.PointsRemoved = n0 - pos.Count;
        return r;
    }

    /// <summary>Метки частей считаются по соседству.</summary>
    public static List<Seg> LabelParts(IReadOnlyList<Seg> segs, double weld = 0.01)
    {
        // Only the end points A and B are welded, within weld; segments sharing an end, directly
        // or through a chain of others, get one union-find root and so one Part label.
        var pos = new List<Vec>();
        var idx = new PointIndex(weld);
        var ends = segs.Select(s => (idx.Get(s.A, pos), idx.Get(s.B, pos))).ToList();
        // Sized after all ends are welded, so every index returned by Get fits.
        var uf = new UnionFind(pos.Count);
        foreach (var (a, b) in ends) uf.Union(a, b);
        // with copies each segment record with the new label; the input records are left as they
        // are.
        return segs.Select((s, i) => s with { Part = "p" + uf.Find(ends[i].Item1) }).ToList();
    }

    // ---------- геометрия ----------

    private static (long, long) Cell(Vec p, double h) => ((long)Math.Floor(p.X / h), (long)Math.Floor(p.Y / h));

    /// <summary>Рёбра по сетке.</summary>
    private static Dictionary<(long, long), List<int>> EdgeGrid(
        List<(int a, int b)> edges, List<Vec> pos, double cell, double pad)
    {
        // Each edge is listed in every cell its bounding box touches once grown by pad, so a query
        // within pad of the edge finds it in the query's cell; long diagonal edges fill many
        // cells.
        var d = new Dictionary<(long, long), List<int>>();
        for (var k = 0; k < edges.Count; k++)
        {
            var p = pos[edges[k].Item1]; var q = pos[edges[k].Item2];
            for (var i = (long)Math.Floor((Math.Min(p.X, q.X) - pad) / cell);
                 i <= (long)Math.Floor((Math.Max(p.X, q.X) + pad) / cell); i++)
            for (var j = (long)Math.Floor((Math.Min(p.Y, q.Y) - pad) / cell);
                 j <= (long)Math.Floor((Math.Max(p.Y, q.Y) + pad) / cell); j++)
            {
                if (!d.TryGetValue((i, j), out var l)) d[(i, j)] = l = new();
                l.Add(k);
            }
        }
        return d;
    }

    private static (double d, double t) Project(Vec p, Vec a, Vec b)
    {
        // Returns the distance from p to segment ab and the clamped parameter of the closest
        // point; a zero-length segment yields t 0 and the distance to a.
        var ab = b - a;
        var s = Vec.Dot(ab, ab);
        double t = s > 0 ? Math.Clamp(Vec.Dot(p - a, ab) / s, 0, 1) : 0;
        return (Vec.Dist(p, a + ab * t), t);
    }

    private static List<(int, int)> Dedupe(List<(int a, int b)> edges, out int dropped)
    {
        // Self-loops are dropped without counting; a repeated edge in either direction is counted
        // in dropped and only its first orientation is kept.
        var seen = new HashSet<(int, int)>();
        var kept = new List<(int, int)>();
        dropped = 0;
        foreach (var (a, b) in edges)
        {
            if (a == b) continue;
            if (seen.Add((Math.Min(a, b), Math.Max(a, b)))) kept.Add((a, b));
            else dropped++;
        }
        return kept;
    }

    /// <summary>
    /// Welds points to indices in a caller's list: h is both the cell size and the merge radius, so
    /// any stored point within h lies in the 3x3 cells around the query. The first stored point
    /// within h is returned, not necessarily the nearest; otherwise the point is appended to pos
    /// and registered, so the same pos list has to be passed on every call.
    /// </summary>
    private sealed class PointIndex(double h)
    {
        private readonly Dictionary<(long, long), List<int>> grid = new();
        public int Get(Vec p, List<Vec> pos)
        {
            long cx = (long)Math.Floor(p.X / h), cy = (long)Math.Floor(p.Y / h);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (grid.TryGetValue((cx + dx, cy + dy), out var l))
                        foreach (var i in l)
                            if (Vec.Dist(pos[i], p) <= h) return i;
            pos.Add(p);
            if (!grid.TryGetValue((cx, cy), out var a)) grid[(cx, cy)] = a = new();
            a.Add(pos.Count - 1);
            return pos.Count - 1;
        }
    }

    /// <summary>
    /// Disjoint sets over integer indices with path halving in Find; Union hangs a's root under b's
    /// root without ranking. Find extends the parent array on demand, at least doubling it, so
    /// indices past the initial size are allowed.
    /// </summary>
    private sealed class UnionFind
    {
        private int[] p;

        public UnionFind(int n)
        {
            p = Enumerable.Range(0, n).ToArray();
        }

        public int Find(int i)
        {
            // недостающие элементы добавляются по запросу
            if (i >= p.Length)
            {
                var old = p.Length;
                Array.Resize(ref p, Math.Max(i + 1, p.Length * 2));
                for (var k = old; k < p.Length; k++) p[k] = k;
            }
            while (p[i] != i) i = p[i] = p[p[i]];
            return i;
        }

        public void Union(int a, int b)
        {
            a = Find(a);
            b = Find(b);
            if (a != b) p[a] = b;
        }
    }

    /// <summary>Объединяет вершины, оказавшиеся ближе eps, и убирает повторные рёбра.</summary>
    private static (List<Vec>, List<(int, int)>) Rebuild(List<Vec> pts, List<(int a, int b)> edges,
                                                         double snap, NetworkResult r)
    {
        // Only vertices referenced by some edge are considered; all others disappear from the
        // result.
        var used = edges.SelectMany(e => new[] { e.Item1, e.Item2 }).Distinct().ToList();
        var uf = new UnionFind(pts.Count);
        var cell = new Dictionary<(long, long), List<int>>();
        foreach (var i in used)
        {
            // Cells have size snap, so snap must be positive. Each vertex is compared with earlier
            // ones in the 3x3 neighbourhood and unioned when within snap, which makes clustering
            // transitive: a row of points 0.004 apart with snap 0.005 becomes one vertex.
            var (cx, cy) = Cell(pts[i], snap);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (cell.TryGetValue((cx + dx, cy + dy), out var l))
                        foreach (var j in l)
                            if (Vec.Dist(pts[i], pts[j]) <= snap) uf.Union(i, j);
            if (!cell.TryGetValue((cx, cy), out var own)) cell[(cx, cy)] = own = new();
            own.Add(i);
        }

        // Each cluster becomes the mean of its members and gets a new index; remap translates a
        // root to it.
        var agg = new Dictionary<int, (double sx, double sy, int n)>();
        foreach (var i in used)
        {
            var root = uf.Find(i);
            var (sx, sy, n) = agg.GetValueOrDefault(root);
            agg[root] = (sx + pts[i].X, sy + pts[i].Y, n + 1);
        }
        var remap = new Dictionary<int, int>();
        var np = new List<Vec>();
        foreach (var (root, (sx, sy, n)) in agg)
        {
            remap[root] = np.Count;
            np.Add(new Vec(sx / n, sy / n));
        }
        // Edges are renumbered; edges collapsed onto one vertex vanish, and repeated ones are
        // counted as duplicates.
        var ne = Dedupe(edges.Select(e => (remap[uf.Find(e.Item1)], remap[uf.Find(e.Item2)])).ToList(), out var dup);
        r.DuplicateEdges += dup;
        return (np, ne);
    }

    // ---------- SplitCrossings ----------

    private static Dictionary<int, List<(double t, int p)>> SplitCrossings(
        List<Vec> pos, List<(int a, int b)> edges, double snap)
    {
        // Returns split points per edge index in the form ApplySplits consumes; new crossing
        // vertices are appended to pos, but edges are not changed here.
        var res = new Dictionary<int, List<(double t, int p)>>();
        const double h = 2.0;
        // Fixed cells of 2 units; edges are compared only with edges sharing a cell, and done
        // makes each pair tested once even when they share several cells.
        var grid = EdgeGrid(edges, pos, h, snap);

        var done = new HashSet<(int, int)>();
        foreach (var near in grid.Values)
        {
            for (var x = 0; x < near.Count; x++)
            for (var y = x + 1; y < near.Count; y++)
            {
                var k = Math.Min(near[x], near[y]);
                var l = Math.Max(near[x], near[y]);
                if (!done.Add((k, l))) continue;
                var (a, b) = edges[k];
                var (c, d) = edges[l];
                var A = pos[a]; var B = pos[b]; var C = pos[c]; var D = pos[d];
                // T-junctions: an end of one edge within snap of the other's interior, and more
                // than snap from that edge's ends, splits that edge at the existing vertex without
                // creating one.
                TouchAt(c, C, k, A, B, a, b);
                TouchAt(d, D, k, A, B, a, b);
                TouchAt(a, A, l, C, D, c, d);
                TouchAt(b, B, l, C, D, c, d);
                // Edges sharing a vertex can only meet there, so no crossing is computed.
                if (a == c || a == d || b == c || b == d) continue;
                var d1 = B - A; var d2 = D - C;
                double den = Vec.Cross(d1, d2);
                if (Math.Abs(den) < 1e-15) continue;
                // Solves A + d1·tt = C + d2·s with cross products; A (0,0), B (2,0), C (1,-1), D
                // (1,1) give den 4, tt 0.5, s 0.5 and the vertex (1,0).
                double tt = Vec.Cross(C - A, d2) / den;
                double s = Vec.Cross(C - A, d1) / den;
                double len1 = d1.Len, len2 = d2.Len;
                // Intersections within snap of an end are left to the touch test and Rebuild's
                // welding, so no new vertex is placed right next to an existing one.
                if (tt * len1 <= snap || (1 - tt) * len1 <= snap
                    || s * len2 <= snap || (1 - s) * len2 <= snap) continue;
                if (tt <= 0 || tt >= 1 || s <= 0 || s >= 1) continue;
                // One new vertex is shared by both split edges, which joins them at the crossing.
                int q = pos.Count;
                pos.Add(A + d1 * tt);
                Add(k, tt, q);
                Add(l, s, q);
            }
        }
        return res;

        void Add(int k, double t, int p)
        {
            if (!res.TryGetValue(k, out var l)) res[k] = l = new();
            l.Add((t, p));
        }

        void TouchAt(int end, Vec P, int k, Vec S, Vec T, int s, int t)
        {
            // end is an endpoint of the tested edge itself: nothing to split.
            if (end == s || end == t) return;
            var (d, tt) = Project(P, S, T);
            double len1 = Vec.Dist(S, T);
            if (d <= snap && tt * len1 > snap && (1 - tt) * len1 > snap) Add(k, tt, end);
        }
    }

    /// <summary>Срезает висящие ветви: вершины степени 1 убираются вместе с ребром,
    /// пока такие остаются.</summary>
    private static List<(int, int)> Peel(int n, List<(int a, int b)> edges)
    {
        // Degrees and incident edges per vertex; n must exceed every vertex index.
        var deg = new int[n];
        var inc = new List<int>[n];
        for (var i = 0; i < n; i++) inc[i] = new();
        for (var k = 0; k < edges.Count; k++)
        {
            deg[edges[k].Item1]++;
            deg[edges[k].Item2]++;
            inc[edges[k].Item1].Add(k);
            inc[edges[k].Item2].Add(k);
        }
        var gone = new bool[edges.Count];
        // Starts from all degree-one vertices; removing a vertex's last edge can make its
        // neighbour degree one, which is then pushed, so a whole branch is cut back to a vertex
        // still on two or more edges.
        var stack = new Stack<int>(Enumerable.Range(0, n).Where(v => deg[v] == 1));
        while (stack.Count > 0)
        {
            var v = stack.Pop();
            // A vertex can be pushed and later lose its edge through its neighbour; such stale
            // entries are skipped.
            if (deg[v] != 1) continue;
            var k = inc[v].First(x => !gone[x]);
            gone[k] = true;
            deg[v]--;
            var w = edges[k].Item1 == v ? edges[k].Item2 : edges[k].Item1;
            if (--deg[w] == 1) stack.Push(w);
        }
        // Only edges on cycles, or on paths between cycles, survive.
        return edges.Where((_, k) => !gone[k]).ToList();
    }

    /// <summary>Рёбра, у которых обе стороны принадлежат одному обходу грани.</summary>
    private static HashSet<int> SameFaceEdges(List<Vec> V, List<(int a, int b)> E)
    {
        // Half-edge h runs along edge h/2, even h from its first to its second vertex, odd h
        // reversed; h^1 is the opposite half-edge.
        int From(int h) => h % 2 != 0 ? E[h / 2].Item2 : E[h / 2].Item1;
        int To(int h) => h % 2 != 0 ? E[h / 2].Item1 : E[h / 2].Item2;
        double Angle(int h)
        {
            var d = V[To(h)] - V[From(h)];
            return Math.Atan2(d.Y, d.X);
        }

        // Outgoing half-edges per vertex sorted by angle counter-clockwise; order gives each
        // half-edge's position in its vertex's list.
        var outs = new List<int>[V.Count];
        for (var i = 0; i < V.Count; i++) outs[i] = new();
        for (var h = 0; h < 2 * E.Count; h++) outs[From(h)].Add(h);
        var order = new Dictionary<int, int>();
        foreach (var l in outs)
        {
            l.Sort((x, y) => Angle(x).CompareTo(Angle(y)));
            for (var i = 0; i < l.Count; i++) order[l[i]] = i;
        }

        var face = new int[2 * E.Count];
        Array.Fill(face, -1);
        var id = 0;
        for (var start = 0; start < 2 * E.Count; start++, id++)
        {
            if (face[start] >= 0) continue;
            int h = start, steps = 0;
            while (face[h] < 0 && steps++ < 4 * E.Count + 4)
            {
                face[h] = id;
                var l = outs[To(h)];
                // At the arrival vertex the walk takes the outgoing half-edge just before the
                // reverse one in angle order, which traces the face lying on the left; steps caps
                // each trace.
                h = l[(order[h ^ 1] - 1 + l.Count) % l.Count];
            }
        }

        var bad = new HashSet<int>();
        for (var k = 0; k < E.Count; k++)
            if (face[2 * k] == face[2 * k + 1]) bad.Add(k);
        return bad;
    }

    /// <summary>Убирает хвосты внутри граней, затем снова срезает висящее.</summary>
    private static List<(int, int)> Untail(List<Vec> V, List<(int a, int b)> E, NetworkResult r)
    {
        // Up to 20 rounds: remove edges with the same face on both sides, Peel what they leave
        // dangling, and repeat because removal can expose new such edges.
        for (var pass = 0; pass < 20; pass++)
        {
            var bad = SameFaceEdges(V, E);
            if (bad.Count == 0) break;
            r.TailsRemoved += bad.Count;
            E = Peel(V.Count, E.Where((_, k) => !bad.Contains(k)).ToList());
        }
        return E;
    }

    /// <summary>Грани планарного графа: обходы с положительной площадью — внешние контуры,
    /// с отрицательной — дыры в наименьшей охватывающей грани.</summary>
    private static List<Region> Faces(List<Vec> V, List<(int a, int b)> E)
    {
        int From(int h) => h % 2 != 0 ? E[h / 2].Item2 : E[h / 2].Item1;
        int To(int h) => h % 2 != 0 ? E[h / 2].Item1 : E[h / 2].Item2;
        double Angle(int h)
        {
            var d = V[To(h)] - V[From(h)];
            return Math.Atan2(d.Y, d.X);
        }

        var outs = new List<int>[V.Count];
        for (var i = 0; i < V.Count; i++) outs[i] = new();
        for (var h = 0; h < 2 * E.Count; h++) outs[From(h)].Add(h);
        var order = new Dictionary<int, int>();
        foreach (var l in outs)
        {
            l.Sort((x, y) => Angle(x).CompareTo(Angle(y)));
            for (var i = 0; i < l.Count; i++) order[l[i]] = i;
        }

        // The same half-edge walk as in SameFaceEdges; each loop lists the start vertex of every
        // half-edge.
        int Next(int h)
        {
            var l = outs[To(h)];
            return l[(order[h ^ 1] - 1 + l.Count) % l.Count];
        }

        var seen = new bool[2 * E.Count];
        var loops = new List<(List<int> loop, double area)>();
        for (var start = 0; start < 2 * E.Count; start++)
        {
            if (seen[start]) continue;
            var loop = new List<int>();
            for (int h = start, steps = 0; !seen[h] && steps++ < 4 * E.Count + 4; h = Next(h))
            {
                seen[h] = true;
                loop.Add(From(h));
            }
            // Signed shoelace area: a bounded face traced with its inside on the left comes out
            // positive, e.g. the square (0,0),(1,0),(1,1),(0,1) gives 1.
            loops.Add((loop, Area(V, loop)));
        }

        var faces = loops.Where(c => c.area > 0)
            .Select(c => new Region { Outer = c.loop, Area = c.area, Perimeter = Perim(V, c.loop) })
            .ToList();
        // Negative loops are the outer boundaries of connected pieces; each becomes a hole of the
        // smallest larger positive region that contains its first vertex by the even-odd test and
        // does not pass through it. A loop with no such region, like the outline of the whole
        // drawing, is dropped.
        foreach (var (loop, area) in loops.Where(c => c.area < 0))
        {
            var p = V[loop[0]];
            Region? host = null;
            foreach (var f in faces)
                if (f.Area > -area && (host == null || f.Area < host.Area)
                    && Inside(V, f.Outer, p) && !f.Outer.Contains(loop[0]))
                    host = f;
            if (host != null)
            {
                host.Holes.Add(loop);
                // Area is reduced by the hole's area, and the hole's length is added to the
                // perimeter.
                host.Area += area;
                host.Perimeter += Perim(V, loop);
            }
        }
        return faces;
    }

    private static double Area(List<Vec> V, List<int> loop)
    {
        // Sums over the closed loop, including the step from the last vertex back to the first.
        double s = 0;
        for (var i = 0; i < loop.Count; i++)
        {
            var a = V[loop[i]];
            var b = V[loop[(i + 1) % loop.Count]];
            s += a.X * b.Y - b.X * a.Y;
        }
        return s / 2;
    }

    private static double Perim(List<Vec> V, List<int> loop)
    {
        // Includes the closing edge back to the first vertex.
        double s = 0;
        for (var i = 0; i < loop.Count; i++)
            s += Vec.Dist(V[loop[i]], V[loop[(i + 1) % loop.Count]]);
        return s;
    }

    private static bool Inside(List<Vec> V, List<int> loop, Vec p)
    {
        // Even-odd rule with a ray to the right of p: each edge straddling p's height whose
        // crossing lies right of p toggles the result; the half-open height test keeps a vertex on
        // the ray from counting twice.
        var inside = false;
        for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
        {
            var a = V[loop[i]];
            var b = V[loop[j]];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }
}
