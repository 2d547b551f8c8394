/*
 * Turns membrane entries into hygrothermal materials: each catalogue entry either names a
 * moisture-library key or carries its own sd, and Material turns the latter into a thin film whose
 * mu reproduces that sd. Library entries come back as the stored object, while sd entries produce
 * a new material on each call.
 */
using ThermReport.Core.Moisture;

namespace ThermReport.Core.Drawing;

// A membrane either refers to a material in the moisture library or carries its own sd value (fixed, or as a table of
// relative humidity against sd), from which a thin film material is built.
public sealed record JMembrane(string Name, string LibraryKey, string Colour, string Note, double? Sd = null, double[][] SdOfPhi = null)
{
    /// <summary>
    /// Film thickness in metres (0.2 mm), and mu is sd divided by it; e.g. sd 5 m gives mu 25000.
    /// </summary>
    private const double FilmThickness = 0.0002;

    public HygroMaterial Material(Dictionary<string, HygroMaterial> lib)
    {
        // With neither sd form set, the library key alone decides, and a key not in the dictionary
        // returns null rather than throwing.
        if (!Sd.HasValue && SdOfPhi == null)
        {
            return lib.TryGetValue(LibraryKey, out var found) ? found : null;
        }

        // A fixed Sd takes precedence for Mu; with only a table, the first row's sd is used, so
        // the table needs at least one row of two values, e.g. CLIMA CONTROL gives sd 5 and mu
        // 25000.
        double sd = Sd ?? SdOfPhi[0][1];
        var material = new HygroMaterial
        {
            Key = "membrane:" + Name,
            Name = Name,
            Rho = 900d,
            C = 1500d,
            Lambda = 0.2,
            Mu = sd / FilmThickness,
            Thickness = FilmThickness,
            Notes = new List<string> { Note },
        };
        // For a fixed sd, MuPhi and MuLog stay null; with a table they hold each row's humidity
        // and the natural log of mu there, e.g. sd 0.15 gives ln(750) ≈ 6.62.
        material.MuPhi = SdOfPhi?.Select(r => r[0]).ToArray();
        material.MuLog = SdOfPhi?.Select(r => Math.Log(r[1] / FilmThickness)).ToArray();
        return material;
    }
}

public static class Membranes
{
    /// <summary>
    /// Every entry with an empty library key carries Sd or SdOfPhi, so Material never looks up an
    /// empty key for these.
    /// </summary>
    public static readonly List<JMembrane> All = new()
    {
        new JMembrane("Vapour barrier, polyethylene 0.2 mm (sd 100 m)", "pe_barrier", "#1B5E20", "moisture library pe_barrier"),
        new JMembrane("Smart vapour retarder, INTELLO type (sd 34 m dry → 0.3 m humid)", "smart_retarder", "#2E7D32",
            "moisture library smart_retarder (pro clima INTELLO-type curve: sd 34 m at 25 %, 1.7 m at 71.5 %, 0.3 m at 90 %); check against pro clima's current data"),
        new JMembrane("Breathable wall wrap (sd 0.01 m)", "wall_wrap", "#66BB6A", "moisture library wall_wrap (HomeWrap type)"),
        new JMembrane("Rothoblaas CLIMA CONTROL 80, smart (sd 5 m dry → 0.15 m humid)", "", "#00796B",
            "Rothoblaas technical data sheet: variable sd 5 m (dry) / 0.15 m (humid), EN 1931",
            null, new[] { new[] { 0.25, 5d }, new[] { 0.715, 0.15 } }),
        new JMembrane("Rothoblaas VAPOR NET 110 (sd 5 m)", "", "#26A69A", "Rothoblaas product page: sd 5 m, EN 1931", 5d),
        new JMembrane("Rothoblaas TRASPIR 110 wrap (sd 0.02 m)", "", "#80CBC4", "Rothoblaas data sheet: sd 0.02 m, EN 1931 (another sheet gives 0.03 m)", 0.02),
        new JMembrane("Bradford Enviroseal wall wrap, Class 4 (sd ≤ 0.027 m)", "", "#9CCC65",
            "Bradford: Class 4 vapour permeable (AS/NZS 4200.1, vapour resistance ≤ 0.14 MN·s/g → sd ≤ 0.027 m); modelled at the class limit (the slowest drying a Class 4 wrap allows)",
            0.027),
    };

    /// <summary>
    /// Matches the full name exactly and case-sensitively, returning null when no entry matches.
    /// </summary>
    public static JMembrane Find(string name) => All.FirstOrDefault(m => m.Name == name);
}
