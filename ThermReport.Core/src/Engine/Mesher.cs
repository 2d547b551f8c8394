using ThermReport.Core.Drawing;

namespace ThermReport.Core.Engine;

/// <summary>
/// Turns regions (each a closed outline of vertex indices) into triangles small enough for
/// the solver: a triangle at most so long on any side, none of them skinnier than about
/// 22 degrees at their smallest angle.
/// 
/// This is the standard recipe - cut each polygon into triangles with its corners joined by
/// constrained edges (a closed loop of line segments), then keep splitting any edge or
/// triangle that is too long or too thin (Ruppert's algorithm) until the conditions hold,
/// and on the way flip diagonals where doing so makes triangles more equilateral
/// (the Lawson / Delaunay step).
/// </summary>
public static class Mesher
{
    /// <summary>
    /// A mesh under construction, which can be copied out with Snapshot and refined further
    /// with Refine.
    /// </summary>
    public sealed class Session
    {
        internal Builder B;
        internal Func<int, double> HMax;
        internal double HMin, MinDeg;
        internal int Max;
        internal Dictionary<long, int> Input = [];
        public TriMesh Snapshot()
        {
            TriMesh m = B.Result();
            m.InputEdges = Input;
            return m;
        }

        public void Refine(IEnumerable<int> builderTris)
        {
            // The indices are copied first, because Improve adds triangles and may remove some
            // that are listed.
            foreach (int t in builderTris.ToList())
            {
                // An earlier improvement in this loop may already have removed this triangle.
                if (!B.Dead[t])
                {
                    B.Improve(t);
                }
            }
            // The full refinement runs after the requested triangles, so the whole mesh again
            // meets the size and angle limits.
            B.Refine(HMax, HMin, MinDeg, Max);
        }
        public int Triangles => B.Alive;
    }

    /// <summary>Mesh the loops and copy the result out straight away.</summary>
    public static TriMesh Build(IReadOnlyList<Vec> V, IReadOnlyList<List<int>> loops,
        Func<int, double> hMax, double hMin = 0.05, double minAngleDeg = 22, int maxTriangles = 600000)
        => Start(V, loops, hMax, hMin, minAngleDeg, maxTriangles).Snapshot();

    public static Session Start(IReadOnlyList<Vec> V, IReadOnlyList<List<int>> loops,
        Func<int, double> hMax, double hMin = 0.05, double minAngleDeg = 22, int maxTriangles = 600000)
    {
        Builder b = new(V);

        for (int r = 0; r < loops.Count; r++)
        {
            List<int> l = loops[r];
            for (int i = 0; i < l.Count; i++)
            {
                // The -1 marks the edge as constrained. Real numbers are given out below, once all
                // loops are in.
                b.Constrain(l[i], l[(i + 1) % l.Count], -1);
            }
            b.EarClip(l, r);
        }
        // Number the input edges; the caller keeps that numbering keyed by pair of input vertices
        int next = 0;
        Dictionary<long, int> inputs = [];
        // Keys are copied first, because values are assigned while iterating. Each key is numbered
        // once, so an edge listed by two loops gets one number.
        foreach (long key in b.Constrained.Keys.ToList())
        {
            b.Constrained[key] = next;
            inputs[key] = next++;
        }

        // Ear clipping makes valid but often thin triangles. Flipping first gives Refine fewer to
        // fix.
        b.FlipAll();
        b.Refine(hMax, hMin, minAngleDeg, maxTriangles);
        return new Session { B = b, HMax = hMax, HMin = hMin, MinDeg = minAngleDeg, Max = maxTriangles, Input = inputs };
    }

    /// <summary>The triangulation under construction.</summary>
    internal sealed class Builder(IReadOnlyList<Vec> v)
    {
        /// <summary>
        /// Writes at this list's end add vertices. The lists are never compacted, so a triangle
        /// index stays valid and Dead marks the removed ones.
        /// </summary>
        public readonly List<Vec> P = v.ToList();
        public readonly List<int[]> Tri = [];            // vertices a, b, c
        public readonly List<int> Region = [];
        public readonly List<bool> Dead = [];
        public int Alive;
        /// <summary>
        /// Holds at most two triangles. A live entry always has a triangle in its first slot, and
        /// the entry is dropped once both slots are empty.
        /// </summary>
        public readonly Dictionary<long, (int, int)> EdgeTris = [];      // edge -> the up-to-two triangles using it
        /// <summary>
        /// Start sets each value to an input-edge number, and SplitAt gives both halves the
        /// parent's number.
        /// </summary>
        public readonly Dictionary<long, int> Constrained = [];          // edge -> input edge number
        public int Flips;

