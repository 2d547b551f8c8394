/*
 * Plain records for data read from a PHPP project: thermal bridge rows, assembly layers that may
 * carry a second material and λ, and assemblies with their layers.
 */
namespace ThermReport.Core.Phpp;

public sealed record PhppThermalBridge(
    int Row, int? No, string? Name, int? Group, string? GroupName,
    double Quantity, double Length, double? Psi, double? Frsi);

public sealed record PhppLayer(
    string? Material, double? Lambda, string? Material2, double? Lambda2, double? ThicknessMm);

public sealed record PhppAssembly(
    int Number, string? Id, string? Name, double? U, double? Rsi, double? Rse,
    double? ThicknessMm, IReadOnlyList<PhppLayer> Layers, bool UsedInAreas);
