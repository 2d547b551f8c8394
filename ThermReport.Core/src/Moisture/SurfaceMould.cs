using System.Diagnostics;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;

namespace ThermReport.Core.Moisture;

/// <summary>
/// One interior surface location: the position, what the surface is made of, its mould
/// sensitivity class, its temperature factor and what the weather produced there.
/// </summary>
public sealed record SurfacePoint(Vec At, string Material, string Class,
    double F, double MaxMould, double MaxRh, int HoursOver80);

/// <summary>
/// Surface mould index over an interior detail. Every mesh node on the interior surface takes
/// its temperature factor from one steady solve. The hourly surface temperature and relative
/// humidity that follow from it drive the mould model of the most sensitive material the node
/// touches.
/// </summary>
public sealed class SurfaceMouldResult
{
    public List<SurfacePoint> Points { get; } = new();

    /// <summary>The surface point with the highest mould index.</summary>
    public SurfacePoint? Worst => Points.MaxBy(p => p.MaxMould);
    public string Weather = "";
    public string Indoor = "";
    public List<(double Band, int Hours, double MeanSurface, double MeanRoom,
        double PsiSurface, double Rh)> Table { get; } = new();
    public int Years;
    public double BandStart;
    public int[] HoursPerBand = Array.Empty<int>();
    public List<string> Notes { get; } = new();
    public double Seconds;
}

public static class SurfaceMould
{
    public static SurfaceMouldResult Run(DrawingDoc doc, MoistureSettings s)
    {
        var sw = Stopwatch.StartNew();
        var result = new SurfaceMouldResult { Years = Math.Max(1, s.Years) };
        Epw weather = s.LoadWeather();
        result.Weather = s.WeatherName;
        // A PHPP file holds monthly means only: its hours are rebuilt from them, so the result is
        // screening-grade and the report says so.
        if (weather.Monthly)
        {
            // The note text goes into the report as it stands.
            result.Notes.Add(MonthlyClimate.Caveat);
            if (s.Monthly is { } sm) result.Notes.Add(sm.BandText);
        }

        // The steady interior-surface state: every non-adiabatic boundary warmer than 10 °C is
        // taken as the interior, with the film used for the mould check.
        var r = doc.Solve(1d, b => !b.Adiabatic && b.TempC > 10 ? Bc.InteriorMould : b);

        // Temperature factor range: 20 °C inside, the coldest exterior boundary (0 °C if none) outside.
        double tInside = 20, tmin = doc.BoundaryEdges()
            .Select(e => DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(e.Item1)))
            .Where(b => b is not null && !b.Adiabatic && b.TempC <= 10)
            .Select(b => b!.TempC)
            .DefaultIfEmpty(0).Min();

