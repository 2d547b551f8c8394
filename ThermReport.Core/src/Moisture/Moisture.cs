using System;
using System.Collections.Generic;
using System.Linq;

namespace ThermReport.Core.Moisture;

/// <summary>
/// Totals over one step, per m² of wall: vapour and heat taken in through the inside and
/// outside surfaces, rain taken in, deliberately added sources and water drawn from the liquid
/// film on the outside surface.
/// </summary>
public sealed record StepFlux(double VapInI, double VapInE, double HeatInI, double HeatInE, double RainIn, double SourceIn, double FilmIn = 0.0)
{
    public static StepFlux operator +(StepFlux a, StepFlux b) => new(a.VapInI + b.VapInI, a.VapInE + b.VapInE, a.HeatInI + b.HeatInI, a.HeatInE + b.HeatInE, a.RainIn + b.RainIn, a.SourceIn + b.SourceIn, a.FilmIn + b.FilmIn);
}

/// <summary>Boundary conditions for one step.</summary>
public sealed class StepBc
{
    public double ThetaI, PI;
    public double ThetaE, PE;
    public double HI = 8.0, HE = 17.0;
    public double BetaI = 2.5e-8, BetaE = 7.5e-8;
    public double QSolar;                      // W/m² on the outside
    public double Rain;                        // kg/(m²·s) wind-driven, onto the outside surface
    public double Deposit;                     // kg/(m²·s) added to the liquid film on the outside surface
    public Dictionary<int, double>? Sources;   // kg/s per cell deliberately added this hour
    public Dictionary<int, (double AchVol, double PV)>? Vent; // ventilation exchange onto a cell: heat and vapour coefficients
}

/// <summary>
/// One dimensional coupled moisture and heat in porous layers: finite volumes, each cell one
/// node, fluxes at the faces, harmonic mean conductivities in heat and vapour. Temperature and φ
/// are the nodal unknowns, solved by Picard iteration within each step. A liquid film on the
/// outside surface is kept as a separate ledger.
/// </summary>
public sealed class Model1D
{
    // Penalty conductance that holds the outside surface at saturation while it is wet.
    const double Pen = 0.01;

    /// <summary>Layers as material and thickness in m.</summary>
    public readonly List<(HygroMaterial Mat, double L)> Layers;
    /// <summary>Cells as layer index and width in m.</summary>
    public readonly List<(int L, double Dx)> Cells;
    public readonly double[] Dx, X;
    public double[] T, Phi;
    readonly HygroMaterial[] _mat;
    readonly bool[] _same;
    /// <summary>Writes an iteration trace to the console.</summary>
    public bool Debug;
    /// <summary>Liquid water standing on the outside surface, kg/m².</summary>
    public double Film;

    /// <summary>
    /// Graded cell list per layer: the finest cell fine at the surface, growth ratio per row
    /// toward the middle, at most maxCell, mirrored.
    /// </summary>
    public static List<(int L, double Dx)> Grid(IReadOnlyList<(HygroMaterial Mat, double L)> layers,
                                                double maxCell = 0.005, double fine = 0.00002, double growth = 1.3)
    {
        var cells = new List<(int, double)>();
        for (var li = 0; li < layers.Count; li++)
        {
            var w = layers[li].L;
            // A layer up to twice the finest width, for example 40 µm, becomes a single cell.
            if (w <= 2 * fine) { cells.Add((li, w)); continue; }
            var face = new List<double>();
            // The widths grow by the growth factor, capped at maxCell, until the next cell would
            // pass the half-width. For w = 0.1 mm this gives 20 µm and 26 µm; the next width, 33.8
            // µm, would pass 50 µm.
            for (var d = fine; face.Sum() + d < w / 2; d = Math.Min(d * growth, maxCell)) face.Add(d);
            // The remainder fills up to exactly half, for example 4 µm in the case above, so each
            // layer's cell widths sum to its thickness.
            if (w / 2 - face.Sum() > 0) face.Add(w / 2 - face.Sum());
            foreach (var d in face) cells.Add((li, d));
            // The mirrored half places the finest cells at both faces of every layer.
            for (var i = face.Count - 1; i >= 0; i--) cells.Add((li, face[i]));
        }
        return cells;
    }
    public bool Latent = true;
    /// <summary>
    /// Layer indices whose face to the next layer carries no liquid transport.
    /// </summary>
    public readonly HashSet<int> LiquidBreaks = new();

