/*
 * Holds the library of building and glazing materials used for drawing and solving, plus a record
 * of moisture and heat-storage properties per material. Each built-in entry carries a name, a
 * conductivity in W/(m·K), a display colour, a citation text, face emissivities and, for some, a
 * moisture-property key. Project materials join at runtime through Register, which copies each one
 * with its Custom flag set into the shared static Custom list. Lookups go through All, which
 * yields built-ins before customs, so a name resolves to the first match in that order. Because
 * Custom is process-wide static state, project materials resolve by name only after Register has
 * been called with them.
 */
using System.Collections.Generic;
using System.Linq;

namespace ThermReport.Core.Drawing;

/// <summary>Per-material hygrothermal properties. Units: Rho kg/m³, C J/(kg·K), Porosity m³/m³, Mu dimensionless,
/// W80/Wf kg/m³ moisture content (W80 at 80 % relative humidity, Wf at full saturation).</summary>
public sealed record HygroProps(double Rho, double C, double Porosity, double Mu,
    double W80, double Wf, double A,
    string Class = "medium_resistant",   // vapour-resistance class label
    string BasedOn = "", string Source = "",
    bool Estimated = false);   // A = capillary water uptake coefficient, kg/(m²·s^0.5)

/// <summary>Material library. Built-ins below; project-specific materials are added at runtime through
/// Register and picked up by resolution since Find/All consult the Custom list too.</summary>
public static class Materials
{
    /// <summary>Name of the built-in ventilated air cavity (to outside).</summary>
    public const string VentilatedCavity = "Air cavity, ventilated (to outside)";

    /// <summary>All materials, built-ins then project-added customs.</summary>
    public static IEnumerable<JMaterial> All => Builtin.Concat(Custom);

    /// <summary>
    /// Matching is exact and case-sensitive, using string equality on Name, and the search walks
    /// All from the top, so a built-in is found before any custom entry. A null name returns null
    /// straight away without enumerating anything, and an unknown name also returns null, so
    /// callers must handle a missing material. Each call scans the lists linearly. Register keeps
    /// custom names distinct from built-in names and from each other, so a name it has added has
    /// only one match.
    /// </summary>
    public static JMaterial? Find(string? name) => name is null ? null : All.FirstOrDefault(m => m.Name == name);

    /// <summary>Register project materials: new names are added; a material colliding with a built-in
    /// keeps the built-in and is ignored (built-ins stay canonical). Returns how many new ones were added.</summary>
    public static int Register(IEnumerable<JMaterial> mats)
    {
        // The counter only goes up for names that are truly new to the Custom list. Example:
        // registering [Brick A, Brick A (edited), Steel] adds the first Brick A (n = 1). The
        // second replaces it in place without counting, and Steel is skipped as a built-in name,
        // so the method returns 1.
        int n = 0;
        // A null sequence is treated as empty, so the loop does not run and the method returns 0
        // without touching the Custom list.
        foreach (var m in mats ?? Enumerable.Empty<JMaterial>())
        {
            // The built-in check runs before the custom lookup, so a built-in name is dropped even
            // if an earlier call had somehow placed it in Custom. The comparison is ordinal and
            // case-sensitive: "steel" is not "Steel" and would be added as a new custom material
            // alongside the built-in one.
            if (Builtin.Any(b => b.Name == m.Name)) continue;             // never shadow a built-in
            // FindIndex returns −1 when no custom entry has this name, which sends control to the
            // add branch. A match means the name was registered before, by this call or an earlier
            // one, and its position is reused.
            int ix = Custom.FindIndex(c => c.Name == m.Name);
            // Replacing at the found index keeps the entry's place in the list, so the order seen
            // through All and Find stays stable across repeated registrations. The with expression
            // builds a new record with Custom set to true; the caller's instance keeps its own
            // value. A refresh does not count toward the returned total.
            if (ix >= 0) Custom[ix] = m with { Custom = true };            // refresh an existing custom
            else { Custom.Add(m with { Custom = true }); n++; }
        }
        // The result counts additions only. A call that merely refreshes existing customs, or that
        // contains only built-in names, returns 0, even though the Custom list may have changed.
        return n;
    }

