using ThermReport.Core.Moisture;

namespace ThermReport.Core.Report;

/// <summary>Inputs the calculation engine supplies that a calc sheet also reports.</summary>
public sealed class EngineReportInfo
{
    public string Title = "";
    public string Project = "";
    public string CalculatedBy = "";
    /// <summary>
    /// Captured once, when the instance is built, in the machine's local time zone.
    /// </summary>
    public string Date = DateTime.Now.ToString("dd/MM/yyyy");

    /// <summary>Engine 1D chain results (Θ, P, per-element ψ) for cross-checking surveyed ψ.</summary>
    public List<FlankElement> OneD = [];

    /// <summary>Moisture assessment shown as its own worksheet sections.</summary>
    public JunctionMoistureResult? Moisture;
    /// <summary>
    /// Separate from the result; the sheet may show either one without the other.
    /// </summary>
    public MoistureSettings? MoistureSettings;

    /// <summary>Whole-surface vapour result (the cold-corner ψ model).</summary>
    public SurfaceMouldResult? Surface;

    /// <summary>Whole-study 2D/1D mould index, when a 2D export is present.</summary>
    public double? StudyMould;

    /// <summary>1D east/west chain results, shown as their own comparison section.</summary>
    public OneDMoistureSet? OneDMoisture;
}

/// <summary>One flanking-loss element from the ψ-table (Th'': X_i u_i l_i).</summary>
public sealed record FlankElement(string Name, double U, double LengthMm, string? PhppId = null,
    List<double[]>? Segs = null, string? Source = null, string? Drawing = null);