    /// <summary>
    /// <paramref name="cells"/> overrides the generated mesh: layer index and width per cell.
    /// </summary>
    public Model1D(List<(HygroMaterial Mat, double L)> layers, double phi0 = 0.8, double theta0 = 20,
                   List<(int L, double Dx)>? cells = null, IEnumerable<int>? liquidBreaks = null)
    {
        if (liquidBreaks != null) LiquidBreaks.UnionWith(liquidBreaks);
        Layers = layers;
        Cells = cells ?? Grid(layers);
        int n = Cells.Count;
        Dx = Cells.Select(c => c.Dx).ToArray();
        X = new double[n];
        double x = 0;
        for (int i = 0; i < n; i++) { X[i] = x + Dx[i] / 2; x += Dx[i]; }
        _mat = Cells.Select(c => layers[c.L].Mat).ToArray();
        // _same marks faces inside one material, where the liquid conductance is evaluated at the
        // face state rather than by harmonic mean.
        _same = Enumerable.Range(0, n - 1).Select(i => _mat[i] == _mat[i + 1]).ToArray();
        T = Enumerable.Repeat(theta0, n).ToArray();
        Phi = Enumerable.Repeat(phi0, n).ToArray();
    }

    public double[] Water(double[]? phi = null) { phi ??= Phi; return phi.Select((f, i) => _mat[i].W(f)).ToArray(); }

    public double TotalWater() => Water().Select((w, i) => w * Dx[i]).Sum();

    public double[] LayerWater()
    {
        var w = Water(); var sum = new double[Layers.Count];
        for (int i = 0; i < w.Length; i++) sum[Cells[i].L] += w[i] * Dx[i];
        return sum;
    }

    /// <summary>Face conductances are harmonic means of the nodes on either side.</summary>
    double[] Faces(double[] k)
    {
        var f = new double[k.Length - 1];
        for (int i = 0; i < f.Length; i++)
            f[i] = k[i] > 0 && k[i + 1] > 0 ? 1.0 / (Dx[i] / 2 / k[i] + Dx[i + 1] / 2 / k[i + 1]) : 0;
        return f;
    }

    static double[] Tri(double[] lower, double[] diag, double[] upper, double[] rhs)
    {
        int n = diag.Length;
        var c = new double[n]; var d = new double[n];
        c[0] = upper[0] / diag[0];
        d[0] = rhs[0] / diag[0];
        for (int i = 1; i < n; i++)
        {
            double m = diag[i] - lower[i] * c[i - 1];
            c[i] = i < n - 1 ? upper[i] / m : 0;
            d[i] = (rhs[i] - lower[i] * d[i - 1]) / m;
        }
        var x = new double[n];
        x[n - 1] = d[n - 1];
        for (int i = n - 2; i >= 0; i--) x[i] = d[i] - c[i] * x[i + 1];
        return x;
    }

    /// <summary>
    /// Halves the step while the coupled iteration does not converge. The state is restored
    /// before each retry, and the returned flux sums both halves.
    /// </summary>
    public StepFlux Step(StepBc bc, double dt = 3600)
    {
        // The state is copied before the attempt because a failed Try leaves T and Phi untouched,
        // but a retry must start from exactly this state, including the film.
        var t0 = (double[])T.Clone(); var f0 = (double[])Phi.Clone();
        var f0Water = Film;
        var f = Try(bc, dt);
        if (f != null) return f;
        // Halving from 3600 s gives 1800, 900, 450, 225, 112.5 and 56.25 s, so 56.25 s is the last
        // step tried before this throws.
        if (dt < 60) throw new InvalidOperationException("no convergence even at 1 minute steps");
        T = t0; Phi = f0; Film = f0Water;
        // Each half runs its own Step, so either half may be split again, and the two fluxes add
        // to cover the full dt.
        return Step(bc, dt / 2) + Step(bc, dt / 2);
    }

