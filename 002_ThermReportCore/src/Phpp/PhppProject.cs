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
}
