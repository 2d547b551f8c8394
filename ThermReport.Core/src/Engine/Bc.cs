namespace ThermReport.Core.Engine;

/// <summary>One heat boundary condition: a temperature and a surface heat transfer
/// coefficient, so q = H·(θ∞ − θs).</summary>
public sealed record Bc(string Name, double TempC, double H)
{
    /// <summary>True when no heat crosses (H ≤ 0).</summary>
    public bool Adiabatic => H <= 0;

    /// <summary>
    /// H = 0 makes Adiabatic true; the temperature is never used for such a condition.
    /// </summary>
    public static readonly Bc Adiabatic0 = new("Adiabatic", 0, 0);
    /// <summary>
    /// H is the inverse of the surface resistance: Rsi 0.13 gives about 7.69 W/(m²·K).
    /// </summary>
    public static readonly Bc Interior = new("Interior, heat flow horizontal (Rsi 0.13)", 20, 1 / 0.13);
    public static readonly Bc InteriorReduced = new("Interior, window frame edge / corner (Rsi 0.20, EN ISO 10077-2)", 20, 1 / 0.20);
    public static readonly Bc InteriorMould = new("Interior, mould check (Rsi 0.25)", 20, 1 / 0.25);
    /// <summary>
    /// Rse 0.04 gives H = 25 W/(m²·K); with 0 °C it is the only preset at or below 10 °C, so
    /// Explain reads it as the exterior side.
    /// </summary>
    public static readonly Bc Exterior = new("Exterior (Rse 0.04)", 0, 1 / 0.04);
    public static readonly Bc InteriorUp = new("Interior, heat flow up (Rsi 0.10)", 20, 1 / 0.10);
    public static readonly Bc InteriorDown = new("Interior, heat flow down (Rsi 0.17)", 20, 1 / 0.17);

    /// <summary>
    /// Standard presets come before Custom in All, so a lookup by name that takes the first match
    /// finds a preset first.
    /// </summary>
    public static readonly Bc[] Standard =
        { Adiabatic0, Interior, InteriorReduced, InteriorMould, InteriorUp, InteriorDown, Exterior };

    /// <summary>User-defined BCs, added by Register.</summary>
    public static readonly List<Bc> Custom = new();

    /// <summary>The known set: presets and custom.</summary>
    public static IEnumerable<Bc> All => Standard.Concat(Custom);

    /// <summary>Older Rsi labels → current names; unknown names pass through.</summary>
    public static string Canonical(string name) => name switch
    {
        "Interior (Rsi 0.13)" => Interior.Name,
        "Interior, frame/corner (Rsi 0.20)" => InteriorReduced.Name,
        _ => name ?? "",
    };

    /// <summary>Adds BCs to the custom set, replacing any of the same name. Standard
    /// presets are never shadowed.</summary>
    public static void Register(IEnumerable<Bc> bcs)
    {
        // A null list is treated as empty, not as an error.
        foreach (var bc in bcs ?? Array.Empty<Bc>())
        {
            // A custom condition with a preset's name is silently dropped, so presets keep their
            // fixed values.
            if (Standard.Any(s => s.Name == bc.Name))
                continue;
            int i = Custom.FindIndex(c => c.Name == bc.Name);
            // Replacing in place keeps the position of an existing name in Custom; new names go at
            // the end.
            if (i >= 0) Custom[i] = bc; else Custom.Add(bc);
        }
    }
}
