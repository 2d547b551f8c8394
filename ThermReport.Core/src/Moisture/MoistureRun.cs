using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Text.Json;
using ThermReport.Core.Drawing;
using ThermReport.Core.Phpp;

namespace ThermReport.Core.Moisture;

/// <summary>Runs the 1D model from an assembly's Rsi and reports 1D moisture results.</summary>
public static class MoistureRun
{
    /// <summary>The wall azimuth, of the eight compass points, with the most driving rain over the weather year.</summary>
    public static double WorstAzimuth(Epw epw, MoistureSettings s)
    {
        double fe = Ncc.ExposureFactor(s.HeightM, s.Exposure);
        // OrderByDescending is stable, so if two directions tie on rain, the lower angle wins (0°
        // first).
        return Enumerable.Range(0, 8).Select(k => k * 45.0)
            .OrderByDescending(a => epw.Hours.Sum(h => Ncc.DrivingRain(h, a, fe, s.Fd)))
            .First();
    }

    /// <summary>Ground contact: the assembly's outside surface resistance is (near) zero.</summary>
    public static bool IsGroundContact(PhppAssembly a) => a.Rse < 0.005;

    /// <summary>Whether any layer in the build-up has a second material mixed into it.</summary>
    public static bool HasMixedLayer(PhppAssembly a) => a.Layers.Any(l => !string.IsNullOrEmpty(l.Material2));

    /// <summary>Deterministic over the inputs, so a hash of the assembly and settings is a stable cache key across sessions.</summary>
    private static string Key(PhppAssembly a, string path, MoistureSettings s, PhppProject? p)
    {
        var b = new StringBuilder();
        b.Append(a.Id).Append(path).Append(JsonSerializer.Serialize(a.Layers)).Append(a.Rsi).Append(a.Rse);
        b.Append(JsonSerializer.Serialize(s));
        // The weather file's last-write time is part of the key, so editing the file in place
        // gives a new key and forces a rerun.
        if (s.WeatherFile is { } w && File.Exists(w)) b.Append(File.GetLastWriteTimeUtc(w).Ticks);
        // The PHPP's airflow drives the modelled moisture generation, so the project's ventilation is part of the inputs.
        b.Append(JsonSerializer.Serialize(p?.Ventilation)).Append("v9");
        // Only the first 16 hex characters of the SHA-256 are kept, which gives a 64-bit file
        // name. A different input almost never collides with an existing entry.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(b.ToString()))).Substring(0, 16);
    }

    /// <summary>Run the 1D model for one variant (bay or stud) of an assembly.</summary>
    public static MoistureResult Run(PhppAssembly asm, bool stud, MoistureSettings s, PhppProject? p, string? cacheDir,
        Action<string>? progress = null)
    {
        string path = stud ? "stud" : "bay";
        string? cacheFile = cacheDir == null ? null : Path.Combine(cacheDir, Key(asm, path, s, p) + ".json");
        if (cacheFile != null && File.Exists(cacheFile))
        {
            // A cache file that fails to deserialize falls through to a fresh run, and the fresh
            // result then overwrites it.
            try { return JsonSerializer.Deserialize<MoistureResult>(File.ReadAllText(cacheFile))!; }
            catch { /* stale cache written by an older schema — re-run */ }
        }

        var lib = HygroMaterial.LoadLibrary();
        var notes = new List<string>();
        bool ventilated = (asm.Rse ?? 0.04) >= 0.1;
        var (layers, liquidBreaks) = Ncc.BuildUp(asm, lib, notes, stud, s.Assemblies.TryGetValue(asm.Id, out var spec) ? spec : null, ventilated);

        // A missing Rsi defaults to 0.13 and a missing Rse to 0.04.
        return RunLayers(asm.Id, asm.Name, path, layers, liquidBreaks, asm.Rsi ?? 0.13, asm.Rse ?? 0.04, s, p?.Ventilation, cacheFile, notes, progress);
    }

