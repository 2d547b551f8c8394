/*
 * Builds the grid by starting at a cell size of a 160th of the larger extent and growing it by 15%
 * until the node count fits. It solves once, or three times when any polygon's material is a frame
 * cavity, and then stores the solution in the model. The model's results get numbered nodes,
 * elements with heat flux, film edges, and each non-empty tag's heat flow over its projected and
 * true lengths with the spread of the film temperatures, plus the tag's surface temperatures. It
 * also overwrites each cavity material's conductivity and its polygon's cavity record.
 */
namespace ThermStandIn;

/// <summary>
/// The stand-in's own calculation: steady two-dimensional heat conduction, div(k grad T) = 0, with film
/// coefficients q = h (T_bc − T) on the boundary polygons and adiabatic everywhere else. A rectangular grid runs
/// through every polygon vertex and is split to a cell size that keeps it under <see cref="MaxNodes"/>; each
/// cell takes the material of the polygon holding its centre; bilinear finite elements; preconditioned
/// conjugate gradients. Frame cavities get an equivalent conductivity from EN ISO 10077-2's simplified
/// method (the direction of the heat flow from the previous pass).
/// </summary>
public static class ThermSolver
{
    const int MaxNodes = 60000;

    public static void Solve(Model m, Action<string> log)
    {
        var mats = m.Mats.GroupBy(x => x.Name).ToDictionary(g => g.Key, g => g.First());
        var conds = m.Bcs.GroupBy(x => x.Name).ToDictionary(g => g.Key, g => g.First());
        var polys = m.Polys.Where(p => p.Pts.Count >= 3 && mats.ContainsKey(p.Mat)).ToList();
        if (polys.Count == 0) throw new InvalidDataException("no polygons with a known material");
        double[] vx = Lines(polys.SelectMany(p => p.Pts).Select(q => q.X)), vy = Lines(polys.SelectMany(p => p.Pts).Select(q => q.Y));
        double span = Math.Max(vx[^1] - vx[0], vy[^1] - vy[0]), size = span / 160;
        double[] gx, gy;
        while (true)
        {
            gx = Split(vx, size); gy = Split(vy, size);
            if ((long)gx.Length * gy.Length <= MaxNodes || size > span) break;
            size *= 1.15;
        }
        int nx = gx.Length, ny = gy.Length, cx = nx - 1, cy = ny - 1, nn = nx * ny;

        // each cell's polygon, by its centre
        var box = polys.Select(p => (x0: p.Pts.Min(q => q.X), x1: p.Pts.Max(q => q.X), y0: p.Pts.Min(q => q.Y), y1: p.Pts.Max(q => q.Y))).ToList();
        // Cells are axis-aligned rectangles that each take one whole polygon, so a slanted
        // material interface or boundary becomes a staircase here. THERM's finite element mesh
        // follows the polygon edges instead.
        var cellPoly = new int[cx * cy];
        for (int j = 0; j < cy; j++)
            for (int i = 0; i < cx; i++)
            {
                double px = (gx[i] + gx[i + 1]) / 2, py = (gy[j] + gy[j + 1]) / 2;
                cellPoly[j * cx + i] = Enumerable.Range(0, polys.Count)
                    .FirstOrDefault(k => px > box[k].x0 && px < box[k].x1 && py > box[k].y0 && py < box[k].y1 && Inside(polys[k].Pts, px, py), -1);
            }
        int Cell(int i, int j) => i < 0 || j < 0 || i >= cx || j >= cy ? -1 : cellPoly[j * cx + i];

        // boundary edges of the grid that lie on a boundary polygon with a film coefficient
        var segs = m.BcPolys.SelectMany(b => b.Pts.Zip(b.Pts.Skip(1), (p, q) => (b, p, q))).ToList();
        var edges = new List<(int A, int B, double Lm, Cond C, BcPoly P)>();
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < cx; i++)            // horizontal edges: cells below and above
            {
                int lo = Cell(i, j - 1), hi = Cell(i, j);
                if ((lo < 0) != (hi < 0)) Edge(j * nx + i, j * nx + i + 1, 1, 0, gx[i + 1] - gx[i], hi >= 0 ? gy[j + 1] - gy[j] : gy[j] - gy[j - 1]);
            }
        for (int j = 0; j < cy; j++)
            for (int i = 0; i < nx; i++)            // vertical edges: cells left and right
            {
                int le = Cell(i - 1, j), ri = Cell(i, j);
                if ((le < 0) != (ri < 0)) Edge(j * nx + i, (j + 1) * nx + i, 0, 1, gy[j + 1] - gy[j], ri >= 0 ? gx[i + 1] - gx[i] : gx[i] - gx[i - 1]);
            }
        void Edge(int a, int b, double ex, double ey, double len, double across)
        {
            double mx = (gx[a % nx] + gx[b % nx]) / 2, my = (gy[a / nx] + gy[b / nx]) / 2;
            double best = 0.75 * Math.Max(len, across) + 1e-6, along = 0;
            BcPoly? hit = null;
            foreach (var (bp, p, q) in segs)
            {
                double dx = q.X - p.X, dy = q.Y - p.Y, l2 = dx * dx + dy * dy;
                if (l2 <= 0) continue;
                double t = Math.Clamp(((mx - p.X) * dx + (my - p.Y) * dy) / l2, 0, 1);
                double dist = Math.Sqrt(Math.Pow(p.X + t * dx - mx, 2) + Math.Pow(p.Y + t * dy - my, 2));
                if (dist < best) { best = dist; hit = bp; along = Math.Abs(dx * ex + dy * ey) / Math.Sqrt(l2); }
            }
            // a stair step stands for the slanted boundary's length projected on it
            if (hit != null && conds.TryGetValue(hit.Bc, out var c) && c.H > 0) edges.Add((a, b, len * along / 1000, c, hit));
        }
        if (edges.Count == 0) throw new InvalidDataException("no boundary with a film coefficient: nothing drives the heat flow");

