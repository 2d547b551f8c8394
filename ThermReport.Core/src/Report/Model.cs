namespace ThermReport.Core.Report;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>The data model behind the report (input.json / detail.json).</summary>
public sealed class Detail
{
    /// <summary>
    /// These three start as empty strings, so a detail read from JSON that lacks them still yields
    /// a non-null Heading. An empty Number makes Heading fall back to Title alone.
    /// </summary>
    public string Project { get; set; } = "";
    public string Number { get; set; } = "";
    public string Title { get; set; } = "";

    /// <summary>"<see cref="Number"/> <see cref="Title"/>". When <see cref="Number"/> is already
    /// a prefix of the title the number is not repeated. Title only otherwise (reports that
    /// predate the Number field).</summary>
    [JsonIgnore]
    public string Heading => Number.Length > 0
        && !System.Text.RegularExpressions.Regex.IsMatch(Title,
               "^" + System.Text.RegularExpressions.Regex.Escape(Number) + @"\b")
        ? Number + " " + Title : Title;
    /// <summary>
    /// Date is kept as free text and printed as given; nothing here parses or checks its format.
    /// </summary>
    public string Date { get; set; } = "";
    public string Author { get; set; } = "";

    /// <summary>The firm that did the calcs. Null → the default firm name (see
    /// <see cref="CalculatedBy"/>); a set value overrides it.</summary>
    public string Organisation { get; set; }

    /// <summary>The calculating firm's name — the explicit <see cref="Organisation"/> when set,
    /// else the default firm name.</summary>
    public string CalculatedBy => Organisation ?? "Example Thermal Consultants";

    /// <summary>If set, every simulated length is recalculated at this bridge length (linear,
    /// in metres) — e.g. 2.8 m is the ceiling height between levels.</summary>
    public double? BridgeLength { get; set; }

    /// <summary>Build-wide FRSi limit (likely 0.710 or 0.660). May be overridden per calc via
    /// <see cref="Side.FrsiLimit"/>; null → no bullet.</summary>
    public double? FrsiLimit { get; set; }

    /// <summary>The project's PHPP file.</summary>
    [JsonIgnore]
    public string PhppFile { get; set; }

    /// <summary>Climate figures from the project's PHPP file.</summary>
    public ClimateLimits Climate { get; set; } = new();

    /// <summary>Catalogue provenance — set only on catalogue-builder details. Null → omitted.</summary>
    public CatalogueInfo? Catalogue { get; set; }

    /// <summary>Optional reference images rendered at the end of the detail under their own
    /// heading. Null/empty → no reference-images section.</summary>
    public System.Collections.Generic.List<ReferenceImage> ReferenceImages { get; set; } = [];

    /// <summary>One-dimensional elements that share a detail with the 2D calcs.</summary>
    public List<OneDElement> OneDElements { get; set; } = [];

    /// <summary>Every calc detail in the report.</summary>
    public List<Side> Sides { get; set; } = [];
}

/// <summary>The report's climate set.</summary>
public sealed class ClimateLimits
{
    /// <summary>The FRSi limit computed by PHPP.</summary>
    public double? PhppLimit { get; set; }
    /// <summary>The formula behind the limit, with eval'd numbers. Null → the formula isn't
    /// rendered (just the number).</summary>
    public string? PhppLimitSource { get; set; }
    /// <summary>
    /// Zone and FtFsBc are nullable so a PHPP file that lacks them round-trips as null instead of
    /// zero.
    /// </summary>
    public int? Zone { get; set; }
    public double? FtFsBc { get; set; }
}

/// <summary>A one-dimensional element listed with a detail.</summary>
public sealed class OneDElement
{
    /// <summary>
    /// Defaults to an empty string. The numeric fields below are not nullable, so any that are
    /// absent from the JSON load as zero.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>U-value [W/m²·K].</summary>
    public double U       { get; set; }
    /// <summary>Internal surface resistance [m²·K/W].</summary>
    public double Rsi     { get; set; }
    /// <summary>External surface resistance [m²·K/W].</summary>
    public double Rse     { get; set; }
    /// <summary>Construction thickness [mm].</summary>
    public double ThicknessMm { get; set; }
}

/// <summary>
/// One use of a 1D element on a calc detail: its U-value together with the length it applies over.
/// </summary>
public sealed class OneDUse
{
    /// <summary>
    /// Defaults to an empty string. It is held apart from the element list, so a use whose Name
    /// matches no OneDElement still loads.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>U-value in W/m²·K.</summary>
    public double U { get; set; }
    /// <summary>1D length (m).</summary>
    public double Length { get; set; }
}

// ── Calc-detail model ──

/// <summary>A calc detail and its simulated model files.</summary>
public sealed class Side
{
    /// <summary>
    /// Defaults to an empty string rather than null, so callers can take Length or format the name
    /// without a null check.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>The calc .thm file.</summary>
    public string CalcFile { get; set; } = "";
    /// <summary>The mould .thm paired with <see cref="CalcFile"/>.</summary>
    public string? MouldFile { get; set; }
    /// <summary>
    /// Defaults to "int" when the JSON omits the tag, so a side is never left with an empty tag.
    /// </summary>
    public string Tag { get; set; } = "int";

