using ThermReport.Core.Drawing;

namespace ThermReport.Core.Engine;

// Steady-state heat conduction on a triangle mesh, ∇·(−λ∇T) = 0, with linear triangle elements and film
// (surface coefficient) boundary conditions on the exposed edges.
public sealed class HeatResult
{
    public TriMesh Mesh = new();
    public double[] T = System.Array.Empty<double>();
    /// <summary>Heat through the frame (W per unit length normal to the section) per boundary condition.</summary>
    public Dictionary<string, double> FlowByBc = new();
    /// <summary>Heat through the tagged exposed edges, by landmark tag.</summary>
    public Dictionary<string, double> FlowByTag = new();
    /// <summary>Total length of the tagged exposed edges, in mm.</summary>
    public Dictionary<string, double> LengthByTag = new();
    public double MinInteriorT = double.NaN;
    public Vec MinInteriorAt;
    public double Imbalance;
    public long Ms;
    public string Summary = "";
    public int Rounds;
    public double LastChange;
    public bool Converged;
    public List<(int Triangles, double Change)> RoundLog = new();
}

public static class HeatEngine
{
    /// <summary>Solve for the temperatures, refining the mesh until the flows stop moving by more than the
    /// tolerance (a maximum change relative to the total inflow).</summary>
    public static HeatResult Solve(HeatInput input)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Each region's natural feature size: twice its area over its perimeter, bounded below and above by
        // a size that grows with the region's own area.
        var size = input.Regions.Select(loop =>
        {
            // area2 is twice the signed area (shoelace sum), so |area2| / perimeter equals twice
            // the area over the perimeter; a 100 × 20 mm rectangle gives 4000 / 240 ≈ 16.7 mm.
            double area2 = 0, perimeter = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                Vec a = input.V[loop[i]], b = input.V[loop[(i + 1) % loop.Count]];
                area2 += a.X * b.Y - b.X * a.Y;
                perimeter += Vec.Dist(a, b);
            }
            double ratio = perimeter > 0 ? Math.Abs(area2) / perimeter : 1;
            // The upper bound is a twentieth of the side of the square of equal area, but never
            // below 10 mm; a 100 × 20 mm region gives max(10, 44.7 / 20) = 10.
            double ring = Math.Max(10, Math.Sqrt(Math.Abs(area2) / 2) / 20);
            return Math.Clamp(ratio, 0.1, ring);
        }).ToArray();
        HeatResult result = null!;
        // Null until the first round ends, so the first round never measures a change and never
        // stops on the tolerance.
        Dictionary<string, double>? prevFlows = null!;
        double change = double.NaN;
        int k = 0;
        // Refine by halving the mesh size each round until the flows stop moving.
        double f = input.Fineness;
        while (k < input.MaxRounds)
        {
            double scale = f;
            // The size function and the minimum size both shrink with scale, so each halving of f
            // refines every region by the same factor.
            TriMesh mesh = Mesher.Build(input.V, input.Regions, r => size[r] * scale, 0.02 * scale, 22, 1_500_000);
            // The round log is carried over from round to round.
            var roundLog = result?.RoundLog ?? new List<(int, double)>();
            result = SolveOn(mesh, input);
            result.RoundLog = roundLog;
            if (prevFlows is not null)
            {
                double q = result.FlowByBc.Values.Where(v => v > 0).Sum();
                // Keys missing from the previous round count as zero flow; the change is the
                // largest single-condition shift over the summed positive inflow, with a floor so
                // a zero inflow does not divide by zero.
                change = result.FlowByBc.Max(kv => Math.Abs(kv.Value - prevFlows.GetValueOrDefault(kv.Key))) / Math.Max(q, 1e-12);
            }
            // The first round is logged with a NaN change.
            result.RoundLog.Add((mesh.Tri.Count, change));
            if (prevFlows is not null && change < input.Tolerance) break;
            prevFlows = result.FlowByBc;
            // Stop refining once the mesh is this large.
            if (mesh.Tri.Count > 150_000) break;
            k++;
            f /= 2;                      // finer next round
        }
        result.Ms = sw.ElapsedMilliseconds;
        // k is not incremented on a tolerance or size break, so k + 1 is the number of solved
        // rounds; the Min caps it when the loop ends by reaching MaxRounds.
        result.Rounds = System.Math.Min(k + 1, input.MaxRounds);
        result.LastChange = change;
        // NaN means only one round ran, which never counts as settled.
        result.Converged = !double.IsNaN(change) && change < input.Tolerance;
        // This replaces the per-round summary that SolveOn wrote.
        result.Summary = $"{result.Mesh.Tri.Count:N0} triangles, {result.Mesh.P.Count:N0} points, smallest angle " +
                         $"{Enumerable.Range(0, result.Mesh.Tri.Count).Min(result.Mesh.MinAngleDeg):0.0}°, " +
                         $"{result.Rounds} mesh rounds (last change {(double.IsNaN(change) ? "–" : change.ToString("P2"))}" +
                         $"{(result.Converged ? "" : ", NOT settled")}), heat balance {result.Imbalance:P3}, {result.Ms} ms";
        return result;
    }

    /// <summary>Error indicator per triangle: the squared jump of the normal heat flux (-λ∇T) across each
    /// interior edge times the squared edge length, shared between the two triangles.</summary>
    static double[] Indicator(TriMesh mesh, double[] T, HeatInput input)
    {
        int triCount = mesh.Tri.Count;
        var flux = new Vec[triCount];
        for (int t = 0; t < triCount; t++)
        {
            var tri = mesh.Tri[t]; var p1 = mesh.P[tri[0]]; var p2 = mesh.P[tri[1]]; var p3 = mesh.P[tri[2]];
            // a is twice the signed area; triangles that are degenerate or clockwise keep a zero
            // flux instead of dividing by it.
            double a = Vec.Cross(p2 - p1, p3 - p1);
            if (a <= 0) continue;
            double dTdx = (T[tri[0]] * (p2.Y - p3.Y) + T[tri[1]] * (p3.Y - p1.Y) + T[tri[2]] * (p1.Y - p2.Y)) / a;
            double dTdy = (T[tri[0]] * (p3.X - p2.X) + T[tri[1]] * (p1.X - p3.X) + T[tri[2]] * (p2.X - p1.X)) / a;
            double lam = input.Lambda[mesh.TriRegion[t]];
            flux[t] = new Vec(-lam * dTdx, -lam * dTdy);
        }
        // Edge flux jump, squared, times the squared edge length, split between the two sides.
        var eta = new double[triCount];
        // Maps each edge key to the first triangle seen on it; the second triangle on the same
        // edge forms the pair, and boundary edges are never paired, so they add nothing.
        var opp = new Dictionary<long, int>();
        for (int t = 0; t < triCount; t++)
        {
            var tri = mesh.Tri[t];
            for (int i = 0; i < 3; i++)
            {
                int a = tri[i], b = tri[(i + 1) % 3];
                long key = TriMesh.Key(a, b);
                if (!opp.TryGetValue(key, out int other)) { opp[key] = t; continue; }
                // Unit normal of the edge; its sign does not matter because the jump is squared.
                Vec e = mesh.P[b] - mesh.P[a]; double len = e.Len; Vec n = new Vec(e.Y / len, -e.X / len);
                double jump = Vec.Dot(flux[t] - flux[other], n);
                double v = jump * jump * len * len;
                eta[t] += v / 2; eta[other] += v / 2;
            }
        }
        return eta;
    }

    static HeatResult SolveOn(TriMesh mesh, HeatInput input)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int N = mesh.P.Count;
        // ---- local stiffness contributions and the sparsity pattern ----
        var pattern = new List<(int, int)>();
        foreach (var tri in mesh.Tri)
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (i != j) pattern.Add((tri[i], tri[j]));
        // Only off-diagonal pairs are listed; K.DiagIdx is used for the diagonal below.
        var K = new Moisture.Csr(N, pattern);
        var rhs = new double[N];

        // The conductance triangle by triangle (linear element).
        for (int t = 0; t < mesh.Tri.Count; t++)
        {
            var tri = mesh.Tri[t];
            double lam = input.Lambda[mesh.TriRegion[t]];
            Vec p1 = mesh.P[tri[0]], p2 = mesh.P[tri[1]], p3 = mesh.P[tri[2]];
            // Non-positive areas are skipped so the 1/(4·area) term stays finite; such triangles
            // add no conductance.
            double area = Vec.Cross(p2 - p1, p3 - p1) / 2;
            if (area <= 0) continue;
            var by = new[] { p2.Y - p3.Y, p3.Y - p1.Y, p1.Y - p2.Y };
            var cx = new[] { p3.X - p2.X, p1.X - p3.X, p2.X - p1.X };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    K.Val[K.Index(tri[i], tri[j])] += lam * (by[i] * by[j] + cx[i] * cx[j]) / (4 * area);
        }

        // Copied before the film terms go in, so K·T gives only the conducted heat each node
        // passes to its boundary.
        var Kfull = (double[])K.Val.Clone();       // before BCs; for the flow recovery

        // ---- boundary conditions ----
        var onIn = new Dictionary<int, (Bc bc, string tag)>();
        foreach (var (ia, ib, bc, tag) in input.Boundary)
        {
            // Boundary entries whose edge is not an input edge of the mesh are dropped silently.
            if (!mesh.InputEdges.TryGetValue(TriMesh.Key(ia, ib), out int seg)) continue;
            onIn[seg] = (bc, tag);
        }
        // Exposed edges as (a, b, bc, tag); adiabatic edges get no boundary term.
        var denseBc = new List<(int A, int B, Bc bc, string tag)>();
        foreach (var (key, seg) in mesh.OnInputEdge)
        {
            // Unpacks TriMesh.Key, so a is always the smaller index.
            int a = (int)(key >> 32), b = (int)(key & 0xffffffff);
            if (!onIn.TryGetValue(seg, out var c) || c.bc.Adiabatic) continue;
            denseBc.Add((a, b, c.bc, c.tag));
        }

        // The film terms of each exposed edge (consistent edge matrix, length in m).
        foreach (var (a, b, bc, _) in denseBc)
        {
            double len = Vec.Dist(mesh.P[a], mesh.P[b]) / 1000.0;       // m
            double h = bc.H;
            // Consistent mass matrix of a linear edge: h·L/3 on the diagonal, h·L/6 off it, and
            // the load h·L·T/2 at each end.
            K.Val[K.Index(a, a)] += h * len / 3;
            K.Val[K.Index(b, b)] += h * len / 3;
            K.Val[K.Index(a, b)] += h * len / 6;
            K.Val[K.Index(b, a)] += h * len / 6;
            rhs[a] += h * len * bc.TempC / 2;
            rhs[b] += h * len * bc.TempC / 2;
        }
        // Pin the few vertices not on any triangle (outside the drawn region).
        var used = new bool[N];
        foreach (var tri in mesh.Tri) { used[tri[0]] = used[tri[1]] = used[tri[2]] = true; }
        // Unpinned, these rows would be all zero and the matrix singular.
        for (int i = 0; i < N; i++) if (!used[i]) { K.Val[K.DiagIdx[i]] = 1.0; rhs[i] = 0.0; }

        // ---- solve ----
        // Initial guess: the mean boundary temperature.
        var x0 = Enumerable.Repeat(denseBc.Count > 0 ? denseBc.Average(e => e.bc.TempC) : 0.0, N).ToArray();
        // Relative tolerance 1e-12, at most 30000 iterations.
        var (T, stats) = Pcg.Solve(K, rhs, x0, 1e-12, 30000);
        if (!stats.Converged)
            throw new System.InvalidOperationException($"The solver didn't settle ({stats.Iterations} iterations, residual {stats.Residual:0.0e0}): the mesh may hold badly shaped triangles.");

        var result = new HeatResult { Mesh = mesh, T = T };

        // ---- flows and checks ----
        // The nodal heat residuals: the conduction matrix before the boundary terms times the temperatures.
        var kv = new double[N];
        for (int r = 0; r < N; r++)
        {
            if (!used[r]) continue;
            double kvr = 0.0;
            // Only rows of used nodes are computed; unused ones stay zero.
            for (int p = K.RowPtr[r]; p < K.RowPtr[r + 1]; p++) kvr += Kfull[p] * T[K.Col[p]];
            kv[r] = kvr;
        }

        // Each node's total film weight, so its residual can be shared out among its exposed edges.
        var nodalArea = new double[N];
        foreach (var (a, b, bc, _) in denseBc)
        {
            // Lengths here stay in mm; only the ratio half / nodalArea is used, so the unit
            // cancels.
            double s = bc.H * Vec.Dist(mesh.P[a], mesh.P[b]) / 2;
            nodalArea[a] += s; nodalArea[b] += s;
        }

        foreach (var (a, b, bc, tag) in denseBc)
        {
            double len = Vec.Dist(mesh.P[a], mesh.P[b]) / 1000.0;       // m
            double half = bc.H * Vec.Dist(mesh.P[a], mesh.P[b]) / 2;
            // Each end's residual is split among its exposed edges by h·length; an end on two
            // edges with equal h and length gives half to each.
            double qEdge = kv[a] * half / nodalArea[a] + kv[b] * half / nodalArea[b];
            result.FlowByBc[bc.Name] = result.FlowByBc.GetValueOrDefault(bc.Name) + qEdge;
            if (tag.Length > 0)
            {
                result.FlowByTag[tag] = result.FlowByTag.GetValueOrDefault(tag) + qEdge;
                // len is in m, so it is turned back into mm.
                result.LengthByTag[tag] = result.LengthByTag.GetValueOrDefault(tag) + len * 1000;
            }
            // Counts as interior by name or by an air temperature above 10 °C; only mesh points on
            // exposed, non-adiabatic edges are checked.
            if (bc.Name.StartsWith("Interior", StringComparison.OrdinalIgnoreCase) || bc.TempC > 10)
                foreach (int v in new[] { a, b })
                    if (double.IsNaN(result.MinInteriorT) || T[v] < result.MinInteriorT) { result.MinInteriorT = T[v]; result.MinInteriorAt = mesh.P[v]; }
        }
        // Heat balance: the sum of all boundary flows relative to the largest one.
        var flows = result.FlowByBc.Values.ToList();
        // A conserving solution sums to zero; a result of 0.001 means the net flow is 0.1% of the
        // largest single flow.
        result.Imbalance = flows.Count == 0 ? 0 : Math.Abs(flows.Sum()) / Math.Max(flows.Max(Math.Abs), 1e-12);
        result.Ms = sw.ElapsedMilliseconds;
        result.Summary = $"solve {stats.Iterations} iterations" + (stats.Shift > 0 ? $" (IC shift {stats.Shift})" : "") + ", " +
                         $"heat balance {result.Imbalance:P3}, {result.Ms} ms";
        return result;
    }

}