        // Scaled with the drawing's size so it works for small and large parts alike
        private readonly double _eps = 1e-12 * Size(v) * Size(v);

        private static double Size(IReadOnlyList<Vec> v)
        {
            // With no vertices, the size falls back to 1 so the tolerance is not zero.
            if (v.Count == 0)
            {
                return 1;
            }
            return Math.Max(v.Max(p => p.X) - v.Min(p => p.X), v.Max(p => p.Y) - v.Min(p => p.Y));
        }

        private static long K(int a, int b) => TriMesh.Key(a, b);
        private double Orient(int a, int b, int c) => Vec.Cross(P[b] - P[a], P[c] - P[a]);

        public void Constrain(int a, int b, int id) => Constrained[K(a, b)] = id;


        /// <summary>
        /// If an edge is already shared by two triangles, a third is rejected. This catches regions
        /// that overlap, or flips and splits that would.
        /// </summary>
        private int Add(int a, int b, int c, int region)
        {
            int t = Tri.Count;
            Tri.Add(new[] { a, b, c });
            Region.Add(region);
            Dead.Add(false);
            Alive++;
            foreach ((int, int) e in new[] { (a, b), (b, c), (c, a) })
            {
                long k = K(e.Item1, e.Item2);
                if (EdgeTris.TryGetValue(k, out (int, int) t2))
                {
                    // Either slot may have been freed by Remove, so the new triangle takes
                    // whichever one is empty.
                    if (t2.Item1 < 0)
                    {
                        EdgeTris[k] = (t, t2.Item2);
                    }
                    else if (t2.Item2 < 0)
                    {
                        EdgeTris[k] = (t2.Item1, t);
                    }
                    else
                    {
                        throw new MeshException("An edge is used by three triangles: overlapping regions.");
                    }
                }
                else
                {
                    EdgeTris[k] = (t, -1);
                }
            }
            return t;
        }

        private void Remove(int t)
        {
            Dead[t] = true;
            Alive--;
            int[] tr = Tri[t];
            foreach ((int, int) e in new[] { (tr[0], tr[1]), (tr[1], tr[2]), (tr[2], tr[0]) })
            {
                long k = K(e.Item1, e.Item2);
                (int a, int b) = EdgeTris[k];
                (a, b) = a == t ? (-1, b) : (b == t ? (a, -1) : (a, b));
                if (a < 0 && b < 0)
                {
                    EdgeTris.Remove(k);
                }
                else
                {
                    // This moves a lone survivor into the first slot, keeping the live-entry rule
                    // that Add depends on.
                    EdgeTris[k] = a < 0 ? (b, -1) : (a, b);
                }
            }
        }

