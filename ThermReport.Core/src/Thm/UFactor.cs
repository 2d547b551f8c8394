namespace ThermReport.Core.Thm;

/// <summary>One results block for a heat-transmission (U) analysis.</summary>
public sealed record UFactor(
    string Tag,                              // "slnUfactor1:1"
    double HeatFlow,
    double DeltaT,
    double RotationAngle,
    IReadOnlyDictionary<string, double> LengthsMm,
    IReadOnlyDictionary<string, double?> U)  // null where the results omitted it
{
    /// <summary>
    /// Indexers throw KeyNotFoundException when the "total" entry is absent, so the results must
    /// always carry it.
    /// </summary>
    public double TotalLengthMm => LengthsMm["total"];
    /// <summary>
    /// Null when the results omitted the total U value; a missing key throws instead.
    /// </summary>
    public double? UTotal => U["total"];
}
