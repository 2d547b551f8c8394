namespace ThermReport.Core.Moisture;


/// <summary>
/// A climate without an hourly file: twelve monthly mean (twenty-four-hour)
/// temperatures and dew points, rebuilt into a year of hours. The dew point is
/// lifted by <see cref="DewLift"/>, day-to-day weather follows a seeded random
/// walk, and each day carries a daily swing scaled by the daily temperature range;
/// the dew point is clamped under the drybulb. No rain, no sun.</summary>
public sealed class MonthlyClimate
{
    /// <summary>Lift (K) applied to the monthly mean dew points.</summary>
    public const double DewLift = 0.6;
    /// <summary>Caveat line for the report, honest about what's missing.</summary>
    public const string Caveat = "PHPP climate: hours rebuilt from the PHPP's monthly means (daily swing of its ΔT summer, dew point lifted 0.6 K, day-to-day weather fitted to hourly files); no rain, no sun. Use it to screen; run the site's hourly weather file (EPW) for the result you rely on.";

    public string Name { get; set; } = ""; public string Source { get; set; } = "";
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double[] Te { get; set; } = new double[12]; // month-mean air temperatures
    public double[] Td { get; set; } = new double[12];
    public double? DailyRange { get; set; }   // daily temperature range (K); null or outside 0–30 K = 10 K

    double? _meanRh;
    /// <summary>
    /// Computed once on first read and cached; later changes to Te, Td or DailyRange don't refresh
    /// it.
    /// </summary>
    public double MeanRh => _meanRh ??= ToEpw().Hours.Average(h => h.Rh) * 100;
    public string Label => $"{Name} (PHPP monthly climate)";