        /// <summary>
        /// Cut a simple polygon (its corners in order, without the corner repeated at the end)
        /// into triangles by removing one empty convex corner (an ear) at a time.
        /// </summary>
        public void EarClip(List<int> loop, int region)
        {
            // The work is done on a copy, because the caller's loop is left untouched.
            List<int> p = [.. loop];
            // Consecutive repeated corners would make a zero-area ear, so they are dropped.
            for (int i = p.Count - 1; i > 0; i--)
            {
                if (p[i] == p[i - 1])
                {
                    p.RemoveAt(i);
                }
            }
            // A loop that repeats its first corner at the end is accepted too.
            if (p.Count > 1 && p[0] == p[^1])
            {
                p.RemoveAt(p.Count - 1);
            }

            // at restarts the search near the last cut instead of at corner 0. guard caps the
            // total number of cuts.
            int guard = 0, at = 0;
            while (p.Count > 3)
            {
                bool cut = false;
                for (int n = 0; n < p.Count; n++)
                {
                    int i = (at + n) % p.Count;
                    int a = p[(i - 1 + p.Count) % p.Count], b = p[i], c = p[(i + 1) % p.Count];
                    // The corner must turn left, so outlines are expected counterclockwise. Flat
                    // corners, within eps, are skipped as well.
                    if (Orient(a, b, c) <= _eps)
                    {
                        continue;       // reflex corner
                    }

                    bool blocked = false;
                    foreach (int q in p)
                    {
                        // A point at the same position as a corner, but with a different index,
                        // does not block the ear. Outlines joined by a cut edge visit one position
                        // twice.
                        if (q != a && q != b && q != c && P[q] != P[a] && P[q] != P[b] && P[q] != P[c]
                            && Orient(a, b, q) >= -_eps && Orient(b, c, q) >= -_eps && Orient(c, a, q) >= -_eps)
                        {
                            blocked = true;
                            break;
                        }
                    }
                    if (blocked)
                    {
                        continue;       // an ear must be empty
                    }

                    Add(a, b, c, region);
                    p.RemoveAt(i);
                    // This keeps the search at the corner that slid into slot i. When p becomes
                    // empty, Max avoids a modulo by zero.
                    at = i % Math.Max(p.Count, 1);
                    cut = true;
                    break;
                }
                // If a full sweep finds no ear, the outline cannot be cut. Stopping here avoids
                // looping forever.
                if (!cut || ++guard > 1_000_000)
                {
                    throw new MeshException($"Couldn't cut region {region + 1} into triangles (its outline may touch itself).");
                }
            }

            // For a square, for example, one ear is cut, leaving three corners that form the
            // second triangle here.
            if (Orient(p[0], p[1], p[2]) > _eps)
            {
                Add(p[0], p[1], p[2], region);
            }
            else
            {
                throw new MeshException($"Region {region + 1} has a flat last triangle (points in a line).");
            }
        }

        /// <summary>
        /// Flip every diagonal that is not a constrained edge, until none of them can improve
        /// the angles.
        /// </summary>
        public void FlipAll() => FlipFrom([.. EdgeTris.Keys]);

        /// <summary>Flip the edges named, and those their changes touch, until locally Delaunay.</summary>
        public void FlipFrom(IEnumerable<long> keys)
        {
            Queue<long> queue = new(keys.Where(k => !Constrained.ContainsKey(k)));
            HashSet<long> inQueue = new(queue);
            int steps = 0;
            // The step cap bounds the run even if rounding keeps flipping the same edges back and
            // forth.
            while (queue.Count > 0 && steps++ < 20_000_000)
            {
                long k = queue.Dequeue();
                inQueue.Remove(k);
                // Boundary edges, constrained edges and edges between two regions are never
                // flipped. Entries can be stale, since earlier flips may have removed or changed
                // the edge.
                if (Constrained.ContainsKey(k) || !EdgeTris.TryGetValue(k, out (int, int) ts) || ts.Item1 < 0 || ts.Item2 < 0 || Region[ts.Item1] != Region[ts.Item2])
                {
                    continue;
                }

                // The key stores one vertex in the high 32 bits and the other in the low 32.
                int a = (int)(k >> 32), b = (int)(k & 0xFFFFFFFF);
                int t1 = ts.Item1, t2 = ts.Item2;
                // t1 must be the triangle that runs a to b. Then c and d lie on opposite sides in
                // a known order, and InCircle and the convexity test read the right way round.
                if (!HasDirected(t1, a, b))
                {
                    (t1, t2) = (t2, t1);
                }

                int c = Third(t1, a, b), d = Third(t2, a, b);
                if (!InCircle(a, b, c, d))
                {
                    continue;
                }

                // Flipping must leave a convex quadrilateral: check both new corners
                if (Orient(c, d, a) >= -_eps || Orient(d, c, b) >= -_eps)
                {
                    continue;
                }

                int region = Region[t1];
                Flips++;
                Remove(t1);
                Remove(t2);
                Add(a, d, c, region);
                Add(d, b, c, region);
                // Only the four outer edges of the quadrilateral can newly fail the test after a
                // flip.
                foreach (long edge in new[] { K(a, d), K(d, b), K(b, c), K(c, a) })
                {
                    if (!Constrained.ContainsKey(edge) && inQueue.Add(edge))
                    {
                        queue.Enqueue(edge);
                    }
                }
            }
        }