    /// <summary>
    /// A null value means the side carries no window component, which keeps it apart from a
    /// component of zero.
    /// </summary>
    public double? WindowComponent { get; set; }

    /// <summary>Frame width [mm].</summary>
    public double? FrameWidthMm { get; set; }
    /// <summary>Window material names.</summary>
    public List<string>? WindowMaterials { get; set; }
    /// <summary>PHPP Therm-row group (1–5). Null when the file has no Therm row.</summary>
    public int? PhppGroup { get; set; }
    /// <summary>Per-calc FRSi limit; null → no bullet.</summary>
    public double? FrsiLimit { get; set; }

    /// <summary>Attached-ground 2D inputs. Null when no ground file applies.</summary>
    public GroundInputs? Ground { get; set; }

    /// <summary>PHPP "Conversion of Thermal Transmittances" data. Null when the file could not
    /// be located — the side then omits the table.</summary>
    public PhppConversion? Conversion { get; set; }

    /// <summary>Optional slab-edge reference.</summary>
    public SlabEdgeRef? SlabEdge { get; set; }
    /// <summary>
    /// A plain bool that defaults to false when the JSON omits it, so older files read as on-slab.
    /// </summary>
    public bool NotOnSlab { get; set; }
    /// <summary>The PHPP ψ [W/(m·K)].</summary>
    public double? PhppPsi { get; set; }
    /// <summary>Where the PHPP ψ applies.</summary>
    public string? PhppWhere { get; set; }

    /// <summary>The detail's 1D uses.</summary>
    public List<OneDUse> OneD { get; set; } = [];

    /// <summary>The loaded calc model.</summary>
    [JsonIgnore]
    public ThermReport.Core.Thm.ThmModel? CalcModel { get; set; }

    /// <summary>The loaded mould model. Null → no mould file.</summary>
    [JsonIgnore]
    public ThermReport.Core.Thm.ThmModel? MouldModel { get; set; }

    /// <summary>1D lines drawn over the model, each with its label.</summary>
    [JsonIgnore]
    public List<(ThermReport.Core.Thm.Pt, ThermReport.Core.Thm.Pt, string)>? OneDLines { get; set; }
}

/// <summary>A slab-edge ψ reference.</summary>
public sealed class SlabEdgeRef
{
    /// <summary>
    /// Psi is not nullable, so a slab-edge reference without a value in the JSON loads as zero.
    /// </summary>
    public double Psi { get; set; }
    /// <summary>
    /// DetailKey is optional and may be null. Name defaults to an empty string.
    /// </summary>
    public string? DetailKey { get; set; }
    /// <summary>
    /// Never null, even when the JSON omits it.
    /// </summary>
    public string Name { get; set; } = "";
}

/// <summary>A detail's attached-ground 2D inputs.</summary>
public sealed class GroundInputs
{
    /// <summary>The ground .thm file.</summary>
    public string? ThermGroundFile { get; set; }
    /// <summary>Floor slab U [W/m²K].</summary>
    public double? SlabU { get; set; }
    /// <summary>Characteristic area [m²].</summary>
    public double? Area { get; set; }
    /// <summary>Perimeter [m].</summary>
    public double? Perimeter { get; set; }
    /// <summary>Wall thickness [mm].</summary>
    public double? WallThicknessMm { get; set; }
    /// <summary>Entered U-value and length.</summary>
    public double? EnteredU { get; set; }
    /// <summary>
    /// EnteredLength is paired with EnteredU above. Each is nullable on its own, so either may be
    /// missing independently.
    /// </summary>
    public double? EnteredLength { get; set; }
}

/// <summary>PHPP "Conversion of Thermal Transmittances" data for a side.</summary>
public sealed class PhppConversion
{
    /// <summary>Per-DT areas, in file order.</summary>
    public List<ConversionArea> Areas { get; set; } = [];

    /// <summary>The design ΔT.</summary>
    public double? DtTb { get; set; }
}

/// <summary>
/// One row of the conversion table. Rows keep the order of PhppConversion.Areas, which follows file
/// order.
/// </summary>
public sealed class ConversionArea
{
    /// <summary>
    /// Defaults to an empty string, so a row with no name renders blank rather than failing.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>True for the assembly's ground portion.</summary>
    public bool Ground { get; set; }
    /// <summary>
    /// Dd and DT stay null when the source row has no value, so a blank cell stays distinct from
    /// zero.
    /// </summary>
    public double? Dd { get; set; }
    public double? DT { get; set; }
    /// <summary>
    /// U is not nullable, so a row without a U loads as zero.
    /// </summary>
    public double U { get; set; }  // [W/m²K]
}

/// <summary>A pre-rendered PNG with a heading. "Title" is the heading above the image;
/// <c>Path</c> is either a bare file name or a full path.</summary>
public sealed class ReferenceImage
{
    /// <summary>
    /// Both default to empty strings. A Path that is only a file name still has to be resolved
    /// against some folder before the image is loaded.
    /// </summary>
    public string Title { get; set; } = "";
    public string Path { get; set; } = "";
}

/// <summary>Provenance of a catalogue-builder detail — carried in detail.json and rendered
/// on the cover page.</summary>
public sealed class CatalogueInfo
{
    /// <summary>The client the catalogue was prepared for. Null → no extra lines.</summary>
    public string? PreparedFor { get; set; }
}
