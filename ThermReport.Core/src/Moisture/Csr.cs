using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace ThermReport.Core.Moisture;
/// <summary>
/// Square sparse matrix in compressed sparse row form for the moisture solve. The structure is
/// built once per mesh and shared by the value copies that <see cref="CloneEmpty"/> hands out.
/// Every row holds its diagonal. BiCGSTAB with an ILU(0) preconditioner solves it.
/// <see cref="Clear"/> wipes only the values, never the structure.
/// </summary>
public sealed class Csr
{
    /// <summary>
    /// The ILU(0) elimination plan of a row pattern. It depends on the pattern alone, so it is
    /// built once per pattern and shared by every matrix on that pattern.
    /// </summary>
    sealed class IluPlan
    {
        /// <summary>
        /// Lower lists the offsets of strictly-lower entries in elimination order;
        /// Start[a]..Start[a+1] bounds the updates for Lower[a]; Jj[m] is the entry of row i
        /// updated and F[m] the matching entry of the pivot row.
        /// </summary>
        public int[] Lower = null!, Start = null!, Jj = null!, F = null!;
    }
    /// <summary>
    /// Keyed on the RowPtr array itself, so clones that share it share the plan, and the plan is
    /// dropped when no matrix holds that array any more.
    /// </summary>
    static readonly ConditionalWeakTable<int[], IluPlan> Plans = new();
    public readonly int N;
    public readonly int[] RowPtr;   // N+1, row ranges in Col/Val
    public readonly int[] Col;      // sorted within each row
    public readonly int[] DiagIdx;  // index of (i,i) in Val
    public readonly double[] Val;
    /// <summary>
    /// 2-norm of the last solve's residual, relative to the norm of the right-hand side. At or
    /// below the solver's tolerance the system was solved. Above it, or non-finite, it was not.
    /// </summary>
    public double LastResidual;
    /// <summary>
    /// Process-wide counters summed over every instance; IluMs grows by the factorisation time of
    /// each Solve.
    /// </summary>
    public static int JacobiOk, JacobiFail; public static double IluMs;
    /// <summary>Iterations the last <see cref="Solve"/> used; the cap when it did not converge.</summary>
    public int LastIters;

    /// <summary>Build the structure from a coupling list of (i, j) pairs (both i,j and j,i).</summary>
    public Csr(int n, IEnumerable<(int i, int j)> pattern)
    {
        N = n;
        var rows = Enumerable.Range(0, n).Select(_ => new SortedSet<int>()).ToArray();
        // The diagonal is added first so every row has one even when the pattern omits (i, i);
        // DiagIdx relies on it.
        for (int i = 0; i < n; i++) rows[i].Add(i);
        // SortedSet drops duplicate pairs and keeps columns ascending, which the binary searches
        // in Index and Plan need. Only (i, j) is added, so a symmetric pattern must list both
        // directions.
        foreach (var (i, j) in pattern) rows[i].Add(j);
        RowPtr = new int[n + 1];
        for (int i = 0; i < n; i++) RowPtr[i + 1] = RowPtr[i] + rows[i].Count;
        Col = new int[RowPtr[n]];
        DiagIdx = new int[n];
        for (int i = 0; i < n; i++)
        {
            int k = RowPtr[i];
            foreach (int j in rows[i]) { if (j == i) DiagIdx[i] = k; Col[k++] = j; }
        }
        Val = new double[Col.Length];
    }

    Csr(Csr p)
    {
        // Structure arrays are shared by reference, not copied, so the structure must never be
        // changed after construction.
        N = p.N; RowPtr = p.RowPtr; Col = p.Col; DiagIdx = p.DiagIdx;
        Val = new double[p.Val.Length];
    }

    /// <summary>The same structure with zero values, to assemble another time step's matrix.</summary>
    public Csr CloneEmpty() => new(this);

