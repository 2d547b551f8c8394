// Stand-in for NASA POWER's hourly point service (power.larc.nasa.gov/api/temporal/hourly/point),
// the address WeatherDownload (ThermReport.Core/src/Moisture/WeatherDownload.cs) asks; point it
// here with env LANVITOR_WEATHER_URL=http://127.0.0.1:<port>/api/temporal/hourly/point.
// It answers the same GET (latitude, longitude, start, end as yyyyMMdd, parameters, format=EPW)
// with an EnergyPlus weather file for every hour from start to end (a whole year: 8760 or 8784
// hours), computed from the request alone by a plain model: sun geometry for the place and hour
// (extraterrestrial radiation, a day-by-day cloudiness, air mass, Erbs beam/diffuse split), an
// annual and daily temperature swing set by latitude, dew point and humidity from cloudiness,
// prevailing winds by latitude band, and rain on the cloudiest days. The fields Epw.Read doesn't
// read (pressure, infrared, illuminance, sky cover, …) carry EPW's missing-value markers.
// No file is read and nothing is random: the same request always gives the same file.
// It is not measured weather, and its COMMENTS lines say so.
//
// Usage: dotnet WeatherServer.dll [port]   (default 5732), on 127.0.0.1 only.
using System.Globalization;
using System.Net;
using System.Text;

CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var port = args.Length > 0 ? int.Parse(args[0]) : 5732;

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"NASA POWER hourly stand-in on http://127.0.0.1:{port}/api/temporal/hourly/point");

while (true)
{
    var ctx = await listener.GetContextAsync();
    int code; string body, type = "text/plain; charset=utf-8";
    try { (code, body) = Answer(ctx.Request); }
    catch (Exception ex) { (code, body) = (500, Error(ex.Message)); }
    if (code != 200) type = "application/json; charset=utf-8";
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} GET {ctx.Request.Url?.PathAndQuery} -> {code}");
    var bytes = Encoding.UTF8.GetBytes(body);
    ctx.Response.StatusCode = code;
    ctx.Response.ContentType = type;
    ctx.Response.ContentLength64 = bytes.Length;
    await ctx.Response.OutputStream.WriteAsync(bytes);
    ctx.Response.Close();
}

static string Error(string message) =>
    "{\"messages\":[\"" + message.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"]}";

