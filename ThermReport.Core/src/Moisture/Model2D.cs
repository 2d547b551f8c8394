/*
 * Builds a finite-element model of a solved THERM mesh and steps nodal temperature T and relative
 * humidity Phi through time. The constructor merges coincident nodes and converts millimetres to
 * metres. It stores a unit-conductivity matrix for each element, splits nodes along vapour
 * membranes, and sorts convective boundary edges into interior and exterior by their temperature.
 * It then fixes one sparsity pattern that every later matrix is cloned from. Step calls Try, which
 * runs a Picard loop: assemble state-dependent matrices, solve heat with latent vapour coupling,
 * solve moisture with the new temperature, update rain ponding and saturation holds, then
 * optionally apply Anderson mixing. When Try fails, Step restores the state and retries with
 * halved time steps.
 */
using System.Diagnostics;
using System.Globalization;
using ThermReport.Core.Thm;

namespace ThermReport.Core.Moisture;

/// Coupled 2D heat and moisture transport on a THERM mesh: outer Picard loop
/// over a cached sparsity pattern, optional Anderson acceleration.
public sealed class Model2D
{
    /// <summary>
    /// Milliseconds spent inside the sparse Solve calls. It is static, so it sums over every
    /// instance and is never reset by this class.
    /// </summary>
    public static double SolveMs;
    /// <summary>
    /// Iterations counts Picard passes, Tries counts Try calls and Halvings counts time-step
    /// splits. All three accumulate across instances.
    /// </summary>
    public static long Iterations;
    public static long Tries;
    public static long Halvings;

    /// <summary>
    /// Node count after merging coincident nodes and, later in the constructor, after membrane node
    /// copies are appended.
    /// </summary>
    public readonly int N;
    /// <summary>
    /// Membrane node copies are appended with the same coordinates as the node they split from.
    /// </summary>
    public readonly double[] Xs, Ys;               // metres, rounded nodes
    private Csr? _Hm;                              // membrane heat coupling
    /// <summary>
    /// Every working matrix is CloneEmpty of this pattern, so AddScaled can combine matrices slot
    /// by slot through their Val arrays.
    /// </summary>
    private readonly Csr _pattern;                 // symmetric union, diag present
    public int MaxIter { get; set; } = 40;

    public IReadOnlyList<int[]> Elements => _el;
    /// <summary>
    /// Parallel to _el. A quad split into two triangles adds two entries with the same mesh index,
    /// and dropped zero-area cells add none.
    /// </summary>
    public readonly List<int> ElementOf = new();                     // mesh element index per element
    /// <summary>
    /// MM converts millimetre input to metres. Pen is the penalty conductance per metre of exposed
    /// length that holds a ponded node near saturation.
    /// </summary>
    private const double MM = 0.001, Pen = 0.01;
    private readonly List<int[]> _el = new();
    /// <summary>
    /// Several mesh ids can map to one position when their coordinates round to the same 1e-4 mm
    /// key. Membrane splitting does not update this map.
    /// </summary>
    public readonly Dictionary<int, int> NodeIndex = new();          // mesh id -> position in Xs/Ys
    /// <summary>
    /// _S, _area, _mat, _lam0 and _slot are parallel lists indexed by assembled element, and they
    /// are kept aligned by Add and the slot loop.
    /// </summary>
    private readonly List<double[,]> _S = new();   // unit-conductivity K per element
    private readonly List<double> _area = new();
    private readonly List<HygroMaterial> _mat = new();
    /// <summary>
    /// Non-positive conductivities are floored to 1e-6 in Add, so no element drops out of the heat
    /// matrix.
    /// </summary>
    private readonly List<double> _lam0 = new();   // per-element dry conductivity
    /// <summary>
    /// Flattened row-major map from local (i, j) to the slot in _pattern.Val, so Assemble never
    /// searches the pattern.
    /// </summary>
    private readonly List<int[]> _slot = new();    // per-element local->csr slot
    /// <summary>
    /// Consistent line-element matrices along boundary edges. H is scaled by the surface
    /// coefficient and L is unscaled, so L times a vector of ones gives each node's share of
    /// exposed edge length.
    /// </summary>
    private readonly Csr _Hi, _He, _Li, _Le;       // unit-area edge-arc matrices
    public bool[] Exterior, Interior;
    /// <summary>
    /// One entry per split-node pair across a membrane. span is the summed half-lengths of the
    /// membrane segments meeting there.
    /// </summary>
    private readonly List<(int a, int b, double span, HygroMaterial mat)> _mem = new();
    /// <summary>
    /// Nodal state carried between steps. Try replaces both only on convergence, and Phi is then
    /// kept in [1e-4, 1].
    /// </summary>
    public double[] T, Phi;

    /// <summary>
    /// Built on the first monotone assembly and reused afterwards. It is valid only because the
    /// pattern never changes after construction.
    /// </summary>
    private int[]? _transpose;
    /// <summary>
    /// Start state of the last converged step of at least one hour. Try extrapolates linearly from
    /// it when Predict is set.
    /// </summary>
    private double[]? _tPrev, _phiPrev;
    private const int AndersonDepth = 3;
    private const double PhiWeight = 100;
    /// <summary>
    /// Prefix offsets into Nodal's flat buffer, built lazily on first use.
    /// </summary>
    private int[]? _nodalAt;

    /// <summary>
    /// When set, Assemble turns positive off-diagonal couplings into diagonal weight so the
    /// assembled matrix has no positive off-diagonals.
    /// </summary>
    public bool Monotone { get; set; }
    /// <summary>
    /// When set, storage terms are evaluated at each node of an element instead of at the element's
    /// mean humidity.
    /// </summary>
    public bool NodalStorage { get; set; }

