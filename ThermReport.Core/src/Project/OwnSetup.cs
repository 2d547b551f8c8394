/*
 * Holds a hand-entered building description and turns it into the same PhppProject shape a
 * workbook gives, so no PHPP file is needed. The fRsi limit comes from CalculateFrsi's stored
 * weather-file result, or else from FrsiPhpp.Steady. ToPhpp builds bridges, frames, ground data
 * and assemblies from the details and elements. Groups must then receive that project, because
 * each frame detail finds its PhppFrame by key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ThermReport.Core.Calc;
using ThermReport.Core.Phpp;
using ThermReport.Core.Thm;
using ThermReport.Core.Moisture;
namespace ThermReport.Core.Project;
public sealed class OneDElement { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public string Notes { get; set; } = ""; public double U { get; set; } public double? ThicknessMm { get; set; } public string Label => Id + " " + Name; }
public sealed class OwnDetail
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "tb";  // "tb" thermal bridge, otherwise a frame ("door" or a window)
    public double Length { get; set; }
    /// <summary>
    /// Frames use these three lengths instead of Length; Groups adds them, e.g. 2.4 + 1.2 + 1.2 =
    /// 4.8.
    /// </summary>
    public double SidesLength { get; set; } public double TopLength { get; set; } public double BottomLength { get; set; }
    public int? Group { get; set; } = 15;
    public double? FrameWidthMm { get; set; }
}
/// <summary>Everything the calculation model needs to know about one building, without a PHPP workbook.</summary>
public sealed class OwnSetup
{
    public string Building { get; set; } = "";
    public string City { get; set; } = "";

    // how the limiting temperature factor is obtained (PHPP Climate tab)
    public int? Zone { get; set; }               // PHPP climate zone (null = not chosen)
    public string FrsiMode { get; set; } = "calc"; // "calc" (method) or "value"
    public double MoistureRecovery { get; set; } // per PHPP Climate!AB16
    public double AirChange { get; set; } = 0.35; // assumption; dwellings min 0.35/h (PHPP List!F59)
    public double MoistureLoad { get; set; } = 2.0; // g/(m²h) (PHPP Climate!N35 - 2 dwellings, 10 non-res)
    public double? FrsiCalculated { get; set; }    // result of the PHPP method for the site weather file (Climate!AZ42)
    public double? FtFsBc { get; set; }            // Climate!AR21, for on-site calculation
    public string FrsiNote { get; set; } = "";

    /// <summary>
    /// Stores the result in FrsiCalculated, which Limit then prefers over the steady fallback, and
    /// records the inputs in FrsiNote.
    /// </summary>
    public ThermReport.Core.Calc.FrsiPhpp.Result CalculateFrsi(string epwPath)
    {
        var (theta, x) = FrsiPhpp.Monthly(Epw.Read(epwPath));
        var r = FrsiPhpp.Calculate(new FrsiPhpp.Inputs(theta, x, AirChange, MoistureRecovery, MoistureLoad, 20, 25));
        FrsiCalculated = r.Limit;
        FrsiNote = $"PHPP method (Climate!AZ42) from {Path.GetFileName(epwPath)}: θe {r.ThetaE:0.0} °C (coldest months extrapolated), interior humidity {r.Xi * 1000:0.0} g/kg (air change {AirChange:0.##}/h, moisture load {MoistureLoad:0.##} g/(m²h)), θsi,min {r.ThetaSi20:0.0} °C → fRsi {r.Limit:0.00}";
        return r;
    }

    /// <summary>
    /// Any mode other than "calc" gives null; without a stored weather-file result, FrsiPhpp.Steady
    /// supplies the value. LimitSource follows the same branches, so its text matches the value.
    /// </summary>
    public double? Limit => FrsiMode == "calc" ? FrsiCalculated ?? FrsiPhpp.Steady(AirChange, MoistureLoad, MoistureRecovery).Item1.Limit : null;
    public string? LimitSource => FrsiMode == "calc" ? FrsiCalculated is not null ? "PHPP method (Climate!AZ42) calculated by LANVITOR Junction from the project weather file" : FrsiPhpp.Steady(AirChange, MoistureLoad, MoistureRecovery).Item2 : null;

    public bool HasGround { get; set; }
    public double? GroundArea { get; set; }
    public double? GroundPerimeter { get; set; }
    public double? SlabU { get; set; }
    public double? DesignGroundTemp { get; set; }

    /// <summary>
    /// Area over half the perimeter: 120 m² and 44 m give 120 / 22 ≈ 5.45 m. It is null when either
    /// input is missing or the perimeter is not positive.
    /// </summary>
    public double? BDash => GroundArea is { } a && GroundPerimeter is { } p && p > 0 ? a / (0.5 * p) : null;

    public List<OwnDetail> Details { get; set; } = new();
    public List<OneDElement> Elements { get; set; } = new();

    /// <summary>
    /// Takes the lowest free number from 1, so gaps are reused: with own:1 and own:3 taken, a new
    /// bridge gets own:2.
    /// </summary>
    public static string NewKey(OwnSetup s, string kind)
    {
        int n = 1; while (s.Details.Any(d => d.Key == (kind == "tb" ? $"own:{n}" : $"frame:own{n}"))) n++;
        return kind == "tb" ? $"own:{n}" : $"frame:own{n}";
    }

    public ThermReport.Core.Phpp.PhppProject ToPhpp(string file, IEnumerable<OneDElement>? library = null)
    {
        string? zoneText = Zone is int z && FrsiLimits.Zones.TryGetValue(z, out var e) ? $"{z}: {e.Name}" : null;
        // Own elements come first and win over library entries with the same Id.
        var all = Elements.Concat((library ?? []).Where(l => Elements.All(e => e.Id != l.Id))).ToList();
        // Arguments run left to right, so ++row then row gives each bridge one number in both
        // places, counting 1, 2, 3 in detail order.
        int row = 0;
        // Ground values pass only when HasGround is set. Frame ids drop the "frame:" prefix, so
        // "frame:own2" becomes "own2", matching the lookup in Groups.
        return new ThermReport.Core.Phpp.PhppProject {
            File = file,
            Building = Building, City = City,
            Climate = new PhppClimate(Zone, zoneText, Limit, FtFsBc, LimitSource),
            Ground = new PhppGround(HasGround ? GroundArea : null, HasGround ? GroundPerimeter : null, HasGround ? BDash : null, HasGround ? SlabU : null, HasGround ? DesignGroundTemp : null),
            ThermalBridges = Details.Where(d => d.Kind == "tb").Select(d => new PhppThermalBridge(++row, row, d.Name, d.Group, GroupName(d.Group), 1, d.Length, null, null)).ToList(),
            Frames = Details.Where(d => d.Kind != "tb").Select(d => new PhppFrame(0, d.Key["frame:".Length..], d.Name, null, d.FrameWidthMm, null, null, null, null, null, null, 1, d.SidesLength, d.TopLength, d.BottomLength)).ToList(),
            Assemblies = all.Select((e, i) => new PhppAssembly(i + 1, e.Id, e.Name, e.U, null, null, e.ThicknessMm, [], true)).ToList(),
        };
    }

    /// <summary>
    /// Any value other than 15, 16 or 17, including null, gives an empty name.
    /// </summary>
    public static string GroupName(int? g) => g switch { 15 => "Ambient", 16 => "Perimeter", 17 => "FS/BC (door sills)", _ => "" };

    /// <summary>
    /// Each frame detail finds its PhppFrame by putting "frame:" back on the id, and First throws
    /// if no frame matches. Door frames take the FS/BC group and windows get none.
    /// </summary>
    public List<TbGroup> Groups(ThermReport.Core.Phpp.PhppProject p) => Details.Select(d => d.Kind != "tb"
        ? new TbGroup(d.Key, d.Name, d.Kind == "door" ? FrsiLimits.FsBcGroup : null,
            d.Kind == "door" ? "Door installation" : "Window installation",
            d.SidesLength + d.TopLength + d.BottomLength, 1, null, null, Array.Empty<int>(), true,
            Frame: p.Frames.First(f => "frame:" + f.Id == d.Key))
        : new TbGroup(d.Key, d.Name, d.Group, GroupName(d.Group), d.Length, 1, null, null, Array.Empty<int>())).ToList();

}
public sealed record TbGroup(string Key, string Name, int? Group, string GroupName, double Length, int Count, double? Psi, double? Frsi, IReadOnlyList<int> Rows, bool InUse = true, ThermReport.Core.Phpp.PhppFrame? Frame = null)
{
    // A frame carries an installed psi for each of sill/head/jambs; otherwise the group's own psi and rows.
    public (double? Psi, string Source) PhppFor(string side) => Frame is { } f
        ? side switch { "Sill" => (f.PsiBottom, $"Components row {f.Row}, Ψinstalled bottom"), "Head" => (f.PsiTop, $"Components row {f.Row}, Ψinstalled top"), "Jambs" => (f.PsiSides, $"Components row {f.Row}, Ψinstalled sides"), _ => (null, "") }
        : (Psi, Rows.Count == 1 ? $"Areas row {Rows[0]}" : "Areas rows " + string.Join(", ", Rows));
    /// <summary>
    /// Judged from the frame name rather than OwnDetail.Kind, so a window frame named "Lift slide"
    /// counts as a door. It is false when there is no frame.
    /// </summary>
    public bool IsDoor => Frame is { } x && Regex.IsMatch(x.Name, "door|slide|lift|threshold", RegexOptions.IgnoreCase);
}