static (int, string) Answer(HttpListenerRequest req)
{
    if (req.HttpMethod != "GET") return (405, Error("Only GET is answered."));
    var q = req.QueryString;
    double? Num(string k) => double.TryParse(q[k], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    DateTime? Day(string k) => DateTime.TryParseExact(q[k], "yyyyMMdd", CultureInfo.InvariantCulture,
        DateTimeStyles.None, out var d) ? d : null;
    if (Num("latitude") is not double lat || lat is < -90 or > 90)
        return (422, Error("latitude must be a number from -90 to 90."));
    if (Num("longitude") is not double lon || lon is < -180 or > 180)
        return (422, Error("longitude must be a number from -180 to 180."));
    if (Day("start") is not DateTime start || Day("end") is not DateTime end || end < start)
        return (422, Error("start and end must be dates as yyyyMMdd, end not before start."));
    if (!string.Equals(q["format"], "EPW", StringComparison.OrdinalIgnoreCase))
        return (422, Error("This stand-in only answers format=EPW."));
    if (string.IsNullOrWhiteSpace(q["parameters"]))
        return (422, Error("parameters are required."));
    return (200, Epw(lat, lon, start, end, q["parameters"]!));
}

// The EPW: eight header lines, then one 35-field row per hour (EnergyPlus field order).
static string Epw(double lat, double lon, DateTime start, DateTime end, string parameters)
{
    int tz = (int)Math.Round(lon / 15);
    var sb = new StringBuilder();
    sb.AppendLine($"LOCATION,POWER stand-in {lat:0.####} {lon:0.####},-,-,NASA POWER stand-in,999999,{lat:0.####},{lon:0.####},{tz:0.0},0.0");
    sb.AppendLine("DESIGN CONDITIONS,0");
    sb.AppendLine("TYPICAL/EXTREME PERIODS,0");
    sb.AppendLine("GROUND TEMPERATURES,0");
    sb.AppendLine($"HOLIDAYS/DAYLIGHT SAVINGS,{(DateTime.IsLeapYear(start.Year) ? "Yes" : "No")},0,0,0");
    sb.AppendLine("COMMENTS 1,Stand-in Version: computed by stubs/WeatherServer from the request; not measured weather");
    sb.AppendLine("COMMENTS 2,Asked for " + parameters.Replace(',', ' ') + "; fields not computed carry EPW's missing-value markers");
    sb.AppendLine($"DATA PERIODS,1,1,Data,{start.DayOfWeek},{start.Month}/{start.Day},{end.Month}/{end.Day}");

    double phi = lat * Math.PI / 180, hemi = lat >= 0 ? 1 : -1, abs = Math.Abs(lat);
    // Phases of the day-to-day weather, fixed by the place and year.
    double ph1 = lat * 0.37 + lon * 0.11 + start.Year * 0.7, ph2 = lat * 0.23 - lon * 0.17, ph3 = lon * 0.05 + start.Year;
    double tMean = 26 - 0.006 * lat * lat, tSwing = 1 + 0.12 * abs;
    // Prevailing wind: trade winds, westerlies, polar easterlies (direction it blows from).
    double windBase = abs < 30 ? (lat >= 0 ? 45 : 135) : abs < 60 ? (lat >= 0 ? 225 : 315) : 90;

    for (var d = start; d <= end; d = d.AddDays(1))
    {
        int n = d.DayOfYear;
        double cloud = Math.Clamp(0.5 + 0.3 * Math.Sin(2 * Math.PI * n / 6.3 + ph1)
            + 0.2 * Math.Sin(2 * Math.PI * n / 15.7 + ph2) + 0.1 * Math.Sin(2 * Math.PI * n / 2.9 + ph3), 0, 1);
        double decl = 23.45 * Math.PI / 180 * Math.Sin(2 * Math.PI * (284 + n) / 365);
        double b = 2 * Math.PI * (n - 81) / 364;
        double eot = 9.87 * Math.Sin(2 * b) - 7.53 * Math.Cos(b) - 1.5 * Math.Sin(b);   // minutes
        double e0 = 1367 * (1 + 0.033 * Math.Cos(2 * Math.PI * n / 365));
        // Coldest around 20 January in the north, 20 July in the south; cloudy days a little cooler.
        double tDay = tMean - hemi * tSwing * Math.Cos(2 * Math.PI * (n - 20) / 365) + 2 * (0.5 - cloud);
        double range = 2 + 4 * (1 - cloud);
        double dew = tDay - (1 + 6 * (1 - cloud));
        double kt = 0.78 - 0.55 * cloud;

        for (int h = 1; h <= 24; h++)
        {
            // The EPW hour h covers h-1…h local standard time: the sun is taken at its middle.
            double solar = h - 0.5 + (4 * (lon - 15 * tz) + eot) / 60;
            double omega = 15 * (solar - 12) * Math.PI / 180;
            double cosz = Math.Sin(phi) * Math.Sin(decl) + Math.Cos(phi) * Math.Cos(decl) * Math.Cos(omega);
            double extH = cosz > 0 ? e0 * cosz : 0, extN = cosz > 0 ? e0 : 0;
            // The sky lets less through the lower the sun (longer path through the air).
            double k = cosz > 0.01 ? kt * Math.Pow(0.9, 1 / cosz - 1) : 0;
            double ghi = extH * k, dhi = ghi, dni = 0;
            if (cosz > 0.065)
            {
                double fd = k <= 0.22 ? 1 - 0.09 * k
                    : k <= 0.8 ? 0.9511 - 0.1604 * k + 4.388 * k * k - 16.638 * Math.Pow(k, 3) + 12.336 * Math.Pow(k, 4)
                    : 0.165;
                dhi = ghi * fd;
                dni = Math.Min((ghi - dhi) / cosz, e0);
            }

            double t = tDay + range / 2 * Math.Cos(2 * Math.PI * (solar - 15) / 24);
            double td = Math.Min(dew, t);
            double rh = 100 * Sat(td) / Sat(t);
            double wdir = ((windBase + 40 * Math.Sin(2 * Math.PI * n / 5.1 + ph2) + 20 * Math.Sin(2 * Math.PI * h / 24)) % 360 + 360) % 360;
            double ws = Math.Max(0, 2 + 3 * cloud + 1.2 * Math.Cos(2 * Math.PI * (solar - 14) / 24));
            double rain = cloud > 0.7 ? Math.Max(0, 1.5 * (cloud - 0.7) / 0.3 * (0.5 + 0.5 * Math.Sin(2 * Math.PI * h / 8 + n))) : 0;

            sb.Append($"{d.Year},{d.Month},{d.Day},{h},0,?9?9?9?9E0?9?9?9?9?9?9?9?9?9?9?9?9?9?9?9*9*9?9*9,");
            sb.Append($"{t:0.0},{td:0.0},{rh:0},999999,{extH:0},{extN:0},9999,{ghi:0},{dni:0},{dhi:0},");
            sb.Append($"999999,999999,999999,9999,{wdir:0},{ws:0.0},99,99,");
            sb.AppendLine($"9999,99999,9,999999999,999,0.999,0,88,0.2,{rain:0.0},1.0");
        }
    }
    return sb.ToString();
}

// Saturation vapour pressure over water (Magnus), hPa.
static double Sat(double t) => 6.112 * Math.Exp(17.62 * t / (243.12 + t));