        private bool HasDirected(int t, int a, int b)
        {
            int[] r = Tri[t];
            return (r[0] == a && r[1] == b) || (r[1] == a && r[2] == b) || (r[2] == a && r[0] == b);
        }

        private int Third(int t, int a, int b)
        {
            int[] r = Tri[t];
            return r[0] != a && r[0] != b ? r[0] : r[1] != a && r[1] != b ? r[1] : r[2];
        }

        private bool InCircle(int a, int b, int c, int d)
        {
            double ax = P[a].X - P[d].X, ay = P[a].Y - P[d].Y, bx = P[b].X - P[d].X, by = P[b].Y - P[d].Y;
            double cx = P[c].X - P[d].X, cy = P[c].Y - P[d].Y;
            // The determinant grows with the fourth power of length. The threshold scale squared
            // keeps the test independent of units and ignores near-cocircular ties, which would
            // otherwise flip forever.
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay)
                       + (cx * cx + cy * cy) * (ax * by - bx * ay);
            double scale = Math.Max(Math.Max(ax * ax + ay * ay, bx * bx + by * by), cx * cx + cy * cy);
            return det > 1e-10 * scale * scale;
        }

        public (long key, double len) Longest(int t)
        {
            int[] r = Tri[t];
            long key = 0;
            double best = -1;
            for (int i = 0; i < 3; i++)
            {
                double l = Vec.Dist(P[r[i]], P[r[(i + 1) % 3]]);
                if (l > best)
                {
                    best = l;
                    key = K(r[i], r[(i + 1) % 3]);
                }
            }
            return (key, best);
        }

        public double MinAngle(int t)
        {
            int[] r = Tri[t];
            double worst = 180;
            for (int i = 0; i < 3; i++)
            {
                Vec a = P[r[i]], b = P[r[(i + 1) % 3]], c = P[r[(i + 2) % 3]];
                Vec u = b - a, v = c - a;
                worst = Math.Min(worst, Math.Abs(Math.Atan2(Vec.Cross(u, v), Vec.Dot(u, v))) * 180 / Math.PI);
            }
            return worst;
        }

        /// <summary>Split an edge at its midpoint, keeping the mesh consistent.</summary>
        public void Split(long k) => SplitAt(k, null);

        /// <summary>
        /// Split an edge at the given point, or at its midpoint when none is given, replacing
        /// each triangle on it by two and passing a constrained edge's number on to both halves.
        /// </summary>
        public void SplitAt(long k, Vec? at)
        {
            if (!EdgeTris.TryGetValue(k, out (int, int) tris))
            {
                return;
            }

            int a = (int)(k >> 32), b = (int)(k & 0xFFFFFFFF);
            int m = P.Count;
            P.Add(at ?? (P[a] + P[b]) * 0.5);
            List<long> changed = [];
            // The halves inherit the parent's input-edge number, so the numbering survives
            // refinement.
            if (Constrained.TryGetValue(k, out int id))
            {
                Constrained.Remove(k);
                Constrained[K(a, m)] = id;
                Constrained[K(m, b)] = id;
            }
            foreach (int t in new[] { tris.Item1, tris.Item2 })
            {
                if (t < 0 || Dead[t])
                {
                    continue;
                }

                // The second triangle runs b to a, so the pair is swapped to keep new triangles
                // counterclockwise. The swapped names are used for the rest of the loop.
                if (!HasDirected(t, a, b))
                {
                    (a, b) = (b, a);
                }

                int c = Third(t, a, b), region = Region[t];
                Remove(t);
                Add(a, m, c, region);
                Add(m, b, c, region);
                changed.Add(K(a, c));
                changed.Add(K(b, c));
                changed.Add(K(m, c));
            }
            // Each split triangle's three new edges may no longer be locally Delaunay.
            FlipFrom(changed);
        }

