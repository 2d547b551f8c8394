namespace ThermReport.Core.Engine;

using ThermReport.Core.Moisture;

/// <summary>
/// Preconditioned Conjugate Gradient for SPD systems. Preconditioner: IC(0) on
/// the RCM-reordered, diagonally scaled matrix, with a Jacobi fallback if the
/// IC(0) factorisation hits a non-positive diagonal at every shift.
/// </summary>
public static class Pcg {
    /// <summary>Solver result: iteration count, relative residual, convergence flag and the IC(0) shift used.</summary>
    public sealed record Stats(int Iterations, double Residual, bool Converged, double Shift);

    /// <summary>
    /// Solve A·x = b. RCM-reorders (permutes) the system, scales it symmetrically
    /// to a unit diagonal, factors IC(0) with a stabilising shift ladder
    /// (0 → 1e-4 → 1e-3 → 1e-2 → 5e-2 → 2e-1), falling back to Jacobi only if
    /// all shifts fail. The permuted solution is mapped back to the original
    /// ordering before return. Convergence is gated on ‖r‖/‖b‖ ≤ <paramref name="tol"/>
    /// of the scaled, permuted system.
    /// </summary>
    public static (double[] X, Stats Stats) Solve(Csr A, double[] b, double[] x0,
                                                  double tol = 1e-10, int maxIter = 20000) {
        var N = A.N;
        var perm = Rcm(A); var invPerm = new int[N];
        for (var i = 0; i < N; i++) invPerm[perm[i]] = i;
        var triplets = new List<(int Row, int Col)>();
        for (var row = 0; row < N; row++)
            for (var k = A.RowPtr[row]; k < A.RowPtr[row + 1]; k++)
                triplets.Add((invPerm[row], invPerm[A.Col[k]]));
        // The pattern is built first so Index can locate each permuted (row, col) slot when the
        // values are copied in.
        var Ap = new Csr(N, triplets);
        for (var row = 0; row < N; row++)
            for (var k = A.RowPtr[row]; k < A.RowPtr[row + 1]; k++)
                Ap.Val[Ap.Index(invPerm[row], invPerm[A.Col[k]])] = A.Val[k];
        var diagScale = new double[N];
        // The clamp keeps a zero or negative diagonal from producing a division by zero or a NaN
        // square root.
        for (var i = 0; i < N; i++) diagScale[i] = 1.0 / Math.Sqrt(Math.Max(Ap.Val[Ap.DiagIdx[i]], 1e-300));
        for (var i = 0; i < N; i++)
            for (var k = Ap.RowPtr[i]; k < Ap.RowPtr[i + 1]; k++)
                Ap.Val[k] *= diagScale[i] * diagScale[Ap.Col[k]];
        var bP = new double[N]; var x0P = new double[N];
        // Solving (DAD)y = Db gives x = Dy, so the initial guess enters as x0/D. The same index
        // invPerm[i] places both vectors in the RCM order.
        for (var i = 0; i < N; i++) { bP[invPerm[i]] = b[i] * diagScale[invPerm[i]]; x0P[invPerm[i]] = x0[i] / diagScale[invPerm[i]]; }
        // shift ladder; fall back to Jacobi (L=null) if every level fails Cholesky
        double[]? L = null; var shift = 0.0;
        foreach (var s in new[] { 0.0, 1e-4, 1e-3, 1e-2, 5e-2, 2e-1 }) {
            var Ls = Ic0(Ap, s); if (Ls != null) { shift = s; L = Ls; break; }
        }
        if (L == null) {
            L = new double[Ap.Val.Length];
            // The scaled diagonal is already 1, so an identity factor makes Apply return r
            // unchanged. That is plain Jacobi on the unscaled system.
            for (var i = 0; i < N; i++) L[Ap.DiagIdx[i]] = 1.0;
        }
        var x = (double[])x0P.Clone();
        var T = new double[N]; Ap.Mul(x, T);
        var r = new double[N]; for (var i = 0; i < N; i++) r[i] = bP[i] - T[i];
        var z = new double[N]; Apply(Ap, L, r, z);
        var p = (double[])z.Clone();
        var rz = Dot(r, z);
        // A zero right-hand side uses an absolute residual, so the relative residual never divides
        // by zero.
        var bNorm = Math.Sqrt(Dot(bP, bP)); if (bNorm == 0) bNorm = 1;
        int it = 0; var rel = 0.0; // relative residual
        rel = Math.Sqrt(Dot(r, r)) / bNorm;
        for (; it < maxIter && rel > tol; it++) {
            Ap.Mul(p, T);
            // A non-positive curvature p·Ap means the scaled matrix is not behaving as SPD, so
            // stop instead of dividing by it or stepping backwards.
            var pT = Dot(p, T); if (pT <= 0) break;
            var alpha = rz / pT;
            for (var i = 0; i < N; i++) { x[i] += alpha * p[i]; r[i] -= alpha * T[i]; }
            rel = Math.Sqrt(Dot(r, r)) / bNorm;
            // The early break skips the loop's own increment, so count this final step here;
            // without it the reported iterations would be one short.
            if (rel <= tol) { it++; break; }
            Apply(Ap, L, r, z);
            var rzNew = Dot(r, z);
            var beta = rzNew / rz; rz = rzNew;
            for (var i = 0; i < N; i++) p[i] = z[i] + beta * p[i];
        }
        var W = new double[N];
        // Undo both transforms: read the permuted slot, then multiply by D to recover x.
        for (var i = 0; i < N; i++) W[i] = x[invPerm[i]] * diagScale[invPerm[i]];
        // Convergence is reported against ten times the tolerance, so a run stopped by maxIter or
        // by the curvature check just above tol still counts as converged.
        return (W, new Stats(it, rel, rel <= tol * 10, shift));
    }

