using System.Text.Json.Serialization;

namespace ThermReport.Core.Moisture;

/// <summary>
/// Everything the user puts on the moisture tab that shapes a detail's assembly:
/// the site's weather, the indoor temperature band, the run settings and the layers of
/// each assembly. Saved inside the project file.
/// </summary>
public sealed class MoistureSettings
{
    /// <summary>
    /// Path of the site's EPW weather file.
    /// </summary>
    public string? WeatherFile { get; set; }

    /// <summary>
    /// These defaults apply when the project file leaves a value out, since the serializer only
    /// sets what it finds.
    /// </summary>
    public int Bedrooms { get; set; } = 3;
    public string Exposure { get; set; } = "medium";
    public double HeightM { get; set; } = 6.0;
    public double Fd { get; set; } = 0.5;                      // fraction of walls wind-driven rain reaches
    public int Years { get; set; } = 10;
    public int StepHours { get; set; } = 6;
    public bool AdaptiveSteps { get; set; } = true;            // tight only on the wetting hours
    /// <summary>
    /// IndoorMinC and IndoorMaxC are for the "range" mode.
    /// </summary>
    public string IndoorTemp { get; set; } = "ncc";  // "ncc" or "range"
    public double IndoorMinC { get; set; } = 21.1;
    public double IndoorMaxC { get; set; } = 23.9;

    public Dictionary<string, AssemblySpec> Assemblies { get; set; } = new();

    public double InitialFactor { get; set; } = 2.0;      // water at the start, × the equilibrium content -- 1 for a build that might not get wet, 2 by default
    public double VentAch { get; set; } = 20;             // air changes an hour in a cavity behind the cladding (if vented)
    public double VentSlotMm { get; set; } = 10;          // the gap it's assumed to run through
    public Dictionary<string, string> Classes { get; set; } = new();
    public double? AirM3h { get; set; }                   // a measured permeability, overrides the defaults
    public double? Azimuth { get; set; }                  // wall facing, degrees from north
    public bool Existing { get; set; }                    // an in-service assembly, not a new build
    /// <summary>
    /// A static field, not a property, so it is shared by every instance and not saved with the
    /// project file.
    /// </summary>
    public static double AdaptiveNodeRh = 0.75;
    public const double AdaptiveRh = 0.8;
    public int MeshPoints { get; set; }                   // total nodes in the wall

    // Where the climate comes from when no EPW is chosen: the site's monthly averages
    // from the PHPP.
    public MonthlyClimate? Monthly { get; set; }
    /// <summary>
    /// Checks the file on disk each time, so a moved or deleted EPW quietly falls back to the
    /// monthly climate when there is one.
    /// </summary>
    [JsonIgnore] public bool HasWeather => (WeatherFile != null && File.Exists(WeatherFile)) || Monthly != null;
    /// <summary>
    /// True only when the EPW path is unset or missing and monthly averages exist; this mirrors the
    /// test in LoadWeather, so the two always agree.
    /// </summary>
    [JsonIgnore] public bool UsesMonthly => (WeatherFile == null || !File.Exists(WeatherFile)) && Monthly != null;
    [JsonIgnore] public string WeatherName => UsesMonthly ? Monthly!.Label : Path.GetFileName(WeatherFile ?? "");

    /// <summary>
    /// The chosen weather as an <see cref="Epw"/> -- read from the file, or built from the
    /// site's monthly averages. Throws with a readable message when there's neither.
    /// </summary>
    public Epw LoadWeather() =>
        WeatherFile != null && File.Exists(WeatherFile) ? Epw.Read(WeatherFile)
            : Monthly?.ToEpw()
            ?? throw new InvalidOperationException("Choose the site's weather file (EPW), or open the PHPP to use its monthly climate.");

    /// <summary>Whether the weather has any hourly wind at all (monthly weather has none).</summary>
    public static bool HasWind(Epw epw) => !epw.Monthly && epw.Hours.Any(h => h.Wind > 0);

    /// <summary>
    /// The vent setting as the heat and the vapour carried by the cavity air, per m² of
    /// wall, for a cavity <paramref name="d"/> deep.
    /// </summary>
    public (double h, double vdot) VentPerM2(double d) { double v = VentAch / 3600.0; return (1206.0 * v * d, v * d / 132981.225); }

    /// <summary>
    /// The water at the start, as a multiple of what each material holds at 80 % RH:
    /// 1 for an existing assembly, otherwise <see cref="InitialFactor"/>.
    /// </summary>
    [JsonIgnore] public double StartFactor => Existing ? 1.0 : InitialFactor;
    /// <summary>
    /// Speeds come from air changes times a height, with 2.7 m for one storey: 20 air changes an
    /// hour gives 20 × 2.7 / 3600 ≈ 1.5 cm/s, and over 6 m it gives 3.3 cm/s.
    /// </summary>
    public static string VentSpeedText(double ach, double heightM) =>
        $"{ach:0.#} air changes an hour ≈ {ach * 2.7 / 3600.0 * 100.0:0.#} cm/s up a 2.7 m storey-high cavity " +
        $"({ach * heightM / 3600.0 * 100.0:0.#} cm/s over {heightM:0.#} m) — " +
        "a slow drift, far below the outdoor wind (a light breeze is 2–3 m/s); it's driven by small wind and stack pressures across the vents";

    /// <summary>
    /// An existing assembly ignores InitialFactor and always starts at 1, matching StartFactor;
    /// below 2 the text calls the build protected from rain.
    /// </summary>
    [JsonIgnore] public string StartText => Existing
        ? "existing, in-service materials: 1 × the water at 80 % RH, then a settling year in this climate (not counted)"
        : $"{InitialFactor:0.#} × the water each material holds at 80 % RH"
            + (InitialFactor < 2 ? " (protected from rain during construction)" : " (new construction, not protected from rain)");

    public const string VentRemedy = "Remedy to try: a ventilated cavity behind the cladding (vents top and bottom). In our 1D wall tests "
        + "(Melbourne, Launceston, Perth, Auckland) it brought the timber's drying-out peak from about 4–5 down to under 1 at 20–50 air "
        + "changes an hour; a closed (unvented) gap did nothing. Add it and run again to see what it does for this detail.";
}

/// <summary>
/// The layers one assembly is built from, keyed to the layer positions: where each one's
/// sheet/membrane goes, and what each joint is like. An assembly with no spec starts bare.
/// </summary>
public sealed class AssemblySpec
{
    public Dictionary<int, string> Membranes { get; set; } = new();
    public Dictionary<int, Joint> Joints { get; set; } = new();

    /// <summary>The membrane at this layer position, or null.</summary>
    public string MembraneAt(int pos) => Membranes.TryGetValue(pos, out var id) && !string.IsNullOrEmpty(id) ? id : null;
    /// <summary>
    /// A missing position returns a fresh Joint that is not stored, so changing it leaves the spec
    /// as it was.
    /// </summary>
    public Joint JointAt(int pos) => Joints.TryGetValue(pos, out var j) ? j : new();
}

/// <summary>
/// What a joint between two layers is like: its kind (<b>bonded</b> by default), the
/// adhesive's specified value and the air gap.
/// </summary>
public sealed class Joint
{
    /// <summary>
    /// Every new joint starts bonded, with a 5 mm air gap and an adhesive value of zero.
    /// </summary>
    public string Kind { get; set; } = "bonded";
    public double AdhesiveSd { get; set; }            // the specified value
    public double AirMm { get; set; } = 5;            // the air gap
}
