using ThermReport.Core.Drawing;

namespace ThermReport.Core.Moisture;

/// <summary>
/// In this construction, is a ventilated air gap behind the cladding going to keep the wall at or
/// below mould index 3, and how deep does it have to be? This is the modeller's wall (its outermost
/// layer reads as cladding), and the answer is per facade. Four facades times four depths are run
/// through the moisture engine, with the cavity inserted as a real layer ("Air cavity, ventilated")
/// just behind the cladding. The cladding's weather face is in the weather whatever the cavity, so
/// only the faces behind it are scored.
/// </summary>
public static class CavitySuggest
{
    /// <summary>Cavity depths tested, mm.</summary>
    public static readonly double[] Depths = [20, 25, 35, 45];

    /// <summary>
    /// Compass azimuths in degrees, north 0 and clockwise; each facade is run once without a cavity
    /// and once per entry in Depths.
    /// </summary>
    public static readonly (string Name, double Az)[] Facades =
        [("North", 0), ("East", 90), ("South", 180), ("West", 270)];

    /// <summary>Why a wall can't be tested (null: it can).</summary>
    public static string? WhyNot(CutResult cut)
    {
        if (cut.Layers.Count < 2)
            return "the wall has only one layer";
        // The cross-section can be listed inside-first or outside-first, so the outermost layer is
        // the first or the last one.
        var outer = cut.OutsideFirst ? cut.Layers.First() : cut.Layers.Last();
        var mat = Materials.Find(outer.Material);
        if (mat == null)
            return $"'{outer.Material}' isn't in the materials list";
        // A non-positive lambda or a cavity entry marks the outermost layer as an air space, and a
        // second gap can't go in front of it.
        if (mat.Lambda <= 0 || mat.Cavity.Length > 0)
            return $"its outermost layer is already an air space";
        // Anything over 60 mm is taken to be a structural or insulating layer rather than
        // cladding.
        if (outer.Mm > 60)
            return $"its outermost layer ({outer.Mm:0} mm {outer.Material}) doesn't look like cladding: draw the cladding to test a cavity behind it";
        return null;
    }

    public sealed record Cell(string Facade, double Az, double? DepthMm, double Peak, string Where,
        double CladdingOut);

    public sealed record Result(string Wall, string Outer, List<Cell> Cells, List<string> Notes)
    {
        /// <summary>the smallest cavity that keeps a façade at or below `limit` (null: even 45 mm doesn't)</summary>
        public double? Smallest(string facade, double limit) =>
            Cells.Where(c => c.Facade == facade && c.DepthMm != null && c.Peak <= limit)
                 .OrderBy(c => c.DepthMm).FirstOrDefault()?.DepthMm;

        /// <summary>the score with no cavity at all</summary>
        public double NoCavity(string facade) =>
            Cells.First(c => c.Facade == facade && c.DepthMm == null).Peak;
    }