        // solve; a model with frame cavities is solved again with their conductivity from the heat-flow direction
        var kOf = polys.Select(p => mats[p.Mat].K > 0 ? mats[p.Mat].K : 0.024).ToArray();
        var cavities = Enumerable.Range(0, polys.Count).Where(k => mats[polys[k].Mat].Cavity).ToList();
        double[] T = new double[nn];
        Array.Fill(T, edges.Average(e => e.C.T));
        for (int pass = 0; pass < (cavities.Count > 0 ? 3 : 1); pass++)
        {
            if (pass > 0)
                foreach (int k in cavities)
                {
                    double sx = 0, sy = 0;
                    for (int c = 0; c < cellPoly.Length; c++)
                        if (cellPoly[c] == k) { var (tx, ty) = Grad(c % cx, c / cx); double a = Area(c % cx, c / cx); sx += Math.Abs(tx) * a; sy += Math.Abs(ty) * a; }
                    var b = box[k];
                    double w = b.x1 - b.x0, h = b.y1 - b.y0, area = Math.Abs(Shoelace(polys[k].Pts));
                    double dX = Math.Sqrt(area * w / h), dY = Math.Sqrt(area * h / w);
                    var mt = mats[polys[k].Mat];
                    kOf[k] = sx >= sy ? CavityLambda(dX, dY, mt.Eps1, mt.Eps2) : CavityLambda(dY, dX, mt.Eps1, mt.Eps2);
                }
            var A = new double[nn * 9];
            var rhs = new double[nn];
            for (int j = 0; j < cy; j++)
                for (int i = 0; i < cx; i++)
                {
                    int p = Cell(i, j); if (p < 0) continue;
                    double a = gx[i + 1] - gx[i], b = gy[j + 1] - gy[j], kx = kOf[p] * b / (6 * a), ky = kOf[p] * a / (6 * b);
                    int[] g = [j * nx + i, j * nx + i + 1, (j + 1) * nx + i + 1, (j + 1) * nx + i];
                    for (int r = 0; r < 4; r++)
                        for (int s = 0; s < 4; s++) Add(A, nx, g[r], g[s], kx * Kx[r, s] + ky * Ky[r, s]);
                }
            foreach (var e in edges)
            {
                double h = e.C.H * e.Lm;
                Add(A, nx, e.A, e.A, h / 3); Add(A, nx, e.B, e.B, h / 3); Add(A, nx, e.A, e.B, h / 6); Add(A, nx, e.B, e.A, h / 6);
                rhs[e.A] += h * e.C.T / 2; rhs[e.B] += h * e.C.T / 2;
            }
            int it = Pcg(A, rhs, nx, ny, T);
            log($"pass {pass + 1}: {nx} × {ny} grid, {cellPoly.Count(c => c >= 0)} cells, {it} CG iterations");
        }

