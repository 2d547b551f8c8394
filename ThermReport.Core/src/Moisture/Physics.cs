namespace ThermReport.Core.Moisture;

/// <summary>An hour of an EPW weather file: the 1-based month/day/hour plus
/// its climate fields.</summary>
public sealed record EpwHour(int Month, int Day, int Hour, double Theta, double Rh,
    double Ghi, double Dni, double Dhi, double WindDir, double Wind, double Rain);

/// <summary>A meteo hour file.</summary>
public sealed record Epw(string Place, double Lat, double Lon, double Tz, List<EpwHour> Hours, bool HasRain = true)
{
    /// <summary>True when the hours were rebuilt from monthly means rather than
    /// read from a weather file (no sun, no rain).</summary>
    public bool Monthly { get; init; }
    /// <summary>Read an EnergyPlus .epw file.</summary>
    public static Epw Read(string path)
    {
        var all = File.ReadAllLines(path, System.Text.Encoding.Latin1);
        var h = all[0].Split(',');
        double P(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        var hours = new List<EpwHour>();
        var rainKnown = true;
        foreach (var line in all.Skip(8))
        {
            var c = line.Split(',');
            // Rows with fewer than 22 fields are skipped.
            if (c.Length < 22) continue;
            // A single short row marks rain as unknown for the whole file.
            if (c.Length < 34) rainKnown = false; // shorter rows carry no rain column
            // hours without a rain reading (blank or 999) count as dry hours
            var miss = c.Length < 34 || c[33] is "" or "999";
            var rain = miss ? 0 : Math.Max(P(c[33]), 0);
            // RH is clamped to 0–100 and stored as a fraction.
            hours.Add(new EpwHour(int.Parse(c[1]), int.Parse(c[2]), int.Parse(c[3]),
                P(c[6]), Math.Clamp(P(c[8]), 0, 100) / 100, P(c[13]), P(c[14]), P(c[15]), P(c[20]), P(c[21]),
                rain));
        }
        // Place, latitude, longitude and time zone come from fields 1 and 6–8 of the LOCATION
        // header line.
        return new Epw(h[1], P(h[6]), P(h[7]), P(h[8]), hours, rainKnown);
    }
}