    /// <summary>Offset of (i, j) within <see cref="Val"/>; throws if the pattern lacks it.</summary>
    public int Index(int i, int j)
    {
        int lo = RowPtr[i], hi = RowPtr[i + 1] - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            if (Col[mid] == j) return mid;
            if (Col[mid] < j) lo = mid + 1; else hi = mid - 1;
        }
        throw new KeyNotFoundException($"({i},{j}) not in pattern");
    }

    /// <summary>Zero the values, keeping the structure; entries not yet added are then empty.</summary>
    public void Clear() => Array.Clear(Val);

    /// <summary>y = A x over the stored values.</summary>
    public void Mul(double[] x, double[] y)
    {
        for (int i = 0; i < N; i++)
        {
            double s = 0;
            for (int k = RowPtr[i]; k < RowPtr[i + 1]; k++) s += Val[k] * x[Col[k]];
            y[i] = s;
        }
    }

    IluPlan Plan()
    {
        // A plan built for one RowPtr is reused for any matrix on the same array regardless of
        // values.
        if (Plans.TryGetValue(RowPtr, out var p)) return p;
        var lower = new List<int>(); var start = new List<int>(); var jj = new List<int>(); var f = new List<int>();
        // Row 0 has no entries left of its diagonal, so elimination starts at row 1.
        for (int i = 1; i < N; i++)
            for (int k = RowPtr[i]; k < RowPtr[i + 1] && Col[k] < i; k++)
            {
                int r = Col[k];
                lower.Add(k);
                start.Add(jj.Count);
                // Only columns right of the pivot column r in row i that also exist in row r are
                // updated; anything missing from either row would be fill and is skipped.
                for (int m = k + 1; m < RowPtr[i + 1]; m++)
                {
                    int col = Col[m];
                    int lo = RowPtr[r], hi = RowPtr[r + 1] - 1, at = -1;
                    while (lo <= hi) { int mid = (lo + hi) >> 1; if (Col[mid] == col) { at = mid; break; } if (Col[mid] < col) lo = mid + 1; else hi = mid - 1; }
                    if (at >= 0) { jj.Add(m); f.Add(at); }
                }
            }
        start.Add(jj.Count);
        // GetValue rather than Add, so when two threads build the same plan only one is kept and
        // both return it.
        return Plans.GetValue(RowPtr, _ => new IluPlan { Lower = lower.ToArray(), Start = start.ToArray(), Jj = jj.ToArray(), F = f.ToArray() });
    }

    /// <summary>
    /// Incomplete LU factorisation with zero fill, in place on a copy of <see cref="Val"/>:
    /// L*U = A restricted to the pattern. The elimination visits each (row, column) pair once
    /// and walks only the entries already present, so fill stays zero.
    /// </summary>
    double[] Ilu0()
    {
        double[] lu = (double[])Val.Clone();
        var plan = Plan();
        for (int a = 0; a < plan.Lower.Length; a++)
        {
            int k = plan.Lower[a];
            int r = Col[k];
            // Divides by the already-updated pivot of row r; rows are visited in ascending order
            // so row r is finished before row i uses it. A zero pivot gives infinities or NaN.
            lu[k] /= lu[DiagIdx[r]];
            double l = lu[k];
            for (int m = plan.Start[a]; m < plan.Start[a + 1]; m++) lu[plan.Jj[m]] -= l * lu[plan.F[m]];
        }
        return lu;
    }

    void Precond(double[] lu, double[] r, double[] z)
    {
        // Forward solve with unit-diagonal L: entries left of the diagonal hold the multipliers.
        for (int i = 0; i < N; i++) { double s = r[i]; for (int k = RowPtr[i]; k < DiagIdx[i]; k++) s -= lu[k] * z[Col[k]]; z[i] = s; }
        // Back solve with U, which holds the diagonal and the entries to its right.
        for (int i = N - 1; i >= 0; i--) { double s = z[i]; for (int k = DiagIdx[i] + 1; k < RowPtr[i + 1]; k++) s -= lu[k] * z[Col[k]]; z[i] = s / lu[DiagIdx[i]]; }
    }

    /// <summary>
    /// Solve A x = b with ILU(0)-preconditioned BiCGSTAB, starting at <paramref name="x0"/>
    /// (zero by default). Stops when the relative residual reaches <paramref name="tol"/> or
    /// after <paramref name="maxIter"/> sweeps.
    /// </summary>
    public double[] Solve(double[] b, double[]? x0 = null, double tol = 1e-12, int maxIter = 2000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var lu = Ilu0();
        IluMs += sw.Elapsed.TotalMilliseconds;
        return Bicgstab(b, x0, tol, maxIter, (rr, zz) => Precond(lu, rr, zz));
    }

    double[] Bicgstab(double[] b, double[]? x0, double tol, int maxIter, Action<double[], double[]> precond)
    {
        // BiCGSTAB per van der Vorst (1992), preconditioned on the right:
        // each product with A takes an already preconditioned vector.
        var x = x0 is null ? new double[N] : (double[])x0.Clone();
        var r = new double[N]; var t = new double[N];
        Mul(x, t);
        for (int i = 0; i < N; i++) r[i] = b[i] - t[i];
        // A zero right-hand side would divide by zero, so the residual is then measured
        // absolutely.
        double res0 = Math.Sqrt(b.Sum(v => v * v)); if (res0 == 0) res0 = 1;
        var rhat = (double[])r.Clone();
        double rho = 1, alpha = 1, omega = 1;
        var v = new double[N]; var p = new double[N];
        var phat = new double[N]; var shat = new double[N]; var s = new double[N]; var At = new double[N];
        // Stays at the cap unless the tolerance test breaks out early; breakdown exits also leave
        // it at the cap.
        LastIters = maxIter;
        for (int it = 0; it < maxIter; it++)
        {
            LastResidual = Math.Sqrt(r.Sum(q => q * q)) / res0;
            if (LastResidual < tol) { LastIters = it; break; }
            double rhoN = 0; for (int i = 0; i < N; i++) rhoN += rhat[i] * r[i];
            // rho of zero is a breakdown: beta would divide by it on the next sweep.
            if (rhoN == 0) break;
            double beta = (rhoN / rho) * (alpha / omega);
            rho = rhoN;
            for (int i = 0; i < N; i++) p[i] = r[i] + beta * (p[i] - omega * v[i]);
            precond(p, phat); Mul(phat, v);
            double rv = 0; for (int i = 0; i < N; i++) rv += rhat[i] * v[i];
            alpha = rho / rv;
            for (int i = 0; i < N; i++) s[i] = r[i] - alpha * v[i];
            precond(s, shat); Mul(shat, At);
            double tt = 0, ts = 0;
            for (int i = 0; i < N; i++) { tt += At[i] * At[i]; ts += At[i] * s[i]; }
            // When A times shat is zero, omega falls to 0 and the step is taken with alpha alone
            // before stopping.
            omega = tt > 0 ? ts / tt : 0;
            for (int i = 0; i < N; i++) { x[i] += alpha * phat[i] + omega * shat[i]; r[i] = s[i] - omega * At[i]; }
            // A zero omega would divide beta by zero on the next sweep.
            if (omega == 0) break;
        }
        // Recomputed after the loop, so it reflects the final x even when the loop ended at the
        // cap or on a breakdown.
        LastResidual = Math.Sqrt(r.Sum(q => q * q)) / res0;
        return x;
    }
}
