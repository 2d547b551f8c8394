/*
 * Describes how a material stores and moves moisture and heat as functions of relative humidity φ
 * (0..1) and temperature θ in °C. LoadLibrary reads a JSON library, builds each entry as either a
 * membrane or a general material, and calls Init. Init derives the curve parameter b when no
 * tabulated sorption curve is given. W, Xi, DPhi, LambdaAt and HeatCapacity all rest on W(φ), so a
 * material built without Init and without a table reports zero moisture content.
 */
using System.IO;
using System.Text.Json;

namespace ThermReport.Core.Moisture;

/// Hygrothermal material: moisture storage, vapour and liquid transport, heat storage and conduction.
public class HygroMaterial
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public double Rho { get; init; }
    public double C { get; init; }
    public double Lambda { get; set; }
    public double Porosity { get; init; }
    public double W80 { get; init; }
    public double Wf { get; init; }
    public double A { get; init; }
    public double LamB { get; set; }
    public double Mu { get; set; } = 1;
    public double Thickness { get; init; }            // membrane thickness in m
    public double[]? SorpPhi, SorpW;
    public double[]? MuPhi, MuLog;                    // mu(φ)
    public List<string> Notes { get; init; } = new();
    public (double A, double C)? DwExp;  // D_w = A·exp(C·w)

    double? _b;
    public void Init()
    {
        if (SorpPhi == null && Wf > 0 && W80 > 0)
        {
            // Chosen so the curve meets W(0.8)=W80 and W(1)=Wf; e.g. W80=10, Wf=100 gives
            // b=0.8·(−90)/(10−80)≈1.029.
            _b = 0.8 * (W80 - Wf) / (W80 - 0.8 * Wf);
            // With b ≤ 1 the denominator b−φ reaches zero or goes negative inside 0..1, so W would
            // blow up or change sign.
            if (_b <= 1) throw new InvalidDataException($"{Key}: w80 and wf give no valid sorption curve");
        }
    }

    /// <summary>
    /// Linear interpolation held at the end values outside the table; xs must be ascending. E.g.
    /// xs={0,1}, ys={0,10}, x=0.3 gives 3.
    /// </summary>
    static double Interp(double x, double[] xs, double[] ys)
    {
        if (x <= xs[0]) return ys[0];
        for (int i = 1; i < xs.Length; i++)
            if (x <= xs[i]) return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
        return ys[^1];
    }

    /// w(φ) in kg/m3
    public virtual double W(double phi)
    {
        phi = Math.Clamp(phi, 0, 1);
        if (SorpPhi != null) return Interp(phi, SorpPhi, SorpW!);
        if (_b is not double b) return 0;
        return Wf * (b - 1) * phi / (b - phi);
    }

    /// dw/dφ in kg/m3
    public virtual double Xi(double phi, double theta)
    {
        phi = Math.Clamp(phi, 0, 1);
        // vapour-air capacity 
        double xiVap = Math.Max(Porosity, 0.01) * Psychro.Psat(theta) / (Psychro.Rv * (theta + 273.15));
        // Uses the slope of the table segment containing φ; the search stops at Length−2 so i+1
        // stays valid and φ past the last point uses the final segment.
        if (SorpPhi != null)
        {
            int i = 0;
            while (i < SorpPhi.Length - 2 && phi >= SorpPhi[i + 1]) i++;
            // The slope is floored by the pore-air vapour term, so capacity never drops to zero on
            // flat or falling table segments.
            return Math.Max((SorpW![i + 1] - SorpW[i]) / (SorpPhi[i + 1] - SorpPhi[i]), xiVap);
        }
        if (_b is not double b) return xiVap;
        // Analytic derivative of W; it grows sharply as φ approaches 1 because b is just above 1.
        return Math.Max(Wf * (b - 1) * b / ((b - phi) * (b - phi)), xiVap);
    }

    public virtual double MuAt(double phi)
    {
        if (MuPhi == null) return Mu;
        // Interpolates ln μ, so μ changes geometrically between table points rather than linearly.
        return Math.Exp(Interp(Math.Clamp(phi, 0, 1), MuPhi, MuLog!));
    }

    /// delta_p = delta_air/mu(phi)
    public virtual double DeltaP(double phi, double theta) =>
        Psychro.DeltaAir(theta) / MuAt(phi);

    /// Liquid conduction D_w·dw/dφ, with D_w from the exponential fit
    /// or, without one, approximated from A and wf
    public virtual double DPhi(double phi, double theta)
    {
        double w = W(phi);
        double dw;
        if (DwExp is { } fit) dw = fit.A * Math.Exp(fit.C * w);
        else if (A > 0 && Wf > 0) dw = 3.8 * (A / Wf) * (A / Wf) * Math.Pow(1000, w / Wf - 1);
        else return 0;
        return dw * Xi(phi, theta);
    }

    /// effective λ in W/mK
    public virtual double LambdaAt(double phi) =>
        Rho > 0 ? Lambda * (1 + LamB * W(phi) / Rho) : Lambda;

    /// J/(m3K), cp of water = 4185
    public virtual double HeatCapacity(double phi) => Rho * C + Psychro.Cw * W(phi);

    public HygroMaterial WithLambda(double lambda)
    {
        // MemberwiseClone is a shallow copy, so the curve arrays and Notes list stay shared with
        // the source.
        var c = (HygroMaterial)MemberwiseClone();
        c.Lambda = lambda;
        return c;
    }

    /// Loads the material library from the given file or from the embedded library.json
    public static Dictionary<string, HygroMaterial> LoadLibrary(string? path = null)
    {
        // An explicit path takes precedence; otherwise the embedded resource is read, failing
        // loudly if it is absent.
        using var st = path != null ? File.OpenRead(path)
            : typeof(HygroMaterial).Assembly.GetManifestResourceStream("ThermReport.Core.Moisture.library.json")
              ?? throw new InvalidOperationException("library.json not embedded");
        using var doc = JsonDocument.Parse(st);
        var rows = new Dictionary<string, HygroMaterial>();
        foreach (var m in doc.RootElement.GetProperty("materials").EnumerateArray())
        {
            var p = m.GetProperty("props");
            // Yields null when a property is missing or not numeric, letting each field fall back
            // to its ?? default.
            double? Val(string k) => p.TryGetProperty(k, out var el) && el.GetProperty("value").ValueKind == JsonValueKind.Number
                ? el.GetProperty("value").GetDouble() : null;
            double[][]? Frame(string k) => p.TryGetProperty(k, out var el)
                && el.GetProperty("value").ValueKind == JsonValueKind.Array
                ? el.GetProperty("value").EnumerateArray().Select(r => r.EnumerateArray().Select(x => x.GetDouble()).ToArray()).ToArray()
                : null;
            var notes = m.TryGetProperty("notes", out var nn)
                ? nn.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
            HygroMaterial Build()
            {
if (m.GetProperty("kind").GetString() == "membrane")
                {
                    // Membranes give an sd value rather than μ, so μ = sd/d; the defaults sd=1 m
                    // and d=2e-4 m give μ=5000.
                    double dMem = Val("thickness") ?? 2e-4, sdM = Val("sd") ?? 1;
                    // Rows (φ, sd) become ln(sd/d) so MuAt returns a μ-curve consistent with the
                    // thickness.
                    var mf = Frame("sd_of_phi");
                    return new HygroMaterial
                    {
                        Key = m.GetProperty("key").GetString()!, Name = m.GetProperty("name").GetString()!,
                        Rho = 900, C = 1500, Lambda = 0.2, Mu = sdM / dMem, Notes = notes, Thickness = dMem,
                        MuPhi = mf?.Select(r => r[0]).ToArray(),
                        MuLog = mf?.Select(r => Math.Log(r[1] / dMem)).ToArray(),
                    };
                }
                var sor = Frame("sorption");
                double[]? phi = null, w = null;
                if (sor != null)
                {
                    var pts = sor.Select(r => (r[0], r[1])).ToList();
                    double wf0 = Val("wf") ?? 0;
                    // Anchors the curve at the origin so interpolation below the first measured φ
                    // starts from dry material.
                    if (pts[0].Item1 > 0) pts.Insert(0, (0, 0));
                    if (pts[^1].Item1 < 1)
                    {   // close the curve at φ = 1
                        // If wf exceeds the last measured w it closes the curve; otherwise the
                        // last segment is extrapolated, e.g. (0.9,20),(0.95,30) gives 40 at φ=1.
                        if (wf0 > pts[^1].Item2) pts.Add((1, wf0));
                        else { var (p0, w0) = pts[^2]; var (p1, w1) = pts[^1];
                               pts.Add((1, w1 + (w1 - w0) / (p1 - p0) * (1 - p1))); }
                    }
                    phi = pts.Select(t => t.Item1).ToArray();
                    w = pts.Select(t => t.Item2).ToArray();
                }
                var muCurve = Frame("mu_curve");
                // D_w = A·exp(C·w) coefficients; only a two-element array is used.
                double[]? dwExp = p.TryGetProperty("dw_exp", out var de)
                    ? de.GetProperty("value").EnumerateArray().Select(x => x.GetDouble()).ToArray() : null;
                var mat = new HygroMaterial
                {
                    Key = m.GetProperty("key").GetString()!, Name = m.GetProperty("name").GetString()!,
                    Rho = Val("rho") ?? 0, C = Val("c") ?? 0, Mu = Val("mu") ?? 1, Lambda = Val("lambda") ?? 0,
                    Porosity = Val("porosity") ?? 0, W80 = Val("w80") ?? 0, Wf = Val("wf") ?? 0,
                    A = Val("A") ?? 0, LamB = Val("lam_b") ?? 0, Notes = notes,
                    SorpPhi = phi, SorpW = w,
                    MuPhi = muCurve?.Select(r => r[0]).ToArray(),
                    MuLog = muCurve?.Select(r => Math.Log(r[1])).ToArray(),
                    DwExp = dwExp is { Length: 2 } d ? (d[0], d[1]) : null,
                };
            // Init may throw when w80 and wf give no valid curve, aborting the whole load.
            mat.Init();
                return mat;
            }
            // A repeated key silently replaces the earlier entry.
            rows[m.GetProperty("key").GetString()!] = Build();
        }
        return rows;
    }
}