    /// <summary>
    /// Order is significant: All and Find walk this list from the top. The air cavity and air
    /// layer entries carry 0.0 as their conductivity, and the fifth argument ("iso10077" or
    /// "phpp") names how λ is obtained when solved, as their source text says. A zero in that
    /// slot is therefore a marker for those entries, not a conductivity. Entries without a
    /// sorption argument take the constructor's default.
    /// </summary>
    public static readonly List<JMaterial> Builtin = new()
    {
        new("Aluminium alloy", 160,      "#9AA7B4", "EN ISO 10077-2 Table D.1 (surface ε 0.9: painted or powder-coated)", Eps1: 0.9, Eps2: 0.9),
        new("Aluminium alloy, mill finish", 160,  "#B7C2CC", "EN ISO 10077-2 Table D.1; surface ε 0.2 (bare mill finish, as THERM's library)",    Eps1: 0.2, Eps2: 0.2),
        new("Steel",                50,       "#6E7781", "EN ISO 10077-2 Table D.1; surface ε 0.8 (oxidised, as THERM's library)",               Eps1: 0.8, Eps2: 0.8),
        new("Stainless steel",      17,       "#8C949C", "EN ISO 10077-2 Table D.1; surface ε 0.8 (oxidised; buffed ≈ 0.2)",             Eps1: 0.8, Eps2: 0.8),
        new("Polyamide 6.6 + 25% glass fibre", 0.30, "#4E7D5B", "EN ISO 10077-2 Table D.1",                  Eps1: 0.9, Eps2: 0.9),
        new("Polyamide 6.6 (unfilled)",        0.25, "#5F8F6B", "EN ISO 10077-2 Table D.1",                  Eps1: 0.9, Eps2: 0.9),
        new("Polyurethane, rigid (pour-and-debridge break)", 0.25, "#6B5B8C", "EN ISO 10077-2 Table D.1 (PU, rigid)", Eps1: 0.9, Eps2: 0.9),
        new("Polyurethane foam",     0.05, "#B9A8D6", "EN ISO 10077-2 Table D.1 (PU foam)",        Eps1: 0.9, Eps2: 0.9),
        new("Polypropylene + 25% glass fibre", 0.25, "#7A8F4E", "EN ISO 10077-2 Table D.1",         Eps1: 0.9, Eps2: 0.9),
        new("Neoprene (polychloroprene)",      0.23, "#3A3A40", "EN ISO 10077-2 Table D.1",         Eps1: 0.9, Eps2: 0.9),
        new("Silicone foam",                   0.12, "#C9D6E0", "EN ISO 10077-2 Table D.1",         Eps1: 0.9, Eps2: 0.9),
        new("Desiccant (silica gel)",          0.13, "#E0E0D0", "EN ISO 10077-2 Table D.1",         Eps1: 0.9, Eps2: 0.9),
        new("EPDM",            0.25, "#2F2F33", "EN ISO 10077-2 Table D.1",         Eps1: 0.9, Eps2: 0.9),
        new("Silicone",        0.35, "#B9C9D6", "EN ISO 10077-2 Table D.1",         Eps1: 0.9, Eps2: 0.9),
        new("PVC-U (rigid)",   0.17, "#E8E4D8", "EN ISO 10077-2 Table D.1",         Eps1: 0.9, Eps2: 0.9),
        new("Butyl (glazing sealant)", 0.24, "#3B3B3B", "EN ISO 10077-2 Table D.1", Eps1: 0.9, Eps2: 0.9),
        new("Polysulfide",     0.40, "#5A5A5A", "EN ISO 10077-2 Table D.1",         Eps1: 0.9, Eps2: 0.9),
        new("Glass (soda-lime)", 1.0, "#BFE3F2", "EN ISO 10077-2 Table D.1; surface ε 0.84 (uncoated glass, as THERM / EN 673)", Eps1: 0.84, Eps2: 0.84),
        new("PHI calibration panel (λ 0.035)", 0.035, "#F6E7A8",
            "EN ISO 10077-2 / PHI frame calculation: insulating panel in place of the glazing, λ 0.035 W/(m·K), surface ε 0.9", Eps1: 0.9, Eps2: 0.9),
        new("Softwood", 0.13, "#D9B47A", "EN ISO 10456", Eps1: 0.9, Eps2: 0.9),
        new("Hardwood", 0.18, "#A8743E", "EN ISO 10456", Eps1: 0.9, Eps2: 0.9),
        new("Plasterboard", 0.25, "#ECE8DF", "EN ISO 10456 gypsum plasterboard, ρ 900 kg/m³ (0.21 at 700 kg/m³)", Eps1: 0.9, Eps2: 0.9),
        new("OSB", 0.13, "#D9C48A", "EN ISO 10456 oriented strand board, ρ 650 kg/m³", Eps1: 0.9, Eps2: 0.9),
        new("Reinforced concrete", 2.40, "#B5B5B5", "PHPP value (EN ISO 10456: 2.3 at 1 % steel, 2.5 at 2 %)", Eps1: 0.9, Eps2: 0.9),
        new("Granite",     2.80, "#C9A6A0", "EN ISO 10456 natural stone, granite", Eps1: 0.9, Eps2: 0.9),
        new("Clay brick, 2.75 kg (1430 kg/m³)", 0.55, "#B5654A", "NCC 2022 Vol. One Specification 36, Table S36C2c", Eps1: 0.9, Eps2: 0.9, Hygro: "clay_brick"),
        new("Clay brick, 3.25 kg (1690 kg/m³)", 0.65, "#A85A40", "NCC 2022 Vol. One Specification 36, Table S36C2c", Eps1: 0.9, Eps2: 0.9, Hygro: "clay_brick"),
        new("Clay brick, 3.75 kg (1950 kg/m³)", 0.78, "#9C4F36", "NCC 2022 Vol. One Specification 36, Table S36C2c", Eps1: 0.9, Eps2: 0.9, Hygro: "clay_brick"),
        new("Concrete block, 190 dense / 90 dense solid", 1.10, "#A9A9A4", "NCC 2022 Vol. One Specification 36, Table S36C2c (1100/2200 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "concrete"),
        new("Concrete block, 140 dense / 190 lightweight", 0.85, "#B1B1AB", "NCC 2022 Vol. One Specification 36, Table S36C2c (1250/910 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "concrete"),
        new("Concrete block, 90 dense hollow / 90 lightweight solid", 0.75, "#B8B8B2", "NCC 2022 Vol. One Specification 36, Table S36C2c (1650/1800 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "concrete"),
        new("Concrete block, 140 lightweight", 0.67, "#BFBFB9", "NCC 2022 Vol. One Specification 36, Table S36C2c (1050 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "concrete"),
        new("Concrete block, 90 lightweight", 0.55, "#C6C6C0", "NCC 2022 Vol. One Specification 36, Table S36C2c (1360 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "concrete"),
        new("Concrete, solid (NCC, 2400 kg/m³)", 1.44, "#ABABAB",
            "NCC 2022 Vol. One Specification 36, Table S36C2c/d (solid concrete)",
            Eps1: 0.9, Eps2: 0.9, Hygro: "concrete"),
        new("Concrete, hollow-core plank", 0.80, "#B9B9B9", "NCC 2022 Vol. One Specification 36, Table S36C2c/d (prestressed hollow core, 1680 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "concrete"),
        new("AAC, 350 kg/m³", 0.1, "#E3E0D6", "NCC 2022 Vol. One Specification 36, Table S36C2c (autoclaved aerated concrete)", Eps1: 0.9, Eps2: 0.9),
        new("AAC, 510 kg/m³", 0.15, "#DDD9CD", "NCC 2022 Vol. One Specification 36, Table S36C2c (autoclaved aerated concrete)", Eps1: 0.9, Eps2: 0.9),
        new("AAC, 900 kg/m³", 0.27, "#D6D2C5", "NCC 2022 Vol. One Specification 36, Table S36C2c (autoclaved aerated concrete)", Eps1: 0.9, Eps2: 0.9),
        new("Cement render (1:4)", 0.53, "#CFCAC0", "NCC 2022 Vol. One Specification 36, Table S36C2c (1 cement : 4 sand, 1570 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "cement_render"),
        new("Fibre cement", 0.25, "#C9C5BB", "NCC 2022 Vol. One Specification 36, Table S36C2c (1360 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "fibre_cement"),
        new("Pine weatherboards", 0.1, "#D8B27A", "NCC 2022 Vol. One Specification 36, Table S36C2c (506 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "softwood"),
        new("Radiata pine (framing)", 0.12, "#E0BE86", "NCC 2022 Vol. One Specification 36, Table S36C2a (across the grain, 506 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "softwood"),
        new("Hardwood, kiln dried (framing)", 0.16, "#A0703A", "NCC 2022 Vol. One Specification 36, Table S36C2a (across the grain, 677 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "softwood"),
        new("Plywood", 0.14, "#D6B784", "NCC 2022 Vol. One Specification 36, Table S36C2c/d (530 kg/m³)", Eps1: 0.9, Eps2: 0.9, Hygro: "plywood"),
        new("Particleboard", 0.12, "#CDB083", "NCC 2022 Vol. One Specification 36, Table S36C2d (640 kg/m³)", Eps1: 0.9, Eps2: 0.9),
        new("MDF / fibreboard (600 kg/m³)", 0.14, "#B9946A", "EN ISO 10456 fibreboard incl. MDF, 600 kg/m³", Eps1: 0.9, Eps2: 0.9),
        new("Cement-bonded particleboard", 0.23, "#BDB6A8", "EN ISO 10456, 1200 kg/m³", Eps1: 0.9, Eps2: 0.9),
        new("Roof tiles, concrete or terracotta", 0.81, "#B4644E", "NCC 2022 Vol. One Specification 36, Table S36C2b (1922 kg/m³)", Eps1: 0.9, Eps2: 0.9),
        new("Ceramic / porcelain tiles", 1.30, "#D9D4CC", "EN ISO 10456 tiles, ceramic/porcelain, 2300 kg/m³", Eps1: 0.9, Eps2: 0.9),
        new("Vinyl floor tiles", 0.79, "#9DA7A0", "NCC 2022 Vol. One Specification 36, Table S36C2d (2050 kg/m³)", Eps1: 0.9, Eps2: 0.9),
        new("Carpet", 0.05, "#8C7B6B", "NCC 2022 Vol. One Specification 36, Table S36C2d", Eps1: 0.9, Eps2: 0.9),
        new("Carpet underlay", 0.04, "#7D7064", "NCC 2022 Vol. One Specification 36, Table S36C2d", Eps1: 0.9, Eps2: 0.9),
        new("Gypsum plaster (1000 kg/m³)", 0.40, "#EEEAE2", "EN ISO 10456 gypsum plastering, 1000 kg/m³", Eps1: 0.9, Eps2: 0.9, Hygro: "gypsum_board"),
        new("Lime-sand render", 0.80, "#E2DCCD", "EN ISO 10456 lime, sand, 1600 kg/m³", Eps1: 0.9, Eps2: 0.9, Hygro: "cement_render"),
        new("Sandstone", 2.30, "#D8C29A", "EN ISO 10456 natural stone, sandstone (silica)", Eps1: 0.9, Eps2: 0.9),
        new("Marble", 3.50, "#E6E3DD", "EN ISO 10456 natural stone, marble", Eps1: 0.9, Eps2: 0.9),
        new("Slate", 2.20, "#5E6670", "EN ISO 10456 natural stone, slate", Eps1: 0.9, Eps2: 0.9),
        new("Steel sheeting", 47.5, "#7E8790", "NCC 2022 Vol. One Specification 36, Table S36C2b/c (7850 kg/m³)", Eps1: 0.8, Eps2: 0.8),
        new("Aluminium sheeting", 210.0, "#AEB8C2", "NCC 2022 Vol. One Specification 36, Table S36C2b/c (2680 kg/m³)", Eps1: 0.9, Eps2: 0.9),
        new("Copper", 380.0, "#B87333", "EN ISO 10456 metals", Eps1: 0.9, Eps2: 0.9),
        new("Zinc", 110.0, "#9AA3A8", "EN ISO 10456 metals", Eps1: 0.9, Eps2: 0.9),
        new("Lead", 35.0, "#6F7378", "EN ISO 10456 metals", Eps1: 0.9, Eps2: 0.9),
        new("Bitumen membrane / felt", 0.23, "#2E2E2E", "EN ISO 10456 bitumen, felt/sheet, 1100 kg/m³", Eps1: 0.9, Eps2: 0.9),
        new("Polyethylene, low density", 0.33, "#E9EEF2", "EN ISO 10456 plastics, LDPE", Eps1: 0.9, Eps2: 0.9),
        new("Polyethylene, high density", 0.50, "#DCE3E8", "EN ISO 10456 plastics, HDPE", Eps1: 0.9, Eps2: 0.9),
        new("Polycarbonate", 0.20, "#CFE6F0", "NCC 2022 Vol. One Specification 36, Table S36C2e (1200 kg/m³)", Eps1: 0.9, Eps2: 0.9),
        new("Ground, clay or silt", 1.50, "#8A6A4A", "EN ISO 13370 Table 7: clay or silt", Eps1: 0.9, Eps2: 0.9),
        new("Ground, sand or gravel", 2.00, "#A8865C", "EN ISO 13370 Table 7: sand or gravel (the PHANZ default)", Eps1: 0.9, Eps2: 0.9),
        new("Ground, homogeneous rock", 3.50, "#7A7068", "EN ISO 13370 Table 7: homogeneous rock", Eps1: 0.9, Eps2: 0.9),
        new("Mineral wool", 0.035, "#F2D45C", "EN ISO 10456 (typical)", Eps1: 0.9, Eps2: 0.9),
        new("EPS", 0.035, "#F4F4F4", "EN ISO 10456 (typical)", Eps1: 0.9, Eps2: 0.9),
        new("Air cavity", 0.0, "#DDEEFF", "EN ISO 10077-2 unventilated frame cavity: λ from the cavity's size when solved", "iso10077", Eps1: 0.9, Eps2: 0.9),
        new(VentilatedCavity, 0.0, "#CFE9F7", "Ventilated cavity behind cladding: heat as an EN ISO 10077-2 cavity; moisture: air exchanged with the outdoor air (set the rate in the moisture settings)", "iso10077", Eps1: 0.9, Eps2: 0.9),
        new("Air layer (PHPP, ε 0.9 both faces)", 0.0, "#E6F3FF", "PHPP 10.6 still air layer = EN ISO 6946 Annex D: λ from thickness and emissivity", "phpp", Eps1: 0.9, Eps2: 0.9),
        new("Air layer (PHPP, one face reflective ε 0.05)", 0.0, "#F2F7FF", "PHPP 10.6 still air layer = EN ISO 6946 Annex D, foil one side", "phpp", Eps1: 0.05, Eps2: 0.9),
        new("Air layer (PHPP, both faces reflective ε 0.05)", 0.0, "#F7FAFF", "PHPP 10.6 still air layer = EN ISO 6946 Annex D, foil both sides", "phpp", Eps1: 0.05, Eps2: 0.05),
    };

    /// <summary>Project-added materials, filled by Register. A name that collides with a built-in is never
    /// added here; the built-in wins.</summary>
    public static readonly List<JMaterial> Custom = new();
}