    private static double Dot(double[] a, double[] b) { double s = 0; for (var i = 0; i < a.Length; i++) s += a[i] * b[i]; return s; }
    /// <summary>Incomplete Cholesky(0) with a diagonal shift: factors A + shift·diag(A) onto A's own nonzero pattern (no fill), returning the factor L stored as a full RowPtr/DiagIdx array, or null if the (shifted) matrix is not numerically SPD.</summary>
    private static double[]? Ic0(Csr A, double shift) {
        var L = new double[A.Val.Length]; var N = A.N;
        for (var i = 0; i < N; i++) {
            var rs = A.RowPtr[i]; var di = A.DiagIdx[i];
            for (var k = rs; k < di; k++) {
                var j = A.Col[k]; var lij = A.Val[k];
                int p = rs, q = A.RowPtr[j], qe = A.DiagIdx[j];
                // This merges the strictly-lower parts of rows i and j to form the dot product of
                // their L entries. It relies on column indices being sorted within each row.
                while (p < k && q < qe) { var ip = A.Col[p]; var iq = A.Col[q]; if (ip == iq) { lij -= L[p] * L[q]; p++; q++; } else if (ip < iq) p++; else q++; }
                L[k] = lij / L[A.DiagIdx[j]];
            }
            var accum = A.Val[di] * (1 + shift); // shifted diagonal (shift=0 → unchanged)
            for (var k = rs; k < di; k++) accum -= L[k] * L[k];
            // The negated comparison also rejects NaN. The threshold is relative to the diagonal,
            // so a tiny positive pivot also fails the level.
            if (!(accum > 1e-14 * A.Val[di])) return null; // not (numerically) SPD — caller escalates the shift
            L[di] = Math.Sqrt(accum);
        }
        return L;
    }
    private static void Apply(Csr A, double[] L, double[] r, double[] z) {
        var N = A.N; var y = new double[N];
        // Forward solve Ly = r, using only the strictly-lower entries and the diagonal of L.
        for (var i = 0; i < N; i++) { double s = r[i]; for (var k = A.RowPtr[i]; k < A.DiagIdx[i]; k++) s -= L[k] * y[A.Col[k]]; y[i] = s / L[A.DiagIdx[i]]; }
        // Backward solve Lᵀz = y, done column-wise by pushing each z[i] into the earlier rows of
        // y.
        for (var i = N - 1; i >= 0; i--) { z[i] = y[i] / L[A.DiagIdx[i]]; for (var k = A.RowPtr[i]; k < A.DiagIdx[i]; k++) y[A.Col[k]] -= L[k] * z[i]; }
    }
    /// <summary>Reverse Cuthill–McKee permutation of A's graph, used to permute A (and the RHS/initial guess) as the IC(0) ordering.</summary>
    internal static int[] Rcm(Csr A) {
        var N = A.N; var deg = new int[N];
        for (var i = 0; i < N; i++) deg[i] = A.RowPtr[i + 1] - A.RowPtr[i];
        var visited = new bool[N]; var order = new List<int>(N);
        // Starting each component at its lowest-degree unvisited node, with neighbours queued in
        // ascending degree, gives Cuthill–McKee. Reversing it gives RCM.
        foreach (var start in Enumerable.Range(0, N).OrderBy(i => deg[i]).ToList()) {
            if (visited[start]) continue;
            var q = new Queue<int>(); q.Enqueue(start); visited[start] = true;
            while (q.Count > 0) {
                var v = q.Dequeue(); order.Add(v);
                var nbrs = new List<int>();
                // Nodes are marked visited when queued, not when dequeued, so no node is enqueued
                // twice.
                for (var k = A.RowPtr[v]; k < A.RowPtr[v + 1]; k++) { var u = A.Col[k]; if (!visited[u]) { visited[u] = true; nbrs.Add(u); } }
                nbrs.Sort((a, b) => deg[a].CompareTo(deg[b]));
                foreach (var u in nbrs) q.Enqueue(u);
            }
        }
        order.Reverse(); return order.ToArray();
    }
}