    /// <summary>
    /// Runs a wall from an already-cut cross-section over `years` simulated years: every facade
    /// without a cavity and with each of the depths.
    /// </summary>
    public static Result Run(string wallName, CutResult cut, MoistureSettings s0,
        Action<string>? progress = null, int years = 5, CancellationToken cancel = default)
    {
        var why = WhyNot(cut);
        if (why != null)
            throw new InvalidOperationException("No cavity to test: " + why);
        var outer = cut.OutsideFirst ? cut.Layers.First() : cut.Layers.Last();
        var notes = new List<string> { $"{years} years, hour by hour, 1D through the wall ({cut.Summary}); the cavity sits behind the {outer.Mm:0.#} mm {outer.Material} with 10 mm vent slots top and bottom" };

        // Sixteen jobs, in facade order: the no-cavity case first, then the depths in ascending
        // order.
        var jobs = new List<(string Facade, double Az, double? Depth)>();
        foreach (var (name, az) in Facades)
        {
            jobs.Add((name, az, null));
            foreach (var d in Depths) jobs.Add((name, az, d));
        }

        // Each job writes only its own slot, so the array needs no lock and keeps job order
        // whatever order the threads finish in.
        var cells = new Cell[jobs.Count];
        var done = 0;
        Parallel.For(0, jobs.Count,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2),
                CancellationToken = cancel
            },
            k =>
            {
                var (name, az, depth) = jobs[k];
                // The JSON round trip gives every parallel run its own settings object, so setting
                // Azimuth or Years can't leak into another run.
                var s = System.Text.Json.JsonSerializer
                    .Deserialize<MoistureSettings>(System.Text.Json.JsonSerializer.Serialize(s0))!;
                // These are copied back by reference after the round trip, for members that
                // serialisation may not carry.
                s.Monthly = s0.Monthly;
                s.Azimuth = az;
                s.Years = years;
                s.Existing = s0.Existing;
                var wall = depth == null ? cut : Insert(cut, depth.Value);
                var res = MoistureRun.RunCut($"{wallName} {name} {(depth == null ? "no cavity" : $"{depth:0} mm")}",
                    wall, s, null, null);
                // The cladding's weather face is in the weather whatever the cavity, so it is left
                // out of the score.
                var scored = res.Faces.Where(x => !WeatherFace(x, outer)).ToList();
                // Moisture-sensitive faces come first; the worst face of any class is used only
                // when none is sensitive. With no scored face at all, the peak is 0 and Where is
                // empty.
                var worst = scored.Where(x => x.SensitivityClass is "very_sensitive" or "sensitive")
                    .OrderByDescending(x => x.MaxMould).FirstOrDefault()
                    ?? scored.OrderByDescending(x => x.MaxMould).FirstOrDefault();
                // With no weather face found, DefaultIfEmpty gives 0, so Max can't throw.
                var cladding = res.Faces.Where(x => WeatherFace(x, outer)).Select(x => x.MaxMould)
                    .DefaultIfEmpty(0).Max();
                cells[k] = new Cell(name, az, depth, worst?.MaxMould ?? 0,
                    worst == null ? "" : $"{worst.Layer}, {worst.Side} face", cladding);
                // Interlocked keeps the count exact across threads, though progress messages may
                // arrive out of order.
                var c = Interlocked.Increment(ref done);
                progress?.Invoke($"Cavity suggestion: {c} of {jobs.Count} runs");
            });

        // Without wind, every facade gets the same fixed air change rate, so facade differences
        // come only from sun and rain.
        if (!MoistureSettings.HasWind(s0.LoadWeather()))
            notes.Add($"No wind in this weather (the PHPP climate): the cavity air changes are the fixed {s0.VentAch:0}/h, the same on every façade");
        var worstClad = cells.Max(c => c.CladdingOut);
        if (worstClad > 1)
            notes.Add($"The cladding's weather face reaches {worstClad:0.00} whatever the cavity (it's in the weather): its coating or treatment, not a cavity, decides that face");
        notes.Add("Scored: every face behind the cladding's weather face (the cladding's back, membranes' neighbours, framing, lining), the worst of them");

        return new Result(wallName, $"{outer.Mm:0.#} mm {outer.Material}", [.. cells], notes);
    }

    /// <summary>The cladding's weather face: the outer side of the outermost layer.</summary>
    static bool WeatherFace(FaceResult x, CutLayer outer) =>
        x.Side == "outer" && (x.Layer == outer.Material || x.Layer.Contains("(layer 1 from outside)"));

    /// <summary>
    /// Puts the gap next to the outermost layer, on its inner side. Thermal resistance = thickness
    /// in metres / AirLayerR(mm); for 25 mm that is 0.025 / AirLayerR(25).
    /// </summary>
    static CutResult Insert(CutResult cut, double mm)
    {
        var layers = cut.Layers.ToList();
        var gap = new CutLayer(Materials.VentilatedCavity, mm, mm / 1000.0 / Ncc.AirLayerR(mm));
        if (cut.OutsideFirst)
            layers.Insert(1, gap);
        else
            layers.Insert(layers.Count - 1, gap);
        // A fresh list is used, so the shared cut keeps its layers for the other parallel jobs.
        return cut with { Layers = layers };
    }

    public static List<string> Lines(Result r) =>
        Facades.Select(f =>
        {
            var none = r.NoCavity(f.Name);
            var ok1 = r.Smallest(f.Name, 1);
            var ok3 = r.Smallest(f.Name, 3);
            // Index 1 comes first, with the depth for 3 shown only when it is smaller. For
            // example, with 35 mm for 1 and 20 mm for 3, the output is "35 mm … (20 mm for 3)".
            var verdict = none <= 1
                ? "no cavity needed (stays at or below 1 without one)"
                : ok1 != null ? $"{ok1:0} mm cavity keeps it at or below 1"
                              + (ok3 != null && ok3 < ok1 ? $" ({ok3:0} mm for 3)" : "")
                  : ok3 != null ? $"{ok3:0} mm cavity keeps it at or below 3 (none of the depths tested reaches 1)"
                  : "no depth tested gets it to 3 or below: look at the cladding itself (coating, back-priming) and the water control layer";
            return $"{f.Name} façade: {verdict}. No cavity: {none:0.00}; " +
                   string.Join(", ", r.Cells.Where(c => c.Facade == f.Name && c.DepthMm != null)
                       .Select(c => $"{c.DepthMm:0} mm {c.Peak:0.00}"));
        }).ToList();
}
