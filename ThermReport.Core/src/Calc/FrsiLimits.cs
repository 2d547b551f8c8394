namespace ThermReport.Core.Calc;

/// <summary>Bb20's FRSI limit: the PHPP verification result when one is given, otherwise the PHPP
/// reference value of the resolved climate zone, otherwise the entered value; for group 17 (FS/BC) the
/// limit is scaled by ft.</summary>
public static class FrsiLimits
{
    public static readonly IReadOnlyDictionary<int, (string Name, double? Phi, double? Phpp)> Zones =
        new Dictionary<int, (string, double?, double?)>
        {
            [1] = ("Arctic", 0.80, 0.80), [2] = ("Cold", 0.75, 0.75), [3] = ("Cool-temperate", 0.70, 0.70),
            [4] = ("Warm-temperate", 0.65, 0.60), [5] = ("Warm", 0.55, 0.55), [6] = ("Hot", null, null), [7] = ("Very hot", null, null),
        };

    /// <summary>Resolves Bb20's limit. <paramref name="phppLimit"/> (the verification result) comes first,
    /// labelled with <paramref name="phppSource"/> when given. The PHPP reference value of
    /// <paramref name="zone"/> is the fallback, and <paramref name="entered"/> the last resort. When
    /// <paramref name="phppGroup"/> is <see cref="FsBcGroup"/> and <paramref name="ftFsBc"/> is positive, the
    /// limit is multiplied by it. The result is rounded to two decimals.</summary>
    public static Result For(double? phppLimit, int? zone, double? ftFsBc, int? phppGroup, double? entered, string? phppSource = null)
    {
        // A missing or unknown zone leaves zoneRow at default (null name and values). It is only
        // read behind zoneResolved.
        Zones.TryGetValue(zone ?? 0, out var zoneRow);
        bool zoneResolved = zone is not null && Zones.ContainsKey(zone.Value);
        double? raw; string source;
        // A zone whose Phpp column is null (6, 7) falls through to the entered value even though
        // the zone resolved.
        if (phppLimit is not null) { raw = phppLimit; source = phppSource ?? "PHPP Verification (calculated from the climate)"; }
        else if (zoneResolved && zoneRow.Phpp is double phppFallback) { raw = phppFallback; source = $"PHPP climate-zone table, zone {zone}"; }
        else { raw = entered; source = "entered"; }
        double? ft = null; bool isGroup17 = false;
        // Zero or negative ft is ignored, so the limit is neither zeroed nor flipped. With no raw
        // value there is nothing to scale, and the source label stays unsuffixed.
        if (phppGroup == FsBcGroup && raw is not null && ftFsBc is not null && ftFsBc.Value > 0)
        {
            ft = ftFsBc.Value;
            isGroup17 = true;
            source += $" × ft {ftFsBc:0.00} (group 17, FS/BC)";
            // Scaling happens before rounding. Example: 0.70 × 0.93 = 0.651, reported as 0.65.
            raw *= ftFsBc.Value;
        }
        var round = raw is null ? (double?)null : Math.Round(raw.Value, 2);
        // The zone fields report the resolved zone even when the verification or entered value
        // won, so the sheet can show both.
        return new Result(Limit: round, Source: source,
            Zone: zoneResolved ? zone : null, ZoneName: zoneResolved ? zoneRow.Name : null,
            ZonePhi: zoneResolved ? zoneRow.Phi : null, ZonePhpp: zoneResolved ? zoneRow.Phpp : null,
            PhppLimit: phppLimit, Ft: ft, Group17: isGroup17);
    }

    /// <summary><paramref name="Source"/> records which number won (the verification result, the zone
    /// table's reference value or the entered value). <paramref name="ZonePhi"/> and
    /// <paramref name="ZonePhpp"/> are the resolved zone's two table columns — see <see cref="For"/>.</summary>
    public sealed record Result(double? Limit, string Source, int? Zone, string? ZoneName, double? ZonePhi, double? ZonePhpp, double? PhppLimit, double? Ft, bool Group17);

    /// <summary>Bb11's WinCalc Group value for a curtain wall/glazing box — gates the ft correction in
    /// <see cref="For"/>.</summary>
    public const int FsBcGroup = 17;
}
