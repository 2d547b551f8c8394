using ThermReport.Core.Report;
using ThermReport.Core.Thm;
namespace ThermReport.Core.Project;
// The 2D work for one junction: its drawings and the last THERM results.
public sealed class DetailSetup
{
    public string TbKey { get; set; } = "";
    public string Folder { get; set; } = "";
    public Detail Detail { get; set; } = new();
    public List<DetailDrawing> Drawings { get; set; } = new();   // 2D cross-sections attached to this detail

    public Dictionary<string, double> LastSidePsi { get; set; } = new();   // per side ("Sill", "Head", "Jambs")
    public double? LastPsiExternal { get; set; }
    public double? LastPsiInternal { get; set; }
    // fRsi from the last solved drawings; side drawings keep the worst value
    public double? LastFrsi { get; set; }
    // last PDF produced for this junction
    public string? LastPdf { get; set; }
    public bool IncludeMoisture { get; set; }
    public double? LastMould { get; set; }
    public string? LastCataloguePdf { get; set; }
    public string? LastCatalogueMeta { get; set; }
    public string? CatalogueSubmission { get; set; }
    public DateTime? CatalogueSentAt { get; set; }

    /// <summary>
    /// Drawings without a psi leave every stored result untouched, including fRsi.
    /// </summary>
    public void TakeDrawingResults(DetailDrawing dr)
    {
        var psi = dr.Psi;
        if (psi is not { } v) return;
        // A side drawing fills the internal psi only when none is set, so a full-junction result
        // is never overwritten by a side check.
        if (dr.Side is { } side) { LastSidePsi[side] = v; LastPsiInternal ??= v; }
        else { LastPsiExternal = LastPsiInternal = v; }
        // A full-junction drawing replaces fRsi outright; side drawings keep the lower of old and
        // new, e.g. 0.78 then 0.72 leaves 0.72.
        if (dr.Frsi is { } fr) LastFrsi = LastFrsi is { } old ? (dr.Side is null ? fr : Math.Min(old, fr)) : fr; // head/sill/jambs → worst corner
    }
}
public sealed class DetailDrawing
{
    public string Name { get; set; } = "Drawing";
    public string Text { get; set; } = "";
    public string? Side { get; set; }        // "Sill"/"Head"/"Jambs": this drawing is a side check
    public double? L2D { get; set; }
    public double? Psi { get; set; }         // from this drawing's own THERM model
    public double? Frsi { get; set; }
    public double? MinSurfaceC { get; set; }
    public DateTime? SolvedAt { get; set; }

    public ThermReport.Core.Thm.ThermPackage.DetailResult? Therm { get; set; }
    public DateTime? ThermSolvedAt { get; set; }
    public string? ThermThm { get; set; }
    public string? ThermOfText { get; set; }
}