        // Candidate nodes: mesh nodes lying on the interior surface, found by the interior
        // boundary conditions on their edges.
        var interiorEdges = doc.BoundaryEdges()
            .Where(e =>
            {
                var b = DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(e.Item1));
                // Only edges that were kept as input edges in the mesh can be mapped to a mesh
                // edge; others are dropped here.
                return b is not null && !b.Adiabatic && b.TempC > 10 && r.Mesh.InputEdges.ContainsKey(e.Item1);
            })
            .Select(e => r.Mesh.InputEdges[e.Item1])
            .ToHashSet();
        var nodes = new HashSet<int>();
        var regionsAt = new Dictionary<int, HashSet<int>>();
        for (int ti = 0; ti < r.Mesh.Tri.Count; ti++)
        {
            var tri = r.Mesh.Tri[ti];
            for (int k = 0; k < 3; k++)
            {
                // Records every region around each node, so interface nodes see all adjacent
                // materials.
                if (!regionsAt.TryGetValue(tri[k], out var around)) regionsAt[tri[k]] = around = new HashSet<int>();
                around.Add(r.Mesh.TriRegion[ti]);
                // Each triangle side is checked in both triangles sharing it; the set absorbs the
                // repeat.
                var (u, v) = (tri[k], tri[(k + 1) % 3]);
                if (r.Mesh.OnInputEdge.TryGetValue(TriMesh.Key(u, v), out var edge)
                    && interiorEdges.Contains(edge))
                { nodes.Add(u); nodes.Add(v); }
            }
        }

        // Thrown rather than returning empty, because without interior edges there is nothing to
        // score.
        if (nodes.Count == 0) throw new InvalidOperationException("No interior surface: set the interior boundary first");

        var lib = HygroMaterial.LoadLibrary();
        // Most to least sensitive; a lower index wins in MaterialOf. A class outside this list has
        // index -1 and so beats every listed one.
        string[] order = ["very_sensitive", "sensitive", "medium_resistant", "resistant"];
        var regions = doc.LastRegions;

        // Air change defaults to 60 m³/h when unset, converted to per second.
        double airM3s = (s.AirM3h ?? 60) / 3600, moist = Ncc.MoistureGeneration(s.Bedrooms);
        var (thetaIn, pIn) = s.IndoorTemp switch
        {
            "custom" => Ncc.Interior(weather, moist, airM3s, ncc: true, 20, 25, s.IndoorMinC, s.IndoorMaxC),
            "phpp" => Ncc.Interior(weather, moist, airM3s, ncc: false, s.IndoorMinC, s.IndoorMaxC, 21.1, 23.9),
            _ => Ncc.Interior(weather, moist, airM3s, ncc: true, 20, 25, 21.1, 23.9),
        };
        result.Indoor = $"{s.IndoorTemp switch { "custom" => "own band", "phpp" => "PHPP comfort band", _ => "DA07 (NCC)" }}, {s.Bedrooms} bedrooms";

        int H = weather.Hours.Count;
        foreach (int node in nodes)
        {
            // A node on the interface between two regions is scored once, against the most
            // sensitive of the materials it touches.
            var (mat, cls) = MaterialOf(node);
            if (cls is null) continue;
            // Temperature factor f = (Tsurface − Tmin)/(20 − Tmin) from the steady solve; for Tmin
            // 0 and 17 °C at the node, f = 0.85.
            double f = (r.T[node] - tmin) / (tInside - tmin);
            var st = new Mould.State(cls);
            double maxS = 0; int h80 = 0;
            for (int year = 0; year < result.Years; year++)
                for (int i = 0; i < H; i++)
                {
                    double outdoor = weather.Hours[i].Theta;
                    // Scales the steady factor to each hour: 5 °C outside, 21 °C inside, f 0.85
                    // gives 18.6 °C.
                    double ts = outdoor + f * (thetaIn[i] - outdoor);       // estimate of the surface temperature
                    // The vapour pressure is capped at saturation, so surface RH never exceeds 100
                    // %.
                    double phi = Math.Min(1.0, pIn[i] / Psychro.Psat(ts));
                    st.Step(ts, phi * 100);
                    // Earlier years only warm up the mould state; peak RH and hours over 80 % come
                    // from the last year alone.
                    if (year == result.Years - 1)
                    {
                        maxS = Math.Max(maxS, phi);
                        if (phi > 0.80) h80++;
                    }
                }
            result.Points.Add(new SurfacePoint(r.Mesh.P[node], mat, cls, f, st.Max, maxS, h80));
        }
        if (result.Points.Count == 0)
            result.Notes.Add("No mould-sensitive material on the interior surfaces (e.g. all metal or glass): nothing to score.");

        // The hour-matched table at worst-surface f: 0.1 K bands from the coldest recorded hour.
        double band0 = Math.Floor(weather.Hours.Min(h => h.Theta) * 10) / 10;
        double top = weather.Hours.Max(h => h.Theta);
        result.BandStart = band0;
        // One band per 0.1 K up to the warmest hour, inclusive.
        result.HoursPerBand = new int[(int)Math.Floor((top - band0) * 10) + 1];
        // The 1e-9 keeps hours lying exactly on a band edge from falling a band low through
        // rounding; the Min clamps the warmest hour into the last band.
        foreach (var h in weather.Hours) result.HoursPerBand[Math.Min(result.HoursPerBand.Length - 1, (int)Math.Floor((h.Theta - band0) * 10 + 1e-9))]++;
        var worst = result.Worst;
        if (worst is not null)
        {
            var sum = new double[result.HoursPerBand.Length];
            var sumP = new double[result.HoursPerBand.Length];
            for (int i = 0; i < H; i++)
            {
                int k = Math.Min(result.HoursPerBand.Length - 1, (int)Math.Floor((weather.Hours[i].Theta - band0) * 10 + 1e-9));
                sum[k] += thetaIn[i]; sumP[k] += pIn[i];
            }
            for (int k = 0; k < result.HoursPerBand.Length; k++)
            {
                int n = result.HoursPerBand[k];
                // Empty bands are left out of the table.
                if (n == 0) continue;
                double lo = band0 + k * 0.1, ti = sum[k] / n, pk = sumP[k] / n;
                // Uses the band's lower edge as the outdoor temperature and the worst point's f.
                double ts = lo + worst.F * (ti - lo);
                result.Table.Add((lo, n, ti, pk, ts, Math.Min(1, pk / Psychro.Psat(ts))));
            }
        }
        result.Seconds = sw.Elapsed.TotalSeconds;
        return result;

        // The material a node is scored against and its sensitivity class; the class stays null
        // when no region around the node holds a material with moisture properties.
        (string Name, string? Class) MaterialOf(int at)
        {
            (string Name, string? Class) best = ("", null);
            foreach (int reg in regionsAt[at])
            {
                // Region indexes outside the last region list are skipped, as nodes may carry
                // region ids it does not hold.
                if (reg < 0 || reg >= regions.Count) continue;
                var jm = Materials.Find(doc.Material[regions[reg]]);
                if (jm is null) continue;
                var (hygro, known, _) = Junction2D.Hygro(jm, lib);
                if (!known)
                {
                    // A material without moisture data still gives its name when nothing scorable
                    // is found, while the class stays null so the node is skipped.
                    if (best.Name == "") best.Name = jm.Name;
                    continue;
                }
                // A class set in the settings for the hygric key wins; then the material's own
                // class when its properties are its own; else the class derived from the key.
                string cl = s.Classes.TryGetValue(hygro.Key, out var set)
                    ? set
                    : jm.Props is { } props && jm.Hygro == "own" ? props.Class : Ncc.SensitivityClass(hygro.Key);
                if (best.Class is null || Array.IndexOf(order, cl) < Array.IndexOf(order, best.Class))
                    best = (jm.Name, cl);
            }
            return best;
        }
    }
}
