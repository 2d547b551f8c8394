using System.Text.Json;
using System.Text.Json.Nodes;
using ThermReport.Core.Report;

namespace ThermReport.Core.Catalogue;

/// <summary>
/// Builds anonymised catalogue copies of a detail model and a compact summary of its numbers.
/// </summary>
public static class CatalogueCopy
{
    /// <summary>
    /// Order matters: the first category with a matching keyword wins, so a title naming both
    /// "slab" and "wall" is filed as slab perimeter.
    /// </summary>
    static readonly (string Cat, string[] Kw)[] Categories =
    {
        ("Slab perimeter", new[] { "perimeter", "slab" }),
        ("Window / door installation", new[] { "window", "door" }),
        ("Roof", new[] { "roof", "eave", "barge", "ridge" }),
        ("Wall junction", new[] { "wall", "portal", "column", "brace", "beam", "angle" }),
    };

    public static string Category(string title)
    {
        var t = title.ToLowerInvariant();
        // Matching is by substring, so "wall" also hits "drywall"; an empty title or no match
        // falls through to "Other" because the default tuple has a null Cat.
        return Categories.FirstOrDefault(c => c.Kw.Any(t.Contains)).Cat ?? "Other";
    }

    /// <summary>
    /// Every non-letter, non-digit becomes '_', and only the ends are trimmed, so "Eave / Gutter"
    /// gives "Eave___Gutter". A title of only symbols gives an empty string.
    /// </summary>
    public static string SafeTitle(string title) =>
        new string(title.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');

    public static JsonObject Metadata(Detail anon, IEnumerable<SideResult> sides, double? mould, string appVersion)
    {
        var sidesArr = new JsonArray();
        foreach (var s in sides)
        {
            sidesArr.Add(new JsonObject
            {
                ["name"] = s.Name,
                ["psi_internal"] = Math.Round(s.Psi, 4),
                ["psi_phpp"] = Math.Round(s.PsiPhpp, 4),
                ["external_dimensions"] = s.Conversion is not null,
                ["frsi"] = s.MouldCheck?.Governing?.Frsi is { } f ? Math.Round(f, 3) : null,
                ["frsi_limit"] = s.Limits.Limit is { } lim ? Math.Round(lim, 3) : null,
            });
        }
        return new JsonObject
        {
            ["title"] = anon.Title,
            ["category"] = Category(anon.Title),
            ["sides"] = sidesArr,
            ["mould_index"] = mould is { } m ? Math.Round(m, 2) : null,
            ["app"] = "LANVITOR Junction " + appVersion,
            ["schema"] = 1,
        };
    }

    /// <summary>Strip identifiers so a detail is shareable as a template: the project and number
    /// are replaced, reference images and the bridge length are dropped.</summary>
    public static Detail Anonymise(Detail d, string? catalogueId = null, string? preparedFor = null)
    {
        // A JSON round trip gives a deep copy, so the caller's detail is never changed; members
        // the serializer skips come back at their defaults.
        var copy = JsonSerializer.Deserialize<Detail>(JsonSerializer.Serialize(d))!;
        copy.Project = "LANVITOR detail catalogue";
        copy.Number = catalogueId ?? "";            // the catalogue id — the designer's own number is dropped
        copy.ReferenceImages = new();
        copy.BridgeLength = null;
        copy.Catalogue = new CatalogueInfo { PreparedFor = preparedFor };
        return copy;
    }
}