    public Model2D(ThmModel model, Func<string?, HygroMaterial> materialFor,
                   double phi0 = 0.8, double? theta0 = null,
                   IReadOnlyList<(int a, int b, HygroMaterial mat)>? membranes = null)
    {
        // Conductivities, element flux and node values all come from a solved mesh, so an unsolved
        // file cannot be modelled.
        var mesh = model.Mesh ?? throw new InvalidDataException("THERM file has no mesh (not solved)");
        var index = new Dictionary<(double x, double y), int>();
        var xs = new List<double>();
        var ys = new List<double>();
        var nodeV = new List<double>();
        // Nodes are visited in id order so merged indices are deterministic. The first node at a
        // position supplies the coordinates and the starting value v.
        foreach (var (id, (x, y, v)) in mesh.Nodes.OrderBy(kv => kv.Key))
        {
            // Coordinates are still in millimetres here, so the key merges nodes that agree to
            // 1e-4 mm. For example, 12.34561 and 12.34564 both key to 12.3456.
            var key = (Math.Round(x, 4), Math.Round(y, 4));
            if (!index.TryGetValue(key, out int i))
            {
                i = xs.Count;
                index[key] = i;
                xs.Add(x * MM);
                ys.Add(y * MM);
                nodeV.Add(v);
            }
            NodeIndex[id] = i;
        }
        N = xs.Count;
        Xs = xs.ToArray();
        Ys = ys.ToArray();

        // Indexed by original mesh element, not by assembled element.
        var lambda = ElementConductivities(model);
        for (int e = 0; e < mesh.Elements.Count; e++)
        {
            // Nodes are reordered counter-clockwise by angle about the centroid. This ordering is
            // what the quad shape functions and the diagonal split assume for convex cells.
            var loc = mesh.Elements[e].Select(id => NodeIndex[id]).ToArray();
            var ccw = Ccw(loc);
            loc = ccw.Select(o => loc[o]).ToArray();
            int m = mesh.ElementMaterial[e];
            // Material numbers are 1-based. Zero or out-of-range numbers are looked up under the
            // cavity name.
            string? name = m > 0 && m <= model.Materials.Count ? model.Materials[m - 1].Name : "frame cavity";
            var mat = materialFor(name);
            double a = Area(loc);
            // Zero-area cells are skipped entirely and leave no trace in _el or ElementOf.
            if (a < 1e-12) continue;
            if (loc.Length == 4)
            {
                var q = QuadK(loc);
                // A valid bilinear quad is kept whole. Only a null from QuadK falls through to
                // splitting.
                if (q != null) { Add(loc, q, a, lambda[e], mat); ElementOf.Add(e); continue; }
            }
            // split into two triangles (also fallback for degenerate quads)
            var split = loc.Length == 4 ? new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } }
                                        : new[] { new[] { 0, 1, 2 } };
            // After counter-clockwise ordering, the split uses diagonal 0–2. Each triangle
            // inherits the cell's conductivity and material, and slivers are dropped.
            foreach (var s in split)
            {
                var t = s.Select(i => loc[i]).ToArray();
                double ta = Area(t);
                if (ta < 1e-12) continue;
                Add(t, TriK(t), ta, lambda[e], mat);
                ElementOf.Add(e);
            }
        }
        // Snapshot taken before membrane splitting rewrites _el. origEl[k] and _el[k] keep the
        // same node order, so a position found in one indexes the other.
        var origEl = _el.Select(e => (int[])e.Clone()).ToList();   // original connectivity, for element lookup

        // current node of element e standing for original node v
        int LeafOf(int e, int v) => _el[e][Array.IndexOf(origEl[e], v)];

        // current node pair of an original edge (after membrane node splitting)
        (int, int) Key(int a, int b)
        {
            // Without membranes no node was renamed. Otherwise the first element containing both
            // nodes decides which copies the edge uses.
            if (_mem.Count == 0) return (a, b);    // fast path: nothing was split
            for (int k = 0; k < origEl.Count; k++)
            {
                int ia = Array.IndexOf(origEl[k], a), ib = Array.IndexOf(origEl[k], b);
                if (ia >= 0 && ib >= 0) return (_el[k][ia], _el[k][ib]);
            }
            return (a, b);
        }

        // -- membranes: double the nodes a vapour line passes through ----------
        // Elements around a membrane node stay joined only where they share a
        // node that is not on the membrane; every further group gets its own copy.
        if (membranes is not null && membranes.Count > 0)
        {
            // A membrane is kept only if both ends are known mesh ids that stay distinct after
            // merging.
            var memKey = membranes.Where(m => NodeIndex.ContainsKey(m.a) && NodeIndex.ContainsKey(m.b))
                                  .Select(m => (a: NodeIndex[m.a], b: NodeIndex[m.b], mat: m.mat))
                                  .Where(m => m.a != m.b).ToList();
            // Stored as unordered pairs (smaller index first) so lookups ignore direction.
            var memSet = new HashSet<(int, int)>(memKey.Select(m => (Math.Min(m.a, m.b), Math.Max(m.a, m.b))));
            var byNode = new Dictionary<int, List<int>>();
            for (int e = 0; e < _el.Count; e++)
                foreach (int v in _el[e])
                { if (!byNode.TryGetValue(v, out var lst)) byNode[v] = lst = new(); lst.Add(e); }

            // Each membrane node is processed once. Its surrounding elements are grouped with a
            // union-find keyed by element index.
            foreach (int n in memKey.SelectMany(m => new[] { m.a, m.b }).Distinct().ToList())
            {
                var es = byNode[n];
                var parent = es.ToDictionary(e => e, e => e);
                // Find uses path halving, pointing each visited element at its grandparent.
                int Find(int e) { while (parent[e] != e) e = parent[e] = parent[parent[e]]; return e; }
                for (int i = 0; i < es.Count; i++)
                    for (int j = i + 1; j < es.Count; j++)
                    {
                        // Two elements are joined if they share another node whose edge to n is
                        // not a membrane. The two triangles on either side of membrane edge n–v
                        // share only v, which is a membrane edge, so they stay apart.
                        var common = origEl[es[i]].Intersect(origEl[es[j]]).Where(v => v != n).ToList();
                        if (common.Any(v => !memSet.Contains((Math.Min(n, v), Math.Max(n, v)))))
                            parent[Find(es[i])] = Find(es[j]);
                    }
                // The first group keeps the original node. Every further group gets its own copy.
                var groups = es.GroupBy(Find).ToList();
                if (Debug)
                    Console.WriteLine($"  membrane point ({xs[n] * 1000:0.0},{ys[n] * 1000:0.0}): {es.Count} elements in {groups.Count} group(s) [{string.Join(" | ", groups.Select(g => string.Join(",", g.Select(e => _mat[e].Key ?? ""))))}]");
                foreach (var g in groups.Skip(1))
                {
                    // A copy starts with the parent's coordinates and initial value, so its
                    // starting temperature matches.
                    int k = xs.Count;
                    xs.Add(xs[n]);
                    ys.Add(ys[n]);
                    nodeV.Add(nodeV[n]);
                    foreach (int e in g)
                        _el[e] = _el[e].Select(v => v == n ? k : v).ToArray();
                }
            }
            // Rebuilt because xs grew by the copies.
            Xs = xs.ToArray();
            Ys = ys.ToArray();

            // Membrane pairs per split-node pair with their parallel lengths.
            var dbl = new Dictionary<(int, int), (double s, HygroMaterial mat)>();
            foreach (var (a, b, mat) in memKey)
            {
                // Uses the original connectivity to find the two elements on either side. A
                // segment with fewer than two owners, such as one on the outer boundary, gets no
                // coupling.
                var owners = Enumerable.Range(0, _el.Count)
                                       .Where(e => origEl[e].Contains(a) && origEl[e].Contains(b)).Take(2).ToList();
                if (owners.Count < 2) continue;
                // Segment length in metres, since xs already holds converted coordinates.
                double len = Math.Sqrt((xs[a] - xs[b]) * (xs[a] - xs[b]) + (ys[a] - ys[b]) * (ys[a] - ys[b]));
                foreach (int v in new[] { a, b })
                {
                    // The copy each owner now uses for endpoint v. Equal copies mean the node was
                    // not split there, such as at a membrane's free end, so no pair is formed.
                    int va = LeafOf(owners[0], v), vb = LeafOf(owners[1], v);
                    if (va == vb) continue;
                    var key = (Math.Min(va, vb), Math.Max(va, vb));
                    double prev = dbl.TryGetValue(key, out var old) ? old.s : 0;
                    // Each segment gives half its length to each endpoint pair. Segments of 0.1 m
                    // and 0.2 m meeting at a split node give that pair 0.05 + 0.1 = 0.15 m. The
                    // material of the last segment processed is kept.
                    dbl[key] = (prev + len / 2, mat);
                }
            }
            foreach (var ((a, b), (span, mat)) in dbl)
                _mem.Add((a, b, span, mat));
        }

        // N now includes membrane copies, and all arrays below are sized by it.
        N = xs.Count;
        var ext = mesh.BoundaryEdges.Where(b => b.H > 0).Select(b => b.Temperature).ToList();
        // With convective boundary temperatures 20 and −10, tMid is 5, so the 20° edges become
        // interior. An edge at exactly tMid counts as exterior.
        double tMid = ext.Count > 0 ? (ext.Max() + ext.Min()) / 2 : 0;  // above tMid => interior side

        // Edges go through Key so they attach to the copies used by the element owning them.
        var edges = mesh.BoundaryEdges.Where(b => b.H > 0)
            .Select(b => { var (a, c) = Key(NodeIndex[b.NodeA], NodeIndex[b.NodeB]); return (a, c, b.H, b.Temperature > tMid ? 'i' : 'e'); }).ToList();

        // Pattern entries are full element blocks, both directions of each boundary edge, and each
        // membrane pair with both its diagonals.
        var pat = new List<(int, int)>();
        foreach (var loc in _el)
            for (int i = 0; i < loc.Length; i++)
                for (int j = 0; j < loc.Length; j++)
                    pat.Add((loc[i], loc[j]));
        foreach (var e in edges)
        {
            pat.Add((e.Item1, e.Item2));
            pat.Add((e.Item2, e.Item1));
        }
        // membrane couplings need structural entries too
        foreach (var m in _mem)
        {
            pat.Add((m.a, m.b));
            pat.Add((m.b, m.a));
            pat.Add((m.a, m.a));
            pat.Add((m.b, m.b));
        }
        _pattern = new Csr(N, pat);
        // Slot lookups are paid once here instead of on every assembly.
        foreach (var loc in _el)
        {
            var sl = new int[loc.Length * loc.Length];
            for (int i = 0; i < loc.Length; i++)
                for (int j = 0; j < loc.Length; j++)
                    sl[i * loc.Length + j] = _pattern.Index(loc[i], loc[j]);
            _slot.Add(sl);
        }

        if (_mem.Count > 0)
        {
            // Membrane heat coupling does not depend on state, so it is built once with a fixed
            // conductance of span times 1000.
            _Hm = _pattern.CloneEmpty();
            foreach (var (a, b, span, _) in _mem)
                Couple(_Hm, a, b, span * 1000);
        }

        (_Hi, _Li) = EdgeMatrices(edges.Where(e => e.Item4 == 'i'));
        (_He, _Le) = EdgeMatrices(edges.Where(e => e.Item4 == 'e'));
        // A node ending edges of both kinds is flagged in both arrays.
        Interior = new bool[N];
        Exterior = new bool[N];
        foreach (var e in edges)
        {
            (e.Item4 == 'i' ? Interior : Exterior)[e.Item1] = true;
            (e.Item4 == 'i' ? Interior : Exterior)[e.Item2] = true;
        }
        // The start temperature is either uniform theta0 or THERM's own nodal solution.
        T = theta0.HasValue ? Enumerable.Repeat(theta0.Value, N).ToArray() : nodeV.ToArray();
        Phi = Enumerable.Repeat(phi0, N).ToArray();
    }

    /// couple two nodes: (g:-g::-g:g)
    static void Couple(Csr m, int i, int j, double g)
    {
        // Adds conductance g between two nodes like a two-node element. Both rows gain zero net
        // sum, so a uniform field produces no flow.
        m.Val[m.Index(i, i)] += g; m.Val[m.Index(j, j)] += g;
        m.Val[m.Index(i, j)] -= g; m.Val[m.Index(j, i)] -= g;
    }

    /// vapour conductance across each membrane, evaluated at the pair's mean state.
    private Csr? MembraneVapour(double[] phi, double[] t)
    {
        // Null when there are no membranes, and callers then skip the term.
        if (_mem.Count == 0) return null;
        var m = _pattern.CloneEmpty();
        foreach (var (a, b, span, mat) in _mem)
        {
            // Mean humidity is clamped to [0, 1] before the material call. Conductance is span ×
            // DeltaP ÷ thickness, with thickness floored at 1e-6.
            double pm = Math.Clamp((phi[a] + phi[b]) / 2, 0, 1);
            double tm = (t[a] + t[b]) / 2;
            Couple(m, a, b, span * mat.DeltaP(pm, tm) / Math.Max(mat.Thickness, 1e-6));
        }
        return m;
    }

    private void Add(int[] loc, double[,] k, double area, double lam, HygroMaterial mat)
    {
        // Appends to every parallel list at once, which keeps them index-aligned.
        _el.Add(loc); _S.Add(k); _area.Add(area); _lam0.Add(lam > 0 ? lam : 1e-6); _mat.Add(mat);
    }

    /// per-edge exposure: independent boundary rows, needs neither slab
    /// ownership nor wall-matched nodes.
    private (Csr h, Csr l) EdgeMatrices(IEnumerable<(int a, int b, double hSurface, char kind)> edges)
    {
        // h and l share the pattern, so the slot s found in h addresses the same entry in l.
        var h = _pattern.CloneEmpty();
        var l = _pattern.CloneEmpty();
        foreach (var e in edges)
        {
            double len = Math.Sqrt((Xs[e.a] - Xs[e.b]) * (Xs[e.a] - Xs[e.b])
                                 + (Ys[e.a] - Ys[e.b]) * (Ys[e.a] - Ys[e.b]));
            // One-dimensional consistent mass with len/3 on the diagonal and len/6 off it. For a
            // 0.3 m edge each end gets 0.1 + 0.05 = 0.15 m when multiplied by a vector of ones.
            var ns = new (int i, int j, double f)[] { (e.a, e.a, 1.0 / 3), (e.b, e.b, 1.0 / 3), (e.a, e.b, 1.0 / 6), (e.b, e.a, 1.0 / 6) };
            foreach (var (i, j, f) in ns)
            {
                int s = h.Index(i, j);
                h.Val[s] += e.hSurface * len * f;
                l.Val[s] += len * f;
            }
        }
        return (h, l);
    }

    private int[] Ccw(int[] loc)
    {
        // Returns a permutation of local positions, not node indices. The caller applies it.
        double cx = loc.Average(i => Xs[i]), cy = loc.Average(i => Ys[i]);
        return Enumerable.Range(0, loc.Length)
                         .OrderBy(i => Math.Atan2(Ys[loc[i]] - cy, Xs[loc[i]] - cx)).ToArray();
    }

    private double Area(int[] loc)
    {
        // Shoelace formula, with Math.Abs so orientation does not matter. A unit square gives 1.
        double a = 0;
        for (int i = 0; i < loc.Length; i++)
        {
            int j = (i + 1) % loc.Length;
            a += Xs[loc[i]] * Ys[loc[j]] - Xs[loc[j]] * Ys[loc[i]];
        }
        return Math.Abs(a) / 2;
    }

    /// linear triangle K for unit conductivity.
    private double[,] TriK(int[] t)
    {
        // det is twice the triangle area. K = (bbᵀ + ccᵀ)/(2·det), so each row sums to zero.
        double x1 = Xs[t[0]], y1 = Ys[t[0]], x2 = Xs[t[1]], y2 = Ys[t[1]], x3 = Xs[t[2]], y3 = Ys[t[2]];
        double det = Math.Abs((x2 - x1) * (y3 - y1) - (x3 - x1) * (y2 - y1));
        var b = new[] { y2 - y3, y3 - y1, y1 - y2 };
        var c = new[] { x3 - x2, x1 - x3, x2 - x1 };
        var K = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                K[i, j] = (b[i] * b[j] + c[i] * c[j]) / (2 * det);
        return K;
    }

    /// bilinear quad K via 2x2 Gauss. Returns null for a degenerate cell so
    /// the caller falls back to triangles.
    private double[,]? QuadK(int[] q)
    {
        // 2×2 Gauss rule with points at ±1/√3 and unit weights.
        double g = 1 / Math.Sqrt(3);
        var K = new double[4, 4];
        foreach (var (xi, et) in new[] { (-g, -g), (g, -g), (g, g), (-g, g) })
        {
            // Shape-function derivatives for reference corners (−1,−1), (1,−1), (1,1), (−1,1).
            // This matches the counter-clockwise node order from Ccw.
            var dNdxi = new[] { -(1 - et) / 4, (1 - et) / 4, (1 + et) / 4, -(1 + et) / 4 };
            var dNde = new[] { -(1 - xi) / 4, -(1 + xi) / 4, (1 + xi) / 4, (1 - xi) / 4 };
            double j00 = 0, j01 = 0, j10 = 0, j11 = 0;
            for (int n = 0; n < 4; n++)
            {
                j00 += dNdxi[n] * Xs[q[n]]; j01 += dNdxi[n] * Ys[q[n]];
                j10 += dNde[n] * Xs[q[n]]; j11 += dNde[n] * Ys[q[n]];
            }
            double det = j00 * j11 - j01 * j10;
            // A collapsed Jacobian at any Gauss point rejects the whole quad, and the caller then
            // uses triangles.
            if (Math.Abs(det) < 1e-18) return null;
            for (int i = 0; i < 4; i++)
            {
                // Applies the inverse Jacobian to map reference derivatives to x and y
                // derivatives.
                double bxi = (j11 * dNdxi[i] - j01 * dNde[i]) / det;
                double be = (-j10 * dNdxi[i] + j00 * dNde[i]) / det;
                for (int j = 0; j < 4; j++)
                {
                    double cxi = (j11 * dNdxi[j] - j01 * dNde[j]) / det;
                    double ce = (-j10 * dNdxi[j] + j00 * dNde[j]) / det;
                    // |det| is the area weight, so a clockwise cell gives the same matrix.
                    K[i, j] += Math.Abs(det) * (bxi * cxi + be * ce);
                }
            }
        }
        return K;
    }

    /// <summary>
    /// A material counts as a cavity if it has non-positive conductivity or its name starts with
    /// the cavity name, ignoring case.
    /// </summary>
    private static bool IsCavity(Material m) => m.Conductivity <= 0
        || m.Name.StartsWith("frame cavity", StringComparison.OrdinalIgnoreCase);

    private static bool IsCavityPoly(MaterialPolygon p) => p.Cavity is not null
        || p.Material.StartsWith("frame cavity", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Even-odd ray casting along +x. Each polygon edge straddling the point's y flips the result.
    /// </summary>
    private static bool Inside((double x, double y) p, IReadOnlyList<Pt> poly)
    {
        bool inside = false;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            if ((a.Y > p.y) != (b.Y > p.y) && p.x < a.X + (p.y - a.Y) * (b.X - a.X) / (b.Y - a.Y))
                inside = !inside;
        }
        return inside;
    }

    /// conductivity per element; cavities get an effective value fitted by
    /// least squares from THERM's element flux and temperature gradient.
    private static double[] ElementConductivities(ThmModel model)
    {
        // For each cavity polygon, λ minimises Σ|q + λ∇T|² over its elements, giving λ = −Σq·∇T /
        // Σ|∇T|². For example, q = (−2, 0) with ∇T = (1, 0) gives λ = 2.
        var mesh = model.Mesh!;
        var stats = new Dictionary<int, (double numer, double denom)>();
        for (int e = 0; e < mesh.Elements.Count; e++)
        {
            int m = mesh.ElementMaterial[e];
            // Only elements of cavity materials, or without a valid material, feed the fit.
            if (m > 0 && m <= model.Materials.Count && !IsCavity(model.Materials[m - 1]))
                continue;
            // Node coordinates are still in millimetres here. The gradient helpers convert them.
            var pts = mesh.Elements[e].Select(id => mesh.Nodes[id]).ToList();
            double cx = pts.Average(q => q.Item1), cy = pts.Average(q => q.Item2);
            // order the points counter-clockwise around the centre
            pts = pts.OrderBy(q => Math.Atan2(q.Item2 - cy, q.Item1 - cx)).ToList();
            var (gx, gy) = pts.Count == 4 ? QuadCentreGradient(pts) : TriGradient(pts);
            var (qx, qy) = mesh.ElementFlux[e];
            for (int i = 0; i < model.Polygons.Count; i++)
            {
                var poly = model.Polygons[i];
                // An element counts toward the first cavity polygon containing its centre, and
                // only that one.
                if (!IsCavityPoly(poly) || !Inside(mesh.ElementCentre[e], poly.Points)) continue;
                (double n, double d) = stats.TryGetValue(i, out var prev) ? prev : (0.0, 0.0);
                stats[i] = (n - (qx * gx + qy * gy), d + gx * gx + gy * gy);
                break;
            }
        }
        // Polygons with no gradient at all are dropped. Their elements keep their raw value, which
        // Add floors to 1e-6 if it is not positive.
        var cavity = stats.Where(kv => kv.Value.denom > 0)
                          .ToDictionary(kv => kv.Key, kv => kv.Value.numer / kv.Value.denom);
        var lam = new double[mesh.Elements.Count];
        for (int e = 0; e < lam.Length; e++)
        {
            int m = mesh.ElementMaterial[e];
            var mat = m > 0 && m <= model.Materials.Count ? model.Materials[m - 1] : null;
            double l = mat?.Conductivity ?? 0;
            // Regular materials keep their tabulated conductivity. Cavity elements take the first
            // fitted polygon containing their centre.
            if (mat is null || IsCavity(mat))
                foreach (var (i, v) in cavity)
                    if (Inside(mesh.ElementCentre[e], model.Polygons[i].Points)) { l = v; break; }
            lam[e] = l;
        }
        return lam;
    }

    /// temperature gradient of a four-node cell: centred least-squares plane
    /// over all four nodes.
    private static (double, double) QuadCentreGradient(List<(double x, double y, double v)> p)
    {
        // Bilinear shape-function derivatives at the cell centre. c, d, e, f form the centre
        // Jacobian and g, h the value derivatives, and any cyclic counter-clockwise order gives
        // the same gradient.
        var wx = new[] { -.25, .25, .25, -.25 }; var wy = new[] { -.25, -.25, .25, .25 };
        double c = 0, d = 0, e = 0, f = 0, g = 0, h = 0;                // metres
        for (int i = 0; i < 4; i++)
        { c += wx[i] * p[i].x * MM; d += wx[i] * p[i].y * MM;
          e += wy[i] * p[i].x * MM; f += wy[i] * p[i].y * MM;
          g += wx[i] * p[i].v; h += wy[i] * p[i].v; }
        // s is the centre Jacobian determinant. The returned pair is the inverse Jacobian applied
        // to (g, h).
        double s = c * f - d * e;
        return ((f * g - d * h) / s, (-e * g + c * h) / s);
    }

    private static (double, double) TriGradient(List<(double x, double y, double v)> p)
    {
        // The signed det divides numerators carrying the same orientation sign, so node order does
        // not change the gradient.
        double x1 = p[0].x * MM, y1 = p[0].y * MM, x2 = p[1].x * MM, y2 = p[1].y * MM, x3 = p[2].x * MM, y3 = p[2].y * MM;
        double det = (x2 - x1) * (y3 - y1) - (x3 - x1) * (y2 - y1);
        // linear Lagrange basis dPhi_i/dx
        return (((y2 - y3) * p[0].v + (y3 - y1) * p[1].v + (y1 - y2) * p[2].v) / det,
                ((x3 - x2) * p[0].v + (x1 - x3) * p[1].v + (x2 - x1) * p[2].v) / det);
    }

    // ---- miscellaneous ----------------------------------------------------

    private double Mean(double[] v, int[] el) => el.Sum(i => v[i]) / el.Length;

    /// <summary>
    /// Clears m and scatters coefficient × unit matrix for every element through the cached slots.
    /// m must share _pattern's layout.
    /// </summary>
    private void Assemble(Csr m, double[] kEl)
    {
        m.Clear();
        for (int e = 0; e < _el.Count; e++)
        {
            int nn = _el[e].Length;
            var S = _S[e];
            var sl = _slot[e];
            for (int i = 0; i < nn; i++)
                for (int j = 0; j < nn; j++)
                    m.Val[sl[i * nn + j]] += kEl[e] * S[i, j];
        }

        // Without Monotone the plain assembly is returned.
        if (!Monotone) return;

        // make the matrix an M-matrix: a positive off-diagonal coupling is
        // removed from both off-diagonals and added to both diagonals.
        if (_transpose is null)
        {
            _transpose = new int[m.Val.Length];
            for (int row = 0; row < N; row++)
            for (int s = m.RowPtr[row]; s < m.RowPtr[row + 1]; s++)
                _transpose[s] = m.Index(m.Col[s], row);
        }
        for (int i = 0; i < N; i++)
        {
            for (int s = m.RowPtr[i]; s < m.RowPtr[i + 1]; s++)
            {
                int j = m.Col[s];
                if (j <= i) continue;
                int t = _transpose[s];
                // Row sums are preserved. Symmetric off-diagonals of 0.2 both drop to 0 while each
                // diagonal gains 0.2. With values 0.2 and −0.1, c = 0.2 gives 0 and −0.3.
                double c = Math.Max(m.Val[s], m.Val[t]);   // the pair coupling
                if (c <= 0) continue;                      // already an M matrix
                m.Val[s] -= c; m.Val[t] -= c;
                m.Val[m.DiagIdx[i]] += c;
                m.Val[m.DiagIdx[j]] += c;
            }
        }
    }

    /// target += f * src over the union pattern (same allocation both sides).
    private static void AddScaled(Csr target, Csr src, double f, double[]? colScale = null)
    {
        // With colScale this adds f·src·diag(colScale), scaling each column by that node's value.
        // This is how φ-based operators are built from pressure matrices.
        for (int i = 0; i < target.N; i++)
            for (int s = target.RowPtr[i]; s < target.RowPtr[i + 1]; s++)
                target.Val[s] += f * src.Val[s] * (colScale is null ? 1.0 : colScale[target.Col[s]]);
    }

    // ---- coupled iteration --------------------------------------------------

    /// <summary>Whole frame water stock (kg/m) = Σ w_i·area_i: the
    /// conserved quantity behind the mass balance. Exposed for the
    /// conservation probe.</summary>
    public double Water(double[]? phi = null)
    {
        // Defaults to the current Phi, so a probe can compare stock before and after a step.
        phi ??= Phi;
        double sum = 0;
        if (NodalStorage)
        {
            var p = phi;
            // The captured copy p keeps the lambda independent of later reassignment of phi.
            return Nodal((m, i) => m.W(Math.Clamp(p[i], 0, 1))).Sum();
        }
        for (int e = 0; e < _el.Count; e++)
            sum += _mat[e].W(Math.Clamp(Mean(phi, _el[e]), 0, 1)) * _area[e];
        return sum;
    }

    /// <summary>One coupled time step. When the Picard iteration does not
    /// converge, the state is restored and the interval is taken as two half
    /// steps. Recursion bottoms out at 1 min.</summary>
    public StepFlux Step(StepBc bc, double dt = 3600)
    {
        // Snapshots let a failed attempt be undone before retrying with half steps.
        var t0 = (double[])T.Clone();
        var p0 = (double[])Phi.Clone();
        var flux = Try(bc, dt);
        if (flux is not null) return flux;
        if (dt < 60) throw new InvalidOperationException("no convergence even at 1 minute steps");
        Halvings++;
        T = t0; Phi = p0;
        // The second half starts from the state the first half left. From 3600 s, halving can
        // reach 56.25 s; one more failure there throws.
        return Step(bc, dt / 2) + Step(bc, dt / 2);
    }

    // Runtime convergence controls (defaults: the validated configuration).
    // BPA_DEBUG2D=1 traces every iteration: dθ, dφ and the location of the worst φ.
    private static readonly bool Debug = Environment.GetEnvironmentVariable("BPA_DEBUG2D") == "1";
    /// <summary>
    /// These controls are read once when the type is initialised. Later changes to the environment
    /// have no effect.
    /// </summary>
    public static bool NoSatHold = Environment.GetEnvironmentVariable("BPA_NOSAT") == "1";
    public static double TolT = Env("BPA_TOLT", 0.001);
    public static double TolPhi = Env("BPA_TOLPHI", 1e-5);
    public static bool Predict = Environment.GetEnvironmentVariable("BPA_PRED") == "1";
    /// <summary>
    /// Anderson acceleration is on unless the variable is exactly "0".
    /// </summary>
    public static bool Anderson = Environment.GetEnvironmentVariable("BPA_ANDERSON") != "0";

    /// <summary>
    /// Parsing uses the invariant culture. A missing or unparsable value falls back to the default.
    /// </summary>
    private static double Env(string k, double d) =>
        double.TryParse(Environment.GetEnvironmentVariable(k), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : d;

    private StepFlux? Try(StepBc bc, double dt)
    {
        // Returns the step's boundary fluxes on convergence, or null after MaxIter passes without
        // meeting both tolerances.
        double tolT = TolT, tolPhi = TolPhi;
        int maxIt = MaxIter;
        int E = _el.Count;
        Tries++;
        // Saturation holds persist across passes within this attempt once set.
        var clamped = new bool[N];
        var t0 = (double[])T.Clone();
        var p0 = (double[])Phi.Clone();

        var wOld = new double[E];
        // Water content at the step start, used by the storage term dw = w − wOld.
        for (int e = 0; e < E; e++) wOld[e] = _mat[e].W(Math.Clamp(Mean(p0, _el[e]), 0, 1));
        var wNodeO = NodalStorage ? Nodal((m, i) => m.W(Math.Clamp(p0[i], 0, 1))) : null;

        var t = (double[])t0.Clone();
        var phi = (double[])p0.Clone();
        // Linear extrapolation from the previous hourly step. A node that went from 9 to 10 starts
        // at 11, with humidity clamped to [1e-4, 1].
        if (Predict && _tPrev is not null && _phiPrev is not null && dt >= 3600)
        {
            for (int i = 0; i < N; i++)
            {
                t[i] = t0[i] + (t0[i] - _tPrev[i]);
                phi[i] = Math.Clamp(p0[i] + (p0[i] - _phiPrev[i]), 1e-4, 1.0);
            }
        }

        // rain on exposed exterior edges; ponded nodes sit at saturation.
        var net = Enumerable.Repeat(1.0, N).ToArray();
        // span is each node's exposed exterior length, so rain inflow per node is that length
        // times the rain rate.
        var span = new double[N]; _Le.Mul(net, span);
        var flux = span.Select(l => l * bc.Rain).ToArray();
        var ponded = new bool[N];
        // A node starts ponded only if it was already saturated, is exposed, and rain is falling.
        for (int i = 0; i < N; i++) ponded[i] = p0[i] >= 0.999 && span[i] > 0 && bc.Rain > 0;
        var conduction = _pattern.CloneEmpty();   // heat conduction
        var sw = _pattern.CloneEmpty();      // vapour permeability
        var fc = _pattern.CloneEmpty();      // liquid conduction
        var histF = new List<double[]>();
        var histG = new List<double[]>();
        double[]? fPrev = null, gPrev = null;        // Anderson residual history
        var rainIn = new double[N];

        for (int it = 0; it < maxIt; it++)
        {
            Iterations++;
            var lam = new double[E];
            var dp = new double[E];
            var dphi = new double[E];
            var cap = new double[E];
            var w = new double[E];
            // Each element writes only its own slots, so the per-element material evaluations can
            // run in parallel.
            Parallel.For(0, E, e =>
            {
                double tm = Mean(t, _el[e]);
                double pm = Math.Clamp(Mean(phi, _el[e]), 0, 1);
                var m = _mat[e];
                w[e] = m.W(pm);
                // Conductivity rises with water content by the factor 1 + LamB·w/ρ, guarded
                // against zero density.
                lam[e] = m.Rho > 0 ? _lam0[e] * (1 + m.LamB * w[e] / m.Rho) : _lam0[e];
                dp[e] = m.DeltaP(pm, tm);
                dphi[e] = m.DPhi(pm, tm);
                cap[e] = m.HeatCapacity(pm);
            });
            Assemble(conduction, lam);
            Assemble(sw, dp);
            Assemble(fc, dphi);

            // Nodal heat capacity, either nodal or lumped from element values.
            var cN = NodalStorage ? Nodal((m, i) => m.HeatCapacity(Math.Clamp(phi[i], 0, 1)))
                                  : Lump(cap);

            // vapour pressure, linearised in θ: pv ≈ pvLin + dPv·θ
            var pv = new double[N]; var dPv = new double[N]; var pvLin = new double[N];
            // pvLin + dPv·t reproduces pv exactly at the current t. The dPv·θ part moves to the
            // heat matrix.
            for (int i = 0; i < N; i++)
            {
                pv[i] = phi[i] * Psychro.Psat(t[i]);
                dPv[i] = phi[i] * Psychro.DPsat(t[i]);
                pvLin[i] = pv[i] - dPv[i] * t[i];
            }

            // ---- heat, with latent heat of the vapour flow ----
            var kM = _pattern.CloneEmpty();
            // kM is the total vapour operator: material permeability, both surface transfers and
            // membranes.
            var mem = MembraneVapour(phi, t);
            AddScaled(kM, sw, 1.0);
            AddScaled(kM, _Li, bc.BetaI);
            AddScaled(kM, _Le, bc.BetaE);
            if (mem is not null) AddScaled(kM, mem, 1.0);
            // The constant part of the vapour flow. Multiplied by Hv, it is latent heat carried on
            // the right-hand side.
            var latent = new double[N]; kM.Mul(pvLin, latent);
            var vapI = new double[N]; _Li.Mul(Enumerable.Repeat(bc.BetaI * bc.PI, N).ToArray(), vapI);
            var vapE = new double[N]; _Le.Mul(Enumerable.Repeat(bc.BetaE * bc.PE, N).ToArray(), vapE);

            var heat = _pattern.CloneEmpty();
            AddScaled(heat, conduction, 1.0);
            AddScaled(heat, _Hi, 1.0);
            AddScaled(heat, _He, 1.0);
            if (_Hm is not null) AddScaled(heat, _Hm, 1.0);
            // Puts the temperature-dependent part of latent transport on the left-hand side as
            // Hv·kM·diag(dPv).
            AddScaled(heat, kM, Psychro.Hv, dPv);
            var heatI = new double[N]; _Hi.Mul(Enumerable.Repeat(bc.ThetaI, N).ToArray(), heatI);
            var heatE = new double[N]; _He.Mul(Enumerable.Repeat(bc.ThetaE, N).ToArray(), heatE);

            var rhs = new double[N];
            for (int i = 0; i < N; i++)
            {
                // Implicit Euler storage. The same cN/dt term multiplies t0 on the right-hand
                // side.
                heat.Val[heat.DiagIdx[i]] += cN[i] / dt;
                rhs[i] = cN[i] / dt * t0[i] + heatI[i] + heatE[i] + span[i] * bc.QSolar
                       + Psychro.Hv * (-latent[i] + vapI[i] + vapE[i]);
                // Vent tuples hold heat conductance toward ThetaE in Item1 and vapour conductance
                // toward PE in Item2.
                if (bc.Vent is not null && bc.Vent.TryGetValue(i, out var vent))
                {
                    heat.Val[heat.DiagIdx[i]] += vent.Item1;
                    rhs[i] += vent.Item1 * bc.ThetaE;
                }
            }
            var watch = Stopwatch.StartNew();
            // The current temperatures are passed as the start vector. Tolerance and iteration cap
            // are fixed here.
            var tNew = heat.Solve(rhs, t, 1e-10, 2000);
            SolveMs += watch.Elapsed.TotalMilliseconds;
            if (Debug)
                Console.WriteLine($"      heat solve: {heat.LastIters} iterations, residual {heat.LastResidual:0.0e+00}, {watch.Elapsed.TotalMilliseconds:0.0} ms");
            // Saturation pressure at the new temperatures, so the moisture solve in this pass uses
            // updated heat.
            var psat = tNew.Select(Psychro.Psat).ToArray();

            // ---- moisture ----
            var xiEl = new double[E];
            // Element storage change since the step start, evaluated at the current humidity.
            var dw = new double[E];
            Parallel.For(0, E, e =>
            {
                xiEl[e] = _mat[e].Xi(Math.Clamp(Mean(phi, _el[e]), 0, 1), Mean(tNew, _el[e]));
                dw[e] = w[e] - wOld[e];
            });
            double[] xi, dW;        // storage capacity and stored water change per node
            if (NodalStorage)
            {
                xi = Nodal((m, i) => m.Xi(Math.Clamp(phi[i], 0, 1), tNew[i]));
                var wNodeNew = Nodal((m, i) => m.W(Math.Clamp(phi[i], 0, 1)));
                dW = new double[N];
                for (int i = 0; i < N; i++) dW[i] = wNodeNew[i] - wNodeO![i];
            }
            else { xi = Lump(xiEl); dW = Lump(dw); }

            // Rebuilt as the moisture operator in φ. Because pv = φ·psat, every vapour matrix is
            // column-scaled by psat.
            kM = _pattern.CloneEmpty();
            AddScaled(kM, fc, 1.0);
            AddScaled(kM, sw, 1.0, psat);
            AddScaled(kM, _Li, bc.BetaI, psat);
            AddScaled(kM, _Le, bc.BetaE, psat);
            if (mem is not null) AddScaled(kM, mem, 1.0, psat);
            var moistI = new double[N]; _Li.Mul(Enumerable.Repeat(bc.BetaI * bc.PI, N).ToArray(), moistI);
            var moistE = new double[N]; _Le.Mul(Enumerable.Repeat(bc.BetaE * bc.PE, N).ToArray(), moistE);
            rhs = new double[N];
            for (int i = 0; i < N; i++)
            {
                kM.Val[kM.DiagIdx[i]] += xi[i] / dt;
                // At a fixed point the two ξ terms cancel, leaving −dW/dt, so the converged
                // solution balances actual water gain, not the linearised capacity.
                rhs[i] = xi[i] / dt * phi[i] - dW[i] / dt + moistI[i] + moistE[i];
                if (bc.Sources is not null && bc.Sources.TryGetValue(i, out var s0)) rhs[i] += s0;

                if (bc.Vent is not null && bc.Vent.TryGetValue(i, out var vent))
                {
                    kM.Val[kM.DiagIdx[i]] += vent.Item2 * psat[i];
                    rhs[i] += vent.Item2 * bc.PE;
                }

                // A ponded node is pulled toward φ = 1 with a conductance of Pen × span instead of
                // receiving the raw rain flux.
                if (ponded[i])
                {
                    // penalty holds a ponded node at saturation
                    var pen = Pen * span[i];
                    kM.Val[kM.DiagIdx[i]] += pen;
                    rhs[i] += pen;
                }
                else
                    rhs[i] += flux[i];      // rain inflow
                if (clamped[i])
                {
                    // A large diagonal weight, relative to the existing diagonal, pins a held node
                    // close to φ = 1.
                    var bigk = 1e6 * Math.Abs(kM.Val[kM.DiagIdx[i]]);
                    kM.Val[kM.DiagIdx[i]] += bigk;
                    rhs[i] += bigk;
                }
            }
            watch.Restart();
            var phiRaw = kM.Solve(rhs, phi, 1e-12, 2000);
            SolveMs += watch.Elapsed.TotalMilliseconds;
            if (Debug)
                Console.WriteLine($"      moisture solve: {kM.LastIters} iterations, residual {kM.LastResidual:0.0e+00}");

            // ponding and saturation hold: a change of state restarts the iteration
            bool changed = false;
            // A ponded node draws Pen·span·(1 − φ). If that exceeds the rain supplied, ponding
            // ends. A dry exposed node pushed above saturation starts ponding.
            for (int i = 0; i < N; i++)
            {
                if (flux[i] <= 0) { rainIn[i] = 0; continue; }
                double q = ponded[i] ? Pen * span[i] * (1 - phiRaw[i]) : flux[i];
                if (ponded[i] && q > flux[i]) { ponded[i] = false; changed = true; }
                else if (!ponded[i] && phiRaw[i] > 1) { ponded[i] = true; changed = true; }
                rainIn[i] = q;
            }
            // During rain, unexposed nodes pushed above saturation are held at saturation for the
            // rest of the attempt.
            if (bc.Rain > 0 && !NoSatHold)
                for (int i = 0; i < N; i++)
                    if (flux[i] <= 0 && !clamped[i] && phiRaw[i] > 1.000000001) { clamped[i] = true; changed = true; }
            // A state change makes the previous residuals incomparable, so Anderson history is
            // dropped. The pass still counts toward MaxIter.
            if (changed)
            {
                histF.Clear();
                histG.Clear();
                gPrev = null;
                fPrev = null;
                continue;
            }

            // Raw values may exceed 1 or fall below zero. Convergence and the next pass use the
            // clamped field.
            var phiNew = phiRaw.Select(v => Math.Clamp(v, 1e-4, 1.0)).ToArray();
            double dT = 0, dPhi = 0;
            for (int i = 0; i < N; i++)
            {
                dT = Math.Max(dT, Math.Abs(tNew[i] - t[i]));
                dPhi = Math.Max(dPhi, Math.Abs(phiNew[i] - phi[i]));
            }

            if (Debug)
            {
                int worst = Array.IndexOf(phiRaw, phiRaw.Max());
                int worstDt = 0;
                double worstErr = 0;
                for (int i = 0; i < N; i++)
                {
                    double e = Math.Abs(phiNew[i] - phi[i]);
                    if (e > worstErr) { worstErr = e; worstDt = i; }
                }
                Console.WriteLine($"    dt {dt:0} it {it}: dθ {dT:0.000000} dφ {dPhi:0.000000} θ {tNew.Min():0.00}..{tNew.Max():0.00} φraw {phiRaw.Min():0.0000}..{phiRaw.Max():0.0000} at ({Xs[worst] * 1000:0.0},{Ys[worst] * 1000:0.0}); biggest dφ at ({Xs[worstDt] * 1000:0.0},{Ys[worstDt] * 1000:0.0}) φ {phiNew[worstDt]:0.0000}");
            }

            // Both maximum nodal changes must fall below their tolerances in the same pass.
            if (dT < tolT && dPhi < tolPhi)
            {
                t = tNew;
                phi = phiNew;

                // Only steps of at least an hour seed the predictor, which also runs only for such
                // steps.
                if (dt >= 3600)
                { _tPrev = t0; _phiPrev = p0; }
                T = t; Phi = phi;
                for (int i = 0; i < N; i++) pv[i] = phi[i] * Psychro.Psat(t[i]);
                // Boundary vapour and heat flows are evaluated with the converged state and
                // integrated over dt.
                var vI = Diff(_Li, bc.PI, pv, bc.BetaI);
                var vE = Diff(_Le, bc.PE, pv, bc.BetaE);
                var qI = new double[N]; _Hi.Mul(t.Select(x => bc.ThetaI - x).ToArray(), qI);
                var qE = new double[N]; _He.Mul(t.Select(x => bc.ThetaE - x).ToArray(), qE);
                double f_i = vI.Sum() * dt, f_e = vE.Sum() * dt;
                double h_i = qI.Sum() * dt, h_e = qE.Sum() * dt;
                double f_rain = rainIn.Sum() * dt;
                double src = bc.Sources is null ? 0 : bc.Sources.Values.Sum();
                // Sources are given as rates, so they are scaled by dt like the other totals.
                return new StepFlux(f_i, f_e, h_i, h_e, f_rain, src * dt, 0);
            }
            (t, phi) = Accelerate(t, phi, tNew, phiNew, histF, histG, ref fPrev, ref gPrev);
        }

        // The caller restores the state and halves dt.
        return null;                      // iterations exhausted: caller halves dt
    }

    /// <summary>Anderson acceleration (depth AndersonDepth) of the Picard map
    /// over the stacked (θ, φ) vector, φ residuals weighted by PhiWeight.</summary>
    private (double[], double[]) Accelerate(double[] t, double[] phi, double[] tNew, double[] phiNew,
                                            List<double[]> histF, List<double[]> histG,
                                            ref double[]? fPrev, ref double[]? gPrev)
    {
        // With acceleration off, this is a plain Picard update.
        if (!Anderson) return (tNew, phiNew);
        int n2 = 2 * N;
        var g = new double[n2];
        var f = new double[n2];
        for (int k = 0; k < N; k++)
        {
            g[k] = tNew[k];
            g[N + k] = phiNew[k];
            f[k] = tNew[k] - t[k];
            // Humidity residuals are scaled by 100, so a φ change of 0.001 weighs like 0.1 in
            // temperature.
            f[N + k] = (phiNew[k] - phi[k]) * PhiWeight;
        }
        // Differences need the previous residual, so the first call only records it.
        if (fPrev is not null && gPrev is not null)
        {
            var df = new double[n2];
            var dg = new double[n2];
            for (int i = 0; i < n2; i++)
            {
                df[i] = f[i] - fPrev[i];
                dg[i] = g[i] - gPrev[i];
            }
            histF.Add(df);
            histG.Add(dg);
            // Only the newest AndersonDepth differences are kept.
            if (histF.Count > AndersonDepth)
            {
                histF.RemoveAt(0);
                histG.RemoveAt(0);
            }
        }
        fPrev = f;
        gPrev = g;
        int m = histF.Count;
        // With no history the Picard result is returned unchanged.
        if (m == 0) return (tNew, phiNew);

        // Normal equations for γ minimising |f − ΔF·γ|, with A = ΔFᵀΔF and b = ΔFᵀf.
        var A = new double[m, m];
        var b = new double[m];
        double trace = 0;
        for (int i = 0; i < m; i++)
        {
            for (int j = 0; j < m; j++)
            {
                double s = 0;
                var u = histF[i];
                var v = histF[j];
                for (int x = 0; x < n2; x++) s += u[x] * v[x];
                A[i, j] = s;
            }
            double r = 0;
            var hi = histF[i];
            for (int x = 0; x < n2; x++) r += hi[x] * f[x];
            b[i] = r;
            trace += A[i, i];
        }
        // A ridge term scaled by the trace, plus a tiny floor, keeps A invertible when differences
        // are nearly parallel.
        for (int i = 0; i < m; i++) A[i, i] += 1e-10 * trace + 1e-300;

        var gamma = SolveSmall(A, b, m);
        // Singular or very large coefficients reset the history and fall back to the Picard
        // result.
        if (gamma is null || gamma.Any(v => double.IsNaN(v) || Math.Abs(v) > 1000))
        {
            histF.Clear();
            histG.Clear();
            return (tNew, phiNew);
        }
        var tOut = new double[N];
        var phiOut = new double[N];
        for (int i = 0; i < N; i++)
        {
            double tv = g[i];
            double pv = g[N + i];
            for (int j = 0; j < m; j++)
            {
                // The mixed iterate is g − ΔG·γ. Only φ is clamped afterwards; temperature is not.
                tv -= gamma[j] * histG[j][i];
                pv -= gamma[j] * histG[j][N + i];
            }
            tOut[i] = tv;
            phiOut[i] = Math.Clamp(pv, 1e-4, 1.0);
        }
        return (tOut, phiOut);
    }

    /// dense Gaussian elimination with partial pivoting; null when singular.
    private static double[]? SolveSmall(double[,] A, double[] b, int m)
    {
        // Works on copies, so the caller's A and b are left unchanged.
        var a = (double[,])A.Clone();
        var x = (double[])b.Clone();
        for (int col = 0; col < m; col++)
        {
            int piv = col;
            for (int r = col + 1; r < m; r++)
                if (Math.Abs(a[r, col]) > Math.Abs(a[piv, col])) piv = r;
            // A pivot column with no usable entry means the matrix is singular.
            if (Math.Abs(a[piv, col]) < 1e-300) return null;
            if (piv != col)
            {
                for (int c = 0; c < m; c++)
                    (a[col, c], a[piv, c]) = (a[piv, c], a[col, c]);
                (x[col], x[piv]) = (x[piv], x[col]);
            }
            for (int r = col + 1; r < m; r++)
            {
                double l = a[r, col] / a[col, col];
                for (int c = col; c < m; c++) a[r, c] -= l * a[col, c];
                x[r] -= l * x[col];
            }
        }
        // Back substitution on the upper-triangular result.
        for (int r = m - 1; r >= 0; r--)
        {
            double s = x[r];
            for (int c = r + 1; c < m; c++) s -= a[r, c] * x[c];
            x[r] = s / a[r, r];
        }
        return x;
    }

    /// nodal sum of f evaluated at each element's own nodes, weighted by an
    /// equal share of the element area.
    private double[] Nodal(Func<HygroMaterial, int, double> f)
    {
        // Offsets are cumulative node counts. A triangle followed by a quad gives [0, 3, 7].
        if (_nodalAt is null)
        {
            _nodalAt = new int[_el.Count + 1];
            for (int e = 0; e < _el.Count; e++)
                _nodalAt[e + 1] = _nodalAt[e] + _el[e].Length;
        }
        var at = _nodalAt;
        var vals = new double[at[at.Length - 1]];
        // Each element fills its own slice in parallel. The serial gather below then adds into
        // shared nodes without races.
        Parallel.For(0, _el.Count, e =>
        {
            double share = _area[e] / _el[e].Length;
            var loc = _el[e];
            for (int k = 0; k < loc.Length; k++)
                vals[at[e] + k] = share * f(_mat[e], loc[k]);
        });
        var sum = new double[N];
        for (int e = 0; e < _el.Count; e++)
        {
            var loc = _el[e];
            for (int k = 0; k < loc.Length; k++)
                sum[loc[k]] += vals[at[e] + k];
        }
        return sum;
    }

    /// spreads a per-element value times area equally over the element's nodes.
    private double[] Lump(double[] perElement)
    {
        // A triangle of area 0.003 with value 2 adds 0.002 to each of its nodes.
        var r = new double[N];
        for (int e = 0; e < _el.Count; e++)
        {
            double share = _area[e] / _el[e].Length * perElement[e];
            foreach (int i in _el[e]) r[i] += share;
        }
        return r;
    }

    /// boundary vapour flux into each node: L · beta (pAir - p).
    private double[] Diff(Csr L, double pAir, double[] p, double beta)
    {
        // Positive entries mean vapour flowing from the air into the body.
        var d = p.Select(x => beta * (pAir - x)).ToArray();
        var r = new double[N];
        L.Mul(d, r);
        return r;
    }
}
