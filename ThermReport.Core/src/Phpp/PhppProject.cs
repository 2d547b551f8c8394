using ThermReport.Core.Moisture;

namespace ThermReport.Core.Phpp;

/// <summary>
/// Single record of everything read from one workbook; the list properties are always set, possibly
/// empty, while Ventilation and MonthlyClimate may be null.
/// </summary>
public sealed class PhppProject
{
    public required string File { get; init; }
    public string? Building { get; init; }
    public string? Street { get; init; }
    public string? City { get; init; }
    public string? Client { get; init; }
    public required PhppClimate Climate { get; init; }
    public required PhppGround Ground { get; init; }
    public required List<PhppThermalBridge> ThermalBridges { get; init; }
    public required List<PhppAssembly> Assemblies { get; init; }
    public required List<PhppFrame> Frames { get; init; }
    public PhppVentilation? Ventilation { get; init; }
    /// <summary>
    /// Null when the Climate sheet labels do not identify temperature and dew-point rows, or when
    /// reading them fails.
    /// </summary>
    public MonthlyClimate? MonthlyClimate { get; init; }

    /// <summary>The assembly with this id as a 1D element names it ("Id Name"), with its U-value;
    /// null when the workbook has no such assembly or it has no U.</summary>
    public (string Name, double U)? FindUValue(string id) =>
        Assemblies.FirstOrDefault(a => a.Id == id) is { U: { } u } a ? (a.Id + " " + a.Name, u) : null;
}
