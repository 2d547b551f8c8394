namespace ThermReport.Core.Phpp;

// Ventilation data: volume, airflow, infiltration air change rate, interior
// temperatures and occupants.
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
}
