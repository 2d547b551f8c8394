using System.Text.Json.Serialization;

namespace ThermReport.Core.Moisture;

/// <summary>
/// The run's answer, kept for the report: the highest mould index and where it was, the
/// RH on every face last year, the water in the build-up year by year and the daily trends.
/// </summary>
public sealed class MoistureResult
{
    public string AssemblyId { get; set; } = "";
    public string AssemblyName { get; set; } = "";
    public string Path { get; set; } = "bay";
    public List<string> Notes { get; set; } = [];
    public List<FaceResult> Faces { get; set; } = [];  // every face of every hygroscopic layer — the whole per-face table
    public List<double> WaterStartOfYear { get; set; } = [];
    public List<double> WaterEndOfYear { get; set; } = [];
    public double HighestMould { get; set; }
    public string HighestAt { get; set; } = "";
    /// <summary>
    /// Daily values, so 365 entries make one year in StillRising.
    /// </summary>
    public List<double> MouldDaily { get; set; } = [];     // a daily maximum over the run, for the trend
    public List<double> RhDaily { get; set; } = [];   // the worst face each day, for the trend
    public string Weather { get; set; } = "";
    public string Indoor { get; set; } = "";
    public int StepHours { get; set; } = 1;
    public bool WeatherHasRain { get; set; }
    public double Azimuth { get; set; }
    public double AnnualDrivingRain { get; set; }
    public List<string> BuildUp { get; set; } = [];          // the finished wall, outside to in: "plasterboard 13 mm"
    public double SecondsTaken { get; set; }

    /// <summary>Says, when it's so, that the figures were still rising at the end and the run should be longer.</summary>
    [JsonIgnore]
    public string? StillRising
    {
        get
        {
            List<string> why = [];
            // This needs two full years of daily values, so a run shorter than 730 days never
            // reports a rising mould index.
            if (MouldDaily.Count >= 730)
            {
                // Compares the peak of the last 365 days with the peak of the 365 days before
                // them.
                double last = MouldDaily.Skip(MouldDaily.Count - 365).Max();
                double before = MouldDaily.Skip(MouldDaily.Count - 730).Take(365).Max();
                // A tiny index is ignored: the rise counts only if the last year's peak is above
                // 0.1 and it grew by more than 0.05.
                if (last > 0.1 && last - before > 0.05) why.Add($"the mould index rose from {before:0.00} to {last:0.00} in the last year");
            }
            // The previous year must hold some water, which avoids dividing by zero.
            if (WaterEndOfYear.Count >= 2 && WaterEndOfYear[^2] > 0)
            {
                // This is relative growth: going from 2.0 to 2.05 gives 0.025, or 2.5 %, which is
                // over the 1 % limit.
                double growth = WaterEndOfYear[^1] / WaterEndOfYear[^2] - 1;
                if (growth > 0.01) why.Add($"the water in the build-up grew {growth * 100:0.#} % in the last year");
            }
            // Null means neither check fired, and the report then shows no warning.
            return why.Count == 0 ? null : "Still rising at the end of the run: " + string.Join("; ", why) + ". Treat the result as a lower bound and look at the build-up.";
        }
    }
}