        // results
        var res = new Results();
        var num = new int[nn];
        for (int g = 0; g < nn; g++)
        {
            int i = g % nx, j = g / nx;
            if (Cell(i - 1, j - 1) >= 0 || Cell(i, j - 1) >= 0 || Cell(i - 1, j) >= 0 || Cell(i, j) >= 0)
            {
                res.Nodes.Add((gx[i], gy[j], T[g]));
                num[g] = res.Nodes.Count;
            }
        }
        for (int c = 0; c < cellPoly.Length; c++)
        {
            int p = cellPoly[c]; if (p < 0) continue;
            int i = c % cx, j = c / cx;
            var (tx, ty) = Grad(i, j);
            int[] g = [j * nx + i, j * nx + i + 1, (j + 1) * nx + i + 1, (j + 1) * nx + i];
            res.Elements.Add((g.Select(x => num[x] - 1).ToArray(), m.Mats.FindIndex(x => x.Name == polys[p].Mat) + 1,
                -kOf[p] * tx, -kOf[p] * ty, (gx[i] + gx[i + 1]) / 2, (gy[j] + gy[j + 1]) / 2));
        }
        foreach (var e in edges) res.Edges.Add((num[e.A], num[e.B], e.C.H, e.C.T, e.P.Id));
        var used = edges.Select(e => e.C.T).ToList();
        double dt = used.Max() - used.Min();
        foreach (var tag in m.BcPolys.Select(b => b.Tag).Where(t => t.Length > 0).Distinct())
        {
            var on = edges.Where(e => e.P.Tag == tag).ToList();
            double flow = on.Sum(e => e.C.H * e.Lm * (e.C.T - (T[e.A] + T[e.B]) / 2));
            var sg = m.BcPolys.Where(b => b.Tag == tag).SelectMany(b => b.Pts.Zip(b.Pts.Skip(1), (p, q) => (dx: q.X - p.X, dy: q.Y - p.Y))).ToList();
            res.UFactors.Add(new UFac(tag, Math.Abs(flow), sg.Sum(s => Math.Abs(s.dx)), sg.Sum(s => Math.Abs(s.dy)),
                                      sg.Sum(s => Math.Sqrt(s.dx * s.dx + s.dy * s.dy)), dt));
            res.Surface[tag] = on.SelectMany(e => new[] { e.A, e.B }).Distinct().Select(g => (num[g], gx[g % nx], gy[g / nx], T[g])).ToList();
            log($"U-factor tag {tag}: {flow:0.0000} W/m over {res.UFactors[^1].Total:0.0} mm, ΔT {dt:0.##} K");
        }
        log($"heat balance: {edges.Sum(e => e.C.H * e.Lm * (e.C.T - (T[e.A] + T[e.B]) / 2)):0.000000} W/m in − out");
        foreach (int k in cavities)
        {
            var mt = mats[polys[k].Mat];
            mt.K = kOf[k];
            var ts = Enumerable.Range(0, cellPoly.Length).Where(c => cellPoly[c] == k)
                .SelectMany(c => new[] { c / cx * nx + c % cx, (c / cx + 1) * nx + c % cx + 1 }).Select(g => T[g]).ToList();
            polys[k].Cavity = new CavityOut(mt.Eps1, mt.Eps2, ts.Max(), ts.Min(), box[k].y1 - box[k].y0, box[k].x1 - box[k].x0,
                                            Math.Abs(Shoelace(polys[k].Pts)) / 1e6);
            log($"frame cavity {mt.Name}: λeq {mt.K:0.0000} W/(m·K)");
        }
        m.Res = res;

