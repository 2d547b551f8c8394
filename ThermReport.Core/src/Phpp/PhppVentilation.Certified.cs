namespace ThermReport.Core.Phpp;

/// <summary>
/// PHPP-certified Passive-House ventilation input (Ventilation sheet).
/// </summary>
/// <param name="NominalFlow">Design nominal flow, <c>M8</c> (m³/h).</param>
/// <param name="SorRatio">System-on-room air ratio, <c>I32</c> (%).</param>
/// <param name="FlowPerPerson">Flow rate per occupant, <c>M27</c> (l/s/pers).</param>
/// <param name="Sfp">Specific fan power, <c>K28</c> (Wh/(m³·K)).</param>
/// <param name="EfficiencySupply">Supply (ventilation unit) efficiency, <c>N28</c> (%).</param>
/// <param name="TempFactor">Ventilation temperature factor, <c>F30</c> (%).</param>
/// <param name="DuctEnvironments">Duct-section environment labels for SA/SU, 34-39 (empty where n/a).</param>
/// <param name="DuctEnvAreas">Duct-section surface area, 34-39 (m²).</param>
/// <param name="DuctEnvUValues">Duct-section U-value, 34-39 (W/K·m²).</param>
/// <param name="DuctEnvTempFactors">Duct-section temperature factor, 34-39 (%).</param>
public sealed record PhppVentilation(
    double? NominalFlow, double? SorRatio, double? FlowPerPerson, double? Sfp, double? EfficiencySupply, double? TempFactor,
    IReadOnlyList<string>? DuctEnvironments = null, IReadOnlyList<double?>? DuctEnvAreas = null,
    IReadOnlyList<double?>? DuctEnvUValues = null, IReadOnlyList<double?>? DuctEnvTempFactors = null);