    /// <summary>Run the 1D model for one made-up wall from a drawn cross-section, judged as the NCC would.</summary>
    public static MoistureResult RunCut(string name, CutResult cut, MoistureSettings s, PhppVentilation? v, string? cacheDir,
        Action<string>? progress = null)
    {
        var lib = HygroMaterial.LoadLibrary();
        var notes = new List<string>();
        var layers = new List<Ncc.Layer>();
        var classes = new List<string>();
        // Cut layers are put inside-first so they match the order RunLayers expects.
        foreach (var l in cut.OutsideFirst ? cut.Layers.AsEnumerable().Reverse() : cut.Layers)
        {
            // An unknown material stops the run rather than being left out of the build-up.
            var m = Materials.Find(l.Material) ?? throw new InvalidDataException($"material '{l.Material}' isn't in the library");
            var (h, hygroscopic, how) = Junction2D.Hygro(m, lib);
            classes.Add(hygroscopic
                ? (s.Classes.TryGetValue(h.Key, out var c) ? c
                    : m.Props is { } p && m.Hygro == "own" ? p.Class : Ncc.SensitivityClass(h.Key))
                : "");
            double d = l.Mm / 1000.0;
            h = h.WithLambda(l.Lambda);
            if (h.Key == "air_layer") h.Mu = 0.01 / d; // an air layer resists vapour like 0.01 m of still air, whatever its thickness
            notes.Add($"{l.Material} ({l.Mm:0.#} mm) → {h.Name}" + (how.Length > 0 ? " (" + how + ")" : ""));
            layers.Add(new Ncc.Layer(h, d, l.Material));
        }

        // Cache: the numbers depend on the cut, the settings and the weather file — not on the picture around the junction.
        var key = new StringBuilder("cut").Append(name)
            .Append(JsonSerializer.Serialize(layers.Select(l => new[] { l.D, l.Mat.Lambda, l.Mat.Mu, l.Mat.Rho, l.Mat.C,
                l.Mat.Porosity, l.Mat.W80, l.Mat.Wf, l.Mat.A })))
            .Append(string.Join(",", layers.Select(l => l.Mat.Key))).Append(string.Join(",", classes)).Append(cut.Rsi).Append(cut.Rse)
            .Append(JsonSerializer.Serialize(s)).Append(JsonSerializer.Serialize(v)).Append("v8");
        if (s.WeatherFile is { } w && File.Exists(w)) key.Append(File.GetLastWriteTimeUtc(w).Ticks);
        string? cacheFile = cacheDir == null ? null
            : Path.Combine(cacheDir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToString()))).Substring(0, 16) + ".json");
        if (cacheFile != null && File.Exists(cacheFile)) try { return JsonSerializer.Deserialize<MoistureResult>(File.ReadAllText(cacheFile))!; }
        catch { /* stale cache written by an older schema — re-run */ }
        // A drawn cut has no liquid breaks and always runs as the bay path.
        return RunLayers("drawing", name, "bay", layers, new(), cut.Rsi, cut.Rse, s, v, cacheFile, notes, progress, classes);
    }

    /// <summary>The shared 1D model: a build-up of layers by heat-flow direction, judged as the NCC would.
    /// Used for a PHPP assembly and for a made-up wall drawn as a cross-section. Outside air follows the weather file
    /// (a PHPP monthly-mean synthesis when the file is a PHPP excel export).</summary>
    public static MoistureResult RunLayers(string id, string name, string path, List<Ncc.Layer> layers, List<int> liquidBreaks,
        double rsi, double rse, MoistureSettings s, PhppVentilation? v, string? cacheFile, List<string> notes,
        Action<string>? progress = null, List<string>? classes = null)
    {
        var watch = Stopwatch.StartNew();
        var epw = s.LoadWeather();
        var res = new MoistureResult { AssemblyId = id, AssemblyName = name, Path = path, Weather = s.WeatherName,
            WeatherHasRain = epw.HasRain };
        res.Notes.AddRange(notes);
        // Layers are held inside-first, so the list is reversed to report the build-up from the
        // outside in.
        res.BuildUp = layers.AsEnumerable().Reverse().Select(l => $"{l.Mat.Name} {l.D * 1000:0.##} mm").ToList();
        if (epw.Monthly)
        {
            res.Notes.Add(MonthlyClimate.Caveat);
            if (s.Monthly is { } cm)
            {
                res.Notes.Add(cm.BandText);
                // A class set by the user for a material overrides its default when deciding
                // whether to add the timber advice.
                if (layers.Any(l => s.Classes.TryGetValue(l.Mat.Key, out var c) ? c == "very_sensitive" : Ncc.SensitivityClass(l.Mat.Key) == "very_sensitive"))
                    res.Notes.Add(cm.TimberAdvice);
            }
        }
        else if (!epw.HasRain) res.Notes.Add("The weather file has no rainfall (e.g. CSIRO NatHERS TMY): driving rain and the 1 % leak are zero");
        int last = layers.Count - 1;
        res.Azimuth = s.Azimuth ?? WorstAzimuth(epw, s);
        double fe = Ncc.ExposureFactor(s.HeightM, s.Exposure);
        res.AnnualDrivingRain = epw.Hours.Sum(h => Ncc.DrivingRain(h, res.Azimuth, fe, s.Fd));
        // If AirM3h is null, the division is null too, and the PHPP airflow is used. If that is
        // missing as well, the fallback is 0.2 air changes an hour on 300 m³, which is 60 m³/h or
        // about 0.0167 m³/s.
        double qSys = s.AirM3h / 3600.0 ?? v?.TotalAirM3s ?? (0.2 * 300.0 / 3600.0);
        double gen = Ncc.MoistureGeneration(s.Bedrooms);
        var (thetaIn, pIn) = s.IndoorTemp == "custom"
            ? Ncc.Interior(epw, gen, qSys, true, 20, 25, s.IndoorMinC, s.IndoorMaxC)
            : Ncc.Interior(epw, gen, qSys, s.IndoorTemp == "ncc", v?.InteriorWinter ?? 20, v?.InteriorSummer ?? 25, 21.1, 23.9);
        res.Indoor = (s.IndoorTemp == "custom" ? $"24 h mean outdoor + 2.8 °C, held to {s.IndoorMinC:0.#}–{s.IndoorMaxC:0.#} °C (user band)"
            : s.IndoorTemp == "ncc" ? "DA07 intermediate method: 24 h mean outdoor + 2.8 °C, held to 21.1–23.9 °C"
            : $"PHPP interior {v?.InteriorWinter ?? 20:0}–{v?.InteriorSummer ?? 25:0} °C (24 h mean outdoor, held to that band)")
            + $"; vapour pressure = 24 h mean outdoor + 1.36e5 × G/Q = +{1.36e5 * gen / qSys:0} Pa "
            + $"(moisture generation G {gen * 1000:0.00} g/s for {s.Bedrooms} bedrooms, Q {qSys * 3600:0} m³/h"
            + (s.AirM3h.HasValue ? " set by the user)"
               : v?.TotalAirM3s is null ? ", PHPP ventilation not found: 0.2/h × 300 m³ assumed)"
               : $" = PHPP airflow {v.AirflowM3h:0} m³/h + infiltration {v.InfiltrationAch:0.000}/h × {v.VolumeM3:0} m³)")
            + "; RH ≤ 70 %";

        // The surface heat coefficients are the inverses of the resistances: Rsi 0.13 gives about
        // 7.7 W/(m²·K).
        double hi = 1 / rsi, he = 1 / rse;
        var model = new Model1D(layers.Select(l => (l.Mat, l.D)).ToList(), phi0: 0.8, theta0: 22, liquidBreaks: liquidBreaks);
        // Install water: each cell starts at StartFactor × its material's water content at 80 % RH (90 % for concrete).
        for (int i = 0; i < model.Cells.Count; i++)
        {
            var m = layers[model.Cells[i].L].Mat;
            // With StartFactor 1.5, a cell starts at 1.5 times its 80 % RH water content, or its
            // 90 % RH content for concrete.
            double w = s.StartFactor * m.W(m.Key == "concrete" ? 0.9 : 0.8);
            // If the start water is negligible, the cell starts at 80 % RH rather than inverting a
            // near-zero water content.
            model.Phi[i] = w > 1e-6 ? Ncc.PhiForWater(m, w) : 0.8;
        }

        // Stations: both faces of every layer except air layers and airtight membranes.
        var stations = new List<(int layer, string face, int cell)>();
        for (int li = 0; li <= last; li++)
        {
            string key = layers[li].Mat.Key;
            // In a drawn cut, an empty class marks a non-hygroscopic layer, and it gets no
            // station. The classes list must line up index for index with layers.
            if (key == "air_layer" || key == "tight" || classes != null && classes[li] == "") continue;
            var members = Enumerable.Range(0, model.Cells.Count).Where(i => model.Cells[i].L == li).ToList();
            stations.Add((li, "inner", members[0]));
            stations.Add((li, "outer", members[^1]));
        }

        Dictionary<int, (double h, double vdot)>? vent = null;
        var ventCells = Enumerable.Range(0, model.Cells.Count).Where(i =>
        {
            string nm = layers[model.Cells[i].L].PhppName;
            return nm.Contains("ventilated cavity") || nm == Materials.VentilatedCavity;
        }).ToList();
        bool hasWind = MoistureSettings.HasWind(epw);
        var qs = new List<double>();
        if (ventCells.Count > 0)
        {
            vent = ventCells.ToDictionary(i => i, i => s.VentPerM2(model.Dx[i]));
            res.Notes.Add(hasWind ? "Ventilated cavity: " + CavityVentilation.Assumptions(s.VentSlotMm)
                : $"Ventilated cavity: {s.VentAch:0.#} air changes per hour with the outdoor air (no wind in this weather)");
        }

        // The cavity depth comes from the first ventilated cavity's thickness; 50 mm gives 50 here.
        double cavityDepthMm = ventCells.Count > 0 ? layers[model.Cells[ventCells[0]].L].D * 1000 : 0;
        var trace = stations.Select(_ => new List<double>()).ToList(); // per station, hourly
        var phiTrace = stations.Select(_ => new List<double>()).ToList();
        if (s.Existing) res.Notes.Add("Existing materials: a settling year in this climate was run first and isn't counted");
        int settleYears = s.Existing ? 1 : 0;
        // Years run from -1 when the materials are existing. The negative year is stepped but not
        // recorded, so the water lists and traces hold exactly s.Years years.
        for (int year = -settleYears; year < s.Years; year++)
        {
            progress?.Invoke(year >= 0 ? $"{id} {path}: year {year + 1} of {s.Years}" : $"{id} {path}: settling year (existing materials)");
            if (year >= 0) res.WaterStartOfYear.Add(model.TotalWater());
            for (int i = 0; i < epw.Hours.Count; i++)
            {
                var h = epw.Hours[i];
                if (vent != null && hasWind)
                {
                    double ach = CavityVentilation.Ach(h.Wind, h.WindDir, res.Azimuth, cavityDepthMm, s.VentSlotMm) / 3600.0;
                    // Only the final year's rates are kept for the note, so qs holds at most one
                    // weather year of hours.
                    if (year == s.Years - 1) qs.Add(ach * 3600);
                    // Heat carried by the air, and the vapour it carries at 15 °C.
                    foreach (int ci in ventCells) vent[ci] = (1206.0 * ach * model.Dx[ci], ach * model.Dx[ci] / (Psychro.Rv * 288.15));
                }
                model.Step(new StepBc
                {
                    ThetaI = thetaIn[i], PI = pIn[i], ThetaE = h.Theta, PE = h.Rh * Psychro.Psat(h.Theta),
                    HI = hi, HE = he, BetaI = 7e-9 * hi, BetaE = 7e-9 * he,
                    Deposit = 0.01 * Ncc.DrivingRain(h, res.Azimuth, fe, s.Fd) / 3600.0, Vent = vent
                }, 3600);
                if (year < 0) continue;
                for (int si = 0; si < stations.Count; si++) { trace[si].Add(model.T[stations[si].cell]); phiTrace[si].Add(model.Phi[stations[si].cell]); }
            }
            if (year >= 0) res.WaterEndOfYear.Add(model.TotalWater());
        }
        for (int si = 0; si < stations.Count; si++)
        {
            var (li, face, cell) = stations[si];
            // The layer's own class from the drawing if it has one, else the user's class for the material,
            // else the material's default class.
            string cls = classes?[li] is { Length: > 0 } ac ? ac
                : s.Classes.TryGetValue(layers[li].Mat.Key, out var c) ? c : Ncc.SensitivityClass(layers[li].Mat.Key);
            var mi = Mould.Index(trace[si], phiTrace[si], cls);
            // This takes the final weather year: with 8760 hours a year and three years, it skips
            // the first 17520 values. The settling year is never in the trace.
            var lastYear = phiTrace[si].Skip(phiTrace[si].Count - epw.Hours.Count).ToList();
            res.Faces.Add(new FaceResult(
                layers.Count(l => l.Mat.Name == layers[li].Mat.Name) <= 1 ? layers[li].Mat.Name
                    : $"{layers[li].Mat.Name} (layer {layers.Count - li} from outside)", face, cls,
                mi.Max(), lastYear.Average(), lastYear.Max(), lastYear.Count(x => x > 0.8)));
            // Because the test is >=, a later face wins a tie, so the daily plots follow the last
            // face that reaches the highest value.
            if (res.Faces[^1].MaxMould >= res.HighestMould)
            {
                res.HighestMould = res.Faces[^1].MaxMould;
                res.HighestAt = $"{res.Faces[^1].Layer}, {face} face";
                // Across the years, so a model that settles over the first ones shows in the daily plots.
                res.MouldDaily = Enumerable.Range(0, mi.Length / 24).Select(d => mi.Skip(d * 24).Take(24).Max()).ToList();
                res.RhDaily = Enumerable.Range(0, phiTrace[si].Count / 24).Select(d => phiTrace[si].Skip(d * 24).Take(24).Max()).ToList();
            }
        }

        res.SecondsTaken = watch.Elapsed.TotalSeconds;
        if (qs.Count > 0)
        {
            qs.Sort();
            // These percentiles are read by index after sorting. With 8760 hours, the median is at
            // index 4380 and the calmest 10 % ends at index 876.
            res.Notes.Add($"Ventilated cavity ({cavityDepthMm:0} mm, wall facing {res.Azimuth:0}°): air changes per hour from the wind, last year — median {qs[qs.Count / 2]:0}, " +
                          $"calmest 10 % below {qs[qs.Count / 10]:0}, windiest 10 % above {qs[qs.Count * 9 / 10]:0}");
        }
        if (vent == null && res.HighestMould >= 3 && res.Faces.Any(f => f.MaxMould >= 3 && f.SensitivityClass == "very_sensitive"))
        {
            res.Notes.Add(MoistureSettings.VentRemedy);
        }
        // The cache directory is created on demand, and the result is written only after the full
        // run.
        if (cacheFile != null) { Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!); File.WriteAllText(cacheFile, JsonSerializer.Serialize(res)); }
        return res;
    }
}