        private Vec Circumcentre(int t)
        {
            int[] r = Tri[t];
            Vec a = P[r[0]], b = P[r[1]] - a, c = P[r[2]] - a;
            // det is zero for collinear corners, so the result is NaN or infinite. Improve checks
            // for that.
            double det = 2 * Vec.Cross(b, c);
            double bb = Vec.Dot(b, b), cc = Vec.Dot(c, c);
            return a + new Vec((c.Y * bb - b.Y * cc) / det, (b.X * cc - c.X * bb) / det);
        }

        /// <summary>
        /// Walk from a triangle towards a point, returning the triangle where the walk stops and,
        /// if it stopped there because only constrained edges lie between it and the point, one
        /// such edge (so the point is beyond it).
        /// </summary>
        private (int tri, long? boundaryEdge) Locate(int t, Vec p)
        {
            // The walk only crosses unconstrained edges. If no stop is found within the guard, it
            // returns the last triangle with no edge.
            for (int guard = 0; guard < 100_000; guard++)
            {
                int[] r = Tri[t];
                int next = -1;
                long? boundary = null;
                for (int i = 0; i < 3; i++)
                {
                    int a = r[i], b = r[(i + 1) % 3];
                    if (Vec.Cross(P[b] - P[a], p - P[a]) >= -_eps)
                    {
                        continue;
                    }

                    long k = K(a, b);
                    if (Constrained.ContainsKey(k))
                    {
                        // Another edge facing p may still be crossable, so the walk keeps looking.
                        boundary = k;
                        continue;
                    }

                    (int x, int y) = EdgeTris[k];
                    next = x == t ? y : x;
                    break;
                }
                if (next >= 0)
                {
                    t = next;
                }
                else
                {
                    return (t, boundary);
                }
            }
            return (t, null);
        }

        private bool Encroaches(long k, Vec p)
        {
            int a = (int)(k >> 32), b = (int)(k & 0xFFFFFFFF);
            Vec m = (P[a] + P[b]) * 0.5;
            // A whisker shorter, so a point lying exactly on the edge's diametral circle doesn't count
            return Vec.Dist(p, m) < Vec.Dist(P[a], P[b]) / 2 * 0.999;
        }

        /// <summary>
        /// Put a new vertex at p inside triangle t, splitting the edge of t that p lies on
        /// instead if there is one.
        /// </summary>
        private void InsertIn(int t, Vec p)
        {
            int[] r = Tri[t];
            for (int i = 0; i < 3; i++)
            {
                int a = r[i], b = r[(i + 1) % 3];
                double seg = Vec.Dist(P[a], P[b]);
                // This is the distance from p to the line of the edge, relative to the edge
                // length. The Max(seg, 1e-30) term guards against a zero-length edge.
                if (Math.Abs(Vec.Cross(P[b] - P[a], p - P[a])) / Math.Max(seg, 1e-30) < 1e-9 * Math.Max(seg, 1))
                {
                    SplitAt(K(a, b), p);       // lands on that edge: split it there
                    return;
                }
            }

            int region = Region[t];
            int m = P.Count;
            P.Add(p);
            Remove(t);
            Add(r[0], r[1], m, region);
            Add(r[1], r[2], m, region);
            Add(r[2], r[0], m, region);
            // These are the three outer edges of t, which the new vertex may have made
            // non-Delaunay.
            FlipFrom([K(r[0], r[1]), K(r[1], r[2]), K(r[2], r[0])]);
        }

        /// <summary>
        /// Improve triangle t by putting a vertex at its circumcentre. Where that centre lies
        /// beyond or encroaches a constrained edge, that edge is split instead; where it lies
        /// in another region, or can't be computed, t's longest edge is split.
        /// </summary>
        public void Improve(int t)
        {
            Vec c = Circumcentre(t);
            if (double.IsNaN(c.X) || double.IsInfinity(c.X))
            {
                Split(Longest(t).key);
                return;
            }

            (int tri, long? edge) = Locate(t, c);
            // The circumcentre lies outside what can be reached across unconstrained edges, such
            // as beyond the boundary. Splitting that edge puts a vertex on it instead.
            if (edge is long e)
            {
                Split(e);
                return;
            }

            int[] r = Tri[tri];
            for (int i = 0; i < 3; i++)
            {
                long k = K(r[i], r[(i + 1) % 3]);
                // A centre inside a constrained edge's diametral circle would make a thin triangle
                // there, so the edge is split first.
                if (Constrained.ContainsKey(k) && Encroaches(k, c))
                {
                    Split(k);
                    return;
                }
            }

            // A vertex put in another region would be attached to that region's triangles.
            if (Region[tri] != Region[t])
            {
                Split(Longest(t).key);
                return;
            }

            InsertIn(tri, c);
        }

