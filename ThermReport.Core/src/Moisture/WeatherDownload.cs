using System.Globalization;
using System.Text;

namespace ThermReport.Core.Moisture;

/// <summary>A whole year of hourly weather from NASA's POWER data service
/// (free, no key), saved as an .epw. POWER's hourly data runs from 2001 to
/// last year; it comes per-hour in the EPW format: temperature, humidity,
/// wind, rain, pressure and the sky's beam/diffuse split.</summary>
public static class WeatherDownload
{
    /// <summary>
    /// An environment override replaces the service address (as LANVITOR_LICENCE_URL does the
    /// licence server's); the trailing slash is trimmed so the query joins with "?".
    /// </summary>
    private static string Api =>
        (Environment.GetEnvironmentVariable("LANVITOR_WEATHER_URL")
         ?? "https://power.larc.nasa.gov/api/temporal/hourly/point").TrimEnd('/');
    private const string Params =
        "T2M,RH2M,WS10M,WD10M,PRECTOTCORR,PS,ALLSKY_SFC_SW_DWN,ALLSKY_SFC_SW_DNI,ALLSKY_SFC_SW_DIFF";

    public static string FileName(double lat, double lon, int year) =>
        string.Create(CultureInfo.InvariantCulture,
            $"NASA-POWER_{lat:0.00}_{lon:0.00}_{year}.epw");

    /// <summary>Downloads the year, keeps only whole years, and writes the
    /// EPW (returning its path).</summary>
    public static async Task<string> NasaPowerAsync(
        double lat, double lon, int year, string folder, string userAgent,
        CancellationToken cancel = default)
    {
        // Bounds are inclusive: exactly −90, 90, −180 and 180 pass; anything outside throws before
        // any request is made.
        if (lat is < -90 or > 90 || lon is < -180 or > 180)
            throw new ArgumentException("Latitude −90…90 and longitude −180…180 (decimal degrees)");
        // The upper limit follows the local clock, so the current year is always refused even late
        // in December.
        var lastYear = DateTime.Today.Year - 1;
        if (year < 2001 || year > lastYear)
            throw new ArgumentException($"POWER's hourly data runs from 2001; choose a whole year up to {lastYear}");

        // Invariant culture keeps the decimal point a dot whatever the user's locale; four places
        // caps the coordinates sent, e.g. 51.50739 becomes 51.5074.
        var url = string.Create(CultureInfo.InvariantCulture,
            $"{Api}?parameters={Params}&community=RE&longitude={lon:0.####}&latitude={lat:0.####}" +
            $"&start={year}0101&end={year}1231&format=EPW");

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(4) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        using var response = await http.GetAsync(url, cancel);
        var body = await response.Content.ReadAsStringAsync(cancel);
        // A success status alone isn't trusted: the body must open with the EPW LOCATION header
        // line, and only its first 200 characters go into the error.
        if (!response.IsSuccessStatusCode || !body.StartsWith("LOCATION", StringComparison.Ordinal))
            throw new InvalidDataException(
                $"NASA POWER didn't send a weather file ({(int)response.StatusCode}): {body[..Math.Min(body.Length, 200)]}");

        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName(lat, lon, year));
        // The file is written before it is checked because Epw.Read takes a path; a short year is
        // deleted again so no partial file remains under the expected name.
        await File.WriteAllTextAsync(path, body, Encoding.Latin1, cancel);
        var epw = Epw.Read(path);
        // 8760 is 365 × 24, so a 365-day year passes and a leap year's 8784 hours pass too.
        if (epw.Hours.Count < 8760)
        {
            File.Delete(path);
            throw new InvalidDataException($"The file has {epw.Hours.Count} hours, not a whole year");
        }
        return path;
    }

    /// <summary>A citation line for the weather: NASA POWER is a model
    /// reanalysis on a regular grid, not a measured or typical year.</summary>
    public static string? Citation(string epwPath)
    {
        // Only files named by FileName get a citation; a renamed file returns null.
        if (!Path.GetFileName(epwPath).StartsWith("NASA-POWER_", StringComparison.Ordinal))
            return null;
        var version = "Hourly";
        try
        {
            // Only the first eight lines are scanned, and a later matching COMMENTS line
            // overwrites an earlier one; any read or split failure leaves "Hourly".
            foreach (var line in File.ReadLines(epwPath, Encoding.Latin1).Take(8))
                if (line.StartsWith("COMMENTS", StringComparison.Ordinal)
                    && line.Contains("Version", StringComparison.OrdinalIgnoreCase))
                    version = line.Split(',', 2)[1].Trim('"', ' ');
        }
        catch { }
        // The fetch date is the file's last write time, so copying or rewriting the file changes
        // the cited date.
        var fetched = File.GetLastWriteTime(epwPath).ToString("yyyy/MM/dd");
        return $"Weather: NASA POWER Project ({version}), data obtained {fetched}, " +
               "power.larc.nasa.gov. A real year on POWER's grid, not a typical year.";
    }
}
