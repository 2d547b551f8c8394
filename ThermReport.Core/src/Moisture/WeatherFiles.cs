using System.IO.Compression;

namespace ThermReport.Core.Moisture;

/// <summary>Hourly weather files (.epw) for the moisture calculation,
/// from climate.onebuilding.org or the CSIRO. Both serve .zip downloads
/// holding an .epw, which is unpacked here.</summary>
public static class WeatherFiles
{
    /// <summary>Where to download weather files.</summary>
    public const string OneBuilding = "https://climate.onebuilding.org/";
    public const string Csiro = "https://agdatashop.csiro.au/future-climate-typical-meteorological-year";

    /// <summary>.epw files, and one/CSIRO's zip downloads.</summary>
    public static readonly string[] Patterns = ["*.epw", "*.zip"];

    /// <summary>The .epw to run with: a picked .zip is opened and its largest
    /// .epw lands next to it; anything else is passed straight through.</summary>
    public static string EpwFrom(string picked, string? folder = null)
    {
        // Matching is case-insensitive, so ".ZIP" is unpacked too; every other extension comes
        // back unchanged and unchecked.
        if (!picked.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return picked;
        using var zip = ZipFile.OpenRead(picked);
        // When a zip holds several .epw files the largest uncompressed one wins; an equal length
        // keeps the earlier entry.
        var entry = zip.Entries
                        .Where(e => e.Name.EndsWith(".epw", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(e => e.Length)
                        .FirstOrDefault()
                    ?? throw new InvalidDataException(Path.GetFileName(picked) + " has no .epw weather file inside");
        // With no folder given the file lands beside the zip; a bare file name with no directory
        // falls back to the working directory.
        var dir = folder ?? Path.GetDirectoryName(picked) ?? ".";
        Directory.CreateDirectory(dir);
        var target = Path.Combine(dir, entry.Name);
        // An existing .epw of the same name is replaced without warning.
        entry.ExtractToFile(target, overwrite: true);
        return target;
    }
}