    /// <summary>
    /// Returns null when the coupled iteration has not met both tolerances within maxIter passes,
    /// which sends Step into halving.
    /// </summary>
    StepFlux? Try(StepBc bc, double dt, double tolT = 1e-4, double tolPhi = 1e-5, int maxIter = 40)
    {
        int n = Dx.Length;

        // Liquid film on the outside surface: what is left from the last step plus this step's deposit, kg/m².
        var film = Film + bc.Deposit * dt;
        bool wet = film > 0;
        double dep = 0;                              // film given as a flux once it cannot cover the take-up

        var t1 = (double[])T.Clone();
        var f1 = (double[])Phi.Clone(); var w1 = Water(f1);
        var t = (double[])t1.Clone();
        var f = (double[])f1.Clone();
        // wetEnd starts true only if the outside cell was already near saturation under rain, so a
        // dry wall first takes rain as a flux.
        bool wetEnd = f1[^1] >= 0.999 && bc.Rain > 0;  // outside surface held at saturation under rain
        double excess = 0;
        int flips = 0;
        for (int it = 0; it < maxIter; it++)
        {
            // 0. Nodal constitutives.
            var lam = new double[n]; var dp = new double[n]; var dphi = new double[n]; var cp = new double[n]; var w = new double[n];
            for (int i = 0; i < n; i++)
            {
                lam[i] = _mat[i].LambdaAt(f[i]);
                dp[i] = _mat[i].DeltaP(f[i], t[i]);
                dphi[i] = _mat[i].DPhi(f[i], t[i]);
                cp[i] = _mat[i].HeatCapacity(f[i]);
                w[i] = _mat[i].W(f[i]);
            }
            var kF = Faces(lam);
            var dpF = Faces(dp);
            var dphF = Faces(dphi);
            // Within one material the liquid conductance is taken at the face state; a liquid break between layers carries none.
            for (int i = 0; i < n - 1; i++)
                if (_same[i]) dphF[i] = _mat[i].DPhi((f[i] + f[i + 1]) / 2, (t[i] + t[i + 1]) / 2) / ((Dx[i] + Dx[i + 1]) / 2);
                else if (LiquidBreaks.Contains(Cells[i].L) && Cells[i + 1].L == Cells[i].L + 1) dphF[i] = 0;
            double wI = 1 / (1 / bc.HI + Dx[0] / 2 / lam[0]);
            double wE = 1 / (1 / bc.HE + Dx[^1] / 2 / lam[^1]);
            double bI = 1 / (1 / bc.BetaI + Dx[0] / 2 / dp[0]);
            double bE = 1 / (1 / bc.BetaE + Dx[^1] / 2 / dp[^1]);

            // 1. Heat, with the latent heat of the vapour flow linearised in temperature.
            var psat = new double[n]; for (int i = 0; i < n; i++) psat[i] = Psychro.Psat(t[i]);
            var pSf = new double[n];
            var dpSf = new double[n];
            // dpSf is zero when Latent is off, which removes the temperature coupling of the
            // vapour term.
            for (int i = 0; i < n; i++) { pSf[i] = f[i] * psat[i]; dpSf[i] = Latent ? f[i] * Psychro.DPsat(t[i]) : 0; }
            var sub = new double[n]; var dia = new double[n]; var sup = new double[n];
            var rhs = new double[n];
            for (int i = 0; i < n; i++)
            {
                dia[i] = cp[i] * Dx[i] / dt;
                rhs[i] = cp[i] * Dx[i] / dt * t1[i];
            }
            for (int i = 0; i < n - 1; i++)
            {
                dia[i] += kF[i]; dia[i + 1] += kF[i];
                sup[i] -= kF[i]; sub[i + 1] -= kF[i];
                if (Latent)
                {
                    double dpkFi = Psychro.Hv * dpF[i];
                    // ei and ej come from linearising the saturation pressure as Psat(t) +
                    // dPsat·(Tnew − t). The part that does not depend on Tnew moves to the
                    // right-hand side.
                    double ei = pSf[i] - dpSf[i] * t[i]; double ej = pSf[i + 1] - dpSf[i + 1] * t[i + 1];
                    dia[i] += dpkFi * dpSf[i];
                    sup[i] -= dpkFi * dpSf[i + 1];
                    rhs[i] += dpkFi * (ej - ei);
                    dia[i + 1] += dpkFi * dpSf[i + 1];
                    sub[i + 1] -= dpkFi * dpSf[i];
                    rhs[i + 1] += dpkFi * (ei - ej);
                }
            }
            dia[0] += wI; rhs[0] += wI * bc.ThetaI;
            // Solar gain enters through wE/HE, the share of the surface conductance inside the
            // combined conductance. When the cell adds no resistance this share is 1.
            dia[^1] += wE; rhs[^1] += wE * bc.ThetaE + bc.QSolar * wE / bc.HE;
            // The first member of each Vent pair drives the heat exchange with the outside air,
            // and the second drives the vapour exchange below.
            if (bc.Vent != null) foreach (var (i, (ven, _)) in bc.Vent) { dia[i] += ven; rhs[i] += ven * bc.ThetaE; }
            if (Latent)
            {
                dia[0] += Psychro.Hv * bI * dpSf[0];
                rhs[0] += Psychro.Hv * bI * (bc.PI - pSf[0] + dpSf[0] * t[0]);
                dia[^1] += Psychro.Hv * bE * dpSf[^1];
                rhs[^1] += Psychro.Hv * bE * (bc.PE - pSf[^1] + dpSf[^1] * t[^1]);
            }
            // The tridiagonal solve has no pivoting, so it relies on the diagonal being dominant.
            // The storage term and the positive conductances keep it so.
            var tN = Tri(sub, dia, sup, rhs);
            var p = tN.Select(Psychro.Psat).ToArray();

            // 2. Moisture in φ, with the saturation pressures of the new temperatures.
            sub = new double[n]; dia = new double[n]; sup = new double[n];
            rhs = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Storage linearised in φ, corrected by the water content change so far.
                double dxiCp = _mat[i].Xi(f[i], tN[i]);
                dia[i] = dxiCp * Dx[i] / dt;
                // This is a Picard correction, so once converged the storage matches the true
                // water content change w − w1 rather than its linear estimate.
                rhs[i] = dxiCp * Dx[i] / dt * f[i] - (w[i] - w1[i]) * Dx[i] / dt;
            }
            for (int i = 0; i < n - 1; i++)
            {
                // Liquid and vapour conductance across the face.
                double vi = dphF[i] + dpF[i] * p[i];
                double vj = dphF[i] + dpF[i] * p[i + 1];
                dia[i] += vi; sup[i] -= vj;
                dia[i + 1] += vj; sub[i + 1] -= vi;
            }
            dia[0] += bI * p[0]; rhs[0] += bI * bc.PI;
            dia[^1] += bE * p[^1]; rhs[^1] += bE * bc.PE;
            // & binds tighter than |, so the condition reads (rain and held wet) or a standing
            // film. In either case Pen·(1 − φ) pulls the surface toward saturation.
            if (bc.Rain > 0 & wetEnd | wet) { dia[^1] += Pen; rhs[^1] += Pen; }
            else rhs[^1] += bc.Rain + dep;
            if (bc.Sources != null) foreach (var (i, src) in bc.Sources) rhs[i] += src;
            if (bc.Vent != null) foreach (var (i, (_, ven)) in bc.Vent) { dia[i] += ven * p[i]; rhs[i] += ven * bc.PE; }
            var fP = Tri(sub, dia, sup, rhs);

            // 3. Liquid ledger. While a film stands the surface is held at saturation and the take-up
            // is drawn from it; once it cannot cover the take-up it is given as a flux. Under rain the
            // surface switches between a flux and saturation, at most twice per step.
            double water = 0;
            if (wet)
            {
                water = Math.Max(Pen * (1 - fP[^1]), 0);
                // If the take-up over the step would exceed the available film, the film becomes a
                // steady flux film/dt and the pass is repeated. On the last pass the film is kept
                // instead.
                if (water * dt > film && it < maxIter - 1) { wet = false; dep = film / dt; continue; }
                excess = 0;
            }
            else if (bc.Rain > 0)
            {
                if (wetEnd)
                {
                    excess = Pen * (1 - fP[^1]);
                    // flips caps the switches between saturation and flux at two per step, so the
                    // surface cannot oscillate indefinitely. After that the take-up is clipped to
                    // the rain.
                    if (excess > bc.Rain && flips < 2) { wetEnd = false; flips++; excess = bc.Rain; continue; }
                    else if (excess > bc.Rain) excess = bc.Rain;
                }
                else
                {
                    excess = bc.Rain;
                    // A flux that would push the surface above saturation switches it to the
                    // saturation hold.
                    if (fP[^1] > 1 && flips < 2) { wetEnd = true; flips++; continue; }
                }
            }
            else excess = 0;

            // The clamp keeps φ within [1e-4, 1], so material functions never see zero, negative
            // or supersaturated values. Convergence is measured on the clamped values.
            var fOut = fP.Select(v => Math.Clamp(v, 1e-4, 1.0)).ToArray();
            double dT = 0, dPhi = 0;
            for (int i = 0; i < n; i++) { dT = Math.Max(dT, Math.Abs(tN[i] - t[i])); dPhi = Math.Max(dPhi, Math.Abs(fOut[i] - f[i])); }
            if (Debug)
            {
                int wr = 0, ws = 0;
                for (int i = 0; i < n; i++)
                {
                    // Ties resolve to the last cell with the largest change, and the trace reports
                    // that cell.
                    if (Math.Abs(tN[i] - t[i]) >= dT) wr = i;
                    if (Math.Abs(fOut[i] - f[i]) >= dPhi) ws = i;
                }
                Console.WriteLine($"   it {it,2} dt {dt,6:0} dT {dT:0.0e+0} @{wr} dF {dPhi:0.0e+0} @{ws} φ {fOut[ws]:0.00000} (was {f[ws]:0.00000}) layer {Cells[ws].L} film {film:0.0e+0} on {wet} wet {wetEnd}");
            }
            t = tN; f = fOut;
            if (dT < tolT && dPhi < tolPhi)
            {
                // If the film was converted to a flux it is spent completely. Otherwise the
                // take-up drawn from it is removed, and the film never goes below zero.
                T = t; Phi = f; Film = wet ? Math.Max(film - water * dt, 0) : (dep > 0 ? 0 : film);

                var pS = t.Select(Psychro.Psat).ToArray();
                double dwI = _mat[0].DeltaP(f[0], t[0]);
                double dwE = _mat[^1].DeltaP(f[^1], t[^1]);
                double lI = _mat[0].LambdaAt(f[0]);
                double lE = _mat[^1].LambdaAt(f[^1]);          // state actually accepted this substep
                // The surface conductances are recomputed at the accepted state, so the reported
                // fluxes match T and Phi as stored, not the previous iterate.
                bI = 1 / (1 / bc.BetaI + Dx[0] / 2 / dwI);
                bE = 1 / (1 / bc.BetaE + Dx[^1] / 2 / dwE);
                wI = 1 / (1 / bc.HI + Dx[0] / 2 / lI);
                wE = 1 / (1 / bc.HE + Dx[^1] / 2 / lE);
                // Totals through the surfaces over the step, at the accepted state.
                double vpI = bI * (bc.PI - f[0] * pS[0]) * dt;
                double vpE = bE * (bc.PE - f[^1] * pS[^1]) * dt;
                double hI = wI * (bc.ThetaI - t[0]) * dt;
                double hE = wE * (bc.ThetaE - t[^1]) * dt;
                double rainIn = excess * dt;
                // Sources are summed in kg/s over all cells and reported as one total without
                // spreading by cell width.
                double sources = bc.Sources?.Values.Sum() ?? 0;
                return new StepFlux(vpI, vpE, hI, hE, rainIn, sources * dt, wet ? water * dt : dep * dt);
            }
        }
        return null;
    }
}