        (double, double) Grad(int i, int j)
        {
            double a = (gx[i + 1] - gx[i]) / 1000, b = (gy[j + 1] - gy[j]) / 1000;
            double t00 = T[j * nx + i], t10 = T[j * nx + i + 1], t11 = T[(j + 1) * nx + i + 1], t01 = T[(j + 1) * nx + i];
            return ((t10 - t00 + t11 - t01) / (2 * a), (t01 - t00 + t11 - t10) / (2 * b));
        }
        double Area(int i, int j) => (gx[i + 1] - gx[i]) * (gy[j + 1] - gy[j]);
    }

    // bilinear rectangle, nodes (0,0) (a,0) (a,b) (0,b): ∫∂Ni/∂x ∂Nj/∂x = b/(6a) Kx, ∫∂Ni/∂y ∂Nj/∂y = a/(6b) Ky
    static readonly double[,] Kx = { { 2, -2, -1, 1 }, { -2, 2, 1, -1 }, { -1, 1, 2, -2 }, { 1, -1, -2, 2 } };
    static readonly double[,] Ky = { { 2, 1, -1, -2 }, { 1, 2, -2, -1 }, { -1, -2, 2, 1 }, { -2, -1, 1, 2 } };

    /// <summary>The 9-point stencil: row g, slot of the neighbour (di, dj).</summary>
    static void Add(double[] A, int nx, int r, int c, double v) =>
        A[r * 9 + (c / nx - r / nx + 1) * 3 + (c % nx - r % nx + 1)] += v;

    /// <summary>Conjugate gradients with a diagonal preconditioner; x holds the start and the answer.</summary>
    static int Pcg(double[] A, double[] b, int nx, int ny, double[] x)
    {
        int n = b.Length;
        for (int g = 0; g < n; g++) if (A[g * 9 + 4] == 0) { A[g * 9 + 4] = 1; b[g] = x[g]; }   // a node no cell touches
        var r = new double[n]; var z = new double[n]; var p = new double[n]; var q = new double[n];
        Mul(x, q);
        for (int g = 0; g < n; g++) { r[g] = b[g] - q[g]; z[g] = r[g] / A[g * 9 + 4]; p[g] = z[g]; }
        double rz = Dot(r, z), norm = Math.Sqrt(Dot(b, b)) + 1e-30;
        int it = 0;
        for (; it < 100000 && Math.Sqrt(Dot(r, r)) > 1e-11 * norm; it++)
        {
            Mul(p, q);
            double alpha = rz / Dot(p, q);
            for (int g = 0; g < n; g++) { x[g] += alpha * p[g]; r[g] -= alpha * q[g]; z[g] = r[g] / A[g * 9 + 4]; }
            double rz2 = Dot(r, z);
            for (int g = 0; g < n; g++) p[g] = z[g] + rz2 / rz * p[g];
            rz = rz2;
        }
        return it;

        void Mul(double[] v, double[] o)
        {
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                {
                    int g = j * nx + i; double s = 0;
                    for (int dj = -1; dj <= 1; dj++)
                        for (int di = -1; di <= 1; di++)
                        {
                            int ii = i + di, jj = j + dj;
                            if (ii >= 0 && jj >= 0 && ii < nx && jj < ny) s += A[g * 9 + (dj + 1) * 3 + di + 1] * v[jj * nx + ii];
                        }
                    o[g] = s;
                }
        }
        static double Dot(double[] a, double[] c) { double s = 0; for (int i = 0; i < a.Length; i++) s += a[i] * c[i]; return s; }
    }

    /// <summary>EN ISO 10077-2 unventilated cavity: λeq = d (ha + hr), d along the heat flow and b across it, in mm.</summary>
    static double CavityLambda(double dMm, double bMm, double eps1, double eps2)
    {
        double d = dMm / 1000, ratio = dMm / bMm;
        double ha = bMm < 5 ? 0.025 / d : Math.Max(0.025 / d, 0.73 * Math.Cbrt(10));                 // ΔT 10 K
        double f = 0.5 * (1 + Math.Sqrt(1 + ratio * ratio) - ratio);
        double hr = 4 * 5.67e-8 * Math.Pow(283, 3) / (1 / eps1 + 1 / eps2 - 2 + 1 / f);            // Tm 10 °C
        return d * (ha + hr);
    }

    /// <summary>The sorted distinct values, those within 0.01 mm taken as one.</summary>
    static double[] Lines(IEnumerable<double> v)
    {
        var res = new List<double>();
        foreach (double x in v.Order()) if (res.Count == 0 || x - res[^1] > 0.01) res.Add(x);
        return [.. res];
    }

    static double[] Split(double[] v, double size)
    {
        var res = new List<double> { v[0] };
        for (int k = 1; k < v.Length; k++)
        {
            int n = Math.Max(1, (int)Math.Ceiling((v[k] - v[k - 1]) / size - 1e-9));
            for (int s = 1; s <= n; s++) res.Add(s == n ? v[k] : v[k - 1] + (v[k] - v[k - 1]) * s / n);
        }
        return [.. res];
    }

    static bool Inside(List<(double X, double Y)> poly, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if (poly[i].Y > y != poly[j].Y > y && x < (poly[j].X - poly[i].X) * (y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
        return inside;
    }

    static double Shoelace(List<(double X, double Y)> p) =>
        Enumerable.Range(0, p.Count).Sum(i => p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y) / 2;
}