    /// <summary>Screening band by annual-mean RH: damp from 73 %, near from 65 %,
    /// dry below.</summary>
    public string Band => MeanRh >= 73 ? "damp"
        : MeanRh >= 65 ? "near"
        : "dry";
    public string BandText => Band switch
    {
        "damp" => $"Damp climate (mean RH {MeanRh:0} %): timber in the build-up tends to reach high mould indices whatever the method. " +
            "The PHPP climate tracked hourly weather files within −4 to +19 % (mould index −0.2 to +0.9) in our tests (one timber-clad wall, 1D, 34 Australian and NZ sites).",
        "near" => $"Climate near the mould growth threshold (mean RH {MeanRh:0} %): a few hours either side of 80 % RH decide the result. " +
            "The PHPP climate read about −25 to +36 % against hourly weather files (mould index −0.7 to +1.4) in our tests (one timber-clad wall, 1D, 34 Australian and NZ sites): run the site's hourly weather file before relying on it.",
        _ => $"Dry climate (mean RH {MeanRh:0} %): the PHPP's monthly means can miss rare wet spells altogether — in our tests an hourly weather file gave up to 3 points higher. " +
            "Treat a low result as unconfirmed and run the site's hourly weather file.",
    };
    public string TimberAdvice => (Band == "dry" ? "Timber is present: take care with junctions. " : "Timber is present in a " + (Band == "damp" ? "damp" : "borderline") + " climate. ") +
        "Consider a membrane solution: a vapour-open water barrier on the cold side, and on the warm side an airtight layer that's humidity-variable rather than polyethylene; keep the timber dry when it's built in.";
    // days per month (no leap year)
    static readonly int[] Days = [31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31];
    /// <summary>The climate as an hourly year — for callers that want the series
    /// as a climate file.</summary>
    public Epw ToEpw()
    {
        double DewOf(double pv) { var lw = Math.Log(pv / 610.5); return 237.3 * lw / (17.269 - lw); }
        // A null range, or one outside the open interval 0–30 K, falls back to 10 K.
        var range = DailyRange is { } dr && dr > 0 && dr < 30 ? dr : 10;
        // Fixed seed, so the same monthly means always give the same hourly year and the same
        // report.
        var rnd = new Random(20261113);
        // Box–Muller transform; u1 is taken as 1 − NextDouble so it lies in (0, 1] and the log
        // never sees zero.
        double Gauss() { var u1 = 1 - rnd.NextDouble(); var u2 = rnd.NextDouble(); return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2); }
        // Breakpoints of the weather state for piecewise-linear interpolation of the swing factors
        // in Ld, which has one entry per breakpoint.
        double[] Nn = [-1.5, -0.5, 0.5, 1.5, 2.5];
        double[] Ld = [1.19, 1.10, 0.96, 0.71, 0.50];   // daily swing factor by weather state
        double rn = 0, rfast = 0;
        var hours = new List<EpwHour>(8760);
        for (var month = 0; month < 12; month++)
        {
            var td = Td[month] + DewLift;
            var t = Te[month];
            // The lifted dew point is capped at the month's mean temperature, so the mean RH never
            // exceeds 100 %.
            var rhMean = Psychro.Psat(Math.Min(td, t)) / Psychro.Psat(t) * 100;
            // Damper months get a narrower day-to-day RH spread, with a floor of 3 points; e.g.
            // rhMean 80 gives 20.68 − 12.26 ≈ 8.4.
            var spread = Math.Max(3, 20.67676 - 0.153212 * rhMean);
            for (var day = 1; day <= Days[month]; day++)
            {
                var w = Gauss();
                // Coefficients make fastW unit-variance: 0.22² + 0.9516 = 1.
                var fastW = -0.22 * w + Math.Sqrt(0.9516) * Gauss();   // partly correlated with the day's weather state
                // AR(1) walk with coefficient 0.5 and innovation √0.75, which keeps the stationary
                // variance at 1, so rn stays a standard-normal weather state.
                rn = 0.5 * rn + Math.Sqrt(0.75) * w;
                rfast = 0.5 * rfast + Math.Sqrt(0.75) * fastW;
                var te = t + 2.35 * rfast;   // the day's mean temperature
                // The day's RH is clamped to 5–98 % before conversion, keeping the log in DewOf
                // finite and the dew point below the day's mean temperature.
                var dew = DewOf(Math.Clamp(rhMean + spread * rn, 5, 98) / 100 * Psychro.Psat(te));
                var ramp = Math.Clamp(rn, -1.5, 2.5);
                // Segment index 0–3, so seg + 1 stays within Ld; e.g. ramp 0.2 gives seg 1 and
                // swing 1.10 + (0.96 − 1.10)·0.7 ≈ 1.00.
                var seg = Math.Min(3, Math.Max(0, (int)Math.Floor(ramp + 1.5)));
                var swing = Ld[seg] + (Ld[seg + 1] - Ld[seg]) * (ramp - Nn[seg]);
                for (var hour = 1; hour <= 24; hour++)
                {
                    // Cosine peaks at the hour centred on 15:00 (hour 15.5 → 15.5 − 0.5 − 15 = 0)
                    // and bottoms out twelve hours later.
                    var trueT = te + swing * range / 2 * Math.Cos(2 * Math.PI * (hour - 0.5 - 15) / 24);
                    // Hourly dew point is capped at the air temperature so RH never exceeds 1.
                    var td2 = Math.Min(dew, trueT);
                    hours.Add(new EpwHour(month + 1, day, hour, trueT, Math.Clamp(Psychro.Psat(td2) / Psychro.Psat(trueT), 0, 1), 0, 0, 0, 0, 0, 0));
                }
            }
        }
        // Always 365 × 24 = 8760 hours, time zone 0, and HasRain false, since no rain is modelled.
        return new Epw(Label, Lat, Lon, 0, hours, false) { Monthly = true };
    }

    public static MonthlyClimate? From(string name, string source, double? lat, double? lon, IReadOnlyList<double?> te, IReadOnlyList<double?> td, double? dailyRange)
    {
        // All twelve values must be present, temperatures within −30 to 50 °C, dew points from −60
        // °C up to 1 K above the month's temperature; otherwise null.
        if (te.Count != 12 || td.Count != 12 || Enumerable.Range(0, 12).Any(i =>
            te[i] is not { } t || td[i] is not { } d || t < -30 || t > 50 || d > t + 1 || d < -60)) return null;
        return new MonthlyClimate { Name = name, Source = source, Lat = lat ?? 0, Lon = lon ?? 0, DailyRange = dailyRange, Te = te.Select(t => (double)t!).ToArray(), Td = td.Select(t => (double)t!).ToArray() };
    }
}