        private bool SmallestAngleAtInputCorner(int t)
        {
            int[] r = Tri[t];
            int apex = 0;
            double atApex = 999;
            for (int i = 0; i < 3; i++)
            {
                Vec p = P[r[i]], a = P[r[(i + 1) % 3]], b = P[r[(i + 2) % 3]];
                // The angle is in radians. Only which angle is smallest matters here.
                double angle = Math.Abs(Math.Atan2(Vec.Cross(a - p, b - p), Vec.Dot(a - p, b - p)));
                if (angle < atApex)
                {
                    atApex = angle;
                    apex = i;
                }
            }
            int vtx = r[apex], x = r[(apex + 1) % 3], y = r[(apex + 2) % 3];
            // the smallest angle lies between two constrained edges: refining can't widen it
            return Constrained.ContainsKey(K(vtx, x)) && Constrained.ContainsKey(K(vtx, y));
        }
        private double Shortest(int t)
        {
            int[] r = Tri[t];
            return Math.Min(Vec.Dist(P[r[0]], P[r[1]]), Math.Min(Vec.Dist(P[r[1]], P[r[2]]), Vec.Dist(P[r[2]], P[r[0]])));
        }

        /// <summary>
        /// Repeat passes over the mesh, each collecting every triangle that is too long or too
        /// thin and improving those that still are, until none is left, a pass changes nothing
        /// or 400 passes are done. Fails once the mesh grows past maxTriangles.
        /// </summary>
        public void Refine(Func<int, double> hMax, double hMin, double minDeg, int maxTriangles)
        {
            // A triangle is bad if it is too long for its region, or too thin. Thin triangles
            // count only while their shortest edge is above hMin, which stops refinement at tiny
            // features. Corners between two constrained edges are excluded, since splitting cannot
            // widen them.
            bool Bad(int t) => Longest(t).len > hMax(Region[t])
                || (MinAngle(t) < minDeg && Shortest(t) > hMin && !SmallestAngleAtInputCorner(t));

            for (int pass = 0; pass < 400; pass++)
            {
                // Triangles added during this pass are not checked until the next pass.
                List<int> bad = Enumerable.Range(0, Tri.Count)
                    .Where(t => !Dead[t] && Bad(t))
                    .ToList();

                if (Environment.GetEnvironmentVariable("MESH_DEBUG") == "1")
                {
                    Console.WriteLine($"  pass {pass}: {Alive} triangles, {bad.Count} to improve");
                }

                if (bad.Count == 0)
                {
                    break;
                }

                int work = 0;
                foreach (int t in bad)
                {
                    // earlier improvements in this pass may have removed or fixed it
                    if (Dead[t] || !Bad(t))
                    {
                        continue;
                    }

                    Improve(t);
                    work++;
                    // The limit is checked after each improvement, so the mesh can end a few
                    // triangles over maxTriangles.
                    if (Alive > maxTriangles)
                    {
                        throw new MeshException($"The mesh passed {maxTriangles:N0} triangles: make it coarser.");
                    }
                }

                if (work == 0)
                {
                    break;
                }
            }
        }

        /// <summary>Copy the finished triangulation out, dropping removed triangles.</summary>
        public TriMesh Result()
        {
            // The snapshot shares this builder's vertex list, so later refinement appends to the
            // snapshot's P as well.
            TriMesh m = new() { P = P };
            for (int t = 0; t < Tri.Count; t++)
            {
                if (!Dead[t])
                {
                    m.Tri.Add(Tri[t]);
                    m.TriRegion.Add(Region[t]);
                    // These are builder indices for live triangles, which Session.Refine accepts.
                    m.BuilderTri.Add(t);
                }
            }
            foreach ((long k, int id) in Constrained)
            {
                m.OnInputEdge[k] = id;
            }

            return m;
        }
    }
}
