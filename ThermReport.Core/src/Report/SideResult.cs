using ThermReport.Core.Calc;
using ThermReport.Core.Thm;

namespace ThermReport.Core.Report;

/// <summary>One side of a detail as analysed for the report (<see cref="Analysis.AnalyseSide"/>).</summary>
public sealed class SideResult
{
    public string Name { get; init; } = "";
    public required Side Input { get; init; }
    public required ThmModel Calc { get; init; }
    public ThmModel? Mould { get; init; }
    public HashSet<string> WindowMaterials { get; init; } = [];
    public required UFactor U2D { get; init; }
    public List<PsiRow> Rows { get; init; } = [];
    /// <summary>ψ from the heat balance, less the 1D elements, on the model's own length basis.</summary>
    public double Psi { get; init; }
    public ConversionResult? Conversion { get; init; }
    public MouldCheck? MouldCheck { get; init; }
    public GroundResult? Ground { get; init; }
    public required FrsiLimits.Result Limits { get; init; }
    public bool SlabModelled { get; init; }
    public List<Leg> IntLegs { get; init; } = [];
    public List<Leg> ExtLegs { get; init; } = [];
    public List<Leg> Cuts { get; init; } = [];
    /// <summary>The U-factor tag is measured along the exterior faces, so ψ is external as it stands.</summary>
    public bool External => Input.Tag.Contains("ext", StringComparison.OrdinalIgnoreCase);
    /// <summary>The ψ the PHPP takes: external where converted, less the slab edge a door sill carries.</summary>
    public double PsiPhpp => (Conversion?.PsiE ?? Psi) - (Input.SlabEdge?.Psi ?? 0);
}

/// <summary>The conversion of the internal ψ to exterior dimensions (PHPP Areas conversion).</summary>
public sealed record ConversionResult(double DtTb, List<ConversionTerm> Terms, Dictionary<string, double?> Measured, double PsiE);

/// <summary>The THERM Ground file of a perimeter detail: its slab and ground tags and the block's size.</summary>
public sealed record GroundResult(UFactor? Slab, UFactor? GroundTag, double? BDash, double? WallM, double? RequiredM,
    double WidthM, double DepthM, double OutFromWallM, double? GroundLambda, ThmModel Model);

/// <summary>One consistency check of the report: whether it matches, and what was compared.</summary>
public sealed record Check(bool Matches, string Text);
