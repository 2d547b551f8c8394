/*
 * Gathers the distinct materials used across a PHPP project's assembly layers, records which
 * assemblies use each one, and links each to a drawing material and an NCC moisture key. Matching
 * first tries an exact case-insensitive name match among the drawing materials, then falls back to
 * the NCC key mapped through the Builtin table.
 */
using ThermReport.Core.Drawing;
using ThermReport.Core.Moisture;

namespace ThermReport.Core.Phpp;

public sealed record PhppMaterial(
    string Name, double Lambda, List<string> UsedIn, JMaterial? Nearest, string? MoistureKey)
{
    /// <summary>True when the matched drawing material has a λ that differs by more than 0.005.</summary>
    public bool Differs => Nearest is { Lambda: > 0 } n && Math.Abs(n.Lambda - Lambda) > 0.005;
}

/// <summary>
/// PHPP assembly materials. The project's own layer list gives the material +
/// λ actually used; matched to a drawing/NCC material.
/// </summary>
public static class PhppMaterials
{
    public static List<PhppMaterial> From(PhppProject p)
    {
        // Materials are merged on trimmed name plus λ rounded to four places, so "OSB " at 0.13
        // and "OSB" at 0.13001 become one entry.
        var byKey = new Dictionary<(string Name, double Lambda), PhppMaterial>();
        foreach (var a in p.Assemblies)
            foreach (var l in a.Layers)
                foreach (var (name, lambda) in new[] { (l.Material, l.Lambda), (l.Material2, l.Lambda2) })
                {
                    // Skips empty secondary slots and layers whose λ is null, zero or negative.
                    if (string.IsNullOrWhiteSpace(name) || lambda is null or <= 0) continue;
                    var k = (name.Trim(), Math.Round(lambda.Value, 4));
                    if (!byKey.TryGetValue(k, out var m))
                    {
                        var key = Ncc.MatchMaterial(name);
                        var nearest = Materials.All.FirstOrDefault(x =>
                                          string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                                      ?? (key != null && Builtin.TryGetValue(key, out var bn) ? Materials.Find(bn) : null);
                        byKey[k] = m = new PhppMaterial(name.Trim(), Math.Round(lambda.Value, 4), [], nearest, key);
                    }
                    // An assembly that uses the same material in several layers is listed only
                    // once.
                    if (!m.UsedIn.Contains(a.Id)) m.UsedIn.Add(a.Id);
                }
        // The result is ordered by material name.
        return byKey.Values.OrderBy(m => m.Name).ToList();
    }

    /// <summary>NCC material key → built-in drawing material.</summary>
    private static readonly Dictionary<string, string> Builtin = new()
    {
        ["softwood"]      = "Softwood",
        ["osb"]           = "OSB",
        ["gypsum_board"]  = "Plasterboard",
        ["mineral_wool"]  = "Mineral wool",
        ["glass_wool"]    = "Mineral wool",
        ["eps"]           = "EPS",
        ["concrete"]      = "Reinforced concrete",
    };
}
