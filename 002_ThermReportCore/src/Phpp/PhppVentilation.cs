namespace ThermReport.Core.Phpp;

// Ventilation data: volume, airflow, infiltration air change rate, interior
// temperatures and occupants (what the moisture runs read), plus the optional
// PHPP ventilation-unit inputs.
public sealed record PhppVentilation(
    double? VolumeM3,
    double? AirflowM3h,
    double? InfiltrationAch,
    double? InteriorWinter,
    double? InteriorSummer,
    double? Occupants)
{
    // Total air exchange per second (m³/s) = (AirflowM3h + InfiltrationAch · V) / 3600.
    public double? TotalAirM3s => VolumeM3 is { } volume && (AirflowM3h is not null || InfiltrationAch is not null)
        ? ((AirflowM3h ?? 0) + (InfiltrationAch ?? 0) * volume) / 3600.0
        : null;

    /// <summary>Design nominal flow (m³/h).</summary>
    public double? NominalFlow { get; init; }
    /// <summary>System-on-room air ratio (%).</summary>
    public double? SorRatio { get; init; }
    /// <summary>Flow rate per occupant.</summary>
    public double? FlowPerPerson { get; init; }
    /// <summary>Specific fan power (Wh/m³).</summary>
    public double? Sfp { get; init; }
    /// <summary>Heat-recovery efficiency of the ventilation unit(s), Ventilation L32 (a fraction, shown as %).</summary>
    public double? EfficiencySupply { get; init; }
    /// <summary>Ventilation temperature factor (%).</summary>
    public double? TempFactor { get; init; }
    /// <summary>Duct sections: environment labels, surface areas (m²), U-values (W/(m²K)) and temperature factors (%).</summary>
    public IReadOnlyList<string>? DuctEnvironments { get; init; }
    public IReadOnlyList<double?>? DuctEnvAreas { get; init; }
    public IReadOnlyList<double?>? DuctEnvUValues { get; init; }
    public IReadOnlyList<double?>? DuctEnvTempFactors { get; init; }
}
