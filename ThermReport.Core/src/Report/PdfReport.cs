/*
 * Lays out a thermal bridge calculation report as a MigraDoc document and renders it to PDF,
 * either from a drawing solved in-process (WriteDrawn, WriteEngine/BuildEngine) or from side
 * results that were already analysed (Write, WriteJunctionSolved, Build). On the drawn path the
 * drawing and its two solves are first turned into model objects by AsThermModel/AsModel and
 * passed through Analysis; Build lays out the common pages, and further moisture, surface and
 * working pages are then appended to its last section. The thread-static _drawn and _drawnMould
 * are set only while a drawn report is built, and they switch wording through Src, the cover's
 * mould tile and the inputs page. Styles must run on each new Document before any helper that uses
 * the Note, Hdr or Cell styles.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using ThermReport.Core.Calc;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Thm;
using SkiaSharp;

namespace ThermReport.Core.Report;

public static partial class PdfReport
{
/// <summary>
/// Usable width in millimetres between the 13 mm left and right margins of an A4 page (210 − 2·13 =
/// 184). It is also the right tab stop of the header style and the width of full-width images and
/// banners, so it must change with the margins.
/// </summary>
const double ContentMm = 184;

/// <summary>
/// Every number is formatted with the invariant culture, so decimals print with a point whatever
/// the machine's locale.
/// </summary>
static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
/// <summary>
/// MigraDoc colours in its "0xAARRGGBB" string form; Hex turns SkiaSharp colours into the same form
/// so both kinds can be mixed.
/// </summary>
static readonly Color Navy = Color.Parse("0xFF12324A");
static readonly Color Grey = Color.Parse("0xFF5A6672");
static readonly Color Line = Color.Parse("0xFFC9D1D9");
static readonly Color HeadBg = Color.Parse("0xFFEEF2F6");
static readonly Color Green = Color.Parse("0xFF1A7F37");
static readonly Color Amber = Color.Parse("0xFFB35900");

/// <summary>True while a report built from the drawing's own solve is being laid out.</summary>
[ThreadStatic] static bool _drawn;

/// <summary>The highest mould index of any run the drawn report carries, for the cover.</summary>
[ThreadStatic] static double? _drawnMould;

/// <summary>The model in its THERM shape: any boundary condition above 10 °C is THERM's
/// "Interior", anything else its "Exterior"; adiabatic keeps its name.</summary>
public static ThmModel AsThermModel(DrawingDoc doc, HeatResult r,
                                    System.Func<Engine.Bc, Engine.Bc>? map = null)
{
    // AsModel supplies materials, polygons, outlines and the mesh. Its boundary segments are
    // cleared and rebuilt here because AsModel uses each condition's own name as its tag and
    // leaves adiabatic edges out, while this model needs the two temperature-based tags and keeps
    // adiabatic edges.
    var model = AsModel(doc, r);
    var V = doc.Net.V;
    // Each boundary edge comes as (key, a, b): a and b index the vertex list V, and the key
    // indexes BcOf, the mesh's InputEdges and tagOf below.
    var bcEdges = doc.BoundaryEdges();
    model.BcSegments.Clear();
    // Keyed by condition name, so each distinct condition is written once to BoundaryConditions
    // however many edges carry it. When map is given, the mapped condition is the one stored and
    // counted.
    var used = new Dictionary<string, Engine.Bc>();
    // Per-edge tag, kept for the surface-node pass at the end, which must select edges by the same
    // tag as their segments.
    var tagOf = new Dictionary<long, string>();
    double intLen = 0, extLen = 0;
    foreach (var (key, a, b) in bcEdges)
    {
        // An edge with no assigned condition passes BcOf's default value to BcNamed, which decides
        // what condition it stands for.
        var bc = DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(key));
        if (map is not null) bc = map(bc);      // mould run: interior surfaces at h 4
        used[bc.Name] = bc;
        // The 10 °C threshold splits the faces: a 20 °C condition is tagged Interior, 0 °C
        // Exterior, and exactly 10 °C Exterior. Adiabatic edges get an empty tag, so their length
        // joins neither total below.
        var tag = bc.Adiabatic ? "" : bc.TempC > 10 ? "Interior" : "Exterior";
        tagOf[key] = tag;
        model.BcSegments.Add(new BcSegment(bc.Adiabatic ? "Adiabatic" : bc.Name, tag,
            [new Pt(V[a].X, V[a].Y), new Pt(V[b].X, V[b].Y)]));
        // Lengths are in drawing millimetres; UFromFlow divides by 1000 to get metres.
        double len = Vec.Dist(V[a], V[b]);
        if (tag == "Interior") intLen += len; else if (tag == "Exterior") extLen += len;
    }
    // One boundary condition per distinct name used on the edges, with the film coefficient and
    // temperature taken from the condition.
    foreach (var bc in used.Values)
        model.BoundaryConditions.Add(new BoundaryCondition(bc.Adiabatic ? "Adiabatic" : bc.Name,
            0, bc.H, 0, bc.TempC, bc.TempC, "#000000"));

    // U-factor tags: the faces above 10 °C are one tag ("Interior"), the rest another ("Exterior"),
    // and the heat flow is the solve's own flow through the surfaces tagged that way.
    double hot = used.Values.Where(x => !x.Adiabatic && x.TempC > 10).Select(x => x.TempC).DefaultIfEmpty(20).Max();
    double cold = used.Values.Where(x => !x.Adiabatic && x.TempC <= 10).Select(x => x.TempC).DefaultIfEmpty(0).Min();
    double dT = hot - cold;
    // Only flows whose condition name was drawn on this model's edges are summed. A FlowByBc key
    // missing from used is ignored, so the heat flow matches the tagged surfaces exactly.
    var hotQ = r.FlowByBc.Where(kv => used.TryGetValue(kv.Key, out var b) && !b.Adiabatic && b.TempC > 10).Sum(kv => kv.Value);
    // The sum over the cold faces is negated. Flow leaving through them carries the opposite sign
    // to the flow entering the warm faces (BuildEngine shows a negative flow as "out"), so both
    // tags report a positive heat flow.
    var coldQ = -r.FlowByBc.Where(kv => used.TryGetValue(kv.Key, out var b) && !b.Adiabatic && b.TempC <= 10).Sum(kv => kv.Value);
    model.UFactors.Add(UFromFlow("Interior", hotQ, intLen));
    model.UFactors.Add(UFromFlow("Exterior", coldQ, extLen));

    // U = q / (dT · length in m). For example, q 8 W/m, dT 20 K and 1000 mm of tagged surface give
    // 8 / (20 · 1) = 0.4 W/m²K. The value is null when the tag has no length or dT isn't positive,
    // which avoids a division by zero. This local function captures dT, which is assigned before
    // the two calls above.
    UFactor UFromFlow(string tag, double q, double lenMm) => new(tag, q, dT, 0,
        new Dictionary<string, double> { ["total"] = lenMm },
        new Dictionary<string, double?> { ["total"] = lenMm > 0 && dT > 0 ? q / (dT * lenMm / 1000) : null });

    // For each tag, the mesh nodes lying on that tag's input edges are collected, with their
    // solved temperatures, as the tag's surface nodes.
    foreach (var tag in new[] { "Interior", "Exterior" })
    {
        // only the nodes on edges this tag's conditions were submitted on
        var segs = bcEdges.Where(e => tagOf[e.Item1] == tag && r.Mesh.InputEdges.ContainsKey(e.Item1)).Select(e => r.Mesh.InputEdges[e.Item1]).ToHashSet();
        // A set, so a node shared by two triangle sides or two edges is listed once.
        var nodes = new HashSet<int>();
        // Every side of every triangle is tested. A side counts when OnInputEdge maps its node
        // pair to an input segment that belongs to this tag's edges.
        foreach (var t in r.Mesh.Tri)
            for (int i = 0; i < 3; i++)
            {
                // (i + 1) % 3 wraps the last side back to the first vertex, giving sides 0–1, 1–2
                // and 2–0.
                int u = t[i], v = t[(i + 1) % 3];
                if (r.Mesh.OnInputEdge.TryGetValue(TriMesh.Key(u, v), out var seg) && segs.Contains(seg)) { nodes.Add(u); nodes.Add(v); }
            }
        // Nodes without a solved temperature (index beyond T) are dropped. Node numbers are
        // shifted to 1-based to match the mesh numbering AsModel writes (i + 1).
        model.SurfaceNodes[tag] = nodes.Where(i => i < r.T.Length).Select(i => new SurfaceNode(i + 1, r.Mesh.P[i].X, r.Mesh.P[i].Y, r.T[i])).ToList();
    }
    return model;
}

/// <summary>The fRsi run's boundary conditions: every conditioned interior surface at the mould
/// condition, everything else as drawn.</summary>
public static Engine.Bc MouldBc(Engine.Bc b) =>
    b.Adiabatic || !(b.TempC > 10) ? b : Engine.Bc.InteriorMould;

/// <summary>
/// The 2D run r gives L2D and ψ, and rMould, tagged with MouldBc-mapped conditions, gives fRsi.
/// Both become one "2D model" side, which Analysis.Analyse turns into side results. Build then lays
/// out the common pages with _drawn set, and the comparison, moisture, surface and working pages
/// are appended before rendering.
/// </summary>
public static void WriteDrawn(DrawingDoc doc, HeatResult r, HeatResult rMould, EngineReportInfo info,
                              string pdfPath, ClimateLimits? climate = null, double? bridgeLength = null,
                              string author = "", string? organisation = null, double? frsiLimit = null,
                              string? phppFile = null)
{
    // Fonts.Install runs before any rendering so the style's font can be resolved.
    Fonts.Install();
    // The DXF path is used when there is one, otherwise the drawing's own file. Without a title
    // the file name is used with ".junction.json" removed, so "eave.junction.json" gives "eave".
    var name = doc.DxfPath.Length > 0 ? doc.DxfPath : doc.DocPath;
    var detail = info.Title.Length > 0 ? info.Title
        : Path.GetFileNameWithoutExtension(name.Replace(".junction.json", ""));
    // Optional arguments fall back here: no organisation gives an empty string, and no climate
    // gives a default ClimateLimits.
    var d = new Detail { Project = info.Project, Title = detail, Date = info.Date, Author = author, Organisation = organisation ?? "",
                         BridgeLength = bridgeLength, Climate = climate ?? new ClimateLimits(), FrsiLimit = frsiLimit, PhppFile = phppFile };
    d.Sides.Add(new Side
    {
        Name = "2D model", CalcFile = name, Tag = "int",
        CalcModel  = AsThermModel(doc, r),
        MouldModel = AsThermModel(doc, rMould, MouldBc),
        OneD = info.OneD.Select(f => new OneDUse { Name = f.Name, U = f.U, Length = f.LengthMm / 1000 }).ToList(),
        // a 1D element's longest drawn segment carries its label
        OneDLines = info.OneD.Where(f => f.Segs is { Count: > 0 })
            .Select(f => { var s = f.Segs!.MaxBy(x => Math.Abs(x[2] - x[0]) + Math.Abs(x[3] - x[1]))!;
                // Each segment is read as [x0, y0, x1, y1]. The longest is chosen by |dx| + |dy|,
                // and the label reads for example "1D Wall: 1200" for a 1200 mm element.
                return (new Pt(s[0], s[1]), new Pt(s[2], s[3]), $"1D {f.Name}: {f.LengthMm:0}"); }).ToList()
    });

    // Analysis runs before _drawn is set; only Build and the page helpers read the flag.
    var sides = Analysis.Analyse(d);

    // Set before Build because Src, Cover, SideMould, Inputs and MoisturePages read it. The
    // finally below resets both fields even when layout, rendering or saving throws, so a later
    // report on this thread gets the file-based wording.
    _drawn = true;
    // the cover's tile shows the highest mould index any of the report's runs reached
    var moulds = new List<double>();
    // Up to four sources are collected: the 2D junction run, the highest of the 1D runs, the
    // surface check's worst point and a study figure. With none of them the value is null and the
    // cover tile shows a dash.
    if (info.Moisture is { } jm) moulds.Add(jm.Summary.HighestMould);
    if (info.OneDMoisture is { Runs.Count: > 0 } q) moulds.Add(q.Runs.Max(x => x.HighestMould));
    if (info.Surface?.Worst is { } worst) moulds.Add(worst.MaxMould);
    if (info.StudyMould is { } sw) moulds.Add(sw);
    _drawnMould = moulds.Count > 0 ? moulds.Max() : null;
    try
    {
        // No moisture list is passed, so Build writes no 1D moisture pages itself. They are
        // appended below after the 1D/2D comparison and the 2D page, keeping the order comparison,
        // 2D, 1D, surface, working.
        var doc2 = Build(d, sides, null, null);
        // Build creates a single section, so everything added to LastSection follows its pages in
        // the same page flow.
        var sec = doc2.LastSection;
        // The comparison page needs at least one of the two moisture runs. With only one of them
        // it still lists the other as not run.
        if (info.OneDMoisture is { Runs.Count: > 0 } || info.Moisture is not null)
            Compare1D2D(sec, info);
        if (info.Moisture is { } mr)
            MoisturePage(sec, AsModel(doc, r), mr, info.MoistureSettings);
        if (info.OneDMoisture is { Runs.Count: > 0 } runs)
            MoisturePages(sec, runs.Runs, info.MoistureSettings);
        if (info.Surface is { } sm)
            SurfacePage(sec, sm);
        Working(sec, doc, r, info);
        // The document is rendered first; the PDF's title and author are then set on the rendered
        // PdfDocument before saving.
        var renderer = new PdfDocumentRenderer { Document = doc2 };
        renderer.RenderDocument();
        renderer.PdfDocument.Info.Title = d.Heading;
        // The author falls back to the author argument when no calculated-by name is set.
        renderer.PdfDocument.Info.Author = d.CalculatedBy.Length > 0 ? d.CalculatedBy : d.Author;
        renderer.PdfDocument.Save(pdfPath);
    }
    finally { _drawn = false; _drawnMould = null; }
}

/// <summary>The build-ups' 1D runs against the junction's 2D run, worst first.</summary>
static void Compare1D2D(Section sec, EngineReportInfo info)
{
    sec.AddPageBreak();
    sec.AddParagraph("Moisture: the build-ups (1D) and the junction (2D)", "Heading2");
    Note(sec, "The same NCC set-up both ways (weather, indoor air, start moisture, VTT mould index). 1D runs each build-up on its own, as most hygrothermal tools do; 2D runs the whole junction, where heat and moisture move around corners, plates and studs. The difference between the 2D result and the worst build-up is what the junction itself adds.");
    // rows and moulds are parallel lists. Entry i of moulds colours row i + 1 of the table,
    // because Tbl adds the header as row 0. A null entry means that row is left uncoloured.
    var rows = new List<string[]>();
    var moulds = new List<double?>();
    if (info.OneDMoisture is { } set)
    {
        // The 1D runs come worst first, followed by the assemblies that were not run, each with a
        // null mould entry.
        foreach (var run in set.Runs.OrderByDescending(x => x.HighestMould))
        {
            rows.Add([RunLabel(run), "1D", run.HighestAt, run.HighestMould.ToString("0.00", Inv)]);
            moulds.Add(run.HighestMould);
        }
        foreach (var notRun in set.NotRun)
        {
            rows.Add([notRun, "1D", "not run", ""]);
            moulds.Add(null);
        }
    }
    var jm = info.Moisture;
    if (jm is not null)
    {
        var sum = jm.Summary;
        // A summary with no faces has no mould-sensitive material. The row then shows text instead
        // of an index and stays uncoloured.
        bool none = sum.Faces.Count == 0;
        rows.Add(["The whole junction" + (jm.Quick ? " (quick run, screening)" : ""), "2D",
                  none ? "no timber or insulation" : sum.HighestAt,
                  none ? "" : sum.HighestMould.ToString("0.00", Inv)]);
        moulds.Add(none ? null : sum.HighestMould);
    }
    else
    {
        rows.Add(["The whole junction", "2D", "not run yet", ""]);
        moulds.Add(null);
    }
    // The column widths add up to 178 mm, inside the 184 mm content width.
    var table = Tbl(sec, [("Run", 70, false), ("Method", 16, false), ("Highest at", 66, false), ("Mould index", 26, true)], rows);
    for (int i = 0; i < moulds.Count; i++)
    {
        // Rows without an index (not run, or nothing to assess) keep the table's own shading.
        if (moulds[i] is not { } m) continue;
        var (bg, fg) = MouldColour(m);
        table.Rows[i + 1].Cells[3].Shading.Color = bg;
        table.Rows[i + 1].Cells[3].Format.Font.Color = fg;
    }
    // The closing sentence needs both a 2D result with faces and at least one 1D run. For example,
    // 2D 2.40 against a worst 1D of 1.90 reads "adds 0.50". 2D 1.50 against 1.90 reads "is below
    // the worst build-up by 0.40" and adds the note explaining why.
    if (jm?.Summary?.Faces is { Count: > 0 } && info.OneDMoisture is { Runs.Count: > 0 } oneD)
    {
        double worst1D = oneD.Runs.Max(x => x.HighestMould);
        double twoD = jm.Summary.HighestMould;
        var p = sec.AddParagraph($"The junction (2D) {(twoD >= worst1D ? "adds" : "is below the worst build-up by")} {Math.Abs(twoD - worst1D).ToString("0.00", Inv)} " +
                                 $"(2D {twoD.ToString("0.00", Inv)} against the worst build-up's {worst1D.ToString("0.00", Inv)} in 1D)." +
                                 (jm.Quick ? " The 2D figure is the quick run's: the full run may differ." : ""));
        p.Format.Font.Bold = true;
        p.Format.SpaceBefore = 4;
        if (twoD < worst1D)
            Note(sec, "A 1D run can read higher than the junction: in 1D the build-up has no sideways paths for heat and drying, and its 1 % rain leak sits on its outermost layer. Read both with the detail in front of you.");
    }
}

/// <summary>The interior surface check: each surface point's temperature factor from the fRsi run,
/// taken through the weather hour by hour with the VTT mould index.</summary>
static void SurfacePage(Section sec, Moisture.SurfaceMouldResult sm)
{
    sec.AddPageBreak();
    sec.AddParagraph("Surface check (interior surfaces, hour by hour)", "Heading2");
    Note(sec, $"{sm.Weather}, {sm.Years} year(s), indoor {sm.Indoor}. Each interior surface point's temperature factor f comes from the fRsi run (Rsi 0.25); " +
              "for every hour θs = θe + f·(θi − θe) and RH = p_i / psat(θs), and the VTT mould index (ASHRAE 160 / DA07 form) runs through the hours in order. Interior surfaces only: mould inside the build-up is the 2D moisture run's.");
    // Without a worst point the material table, highest-point note and scale are left out, but the
    // notes and the hours chart are still written.
    var worst = sm.Worst;
    if (worst is not null)
    {
        // One row per material, combining the point with the highest mould index and the lowest f
        // among that material's points, which may be two different points. Rows are ordered worst
        // first, and the colouring loop below relies on that same list order for table row i + 1.
        var perMaterial = sm.Points.GroupBy(p => p.Material)
            .Select(g => (Point: g.MaxBy(p => p.MaxMould)!, MinF: g.Min(p => p.F)))
            .OrderByDescending(x => x.Point.MaxMould)
            .ToList();
        var table = Tbl(sec, [("Surface material", 60, false), ("Class", 30, false), ("Lowest f", 20, true), ("RH max", 18, true), ("h > 80 %", 20, true), ("Mould index", 36, true)],
            perMaterial.Select(x => new[] { x.Point.Material, x.Point.Class.Replace('_', ' '), F(x.MinF, 3), x.Point.MaxRh.ToString("P0", Inv),
                                            x.Point.HoursOver80.ToString(Inv), x.Point.MaxMould.ToString("0.00", Inv) }));
        for (int i = 0; i < perMaterial.Count; i++)
        {
            var (bg, fg) = MouldColour(perMaterial[i].Point.MaxMould);
            table.Rows[i + 1].Cells[5].Shading.Color = bg;
            table.Rows[i + 1].Cells[5].Format.Font.Color = fg;
        }
        Note(sec, $"Highest: {worst.MaxMould:0.00} ({MouldBand(worst.MaxMould)}) on {worst.Material} at ({worst.At.X:0}, {worst.At.Y:0}) mm.");
        Img(sec, Render.MouldScale(worst.MaxMould, 640f, 64f), 120, 13);
    }
    foreach (var note in sm.Notes)
        Note(sec, note);
    sec.AddParagraph("Hours of the weather year per 0.1 °C of outdoor temperature", "Heading3");
    // Hours per 0.1 °C band, drawn full width and at most 60 mm tall.
    Img(sec, Render.HoursChart(sm.BandStart, sm.HoursPerBand, 720f, 220f), ContentMm, 60);
    if (sm.Table.Count > 0)
    {
        sec.AddParagraph("At the coldest surface point, per °C of outdoor temperature", "Heading3");
        // Each Table entry holds, per the column headings, θe, hours, θi, p_i, θs and RH. Entries
        // are grouped into 1 °C bands by floor, so −2.3 and −2.8 °C both fall in "-3 to -2". Means
        // are weighted by hours: 3 h at θi 20 and 1 h at 22 give (60 + 22) / 4 = 20.5. RH is the
        // band's maximum, not a mean.
        var rows = sm.Table.GroupBy(x => Math.Floor(x.Item1)).Select(g =>
        {
            int hours = g.Sum(x => x.Item2);
            double thetaI = g.Sum(x => x.Item3 * x.Item2) / hours;
            double pI = g.Sum(x => x.Item4 * x.Item2) / hours;
            double thetaS = g.Sum(x => x.Item5 * x.Item2) / hours;
            double rhMax = g.Max(x => x.Item6);
            return new[] { $"{g.Key:0} to {g.Key + 1:0}", hours.ToString(Inv), thetaI.ToString("0.0", Inv), pI.ToString("0", Inv),
                           thetaS.ToString("0.0", Inv), rhMax.ToString("P0", Inv) };
        });
        Tbl(sec, [("θe (°C)", 26, false), ("Hours", 20, true), ("θi mean (°C)", 26, true), ("p_i mean (Pa)", 28, true), ("θs (°C)", 22, true), ("RH max", 22, true)], rows);
    }
}

/// <summary>The solver's own explanation of how the results were reached, at the end of the report.</summary>
static void Working(Section sec, DrawingDoc doc, HeatResult r, EngineReportInfo info)
{
    // Same closing pages as BuildEngine's, but the heading keeps with the next paragraph and has
    // extra space above it, because here it follows other pages without a page break.
    var head = sec.AddParagraph("How it's calculated", "Heading2");
    head.Format.SpaceBefore = Unit.FromPoint(16);
    head.Format.KeepWithNext = true;
    // Explain.Build yields (title, body) pairs. The body is split into lines, and a line that
    // began with two spaces is trimmed and indented 6 mm so its nesting survives the trim.
    foreach (var (title, body) in Explain.Build(doc, r))
    {
        sec.AddParagraph(title, "Heading3");
        foreach (var line in body.Split('\n'))
        {
            var p = sec.AddParagraph(line.TrimStart());
            p.Format.Font.Size = 8.5;
            p.Format.SpaceAfter = 2;
            if (line.StartsWith("  "))
                p.Format.LeftIndent = Unit.FromMillimeter(6);
        }
    }
    // The ψ sentence is added only when 1D elements were entered, since only then does the 2D page
    // give ψ.
    if (info.OneD.Count > 0)
        Note(sec, "Section 6's note about ψ is answered on the 2D page: the 1D elements entered give ψ = L2D − Σ U·l.");
    var last = sec.AddParagraph("Every result in this report must be checked by a competent professional before it is relied on.");
    last.Format.SpaceBefore = 8;
    last.Format.Font.Bold = true;
}

/// <summary>The drawing and its solve as a THERM-shaped model: materials, region polygons,
/// material outlines, boundary segments and the solved mesh.</summary>
public static ThmModel AsModel(DrawingDoc doc, HeatResult r)
{
    // The model's file is the DXF path when there is one, otherwise the drawing's own file;
    // gravity is copied from the drawing.
    var model = new ThmModel { File = doc.DxfPath.Length > 0 ? doc.DxfPath : doc.DocPath, Gravity = doc.Gravity };
    var V = doc.Net.V;
    // One material entry per distinct material name in the solved regions. A name Materials.Find
    // doesn't know gets conductivity 0 and a fixed fallback colour. Both emissivities are 0.9.
    foreach (var name in doc.LastRegions.Select(i => doc.Material[i]).Distinct())
    {
        var m = Materials.Find(name);
        model.Materials.Add(new Thm.Material(name, m?.Lambda ?? 0, 0.9, 0.9, m?.Colour ?? "#CCCCCC"));
    }
    // One polygon per solved region, from its outer loop only and with no cavity.
    foreach (int i in doc.LastRegions)
        model.Polygons.Add(new MaterialPolygon(doc.Material[i],
            doc.Net.Regions[i].Outer.Select(v => new Pt(V[v].X, V[v].Y)).ToList(), (Cavity?)null));

    // an edge is an outline where it bounds one region only or regions of different materials
    var owners = new Dictionary<(int, int), List<string>>();
    // Every outer-loop edge of every region records that region's material. The key is normalised
    // to (low, high) so the same edge, walked in opposite directions by two neighbouring regions,
    // lands in one entry.
    foreach (int i in doc.LastRegions)
    {
        var outer = doc.Net.Regions[i].Outer;
        for (int n = 0; n < outer.Count; n++)
        {
            // The modulo closes the loop, pairing the last vertex with the first.
            int a = outer[n], b = outer[(n + 1) % outer.Count];
            var key = a < b ? (a, b) : (b, a);
            if (!owners.TryGetValue(key, out var list))
                owners[key] = list = new List<string>();
            list.Add(doc.Material[i]);
        }
    }
    // An edge used by one region is an outer outline, and an edge between two materials is a
    // material boundary. An edge shared by two regions of the same material is dropped. For
    // example, [Timber, Timber] is omitted, while [Timber, Steel] and [Timber] are kept.
    model.Outlines = owners.Where(kv => kv.Value.Count == 1 || kv.Value.Distinct().Count() > 1)
        .Select(kv => (new Pt(V[kv.Key.Item1].X, V[kv.Key.Item1].Y), new Pt(V[kv.Key.Item2].X, V[kv.Key.Item2].Y)))
        .ToList();

    // Unlike AsThermModel, adiabatic edges are left out and each condition's name also serves as
    // its tag.
    foreach (var (key, a, b) in doc.BoundaryEdges())
    {
        var bc = DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(key));
        if (!bc.Adiabatic)
            model.BcSegments.Add(new BcSegment(bc.Name, bc.Name, [new Pt(V[a].X, V[a].Y), new Pt(V[b].X, V[b].Y)]));
    }

    // Nodes are numbered from 1, and only those with a solved temperature are written. Triangle
    // indices are shifted by 1 to refer to these numbers.
    var mesh = new Thm.Mesh();
    for (int i = 0; i < r.Mesh.P.Count && i < r.T.Length; i++)
        mesh.Nodes[i + 1] = (r.Mesh.P[i].X, r.Mesh.P[i].Y, r.T[i]);
    foreach (var t in r.Mesh.Tri)
        mesh.Elements.Add(t.Select(x => x + 1).ToArray());
    model.Mesh = mesh;
    return model;
}

/// <summary>
/// Renders the solver-only report from BuildEngine. Neither Analysis nor _drawn is involved, so
/// none of the shared pages from Build appear.
/// </summary>
public static void WriteEngine(DrawingDoc doc, HeatResult r, EngineReportInfo info, string pdfPath)
{
    Fonts.Install();
    var document = BuildEngine(doc, r, info);
    var renderer = new PdfDocumentRenderer { Document = document };
    renderer.RenderDocument();
    renderer.PdfDocument.Info.Title = info.Title;
    renderer.PdfDocument.Info.Author = info.CalculatedBy;
    renderer.PdfDocument.Save(pdfPath);
}

/// <summary>Heat flow, θi, θe, L2D, fRsi, ψ (when 1D elements are given) and Σ U·l from a solve.</summary>
public static (double flowW, double thetaI, double thetaE, double l2DWmK, double frsi, double? psiWmK, double sumULWmK) EngineNumbers(HeatResult r, IReadOnlyList<FlankElement> oneD)
{
    // Conditions are taken from the names in the solve's flow results and split at the same 10 °C
    // threshold as AsThermModel, with 20 and 0 °C as fallbacks when a side has none.
    var bcs = r.FlowByBc.Keys.Select(n => DrawingDoc.BcNamed(n)).ToList();
    double thetaI = bcs.Where(b => b.TempC > 10).Select(b => b.TempC).DefaultIfEmpty(20).Max();
    double thetaE = bcs.Where(b => b.TempC <= 10).Select(b => b.TempC).DefaultIfEmpty(0).Min();
    // Φ is the sum of the flows through every condition above 10 °C.
    double flow = r.FlowByBc.Where(kv => DrawingDoc.BcNamed(kv.Key).TempC > 10).Sum(kv => kv.Value);
    // L2D = Φ / (θi − θe). For example, 9 W/m at 20 / 0 °C gives 0.45 W/(m·K).
    double l2d = flow / (thetaI - thetaE);
    // 1D lengths are in millimetres: U 0.2 W/m²K over 1200 mm adds 0.24 W/(m·K).
    double sumUl = oneD.Sum(e => e.U * e.LengthMm / 1000);
    // For example, a coldest interior surface at 15 °C with θi 20 and θe 0 gives (15 − 0) / (20 −
    // 0) = 0.75.
    double frsi = (r.MinInteriorT - thetaE) / (thetaI - thetaE);
    // ψ exists only when 1D elements were given: 0.45 − 0.24 = 0.21 W/(m·K). Otherwise it is null
    // and the report explains why.
    double? psi = oneD.Count > 0 ? l2d - sumUl : null;
    return (flow, thetaI, thetaE, l2d, frsi, psi, sumUl);
}

/// <summary>The 2D moisture run of the whole junction.</summary>
static void MoisturePage(Section sec, ThmModel model, Moisture.JunctionMoistureResult mr, Moisture.MoistureSettings? ms)
{
    var sum = mr.Summary;
    sec.AddPageBreak();
    sec.AddParagraph(mr.Quick ? "Moisture (2D, whole junction) — quick run, screening" : "Moisture (2D, whole junction)", "Heading2");
    // A quick run adds a bold screening warning. The estimated minutes print as "?" when the
    // result carries no estimate.
    if (mr.Quick)
    {
        var minutes = mr.FullMinutesEstimate?.ToString("0", Inv) ?? "?";
        var quick = sec.AddParagraph($"Screening only: one year of weather on a coarser mesh. The full run ({mr.FullYears} years, full mesh) has not been done yet " +
                                     $"(about {minutes} minutes on the computer that ran this); it replaces this page when it is. " +
                                     "Mould inside the build-up can still rise in later years, so treat these values as indicative.");
        quick.Format.Font.Color = Amber;
        quick.Format.Font.Bold = true;
        quick.Format.SpaceAfter = 6;
    }
    // A summary without faces has no timber or insulation, so the page reports water contents only
    // and skips the map, scale and face table.
    var head = sec.AddParagraph(sum.Faces.Count != 0
        ? "Highest mould index: " + sum.HighestMould.ToString("0.00", Inv) + " at " + sum.HighestAt
        : "No timber or insulation in the section: water contents only.");
    head.Format.Font.Bold = true;
    if (sum.Faces.Count > 0)
    {
        // The heading takes the colour of the band for max(index, 0.5), so an index of 0 is
        // coloured as 0.5.
        head.Format.Font.Color = Color.Parse(Hex(Render.MouldColour(Math.Max(sum.HighestMould, 0.5))));
        Img(sec, Render.MouldScale(sum.HighestMould, 640f, 64f), 130, 14);
    }
    if (sum.StillRising is { } rising)
    {
        var p = sec.AddParagraph(rising);
        p.Format.Font.Color = Amber;
        p.Format.SpaceAfter = 4;
    }
    if (sum.Faces.Count > 0)
    {
        // the worst point is written as "... (x, y) mm" at the end of HighestAt
        (double, double)? worstAt = null;
        // The coordinates are read back from the text. For example, "timber (123.4, 56) mm" gives
        // "123.4, 56) mm" after the last '(', then "123.4, 56" after the replace, split into two
        // numbers. Float style allows the space before the second number. If either number fails
        // to parse, worstAt stays null.
        int open = sum.HighestAt.LastIndexOf('(');
        if (open >= 0)
        {
            var parts = sum.HighestAt.Substring(open + 1).Replace(") mm", "").Split(',');
            if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, Inv, out var x)
                                  && double.TryParse(parts[1], NumberStyles.Float, Inv, out var y))
                worstAt = (x, y);
        }
        // The map is drawn from the run's points, triangles and per-node maximum mould index, with
        // the worst point when it was found.
        Img(sec, Render.MouldMapView(model, mr.Points.Select(p => (p.X, p.Y)).ToList(), mr.Triangles, mr.NodeMaxMould, worstAt, 760, 560), ContentMm, 120);
        Note(sec, "Highest mould index reached at each point of timber and insulation over the run (0 none, 1 microscopic, 3 visible growth, 6 heavy). Other materials pale. Circled: the highest.", true);
        Tbl(sec, [("Material", 44, false), ("Worst point", 40, false), ("Class", 30, false), ("Max mould", 18, true), ("RH mean", 17, true), ("RH max", 17, true), ("h > 80 %", 18, true)],
            sum.Faces.Select(f => new[] { f.Layer, f.Side.Replace("worst point ", ""), f.SensitivityClass.Replace('_', ' '), F(f.MaxMould, 2),
                                          f.RhMeanLastYear.ToString("P0", Inv), f.RhMaxLastYear.ToString("P0", Inv), f.HoursOver80LastYear.ToString(Inv) }));
        Note(sec, "RH figures: the last year of the run, at each material's worst point.");
    }
    // The first start-of-year value is followed by every end-of-year value. Start values [1.2,
    // 1.1] with end values [1.1, 1.05] print "1.200 → 1.100 → 1.050".
    var water = sum.WaterStartOfYear.Take(1).Concat(sum.WaterEndOfYear).Select(x => x.ToString("0.000", Inv));
    Note(sec, "Water in the section (kg per m run), start and end of each year: " + string.Join(" → ", water) + ".");

    sec.AddParagraph("Set-up", "Heading3");
    // The set-up lines; the run line is an empty string when there are no settings, and the filter
    // below skips it.
    string[] lines =
    [
        $"Weather: {sum.Weather}{(sum.WeatherHasRain ? "" : " (no rainfall in the file: driving rain is zero)")}; wall faces {sum.Azimuth:0}° from north; driving rain {sum.AnnualDrivingRain:0.#} kg/m² a year"
            + (ms == null ? "." : $" (exposure {ms.Exposure}, height {ms.HeightM:0.#} m, deposition factor {ms.Fd:0.##})."),
        "Indoor: " + sum.Indoor + ".",
        ms != null
            ? $"Run: {ms.Years} year{(ms.Years == 1 ? "" : "s")} "
              + (sum.StepHours > 1 ? $"in {sum.StepHours}-hour steps (the mould index hour by hour, interpolated)" : "hour by hour")
              + $", starting with {ms.StartText}; {mr.Nodes:N0} points."
            : "",
        "Materials: " + string.Join("; ", sum.BuildUp) + ". Metals, glass, plastics and seals are vapour-tight.",
        "Method: 2D coupled heat and moisture (Künzel's equations, as EN 15026; the model passes the EN 15026:2023 Annex B benchmark (48 of 48 points, at 1-hour steps, against its reference values as published by Better Building))"
            + (sum.StepHours > 1 ? $"; this run used {sum.StepHours}-hour steps, 1 h when humid. Tested against 1-hour steps: a timber-clad wall (1D) in Perth, Melbourne and Launceston within 3 %; a timber eave (2D) in Perth over 4 years within 0.1 %." : "")
            + ", surface coefficients from Rsi 0.13 / Rse 0.04, vapour transfer 7×10⁻⁹ × h, driving rain (ASHRAE 160) offered to the exterior surfaces — porous ones absorb it, tight ones shed it. No solar gain and no 1 % leak behind cladding in this version.",
        "Mould index: VTT model as ASHRAE 160 Addendum e (the NCC F8V1/H4V5 route via AIRAH DA07), followed at every point of a mould-sensitive material.",
    ];
    foreach (var line in lines.Where(l => l.Length > 0))
    {
        var p = sec.AddParagraph(line);
        p.Format.Font.Size = 8.5;
        p.Format.SpaceAfter = 2;
    }
    foreach (var note in sum.Notes)
        Note(sec, "Note: " + note);
}

/// <summary>The report for a drawing solved with the Junction solver alone.</summary>
public static Document BuildEngine(DrawingDoc doc, HeatResult r, EngineReportInfo info)
{
    var document = new Document();
    Styles(document);
    var sec = document.AddSection();
    // Same page set-up as Build: A4 with 13 mm side margins, leaving the 184 mm that ContentMm and
    // the header tab stop assume.
    sec.PageSetup = document.DefaultPageSetup.Clone();
    sec.PageSetup.PageFormat = PageFormat.A4;
    sec.PageSetup.TopMargin = Unit.FromMillimeter(20);
    sec.PageSetup.BottomMargin = Unit.FromMillimeter(16);
    sec.PageSetup.LeftMargin = sec.PageSetup.RightMargin = Unit.FromMillimeter(13);
    sec.PageSetup.HeaderDistance = Unit.FromMillimeter(8);
    sec.PageSetup.FooterDistance = Unit.FromMillimeter(8);
    // Without a title, the DXF file name is used, or else the drawing file with ".junction.json"
    // removed.
    var title = info.Title.Length > 0 ? info.Title
        : Path.GetFileNameWithoutExtension(doc.DxfPath.Length > 0 ? doc.DxfPath : doc.DocPath.Replace(".junction.json", ""));

    // The header holds the project and title, then a tab to the Hdr style's right-aligned stop for
    // the method and date.
    var header = sec.Headers.Primary.AddParagraph();
    header.Style = "Hdr";
    header.AddText(info.Project.Length > 0 ? info.Project + " | " + title : title);
    header.AddTab();
    header.AddText("Thermal bridge calculation (Junction solver) · " + info.Date);
    // The footer uses the header style without its bottom rule. The page and page-count fields are
    // filled in when the document is rendered.
    var footer = sec.Footers.Primary.AddParagraph();
    footer.Style = "Hdr";
    footer.Format.Borders.Bottom.Visible = false;
    if (info.CalculatedBy.Length > 0)
        footer.AddText("Calculated by " + info.CalculatedBy);
    footer.AddTab();
    footer.AddText("Page ");
    footer.AddPageField();
    footer.AddText(" of ");
    footer.AddNumPagesField();

    // All headline numbers come from EngineNumbers, so the table, equation and notes below agree.
    var (flow, thetaI, thetaE, l2d, frsi, psi, sumUl) = EngineNumbers(r, info.OneD);
    var model = AsModel(doc, r);
    sec.AddParagraph(title, "Heading1");
    if (info.Project.Length > 0)
        sec.AddParagraph(info.Project);
    Note(sec, "Solved with the Junction solver (LANVITOR Junction's own mesher and solver), " + info.Date + ". Values are stated as calculated; the PHPP and the designer decide what they mean for the project.");
    // An unconverged solve gets a bold warning with the last refinement's change in heat flow as a
    // percentage.
    if (!r.Converged)
    {
        var warn = sec.AddParagraph("NOT SETTLED: the heat flow still changed by " + r.LastChange.ToString("P1", Inv) + " on the last mesh refinement. Treat the values below as approximate.");
        warn.Format.Font.Bold = true;
        warn.Format.Font.Color = Amber;
        warn.Format.SpaceAfter = 4;
    }

    // The results table rows; the Σ U·l and ψ rows are added only when ψ exists.
    var results = new List<string[]>
    {
        new[] { "Heat flow through the interior surfaces Φ", F(flow, 4) + " W/m" },
        new[] { "Temperatures θi / θe", F(thetaI, 0) + " / " + F(thetaE, 0) + " °C" },
        new[] { "L2D = Φ / (θi − θe)", F(l2d, 4) + " W/(m·K)" },
    };
    if (psi is { } p)
    {
        results.Add(["Σ U·l of the 1D elements", F(sumUl, 4) + " W/(m·K)"]);
        results.Add(["ψ = L2D − Σ U·l", F(p, 4) + " W/(m·K)"]);
    }
    results.Add(["Lowest interior surface temperature θsi,min", F(r.MinInteriorT, 2) + " °C"]);
    results.Add(["fRsi = (θsi,min − θe) / (θi − θe)", F(frsi, 3)]);
    Tbl(sec, [("Result", 120, false), ("Value", 64, true)], results);
    // Without 1D elements, the note explains how ψ would follow.
    if (!psi.HasValue)
        Note(sec, "No 1D elements were entered, so ψ isn't calculated: ψ = L2D − Σ Ui·li once the flanking elements' U-values and lengths are known.");

    sec.AddParagraph("Model", "Heading2");
    Img(sec, Render.Overview(model, 900, true, 560, null, null), ContentMm, 130);
    // The legend shows one coloured dash and tag name per entry, centred under the model image.
    var legend = Render.TagLegend(model);
    if (legend.Count > 0)
    {
        var lp = sec.AddParagraph();
        lp.Style = "Note";
        lp.Format.Alignment = ParagraphAlignment.Center;
        foreach (var (colour, tag) in legend)
        {
            var dash = lp.AddFormattedText("——— ");
            dash.Color = Color.Parse(Hex(colour));
            dash.Bold = true;
            lp.AddText(tag + "    ");
        }
    }
    // Materials are grouped by name and sorted. λ of zero or less prints "from size", and the area
    // is summed over that material's regions.
    var byMaterial = doc.LastRegions.GroupBy(i => doc.Material[i]).OrderBy(g => g.Key);
    Tbl(sec, [("Material", 62, false), ("λ W/(m·K)", 22, true), ("Regions", 16, true), ("Area mm²", 22, true), ("Source", 62, false)],
        byMaterial.Select(g =>
        {
            var m = Materials.Find(g.Key);
            return new[] { m.Name, m.Lambda > 0 ? m.Lambda.ToString("0.###", Inv) : "from size", g.Count().ToString(Inv),
                           g.Sum(i => doc.Net.Regions[i].Area).ToString("N0", Inv), m.Source };
        }));
    if (doc.SolveNotes.Count > 0)
    {
        sec.AddParagraph("Air cavities and layers", "Heading3");
        foreach (var note in doc.SolveNotes)
            Note(sec, note);
    }

    sec.AddParagraph("Boundary conditions and heat flows", "Heading2");
    // Boundary length in mm per condition name, from the drawn edges. The table lists only the
    // standard conditions that appear in lens, in the order of Engine.Bc.Standard.
    var lens = doc.BoundaryEdges()
        .GroupBy(e => DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(e.Item1)))
        .ToDictionary(g => g.Key.Name, g => g.Sum(e => Vec.Dist(doc.Net.V[e.Item2], doc.Net.V[e.Item3])));
    Tbl(sec, [("Surface", 70, false), ("θ °C", 18, true), ("R m²·K/W", 22, true), ("Length mm", 26, true), ("Φ W/m", 26, true), ("Direction", 22, false)],
        Engine.Bc.Standard.Where(b => lens.ContainsKey(b.Name)).Select(b =>
        {
            // The flow is null when the solve reported none for this condition.
            double? q = r.FlowByBc.TryGetValue(b.Name, out var v) ? v : null;
            return new[]
            {
                b.Name,
                b.Adiabatic ? "–" : F(b.TempC, 0),
                b.Adiabatic ? "–" : F(1 / b.H, 2),
                F(lens[b.Name], 1),
                b.Adiabatic ? "0" : F(q, 4),
                b.Adiabatic ? "none" : q >= 0 ? "in" : "out",
            };
        }));
    // The heat balance is printed as a percentage of the flow, followed by the solve's mesh
    // summary.
    Note(sec, "Heat balance: in − out = " + r.Imbalance.ToString("P3", Inv) + " of the flow. Mesh: " + r.Summary);
    if (info.OneD.Count > 0)
    {
        sec.AddParagraph("1D elements (taken off L2D for ψ)", "Heading3");
        // One row per 1D element with U·l in W/(m·K), then a Σ row made bold through boldLastRows
        // = 1.
        var rows = info.OneD.Select(e => new[] { e.Name, F(e.U, 4), F(e.LengthMm, 1), F(e.U * e.LengthMm / 1000, 4) }).ToList();
        rows.Add(["Σ U·l", "", "", F(sumUl, 4)]);
        Tbl(sec, [("Element", 92, false), ("U W/(m²·K)", 30, true), ("Length mm", 30, true), ("U·l W/(m·K)", 32, true)], rows, 1);
        Eq(sec, "ψ = L_{2D} − Σ U_{i}·l_{i}", $"ψ = {F(l2d, 4)} − {F(sumUl, 4)} = {F(psi, 4)} W/(m·K)");
    }

    sec.AddPageBreak();
    sec.AddParagraph("Temperatures", "Heading2");
    // The coldest-point mark is drawn only when the minimum interior temperature is a number.
    Mark[]? marks = double.IsNaN(r.MinInteriorT) ? null
        : new[] { new Mark(r.MinInteriorAt.X, r.MinInteriorAt.Y, $"{r.MinInteriorT:0.0} °C") };
    Img(sec, Render.FloodView(model, 760, marks, null, 600), ContentMm, 170);
    Img(sec, Render.FloodScale(model, 460), 120, 12);
    Note(sec, $"Circled: the lowest interior surface temperature, {F(r.MinInteriorT, 2)} °C at ({F(r.MinInteriorAt.X, 1)}, {F(r.MinInteriorAt.Y, 1)}) mm.", true);
    // The 2D moisture page, when present, follows the temperature page within the same section.
    if (info.Moisture is { } mr)
        MoisturePage(sec, model, mr, info.MoistureSettings);

    // The working section repeats Working's content after a page break, so its heading needs no
    // keep-with-next here.
    sec.AddPageBreak();
    sec.AddParagraph("How it's calculated", "Heading2");
    foreach (var (heading, body) in Explain.Build(doc, r))
    {
        sec.AddParagraph(heading, "Heading3");
        foreach (var line in body.Split('\n'))
        {
            var lp = sec.AddParagraph(line.TrimStart());
            lp.Format.Font.Size = 8.5;
            lp.Format.SpaceAfter = 2;
            if (line.StartsWith("  "))
                lp.Format.LeftIndent = Unit.FromMillimeter(6);
        }
    }
    if (info.OneD.Count > 0)
        Note(sec, "Section 6's note about ψ is answered above: the 1D elements entered for this report give ψ = L2D − Σ U·l.");
    var last = sec.AddParagraph("Every result in this report must be checked by a competent professional before it is relied on.");
    last.Format.SpaceBefore = 8;
    last.Format.Font.Bold = true;
    return document;
}

/// <summary>
/// Fixed-point text with dp decimals, for example F(0.4567, 2) gives "0.46". A null prints an en
/// dash, so a missing value reads "–" in any table.
/// </summary>
static string F(double? v, int dp = 3) =>
    v.HasValue ? v.Value.ToString("F" + dp, Inv) : "–";

/// <summary>
/// The file-based report. _drawn stays false, so the wording is the file-based one, and the 1D
/// moisture runs are laid out by Build itself.
/// </summary>
public static void Write(Detail d, IReadOnlyList<SideResult> sides, string pdfPath,
                         IReadOnlyList<Moisture.MoistureResult>? moisture = null, Moisture.MoistureSettings? ms = null)
{
    Fonts.Install();
    var document = Build(d, sides, moisture, ms);
    var renderer = new PdfDocumentRenderer { Document = document };
    renderer.RenderDocument();
    renderer.PdfDocument.Info.Title = d.Heading ?? "";
    renderer.PdfDocument.Info.Author = d.CalculatedBy.Length > 0 ? d.CalculatedBy : d.Author;
    renderer.PdfDocument.Save(pdfPath);
}

/// <summary>
/// Sets _drawn for the drawn wording but not _drawnMould, so SideMould falls through to the
/// moisture list. Build gets none here, so the cover's mould tile shows a dash. The flag is reset
/// in finally.
/// </summary>
public static void WriteJunctionSolved(Detail d, IReadOnlyList<SideResult> sides, string pdfPath)
{
    Fonts.Install();
    _drawn = true;
    try
    {
        var document = Build(d, sides, null, null);
        var renderer = new PdfDocumentRenderer { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Info.Title = d.Heading + " (Junction solver)";
        renderer.PdfDocument.Save(pdfPath);
    }
    finally { _drawn = false; }
}

/// <summary>The THERM wording, or the drawn wording while a drawn report is laid out.</summary>
static string Src(string therm, string drawn) => _drawn ? drawn : therm;

public static Document Build(Detail d, IReadOnlyList<SideResult> sides,
                             IReadOnlyList<Moisture.MoistureResult>? moisture = null, Moisture.MoistureSettings? ms = null)
{
    // The checks run once; the cover counts the differing ones and lists them all.
    var checks = Analysis.RunChecks(sides);
    // A catalogue detail adds the header disclaimer, hides reference images, masks file names on
    // the inputs page and prints "per project" for the length.
    bool cat = d.Catalogue is not null;
    var document = new Document();
    Styles(document);
    var sec = document.AddSection();
    sec.PageSetup = document.DefaultPageSetup.Clone();
    sec.PageSetup.PageFormat = PageFormat.A4;
    sec.PageSetup.TopMargin = Unit.FromMillimeter(20);
    sec.PageSetup.BottomMargin = Unit.FromMillimeter(16);
    sec.PageSetup.LeftMargin = sec.PageSetup.RightMargin = Unit.FromMillimeter(13);
    sec.PageSetup.HeaderDistance = Unit.FromMillimeter(8);
    sec.PageSetup.FooterDistance = Unit.FromMillimeter(8);

    var header = sec.Headers.Primary.AddParagraph();
    header.Style = "Hdr";
    header.AddText(d.Project + " | " + d.Heading);
    header.AddTab();
    header.AddText("Thermal bridge calculation (" + Src("THERM 7.8", "Junction solver") + ") · " + d.Date);
    if (cat)
        sec.Headers.Primary.AddParagraph("Catalogue reference, not project-specific: check lengths, climate, assemblies and fRsi limit for your own project.").Style = "Note";
    var footer = sec.Footers.Primary.AddParagraph();
    footer.Style = "Hdr";
    footer.Format.Borders.Bottom.Visible = false;
    // The footer credit prefers the calculated-by name over the author and is left out when both
    // are empty.
    string by = d.CalculatedBy.Length > 0 ? d.CalculatedBy : d.Author;
    if (by.Length > 0)
        footer.AddText("Calculated by " + by);
    footer.AddTab();
    footer.AddText("Page ");
    footer.AddPageField();
    footer.AddText(" of ");
    footer.AddNumPagesField();

    // Page order: cover, method, references, inputs, then for each side its 2D page, ground page
    // and fRsi page, and finally the 1D moisture pages.
    Cover(sec, d, sides, checks, cat, moisture);
    Method(sec, sides, moisture is { Count: > 0 });
    if (!cat && d.ReferenceImages.Count > 0)
        References(sec, d);
    Inputs(sec, d, sides, cat);
    foreach (var side in sides)
    {
        TwoD(sec, side);
        if (side.Ground is not null)
            Ground(sec, side);
        // The fRsi page needs both the mould check and a solved mould mesh.
        if (side.MouldCheck is not null && side.Mould?.Mesh != null)
            Mould(sec, side);
    }
    if (moisture is { Count: > 0 })
        MoisturePages(sec, moisture, ms);
    return document;
}

static void Styles(Document doc)
{
    // Each new Document needs this once, before any helper uses the Note, Hdr or Cell styles that
    // are added below.
    var normal = doc.Styles["Normal"];
    normal.Font.Name = "Liberation Sans";
    normal.Font.Size = 9.5;
    normal.Font.Color = Color.Parse("0xFF1D2530");
    var h1 = doc.Styles["Heading1"];
    h1.Font.Size = 20;
    h1.Font.Bold = true;
    h1.Font.Color = Navy;
    h1.ParagraphFormat.SpaceAfter = 3;
    var h2 = doc.Styles["Heading2"];
    h2.Font.Size = 13;
    h2.Font.Bold = true;
    h2.Font.Color = Navy;
    h2.ParagraphFormat.Borders.Bottom.Width = 1.5;
    h2.ParagraphFormat.Borders.Bottom.Color = Navy;
    h2.ParagraphFormat.SpaceBefore = 6;
    h2.ParagraphFormat.SpaceAfter = 6;
    h2.ParagraphFormat.KeepWithNext = true;
    var h3 = doc.Styles["Heading3"];
    h3.Font.Size = 11;
    h3.Font.Bold = true;
    h3.Font.Color = Navy;
    h3.ParagraphFormat.SpaceBefore = 8;
    h3.ParagraphFormat.SpaceAfter = 3;
    h3.ParagraphFormat.KeepWithNext = true;
    var note = doc.Styles.AddStyle("Note", "Normal");
    note.Font.Size = 8;
    note.Font.Color = Grey;
    note.ParagraphFormat.SpaceAfter = 4;
    var hdr = doc.Styles.AddStyle("Hdr", "Normal");
    hdr.Font.Size = 8;
    hdr.Font.Color = Grey;
    // The right-aligned tab at ContentMm pushes the text after AddTab in headers and footers to
    // the right margin.
    hdr.ParagraphFormat.TabStops.AddTabStop(Unit.FromMillimeter(ContentMm), TabAlignment.Right);
    hdr.ParagraphFormat.Borders.Bottom.Width = 0.5;
    hdr.ParagraphFormat.Borders.Bottom.Color = Line;
    doc.Styles.AddStyle("Cell", "Normal").Font.Size = 8.5;
}

/// <summary>An equation, optionally with its source underneath and the worked numbers after it.</summary>
static void Eq(Section sec, string eq, string? worked = null, string? source = null)
{
    // Up to three paragraphs are written: the equation, its source and the worked numbers. The 4
    // pt space after goes on whichever comes last, and KeepWithNext holds the equation on the same
    // page as its worked line.
    var p = sec.AddParagraph();
    p.Format.LeftIndent = Unit.FromMillimeter(6);
    p.Format.SpaceBefore = 2;
    p.Format.SpaceAfter = worked == null ? 4 : 0;
    p.Format.Font.Size = 10.5;
    p.Format.KeepWithNext = worked != null;
    Markup(p, eq);
    if (source != null)
    {
        var s = sec.AddParagraph();
        s.Format.LeftIndent = Unit.FromMillimeter(10);
        s.Format.Font.Size = 8;
        s.Format.Font.Color = Grey;
        s.Format.SpaceAfter = worked == null ? 4 : 0;
        Markup(s, source);
        // With a source line, the gap moves from the equation to the source paragraph.
        p.Format.SpaceAfter = 0;
    }
    if (worked == null) return;
    var w = sec.AddParagraph();
    w.Format.LeftIndent = Unit.FromMillimeter(10);
    w.Format.SpaceAfter = 4;
    w.Format.Font.Size = 9.5;
    w.Format.Font.Color = Navy;
    Markup(w, worked);
}

/// <summary>Text with _{subscript} and ^{superscript} runs.</summary>
static void Markup(Paragraph p, string text)
{
    // The text is scanned for the next "_{" or "^{". Plain text before the marker is written as
    // is, and the braced part becomes a subscript or superscript run. For example, "L_{2D} = Φ"
    // gives "L", a subscript "2D", then " = Φ".
    int pos = 0;
    while (pos < text.Length)
    {
        int sub = text.IndexOf("_{", pos, StringComparison.Ordinal);
        int sup = text.IndexOf("^{", pos, StringComparison.Ordinal);
        // The earlier of the two markers is chosen, treating −1 as absent for either one.
        int next = sub < 0 ? sup : sup < 0 ? sub : Math.Min(sub, sup);
        if (next < 0)
        {
            p.AddText(text.Substring(pos));
            return;
        }
        if (next > pos)
            p.AddText(text.Substring(pos, next - pos));
        // A run ends at the first '}' after its marker, so braces can't nest. "1000^{(w / wf −
        // 1)}" still works because it has no inner braces.
        int close = text.IndexOf('}', next);
        var run = p.AddFormattedText(text.Substring(next + 2, close - (next + 2)));
        if (text[next] == '_') run.Subscript = true; else run.Superscript = true;
        pos = close + 1;
    }
}

/// <summary>Like F, with negative values in brackets (for subtracting them in worked equations).</summary>
static string N(double? v, int dp = 3)
{
    // −2.5 prints as "(-2.500)", so "20 − (-2.500)" reads clearly in a worked equation.
    if (!v.HasValue) return "–";
    var s = v.Value.ToString("F" + dp, Inv);
    return v.Value < 0 ? "(" + s + ")" : s;
}

static void Note(Section sec, string text, bool centre = false)
{
    var p = sec.AddParagraph(text, "Note");
    if (centre)
        p.Format.Alignment = ParagraphAlignment.Center;
}

static Table Tbl(Section sec, (string Head, double Mm, bool Right)[] cols, IEnumerable<string[]> rows, int boldLastRows = 0)
{
    // cols holds a heading, a width in mm and right-alignment. The returned table lets callers
    // colour cells, where data row i is Rows[i + 1].
    var table = sec.AddTable();
    table.Style = "Cell";
    table.Borders.Color = Line;
    table.Borders.Width = 0.5;
    table.LeftPadding = table.RightPadding = Unit.FromMillimeter(1.6);
    table.TopPadding = table.BottomPadding = Unit.FromMillimeter(0.9);
    foreach (var c in cols)
        table.AddColumn(Unit.FromMillimeter(c.Mm)).Format.Alignment = c.Right ? ParagraphAlignment.Right : ParagraphAlignment.Left;
    var head = table.AddRow();
    // HeadingFormat makes MigraDoc repeat this row at the top of each page the table continues
    // onto.
    head.HeadingFormat = true;
    head.Shading.Color = HeadBg;
    head.Format.Font.Bold = true;
    for (int i = 0; i < cols.Length; i++)
        head.Cells[i].AddParagraph(cols[i].Head);
    // Rows are materialised once. Values beyond the column count are ignored, missing ones leave
    // empty cells, and a null value prints as empty.
    var list = rows.ToList();
    for (int i = 0; i < list.Count; i++)
    {
        var row = table.AddRow();
        for (int k = 0; k < cols.Length && k < list[i].Length; k++)
            row.Cells[k].AddParagraph(list[i][k] ?? "");
        // The last boldLastRows rows are bold. With 5 rows and 1, only index 4 is bold, which is
        // how Σ and ψ totals stand out.
        if (i >= list.Count - boldLastRows)
            row.Format.Font.Bold = true;
    }
    // An empty paragraph after the table gives a small gap before what follows.
    sec.AddParagraph().Format.SpaceAfter = 2;
    return table;
}

/// <summary>Width and height from a PNG's IHDR chunk.</summary>
static (int, int) PngSize(byte[] png) =>
    (png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19],
     png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23]);

static void Img(Section sec, byte[] png, double maxWmm, double maxHmm, Paragraph? into = null)
{
    // The image is fitted inside a maxWmm × maxHmm box with its aspect ratio kept: full width
    // first, then shrunk to the height limit if needed. For example, a 760 × 520 image in 170 ×
    // 125 mm is 170 × 116.3 mm, while with a 105 mm limit it is 153.5 × 105 mm.
    var (w, h) = PngSize(png);
    double wMm = maxWmm;
    double hMm = wMm * h / w;
    if (hMm > maxHmm)
    {
        hMm = maxHmm;
        wMm = hMm * w / h;
    }
    // into lets a caller place the image in a table cell paragraph instead of a new paragraph.
    var p = into ?? sec.AddParagraph();
    p.Format.Alignment = ParagraphAlignment.Center;
    // The PNG is embedded through MigraDoc's "base64:" image source, so no temporary file is
    // written.
    var img = p.AddImage("base64:" + Convert.ToBase64String(png));
    img.Width = Unit.FromMillimeter(wMm);
    img.Height = Unit.FromMillimeter(hMm);
}

/// <summary>
/// Converts to MigraDoc's colour string with alpha forced opaque, matching the colour constants at
/// the top.
/// </summary>
static string Hex(SKColor c) => $"0xFF{c.Red:X2}{c.Green:X2}{c.Blue:X2}";

static void Cover(Section sec, Detail d, IReadOnlyList<SideResult> sides, List<Check> checks, bool cat,
                  IReadOnlyList<Moisture.MoistureResult>? moisture = null)
{
    // One value prints on its own, several as "min to max". For example, [0.031, 0.045] gives
    // "0.031 to 0.045".
    string Rng(IEnumerable<double> values)
    {
        var v = values.ToList();
        return v.Count == 1 ? F(v[0], 3) : F(v.Min(), 3) + " to " + F(v.Max(), 3);
    }

    sec.AddParagraph(d.Heading ?? "", "Heading1");
    sec.AddParagraph(d.Project);
    var psi = sides.Select(s => s.Psi);
    bool converted = sides.All(s => s.Conversion is not null);
    bool external = sides.All(s => s.External);
    bool slab = sides.Any(s => s.Input.SlabEdge is not null);
    // The first matching case wins: slab edge, then external lengths, then converted. Slab and
    // converted show the figure for the whole-building model with the internal ψ in brackets.
    // External and plain internal show ψ alone.
    string psiText = slab ? Rng(sides.Select(s => s.PsiPhpp)) + " (" + Rng(psi) + ")"
        : external ? Rng(psi)
        : converted ? Rng(sides.Select(s => s.Conversion!.PsiE)) + " (" + Rng(psi) + ")"
        : Rng(psi);
    string psiLabel = slab ? "ψ for PHPP (ψ internal) W/mK"
        : external ? "ψ external (W/mK)"
        : converted ? "ψ external, converted (ψ internal) W/mK"
        : "ψ internal (W/mK)";
    // One governing fRsi per side that has a mould check. The tile shows the lowest one and the
    // label shows the distinct limits joined by " / ".
    var frsis = sides.Select(s => s.MouldCheck?.Governing?.Frsi).Where(x => x.HasValue).Select(x => x!.Value).ToList();
    string limits = string.Join(" / ", sides.Select(s => s.Limits.Limit).Distinct().Select(x => F(x, 2)));
    int differs = checks.Count(c => !c.Matches);

    var tiles = sec.AddTable();
    tiles.Borders.Color = Line;
    tiles.Borders.Width = 0.75;
    tiles.TopPadding = tiles.BottomPadding = Unit.FromMillimeter(2);
    tiles.LeftPadding = Unit.FromMillimeter(3);
    // The same per-side mould figures feed the cover tile (their maximum) and the summary table's
    // last column.
    var sideMould = SideMould(sides, moisture);
    double? mould = sideMould.Count > 0 ? sideMould.Values.Max() : null;
    // Five 35.8 mm tile columns, 179 mm in all.
    for (int i = 0; i < 5; i++)
        tiles.AddColumn(Unit.FromMillimeter(35.8));
    var row = tiles.AddRow();

    // The side is named only when more than one fRsi exists; with one, the plain label is used.
    var lowest = frsis.Count > 1 ? sides.MinBy(s => s.MouldCheck?.Governing?.Frsi ?? double.MaxValue) : null;
    string lowestLabel = lowest is not null
        ? $"lowest fRsi — {lowest.Name.ToLowerInvariant()} (limit {limits})"
        : "lowest fRsi (limit " + limits + ")";
    (string Value, string Label)[] tileText =
    [
        (psiText, psiLabel),
        (frsis.Count > 0 ? F(frsis.Min(), 3) : "–", lowestLabel),
        (mould is { } m1 ? m1.ToString("0.00", Inv) : "–",
         mould is { } m2 ? "highest mould index (" + MouldBand(m2).Split(':')[0] + ")" : "mould index (moisture not run)"),
        (cat ? "per project" : d.BridgeLength is { } len ? F(len, 2) + " m" : "–", "length in building"),
        (differs.ToString(Inv), $"differences noted in {checks.Count} checks"),
    ];
    // A value over 14 characters, such as a ψ range, drops from 15 to 11 pt so it fits the tile.
    for (int i = 0; i < 5; i++)
    {
        var value = row.Cells[i].AddParagraph(tileText[i].Value);
        value.Format.Font.Size = tileText[i].Value.Length > 14 ? 11 : 15;
        value.Format.Font.Bold = true;
        value.Format.Font.Color = Navy;
        // Only the third tile, the mould index, takes its band's colours, and only when there is
        // an index.
        if (i == 2 && mould is { } m)
        {
            var (bg, fg) = MouldColour(m);
            row.Cells[i].Shading.Color = bg;
            value.Format.Font.Color = fg;
        }
        var label = row.Cells[i].AddParagraph(tileText[i].Label);
        label.Format.Font.Size = 8;
        label.Format.Font.Color = Grey;
    }
    sec.AddParagraph().Format.SpaceAfter = 4;

    sec.AddParagraph("Summary", "Heading2");
    // The slab table appears only for sides with a slab edge: the modelled ψ (converted when there
    // is a conversion), the slab edge ψ and their difference.
    if (sides.Any(s => s.Input.SlabEdge is not null))
        Tbl(sec, [("Door sill on slab", 60, false), ("ψ sill + slab", 34, true), ("less slab edge ψ", 40, true), ("ψ for PHPP (W/mK)", 50, true)],
            sides.Where(s => s.Input.SlabEdge is not null).Select(s => new[]
            {
                s.Name + " (slab edge: " + s.Input.SlabEdge.Name + ")",
                F(s.Conversion?.PsiE ?? s.Psi, 3),
                F(s.Input.SlabEdge.Psi, 3),
                F(s.PsiPhpp, 3),
            }));
    var summary = Tbl(sec, [("Side / model", 34, false), ("ψ external (W/mK)", 28, true), ("(ψ internal)", 20, true), ("fRsi all surfaces", 22, true),
                            ("fRsi excl. window component", 28, true), ("fRsi vs limit", 28, false), ("Mould index", 24, true)],
        sides.Select(s =>
        {
            var mc = s.MouldCheck;
            double? frsi = mc?.Governing?.Frsi;
            // At or above the limit reads "above", so 0.74 against 0.70 gives "above 0.70".
            // Without an fRsi or a limit it reads "–".
            string vsLimit = frsi.HasValue && s.Limits.Limit.HasValue
                ? (frsi >= s.Limits.Limit ? "above" : "below") + " " + F(s.Limits.Limit, 2)
                : "–";
            return new[]
            {
                s.Name,
                s.External ? F(s.Psi, 3) : s.Conversion is null ? "–" : F(s.Conversion.PsiE, 3),
                s.External ? "–" : "(" + F(s.Psi, 3) + ")",
                F(mc?.AllInteriorSurfaces?.Frsi, 3),
                F(mc?.ExcludingWindowComponent?.Frsi, 3),
                vsLimit,
                sideMould.TryGetValue(s.Name, out var m) ? m.ToString("0.00", Inv) : "–",
            };
        }));
    // Row i + 1 of the summary is side i, because the header is row 0 and the rows follow the
    // sides' order.
    for (int i = 0; i < sides.Count; i++)
    {
        if (!sideMould.TryGetValue(sides[i].Name, out var m)) continue;
        var (bg, fg) = MouldColour(m);
        summary.Rows[i + 1].Cells[6].Shading.Color = bg;
        summary.Rows[i + 1].Cells[6].Format.Font.Color = fg;
    }
    Note(sec, "ψ external is calculated directly where the 1D lengths are measured on the outside (the default; a slab edge is internal, as the ground can't be measured from outside), or converted with the PHPP Areas tool (Ψe = Ψi − Σ Δθ·Δd·U / ΔT_TB) where its inputs are given; see the 2D page. fRsi = (θsi,min − θe) / (θi − θe), θi and θe read from the "
              + Src("THERM", "drawing's") + " boundary conditions. fRsi limit: "
              + string.Join("; ", sides.Select(s => F(s.Limits.Limit, 2) + " (" + s.Limits.Source + ")").Distinct())
              + ". The PHPP decides pass/fail for the building.");

    sec.AddParagraph("Model checks", "Heading2");
    Note(sec, "The detail is reported as it is; pass or fail is decided for the whole building in the PHPP. These checks note where the " + Src("THERM files", "model") + " differ from the PHPP standard or from each other.");
    var checkTable = sec.AddTable();
    checkTable.Style = "Cell";
    checkTable.Borders.Color = Line;
    checkTable.Borders.Width = 0.5;
    checkTable.TopPadding = checkTable.BottomPadding = Unit.FromMillimeter(0.8);
    checkTable.AddColumn(Unit.FromMillimeter(16));
    checkTable.AddColumn(Unit.FromMillimeter(168));
    foreach (var check in checks)
    {
        var r = checkTable.AddRow();
        var verdict = r.Cells[0].AddParagraph(check.Matches ? "matches" : "differs");
        verdict.Format.Font.Bold = true;
        verdict.Format.Font.Color = check.Matches ? Green : Amber;
        r.Cells[1].AddParagraph(check.Text);
    }
    sec.AddParagraph().Format.SpaceAfter = 6;

    // A catalogue detail without a recipient prints a blank line to fill in by hand.
    if (cat)
        sec.AddParagraph("Prepared for: ").AddFormattedText(string.IsNullOrEmpty(d.Catalogue.PreparedFor) ? "________________________" : d.Catalogue.PreparedFor, TextFormat.Bold);
    // Both names print with the calculated-by name in bold; otherwise the author alone is bold.
    if (d.CalculatedBy.Length > 0 || d.Author.Length > 0)
    {
        var p = sec.AddParagraph("Calculated by ");
        if (d.CalculatedBy.Length > 0)
        {
            p.AddFormattedText(d.CalculatedBy, TextFormat.Bold);
            if (d.Author.Length > 0)
                p.AddText(" · " + d.Author);
        }
        else
            p.AddFormattedText(d.Author, TextFormat.Bold);
    }
    // The closing note depends on _drawn, stating whether the values come from the drawing's own
    // solve or from solved files.
    Note(sec, _drawn
        ? $"Generated {DateTime.Today:dd/MM/yyyy} by LANVITOR Junction from its own drawing with the Junction solver (checked against THERM on sample details; see How it's calculated). "
          + "Validation against EN ISO 10211 Annex A and EN ISO 10077-2 is in progress: for Passivhaus certification, confirm the result in a validated tool (e.g. THERM)."
        : $"Generated {DateTime.Today:dd/MM/yyyy} from THERM 7.8 files by LANVITOR Junction. Values are THERM's own results; the Junction solver cross-check comes later.");
}

/// <summary>Background and text colour of a mould index's band.</summary>
public static (Color, Color) MouldColour(double m) => Render.MouldBandIndex(m) switch
{
    0 => (Color.Parse("0xFFCDEBD3"), Color.Parse("0xFF1B5E20")),
    1 => (Color.Parse("0xFFFFF1B8"), Color.Parse("0xFF5D4A00")),
    2 => (Color.Parse("0xFFFFC98A"), Color.Parse("0xFF5D3200")),
    _ => (Color.Parse("0xFFC62828"), Color.Parse("0xFFFFFFFF")),
};

/// <summary>
/// The band texts follow the same band index as MouldColour, so a cell's colour and the text beside
/// it always agree. Any index above 2 takes the last case.
/// </summary>
public static string MouldBand(double m) => Render.MouldBandIndex(m) switch
{
    0 => "1 or under: no growth, or the first microscopic traces",
    1 => "1 to 2: microscopic growth",
    2 => "2 to 3: microscopic colonies; visible mould starts at 3",
    _ => "above 3: visible mould expected",
};

/// <summary>Highest mould index per side: the drawn report's own figure, or the highest of the
/// 1D runs whose assembly the side uses.</summary>
static Dictionary<string, double> SideMould(IReadOnlyList<SideResult> sides, IReadOnlyList<Moisture.MoistureResult>? moisture)
{
    // In a drawn report the single collected figure goes on the first side only, since a drawn
    // report carries one side.
    var result = new Dictionary<string, double>();
    if (_drawn && _drawnMould is { } drawn && sides.Count > 0)
    {
        result[sides[0].Name] = drawn;
        return result;
    }
    // Outside a drawn report with a figure, a side gets an entry only when some 1D moisture run
    // matches one of its assemblies.
    if (moisture is not { Count: > 0 }) return result;
    foreach (var side in sides)
    {
        // The assembly id is the first word of each 1D element's name, so "12ud External wall"
        // matches runs whose AssemblyId is "12ud". The side takes the highest index among them.
        var ids = side.Input.OneD.Select(e => e.Name.Split(' ')[0]).ToHashSet();
        var runs = moisture.Where(r => ids.Contains(r.AssemblyId)).ToList();
        if (runs.Count > 0)
            result[side.Name] = runs.Max(r => r.HighestMould);
    }
    return result;
}

/// <summary>
/// A run read off the drawing is labelled by its name; any other is labelled "&lt;id&gt; stud path"
/// or "&lt;id&gt; bay".
/// </summary>
static string RunLabel(Moisture.MoistureResult r) =>
    r.AssemblyId == "drawing" ? r.AssemblyName : r.AssemblyId + " " + (r.Path == "stud" ? "stud path" : "bay");

/// <summary>The 1D moisture runs: the worst up front, the method and inputs, then each run.</summary>
static void MoisturePages(Section sec, IReadOnlyList<Moisture.MoistureResult> results, Moisture.MoistureSettings? ms)
{
    sec.AddPageBreak();
    sec.AddParagraph("Moisture: mould index", "Heading2");
    // Callers pass a non-empty list (each call site checks Count > 0), because First has nothing
    // to return on an empty one.
    var worst = results.OrderByDescending(r => r.HighestMould).First();
    var (bg, fg) = MouldColour(worst.HighestMould);
    // A single-cell, borderless table acts as a full-width banner shaded in the worst run's band
    // colour.
    var banner = sec.AddTable();
    banner.Borders.Width = 0;
    banner.AddColumn(Unit.FromMillimeter(ContentMm));
    var band = banner.AddRow();
    band.Shading.Color = bg;
    band.TopPadding = band.BottomPadding = Unit.FromMillimeter(2);
    var head = band.Cells[0].AddParagraph();
    head.Format.LeftIndent = Unit.FromMillimeter(2);
    head.Format.Font.Color = fg;
    head.AddFormattedText($"Mould index {worst.HighestMould:0.00}", TextFormat.Bold).Size = 13;
    head.AddText($"   {MouldBand(worst.HighestMould)} — highest of this detail's runs, {worst.HighestAt} ({RunLabel(worst)}).");
    Img(sec, Render.MouldScale(worst.HighestMould, 640f, 64f), 130, 14);
    // Runs still rising at the end are listed inside the banner. The year shown defaults to 10,
    // like the Length row below.
    var rising = results.Where(r => r.StillRising is not null).ToList();
    if (rising.Count > 0)
    {
        var p = band.Cells[0].AddParagraph();
        p.Format.LeftIndent = Unit.FromMillimeter(2);
        p.Format.Font.Color = fg;
        p.AddFormattedText($"Still rising at year {ms?.Years ?? 10}: ", TextFormat.Bold);
        p.AddText(string.Join(", ", rising.Select(RunLabel)) + " — a longer run would show more; see below.");
    }
    sec.AddParagraph().Format.SpaceAfter = 2;
    // When any run was read off the drawing, the method note and the materials row describe the
    // drawn layers as well.
    bool fromDrawing = results.Any(r => r.AssemblyId == "drawing");
    Note(sec, (fromDrawing
            ? "Heat and moisture transfer, hour by hour, of this detail's 1D elements on their own (1D: a PHPP assembly's insulated bay and, where its layer is mixed, the path through the stud/rafter; an element read off the drawing, the layers straight through beside its 1D line). "
            : "Heat and moisture transfer, hour by hour, of the PHPP assemblies in this detail (1D: the insulated bay and, where the PHPP layer is mixed, the path through the stud/rafter). ")
        + "The mould index (VTT model: 0 none, 1–2 microscopic, 3 first visible growth, 6 heavy) is shown on both faces of every layer from the water control layer inwards. Colours: green 1 or under, yellow 1–2, orange 2–3, red above 3. Reference limits: 3 — ASHRAE 160 and NCC F8V1/H4V5 (AIRAH DA07); 1 — WHO (2009) \"in most cases\". "
        + (_drawn ? "The 2D run of the whole junction is on its own page: the comparison shows what the junction adds." : "The 2D junction itself is not part of this run."));

    // Weather, azimuth, driving rain and indoor conditions are taken from the first run only.
    var first = results[0];
    sec.AddParagraph("Method and inputs", "Heading3");
    // Defaults used when no settings are passed: 6 m height, medium exposure, a start of 2 × the
    // moisture content at 80 % RH, and F_D 0.5.
    double height = ms?.HeightM ?? 6;
    string exposure = ms?.Exposure ?? "medium";
    double initial = ms?.InitialFactor ?? 2;
    var inputs = new List<string[]>
    {
        new[] { "Model", "Coupled heat and moisture transfer (Künzel 1995, the method of EN 15026 and WUFI); 1 h steps; LANVITOR Junction passes the EN 15026:2023 Annex B benchmark (48 of 48 points, at 1-hour steps, against its reference values as published by Better Building)" },
        new[] { "Weather", first.Weather + (first.WeatherHasRain ? "" : " — no rainfall in this file") },
        new[] { "Orientation and rain",
                $"wall faces {Compass(first.Azimuth)} ({first.Azimuth:0}°{(ms?.Azimuth is null ? ", the most driving rain in this file" : "")}); wind-driven rain r = F_E·F_D·0.2·U·cosθ·r_h "
                + $"(ASHRAE 160), F_E {Moisture.Ncc.ExposureFactor(height, exposure):0.0#} ({exposure}, {height:0} m), F_D {(ms?.Fd ?? 0.5):0.0#}: {first.AnnualDrivingRain:0} kg/m² a year; 1 % deposited on the water control layer" },
        new[] { "Indoor", first.Indoor },
        new[] { "Start", ms?.Existing == true
                ? "Existing, in-service materials: 1 × the moisture content at 80 % RH (90 % for concrete), then a settling year in this climate, not counted"
                : $"{initial:0.#} × the moisture content at 80 % RH (90 % for concrete), 22 °C" + (initial < 2 ? " (materials protected from rain during construction)" : "") },
        new[] { "Length", $"{ms?.Years ?? 10} years; the highest mould index over the whole run is reported" },
        new[] { "Mould index", "VTT model per ASHRAE 160 (Addendum e to 160-2009), decline coefficient 0.1; sensitivity class per material as shown in each table (defaults: untreated timber and wood-based boards 'very sensitive', paper-faced plasterboard 'sensitive', other materials 'medium resistant')" },
        new[] { "Materials", "LANVITOR Junction's cited library (Künzel 1995, IEA Annex 24, ORNL 2024, product assessments); λ from the PHPP" + (fromDrawing ? " or, read off the drawing, the drawing's (air cavities at the equivalent λ of the heat solve)" : "") },
    };
    Tbl(sec, [("Input", 34, false), ("Setting", 150, false)], inputs);
    Note(sec, "AIRAH DA07's own text has not been checked yet: these inputs follow ASHRAE 160 (on which DA07 is based) and the ABCB-commissioned UoW/SBRC (2023) study's application of DA07.");

    foreach (var run in results)
    {
        sec.AddParagraph(run.AssemblyId == "drawing"
            ? run.AssemblyName + " — the drawing's layers beside its 1D line"
            : $"{run.AssemblyId} {run.AssemblyName} — {(run.Path == "stud" ? "through the stud/rafter" : "insulated bay")}", "Heading3");
        if (run.BuildUp.Count > 0)
            Note(sec, "Modelled build-up, outside → inside: " + string.Join(" | ", run.BuildUp));
        var (runBg, runFg) = MouldColour(run.HighestMould);
        // A strip of two borderless cells: the run's index on its band colour, then the location,
        // band text and any still-rising warning.
        var strip = sec.AddTable();
        strip.Borders.Width = 0;
        strip.AddColumn(Unit.FromMillimeter(16));
        strip.AddColumn(Unit.FromMillimeter(168));
        var row = strip.AddRow();
        row.Cells[0].Shading.Color = runBg;
        var value = row.Cells[0].AddParagraph(run.HighestMould.ToString("0.00", Inv));
        value.Format.Alignment = ParagraphAlignment.Center;
        value.Format.Font.Bold = true;
        value.Format.Font.Color = runFg;
        var text = row.Cells[1].AddParagraph();
        text.Format.LeftIndent = Unit.FromMillimeter(2);
        text.AddFormattedText("highest mould index", TextFormat.Bold);
        text.AddText(" at " + run.HighestAt + " — " + MouldBand(run.HighestMould));
        Img(sec, Render.MouldScale(run.HighestMould, 640f, 64f), 100, 11);
        if (run.StillRising is { } still)
        {
            var p = row.Cells[1].AddParagraph();
            p.Format.LeftIndent = Unit.FromMillimeter(2);
            p.Format.Font.Color = Colors.DarkRed;
            p.AddFormattedText(still, TextFormat.Bold);
        }
        sec.AddParagraph().Format.SpaceAfter = 1;
        // One row per layer face. The mould column is coloured per face, where row i + 1 is face
        // i.
        var faces = Tbl(sec, [("Layer", 62, false), ("Face", 14, false), ("Class", 26, false), ("Mould index max", 22, true), ("RH mean", 16, true), ("RH max", 16, true), ("h > 80 %", 18, true)],
            run.Faces.Select(f => new[] { f.Layer, f.Side, f.SensitivityClass.Replace('_', ' '), f.MaxMould.ToString("0.00", Inv),
                                          $"{100 * f.RhMeanLastYear:0} %", $"{100 * f.RhMaxLastYear:0} %", f.HoursOver80LastYear.ToString() }));
        for (int i = 0; i < run.Faces.Count; i++)
        {
            var (cellBg, cellFg) = MouldColour(run.Faces[i].MaxMould);
            var cell = faces.Rows[i + 1].Cells[3];
            cell.Shading.Color = cellBg;
            cell.Format.Font.Color = cellFg;
        }
        var endWater = run.WaterEndOfYear;
        // Settled means the last year ended no more than 0.001 kg/m² above the year before. For
        // example, ends of 1.200 then 1.195 pass, because 1.195 ≤ 1.201. A single year never
        // counts as settled.
        bool settled = endWater.Count > 1 && endWater[endWater.Count - 1] <= endWater[endWater.Count - 2] + 0.001;
        Note(sec, $"RH figures are for the last year. Total water: {run.WaterStartOfYear.FirstOrDefault():0.000} kg/m² at the start, {endWater.LastOrDefault():0.000} kg/m² at the end"
                  + (settled ? " (no build-up from year to year)." : "."));
        if (run.MouldDaily.Count > 0)
            Img(sec, MoistureChart.Draw(run.MouldDaily, run.RhDaily, 760, 230), 180, 58);
        // Notes containing '→' are left out of this page.
        foreach (var note in run.Notes.Where(n => !n.Contains('→')))
            Note(sec, note);
    }
}

/// <summary>
/// The azimuth is normalised to 0–360, then rounded to the nearest 45° sector. −30° becomes 330°,
/// 7.33 rounds to 7, giving north-west. 350° gives 7.78, which rounds to 8, and % 8 wraps it to
/// north.
/// </summary>
static string Compass(double az) =>
    new[] { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" }[(int)Math.Round((az % 360 + 360) % 360 / 45) % 8];

/// <summary>A window or door installation: the side takes the window unit off as a 1D component.</summary>
public static bool IsWindowInstall(SideResult s) => s.Input.WindowComponent is not null;

static void Method(Section sec, IReadOnlyList<SideResult> sides, bool moisture = false)
{
    sec.AddPageBreak();
    sec.AddParagraph("Calculation method", "Heading2");
    Note(sec, "The equations used in this report. Each result page repeats the one it uses with this detail's numbers substituted.");
    sec.AddParagraph("Calculation engine", "Heading3");
    // Src picks the engine paragraph by _drawn. The moisture sentence is added only when moisture
    // pages follow.
    Note(sec, Src("THERM 7.8 (Lawrence Berkeley National Laboratory). The heat flows, surface temperatures and meshes in this report are THERM's own results, read from the THERM files as solved in THERM. LANVITOR Junction reads them and does the arithmetic shown here (ψ, fRsi, the PHPP conversions); it does not re-solve the models.",
                  "The Junction solver: LANVITOR Junction's own mesher and finite-element heat-flow solver, run on the drawing shown in this report. Checked against THERM 7.8 on sample details; validation against EN ISO 10211 Annex A and EN ISO 10077-2 is in progress, so for Passivhaus certification confirm the result in a validated tool such as THERM.")
              + (moisture ? " Moisture: LANVITOR Junction's own transient heat and moisture model (EN 15026 method), on the same geometry." : ""));
    sec.AddParagraph("Thermal coupling coefficient from the 2D model", "Heading3");
    Eq(sec, "L_{2D} = Φ / (θ_{i} − θ_{e}) = U_{2D} · l_{2D}", null,
       Src("THERM heat flow Φ (W/m) through the tagged interior surface", "heat flow Φ (W/m) through the interior surfaces, from the Junction solver"));
    sec.AddParagraph("Linear thermal transmittance", "Heading3");
    Eq(sec, "ψ = L_{2D} − Σ U_{j} · l_{j}", null, "ISO 10211, eq. for 2D junctions");
    Note(sec, "Uj is the 1D U-value of each flanking element (PHPP assembly) and lj the length it applies over in the model. Interior lengths give ψ on internal dimensions, exterior lengths give ψ on external dimensions (as the PHPP uses).");
    // Ground, window, conversion and slab equations appear only when at least one side uses them.
    if (sides.Any(s => s.Ground is not null || s.Input.Ground is not null))
    {
        Eq(sec, "ψ = L_{2D} − U_{ground} · l_{ground} − Σ U_{j} · l_{j}", null, "slab on ground (ISO 13370 / PHANZ Method B)");
        Eq(sec, "B′ = A / (0.5 · P);   ground extent ≥ 5 · (0.5 · B′ + d_{wall})", null, "ISO 13370 characteristic dimension");
    }
    if (sides.Any(IsWindowInstall))
    {
        Eq(sec, "ψ_{install} = L_{2D} − U_{wall} · l_{wall} − (U_{f} · b_{f} + U_{g} · l_{g})", null, "window / door installation");
        Eq(sec, "U_{block} = 1 / (R_{si} + d / λ_{block} + R_{se})", null, "frame and glass modelled as 1D blocks");
    }
    if (sides.Any(s => s.Conversion is not null))
        Eq(sec, "ψ_{e} = ψ_{i} − Σ (Δθ_{j} · Δd_{j} · U_{j}) / ΔT_{TB}", null, "PHPP Areas tool, internal → external dimensions");
    if (sides.Any(s => s.Input.SlabEdge is not null))
        Eq(sec, "ψ_{sill, PHPP} = ψ_{sill + slab} − ψ_{slab edge}", null, "door sill on slab; slab edge counted once");
    sec.AddParagraph("Surface temperature factor", "Heading3");
    Eq(sec, "f_{Rsi} = (θ_{si,min} − θ_{e}) / (θ_{i} − θ_{e})", null, "ISO 13788; mould run R_{si} = 0.25 m²K/W (h = 4 W/m²K)");
    sec.AddParagraph("1D elements", "Heading3");
    Eq(sec, "λ_{composite} = d / (1 / U − R_{si} − R_{se})", null, "PHPP assembly U turned into a single THERM material");
    // The moisture equations follow only when moisture pages are in the report.
    if (!moisture) return;
    sec.AddParagraph("Heat and moisture (moisture pages)", "Heading3");
    Note(sec, "Transient coupled heat and moisture transfer after Künzel (1995), the model of EN 15026 and WUFI; 1D in hourly steps, the 2D run in the step shown on its page; temperature θ and relative humidity φ as the driving potentials. LANVITOR Junction passes the EN 15026:2023 Annex B benchmark (48 of 48 points, at 1-hour steps, against its reference values as published by Better Building).");
    Eq(sec, "(ρc + c_{w}·w) ∂θ/∂t = ∇·(λ(w) ∇θ) + h_{v} ∇·(δ_{p} ∇p)", null, "heat balance, with latent heat of the vapour flow");
    Eq(sec, "ξ ∂φ/∂t = ∇·(D_{φ} ∇φ + δ_{p} ∇(φ·p_{sat}))", null, "moisture balance: liquid (D_{φ}) and vapour (δ_{p}) transport, ξ = dw/dφ");
    Eq(sec, "δ_{p} = δ_{a} / μ,   δ_{a} = 2.0·10^{−7}·T^{0.81} / P_{n}", null, "Künzel 1995 eq. (10)");
    Eq(sec, "D_{φ} = D_{w}·dw/dφ,   D_{ws} = 3.8·(A / w_{f})^{2}·1000^{(w / wf − 1)}", null, "Künzel 1995 eq. (24), or measured D_{w}(w) where published");
    Eq(sec, "λ(w) = λ_{0}·(1 + b·w / ρ)", null, "Künzel 1995 eq. (27); λ_{0} from the PHPP");
    Eq(sec, "r_{bv} = F_{E}·F_{D}·0.2·U·cos θ·r_{h}", null, "wind-driven rain on the wall (ASHRAE 160); 1 % deposited on the water control layer");
    Eq(sec, "θ_{i} = θ̄_{e,24h} + 2.8 °C (21.1–23.9 °C);   p_{i} = p̄_{e,24h} + 1.36·10^{5}·G / Q,   φ_{i} ≤ 70 %", null, "indoor conditions, AIRAH DA07 / ASHRAE 160 intermediate method");
    Eq(sec, "ΔM = k_{1}·k_{2} / (168·exp(−0.68 ln θ − 13.9 ln φ + 0.14 W + 66.02))  per hour when φ > φ_{crit}", null, "VTT mould index, ASHRAE 160 Addendum e eq. 6-4a");
    Eq(sec, "φ_{crit} = −0.00267θ^{3} + 0.160θ^{2} − 3.13θ + 100  (≥ 80 % or 85 % by class)", null, "eq. 6-2a/6-3a; decline −0.00133·k_{3} (≤ 6 h), 0 (6–24 h), −0.000667·k_{3} per hour, k_{3} = 0.1");
    Note(sec, "NCC F8V1/H4V5: a mould index greater than 3 must not occur on the interior surface of the water control layer or on the building fabric inside it. Joints between layers are in perfect contact unless set as layered (no liquid water across).");
}

/// <summary>The architect's or engineer's reference images, two to a row.</summary>
static void References(Section sec, Detail d)
{
    sec.AddPageBreak();
    sec.AddParagraph("Reference – architect / engineer", "Heading2");
    // A two-column table of 92 mm cells, two images to a row.
    var table = sec.AddTable();
    table.AddColumn(Unit.FromMillimeter(92));
    table.AddColumn(Unit.FromMillimeter(92));
    Row? row = null;
    int placed = 0;
    for (int i = 0; i < d.ReferenceImages.Count; i++)
    {
        var image = d.ReferenceImages[i];
        // Missing or undecodable files are skipped. placed counts only images actually added, so a
        // skipped file leaves no gap in the grid.
        if (!File.Exists(image.Path)) continue;
        byte[] png;
        using (var bmp = SKBitmap.Decode(image.Path))
        {
            if (bmp is null) continue;
            // Every image is re-encoded as PNG because Img reads its size from the PNG header.
            using var data = bmp.Encode(SKEncodedImageFormat.Png, 90);
            png = data.ToArray();
        }
        // A new row starts at every even count, and the cell index alternates 0 and 1.
        if (placed % 2 == 0)
            row = table.AddRow();
        var cell = row!.Cells[placed % 2];
        placed++;
        Img(sec, png, 88, 105, cell.AddParagraph());
        var caption = cell.AddParagraph(image.Title);
        caption.Style = "Note";
        caption.Format.Alignment = ParagraphAlignment.Center;
    }
}

static void Inputs(Section sec, Detail d, IReadOnlyList<SideResult> sides, bool cat)
{
    sec.AddPageBreak();
    sec.AddParagraph(Src("Inputs (read from the THERM files)", "Inputs (the LANVITOR Junction drawing)"), "Heading2");
    // Materials and conditions from both runs of every side are merged into name-sorted
    // dictionaries. TryAdd keeps the first definition met under each name.
    var materials = new SortedDictionary<string, Thm.Material>(StringComparer.Ordinal);
    var bcs = new SortedDictionary<string, BoundaryCondition>(StringComparer.Ordinal);
    var files = new List<string[]>();
    foreach (var side in sides)
        foreach (var (run, m) in new[] { ("2D", side.Calc), ("Mould", side.Mould) })
        {
            if (m == null) continue;
            // The file row differs by mode: a catalogue hides file names and save times, a drawn
            // report names the drawing, and otherwise the file name, version and last write time
            // are shown.
            files.Add(cat ? new[] { side.Name, run, run + " model", m.Version?.Replace("Version ", ""), "–" }
                : _drawn ? new[] { side.Name, run, "LANVITOR Junction drawing", "", "" }
                : new[] { side.Name, run, Path.GetFileName(m.File), m.Version?.Replace("Version ", ""),
                          File.GetLastWriteTime(m.File).ToString("dd/MM/yyyy HH:mm", Inv) });
            // Only materials that some polygon uses are listed, not the whole library a model
            // carries.
            var usedMaterials = m.Polygons.Select(p => p.Material).ToHashSet();
            foreach (var mat in m.Materials)
                if (usedMaterials.Contains(mat.Name))
                    materials.TryAdd(mat.Name, mat);
            foreach (var bc in m.BoundaryConditions)
                if (bc.Name != "")
                    bcs.TryAdd(bc.Name, bc);
        }

    sec.AddParagraph("Materials", "Heading3");
    // The narrow first column is a colour swatch, shaded after the table is built.
    var matTable = Tbl(sec, [("", 6, false), ("Material", 118, false), ("λ (W/mK)", 40, true), ("ε", 20, true)],
        materials.Select(kv => new[]
        {
            "",
            kv.Key,
            kv.Value.Conductivity <= 0 ? Src("computed by THERM (ISO 10077-2)", "from the cavity's size (EN ISO 10077-2)") : F(kv.Value.Conductivity, 3),
            F(kv.Value.EmissivityFront, 2),
        }));
    // The swatch rows start at 1, after the header, and walk the sorted dictionary in the same
    // order the table rows were made. A colour that doesn't parse leaves its swatch blank.
    int rowNo = 1;
    foreach (var kv in materials)
    {
        if (SKColor.TryParse(kv.Value.Colour, out var colour))
            matTable.Rows[rowNo].Cells[0].Shading.Color = Color.Parse(Hex(colour));
        rowNo++;
    }

    sec.AddParagraph("Boundary conditions", "Heading3");
    // A film coefficient of 0 reads as adiabatic. Rs = 1/h is shown only for 0 < h < 1000, so
    // larger coefficients get a dash.
    Tbl(sec, [("Boundary condition", 94, false), ("h (W/m²K)", 30, true), ("Rs (m²K/W)", 30, true), ("T (°C)", 30, true)],
        bcs.Select(kv => new[]
        {
            kv.Key,
            kv.Value.FilmCoefficient != 0 ? F(kv.Value.FilmCoefficient, 3) : "adiabatic",
            kv.Value.FilmCoefficient is > 0 and < 1000 ? F(1 / kv.Value.FilmCoefficient, 3) : "–",
            kv.Value.FilmCoefficient != 0 ? F(kv.Value.Temperature, 1) : "–",
        }));
    if (!_drawn)
    {
        sec.AddParagraph("THERM files", "Heading3");
        Tbl(sec, [("Side", 30, false), ("Run", 16, false), ("File", 88, false), ("THERM", 22, false), ("Saved", 28, false)], files);
    }
    else
        Note(sec, "Two solves of the same drawing: the 2D run with the surface resistances set (for L2D and ψ), and the fRsi run with every interior surface at Rsi 0.25 (h = 4 W/m²K), as THERM's Mould run.");

    // λ composite = d / (1/U − Rsi − Rse). For example, 200 mm at U 0.25 with Rsi 0.13 and Rse
    // 0.04 gives 0.2 / (4 − 0.17) = 0.0522 W/mK.
    if (d.OneDElements.Count > 0)
    {
        sec.AddParagraph("1D elements (from PHPP)", "Heading3");
        Tbl(sec, [("Element", 72, false), ("U (W/m²K)", 20, true), ("R total", 18, true), ("Rsi + Rse", 20, true), ("d (mm)", 18, true), ("λ composite (W/mK)", 36, true)],
            d.OneDElements.Select(e => new[]
            {
                e.Name, F(e.U, 3), F(1 / e.U, 3), F(e.Rsi + e.Rse, 2), e.ThicknessMm.ToString("0.#", Inv),
                F(e.ThicknessMm / 1000 / (1 / e.U - e.Rsi - e.Rse), 4),
            }));
        // An Eq with empty text leaves only its indented paragraph and 4 pt gap after the table.
        Eq(sec, "");
    }
    BuildUps(sec, d, sides);
}

/// <summary>The PHPP U-values sheet's blocks for the assemblies the 1D elements name ("NNud ...").</summary>
static void BuildUps(Section sec, Detail d, IReadOnlyList<SideResult> sides)
{
    var phpp = d.PhppFile;
    // Without a workbook path, or when the file doesn't exist, the build-up section is left out
    // entirely.
    if (phpp == null || !File.Exists(phpp)) return;
    // The assembly number is the leading digits before "ud" in each 1D element's name. "07ud
    // External wall" gives 7, duplicates merge, and the numbers are sorted. The format {n:00}
    // turns 7 back into "07ud".
    var assemblies = sides.SelectMany(s => s.Input.OneD.Select(o => o.Name))
        .Select(n => Regex.Match(n.Trim(), @"^(\d+)ud\b"))
        .Where(m => m.Success)
        .Select(m => int.Parse(m.Groups[1].Value, Inv))
        .Distinct()
        .OrderBy(n => n)
        .ToList();
    if (assemblies.Count == 0) return;
    sec.AddParagraph("1D build-ups (PHPP U-values sheet)", "Heading3");
    Note(sec, "The U-values the 1D elements take off L2D are the PHPP's own; each assembly is shown as the PHPP's U-values sheet has it.");
    foreach (int n in assemblies)
    {
        // Each assembly is rendered on its own, so one that fails prints a note with the error
        // message and the rest still appear.
        try
        {
            var png = Phpp.GridClip.Render(phpp, "U-values", Phpp.GridClip.UValuesBlock(n), 2f);
            Img(sec, png, ContentMm, 95);
            Note(sec, $"PHPP U-values, assembly {n:00}ud ({Path.GetFileName(phpp)})", true);
        }
        catch (Exception ex)
        {
            Note(sec, $"Assembly {n:00}ud: couldn't read it from the PHPP ({ex.Message})");
        }
    }
}

static List<DimLine> DimsFor(SideResult s)
{
    var dims = new List<DimLine>();
    // Only flanking legs longer than 50 mm get a dimension line.
    foreach (var leg in s.IntLegs.Where(l => l.Flanking && l.Length > 50))
    {
        // A leg under 999.5 mm that isn't a window leg is drawn in a separate colour with "< 1000"
        // added. The 999.5 cut-off means a leg that prints as 1000 is not flagged.
        bool shortLeg = leg.Length < 999.5 && !leg.Window;
        dims.Add(new DimLine(leg.A, leg.B, leg.Length.ToString("0", Inv) + (shortLeg ? " < 1000" : ""),
                             shortLeg ? SKColor.Parse("#C00000") : SKColor.Parse("#0050C8"), 22f));
    }
    foreach (var leg in s.ExtLegs.Where(l => l.Flanking && l.Length > 50))
        dims.Add(new DimLine(leg.A, leg.B, leg.Length.ToString("0", Inv), SKColors.Black, 22f));
    // Cut-off thicknesses over 20 mm are dimensioned, with a smaller offset than the legs.
    foreach (var cut in s.Cuts.Where(c => c.Length > 20))
        dims.Add(new DimLine(cut.A, cut.B, cut.Length.ToString("0", Inv), SKColors.Black, 18f));
    // The 1D labels from the drawn report use a larger offset so they stand clear of the leg
    // dimensions.
    foreach (var (a, b, label) in s.Input.OneDLines ?? new List<(Pt, Pt, string)>())
        dims.Add(new DimLine(a, b, label, SKColor.Parse("#0E8C7F"), 62f));
    return dims;
}

static void TwoD(Section sec, SideResult s)
{
    sec.AddPageBreak();
    sec.AddParagraph("2D calculation – " + s.Name, "Heading2");
    // The construction box is null when no zoom applies; it decides the "zoomed" legend text
    // below.
    var box = Render.ConstructionBox(s.Calc, 0.35);
    // With a ground model the image is held to 105 mm tall instead of 125, leaving room on the
    // page.
    Img(sec, Render.Overview(s.Calc, 760, false, 520, DimsFor(s), box), 170, s.Ground is null ? 125 : 105);
    var legend = sec.AddParagraph();
    legend.Style = "Note";
    legend.Format.Alignment = ParagraphAlignment.Center;
    foreach (var (colour, tag) in Render.TagLegend(s.Calc))
    {
        legend.AddFormattedText("■ ").Color = Color.Parse(Hex(colour));
        legend.AddText("U-factor tag " + tag + "    ");
    }
    if (box.HasValue)
        legend.AddText("· zoomed to the detail; whole ground on the Ground page");
    Note(sec, Src("Dimensions measured from the THERM model (mm):", "Dimensions measured from the drawing (mm):") + " blue = interior 1D surfaces (minimum 1000), black = exterior surfaces and cut-off thicknesses.", true);

    sec.AddParagraph(Src("THERM U-factor results", "Surface heat flows (U-factor tags)"), "Heading3");
    Tbl(sec, [("Tag", 64, false), ("Length (mm)", 30, true), ("U (W/m²K)", 30, true), ("Heat flow (W/m)", 34, true), ("ΔT (K)", 26, true)],
        s.Calc.UFactors.Select(u => new[] { u.Tag, u.TotalLengthMm.ToString("0.0", Inv), F(u.UTotal, 4),
                                            Math.Abs(u.HeatFlow).ToString("0.000", Inv), u.DeltaT.ToString("0", Inv) }));

    sec.AddParagraph("ψ value", "Heading3");
    // The first row's Q is L2D, which the first worked equation below prints. A bold ψ total row
    // is added at the end.
    var rows = s.Rows.Select(r => new[] { r.Description, F(r.U, 4), F(r.Length, 3), F(r.Q, 4) }).ToList();
    rows.Add([s.External ? "ψ external (1D lengths measured outside)" : "ψ internal", "", "", F(s.Psi, 4)]);
    Tbl(sec, [("Description", 106, false), ("U (W/m²K)", 26, true), ("Length (m)", 24, true), ("U·l (W/mK)", 28, true)], rows, 1);
    Eq(sec, "L_{2D} = Φ / ΔT",
       $"= {Math.Abs(s.U2D.HeatFlow).ToString("0.000", Inv)} / {s.U2D.DeltaT.ToString("0.0", Inv)} = {F(s.Rows[0].Q, 4)} W/(mK)");
    // The first row prints as its Q and later rows as "U·l" when both are known (otherwise as
    // their Q), all joined with minus signs. For example: "= 0.4500 − 0.2·1.000 − 0.25·1.200 = …".
    Eq(sec, "ψ = L_{2D} − Σ U_{j} · l_{j}",
       "= " + string.Join(" − ", s.Rows.Select((r, k) =>
                k != 0 && r.U is { } u && r.Length is { } len
                    ? u.ToString("0.0###", Inv) + "·" + len.ToString("0.000", Inv)
                    : F(r.Q, 4)))
            + " = " + F(s.Psi, 4) + " W/(mK)");
    Note(sec, "ΔT cancels as all runs use the same θi − θe."
              + (s.SlabModelled && s.Input.SlabEdge == null && s.Name == "Sill" ? " The slab is modelled under this sill: subtract the slab edge ψ (link the slab edge detail)." : ""));

    if (s.Conversion is { } conv)
    {
        sec.AddParagraph("Conversion to exterior dimensions (PHPP Areas tool)", "Heading3");
        var lines = new List<string[]>
        {
            new[] { "Ψ interior dimensions", F(s.Psi, 3), "W/(mK)", "" },
            new[] { "Temperature difference TB", F(conv.DtTb, 3), "K", "" },
        };
        string[] numerals = ["I", "II", "III", "IV"];
        for (int i = 0; i < conv.Terms.Count; i++)
        {
            var term = conv.Terms[i];
            // A term whose Δθ is under 99 % of ΔT_TB is taken as the ground term, any other as
            // exposed, and the model's measured Δd is looked up under that key. A measured value
            // more than 1.5 mm from the term's Δd is marked "differs".
            conv.Measured.TryGetValue(term.DT < 0.99 * conv.DtTb ? "ground" : "exposed", out var measured);
            string check = term.Source == "model" ? "from the model"
                : measured is { } w ? $"model: {w:0.000} m" + (Math.Abs(w - term.Dd) < 0.0015 ? "" : " — differs")
                : "";
            lines.Add([$"Adjacent area {numerals[i]} – {term.Name}: temperature difference Δθ", F(term.DT, 3), "K", ""]);
            lines.Add(["Exterior − interior dimensions " + numerals[i], F(term.Dd, 3), "m", check]);
            lines.Add(["U-value building assembly " + numerals[i], F(term.U, 3), "W/(m²K)", ""]);
        }
        lines.Add(["Ψ exterior dimensions", F(conv.PsiE, 3), "W/(mK)", ""]);
        Tbl(sec, [("", 100, false), ("Value", 24, true), ("Unit", 20, false), ("", 40, false)], lines, 1);
        Eq(sec, "ψ_{e} = ψ_{i} − Σ (Δθ_{j} · Δd_{j} · U_{j}) / ΔT_{TB}",
           "= " + F(s.Psi, 3) + " − ("
           + string.Join(" + ", conv.Terms.Select(t => $"{t.DT.ToString("0.000", Inv)}·{t.Dd.ToString("0.000", Inv)}·{t.U.ToString("0.000", Inv)}"))
           + $") / {conv.DtTb.ToString("0.0", Inv)} = {F(conv.PsiE, 3)} W/(mK)");
        Note(sec, "Ψe = Ψi − Σ(Δθj·Δdj·Uj) / ΔT_TB, as in the PHPP Areas conversion tool. Slab on ground: Δθ = 20 − design ground temperature (PHPP Ground!J114), U from Ground!P18. Δd from the model: legs with an exterior face = exterior − interior leg; the floor on ground = thickness of the wall it meets.");
    }

    if (s.Input.SlabEdge is { } edge)
    {
        sec.AddParagraph("Door sill on slab: ψ for the PHPP", "Heading3");
        Tbl(sec, [("", 120, false), ("W/(mK)", 64, true)], new[]
        {
            new[] { s.Conversion is null ? "ψ sill + slab edge (internal)" : "ψ sill + slab edge (external, converted)", F(s.Conversion?.PsiE ?? s.Psi, 3) },
            new[] { "less ψ slab edge – " + edge.Name + " (same basis)", F(edge.Psi, 3) },
            new[] { "ψ door sill for the PHPP", F(s.PsiPhpp, 3) },
        }, 1);
        // N brackets a negative slab edge ψ so the subtraction reads plainly.
        Eq(sec, "ψ_{sill, PHPP} = ψ_{sill + slab} − ψ_{slab edge}",
           $"= {F(s.Conversion?.PsiE ?? s.Psi, 3)} − {N(edge.Psi, 3)} = {F(s.PsiPhpp, 3)} W/(mK)");
        Note(sec, "The sill is modelled with the slab and ground, so its ψ includes the slab edge along the door. The slab edge is already in the PHPP as a perimeter thermal bridge; subtracting it here counts it once.");
    }
}

static void Ground(Section sec, SideResult s)
{
    var g = s.Ground;
    sec.AddPageBreak();
    sec.AddParagraph("Ground – " + s.Name, "Heading2");
    var pair = sec.AddTable();
    pair.AddColumn(Unit.FromMillimeter(92));
    pair.AddColumn(Unit.FromMillimeter(92));
    var row = pair.AddRow();
    // The 2D model and the ground model sit side by side. A model without a mesh shows "(not
    // solved)" in its cell instead of a flood and scale.
    foreach (var (cell, model, caption) in new[] { (row.Cells[0], s.Calc, "2D model (THERM), whole ground"), (row.Cells[1], g.Model, "Ground model (THERM Ground file)") })
    {
        if (model.Mesh == null)
        {
            cell.AddParagraph("(not solved)");
            continue;
        }
        Img(sec, Render.FloodView(model, 420, null, null, 600), 88, 90, cell.AddParagraph());
        var cp = cell.AddParagraph(caption);
        cp.Style = "Note";
        cp.Format.Alignment = ParagraphAlignment.Center;
        Img(sec, Render.FloodScale(model, 380), 82, 12, cell.AddParagraph());
    }
    sec.AddParagraph().Format.SpaceAfter = 4;

    var rows = new List<string[]>
    {
        new[] { "Ground block", $"{g.WidthM:0.00} × {g.DepthM:0.00} m" },
        new[] { "Ground λ", g.GroundLambda is { } lambda ? $"{lambda:0.###} W/mK" : "–" },
        new[] { "Out from the wall face", $"{g.OutFromWallM:0.00} m (PHANZ guide reference 20 m)" },
    };
    if (g.BDash is { } bDash)
        rows.Add(["B′ = A / (0.5·P)", $"{bDash:0.00} m"]);
    if (g.RequiredM is { } required)
        rows.Add(["Required width and depth", $"5 × (0.5·B′ + wall) = {required:0.00} m"]);
    Tbl(sec, [("Ground model", 60, false), ("", 124, false)], rows);

    // The worked B′ equation needs the ground result's B′ and the input area and perimeter all
    // present.
    if (g.BDash is { } b && s.Input.Ground is { } gi && gi.Area is { } area && gi.Perimeter is { } perimeter)
        Eq(sec, "B′ = A / (0.5 · P)", $"= {area.ToString("0.0", Inv)} / (0.5 · {perimeter.ToString("0.0", Inv)}) = {b.ToString("0.00", Inv)} m");
    // The extent check needs B′, the required extent and the wall thickness, and prints the
    // model's actual size beside it.
    if (g.RequiredM is { } req && g.BDash is { } bd && g.WallM is { } wall)
        Eq(sec, "extent ≥ 5 · (0.5 · B′ + d_{wall})",
           $"= 5 · (0.5 · {bd.ToString("0.00", Inv)} + {wall.ToString("0.000", Inv)}) = {req.ToString("0.00", Inv)} m;  model {g.WidthM.ToString("0.00", Inv)} × {g.DepthM.ToString("0.00", Inv)} m");
    // U·l per tag of the ground model, with length converted from mm to m.
    Tbl(sec, [("Tag (THERM Ground file)", 84, false), ("Length (mm)", 33, true), ("U (W/m²K)", 33, true), ("U·l (W/mK)", 34, true)],
        g.Model.UFactors.Select(u => new[] { u.Tag, u.TotalLengthMm.ToString("0", Inv), F(u.UTotal, 4), F(u.UTotal * u.TotalLengthMm / 1000, 4) }));
    Note(sec, "Values from the THERM Ground file. The Junction solver will generate this model from the 2D file (PHANZ “Method B”) and cross-check it.");
}

/// <summary>How each boundary segment of the 2D run maps onto the fRsi run's conditions.</summary>
static void BcChange(Section sec, SideResult s)
{
    static double Len(BcSegment e)
    {
        // Sums the lengths of the segment's successive point-to-point pieces.
        double len = 0;
        for (int i = 0; i + 1 < e.Points.Count; i++)
            len += Math.Sqrt(Math.Pow(e.Points[i + 1].X - e.Points[i].X, 2) + Math.Pow(e.Points[i + 1].Y - e.Points[i].Y, 2));
        return len;
    }

    static (double X, double Y) Mid(BcSegment g)
    {
        // The midpoint of the first and last points, which for a two-point segment is its true
        // middle.
        var last = g.Points[g.Points.Count - 1];
        return ((g.Points[0].X + last.X) / 2, (g.Points[0].Y + last.Y) / 2);
    }

    static double DistTo((double X, double Y) p, BcSegment g)
    {
        // Projects p onto each piece and clamps the projection to its ends, keeping the smallest
        // distance. The 1e-30 floor avoids dividing by zero on a zero-length piece. For example, p
        // (5, 3) against (0, 0)–(10, 0) gives t 0.5 and distance 3.
        double best = double.MaxValue;
        for (int i = 0; i + 1 < g.Points.Count; i++)
        {
            double x0 = g.Points[i].X, y0 = g.Points[i].Y;
            double dx = g.Points[i + 1].X - x0, dy = g.Points[i + 1].Y - y0;
            double t = Math.Clamp(((p.X - x0) * dx + (p.Y - y0) * dy) / Math.Max(dx * dx + dy * dy, 1e-30), 0, 1);
            best = Math.Min(best, Math.Sqrt(Math.Pow(p.X - x0 - t * dx, 2) + Math.Pow(p.Y - y0 - t * dy, 2)));
        }
        return best;
    }

    static string RsText(ThmModel m, string bc)
    {
        var b = m.BoundaryConditions.FirstOrDefault(x => x.Name == bc);
        // A missing condition, a non-positive film coefficient or a name starting with "adiabatic"
        // all read as adiabatic.
        if (b is null || b.FilmCoefficient <= 0 || bc.StartsWith("adiabatic", StringComparison.OrdinalIgnoreCase))
            return "adiabatic";
        return $"Rs {F(1 / b.FilmCoefficient, 2)}, {F(b.Temperature, 0)} °C";
    }

    // Without an fRsi run there is nothing to compare, so the section is skipped.
    if (s.Mould == null) return;
    var lengths = new Dictionary<(string, string), double>();
    foreach (var seg in s.Calc.BcSegments)
    {
        var mid = Mid(seg);
        // Each 2D segment is matched to the fRsi segment nearest its midpoint. A match more than 1
        // mm away reads "(not found)".
        var match = s.Mould.BcSegments.Where(x => x.Points.Count > 1).MinBy(x => DistTo(mid, x));
        string to = match is not null && DistTo(mid, match) < 1 ? match.Bc : "(not found)";
        var key = (seg.Bc, to);
        // Lengths add up per (2D condition, fRsi condition) pair, so many segments collapse into
        // one table row.
        lengths[key] = lengths.GetValueOrDefault(key) + Len(seg);
    }
    if (lengths.Count == 0) return;
    sec.AddParagraph("Boundary conditions: 2D run → fRsi run", "Heading3");
    // Longest pairs come first. A row reads "same" only when both sides' Rs and temperature texts
    // are equal.
    Tbl(sec, [("2D run (L2D, ψ)", 64, false), ("fRsi run", 64, false), ("Length (mm)", 22, true), ("Change", 34, false)],
        lengths.OrderByDescending(kv => kv.Value).Select(kv => new[]
        {
            kv.Key.Item1 + " (" + RsText(s.Calc, kv.Key.Item1) + ")",
            kv.Key.Item2 + " (" + RsText(s.Mould, kv.Key.Item2) + ")",
            kv.Value.ToString("0", Inv),
            RsText(s.Calc, kv.Key.Item1) == RsText(s.Mould, kv.Key.Item2) ? "same" : "changed for fRsi",
        }));
    Note(sec, "fRsi is taken with every interior surface at the mould condition, Rsi 0.25 m²K/W (h = 4 W/m²K, EN ISO 13788 / PHPP), whatever the 2D run used for ψ (Rsi 0.13 horizontal, 0.10 up, 0.17 down, 0.20 at frame edges); exterior and adiabatic surfaces are unchanged.");
}

static void Mould(Section sec, SideResult s)
{
    var mc = s.MouldCheck;
    sec.AddPageBreak();
    sec.AddParagraph("Surface temperature (fRsi) – " + s.Name, "Heading2");
    var marks = new List<Mark>();
    // Marks are added for the all-surfaces minimum and the minimum excluding the window component.
    foreach (var (min, label) in new[] { (mc.AllInteriorSurfaces, "All interior surfaces"), (mc.ExcludingWindowComponent, "Excl. window component") })
    {
        if (min is null) continue;
        // The second mark is skipped when its temperature equals the first within 1e-6 K, so one
        // point isn't circled twice.
        if (marks.Count > 0 && Math.Abs(min.ThetaSiMin - mc.AllInteriorSurfaces.ThetaSiMin) < 1e-6) continue;
        marks.Add(new Mark(min.At.X, min.At.Y, $"{label}\nθsi,min {min.ThetaSiMin:0.00} °C\nfRsi {min.Frsi:0.000}"));
    }
    if (marks.Count > 0)
        Img(sec, Render.MouldView(s.Mould, marks, 200, 760, 0.62), 160, 95);
    Tbl(sec, [("θi (°C)", 22, true), ("θe (°C)", 22, true), ("Interior BC", 60, false), ("fRsi limit (reference)", 80, false)], new[]
    {
        new[] { F(mc.Temps.ThetaI, 1), F(mc.Temps.ThetaE, 1), mc.Temps.InteriorBc ?? "", F(s.Limits.Limit, 2) + " – " + s.Limits.Source },
    });
    BcChange(sec, s);

    var lim = s.Limits;
    var limitRows = new List<string[]>();
    // A limit whose source starts with "PHPP Verification" gets a fuller description; any other
    // source is printed as it is.
    if (lim.PhppLimit is { } phpp)
        limitRows.Add([lim.Source.StartsWith("PHPP Verification", StringComparison.Ordinal) ? "PHPP Verification, calculated from the project climate (80 % surface RH)" : lim.Source, F(phpp, 2)]);
    if (lim.Group17)
        limitRows.Add([$"Thermal bridge in PHPP group 17 (FS/BC): limit × ft {lim.Ft:0.00}", F(lim.Limit, 2)]);
    if (lim.Zone is { } zone)
    {
        limitRows.Add([$"Climate zone {zone} {lim.ZoneName} – PHPP 10.6 zone table", lim.ZonePhpp.HasValue ? F(lim.ZonePhpp, 2) : "none"]);
        limitRows.Add([$"Climate zone {zone} {lim.ZoneName} – PHI component criteria (2015)", lim.ZonePhi.HasValue ? F(lim.ZonePhi, 2) : "none"]);
    }
    if (limitRows.Count > 0)
        Tbl(sec, [("fRsi limits for reference", 150, false), ("fRsi", 34, true)], limitRows);

    var rows = new List<string[]>();
    // Adds one minimum's row, with its materials, θsi,min, fRsi and "above" or "below" the side's
    // limit. A null minimum adds nothing.
    void AddRow(string title, SurfaceMin? c)
    {
        if (c is null) return;
        rows.Add([title, string.Join(", ", c.Materials), F(c.ThetaSiMin, 2), F(c.Frsi, 3),
                  !s.Limits.Limit.HasValue ? "no limit given" : (c.AboveLimit ? "above" : "below") + " " + F(s.Limits.Limit, 2)]);
    }
    AddRow("All interior surfaces", mc.AllInteriorSurfaces);
    if (s.WindowMaterials.Count > 0)
        AddRow("Excluding window component (" + string.Join(", ", s.WindowMaterials.OrderBy(x => x, StringComparer.Ordinal)) + ")", mc.ExcludingWindowComponent);
    Tbl(sec, [("Minimum taken over", 52, false), ("Coldest point at", 66, false), ("θsi,min (°C)", 22, true), ("fRsi", 18, true), ("vs limit", 26, false)], rows);

    foreach (var (label, min) in new[] { ("all interior surfaces", mc.AllInteriorSurfaces), ("excl. window component", mc.ExcludingWindowComponent) })
    {
        if (min is null || mc.Temps.ThetaI is not { } thetaI || mc.Temps.ThetaE is not { } thetaE) continue;
        // The worked equation excluding the window component is left out when the side has no
        // window materials or its minimum equals the all-surfaces one.
        if (label.StartsWith("excl") && (s.WindowMaterials.Count == 0 || Math.Abs(min.ThetaSiMin - mc.AllInteriorSurfaces.ThetaSiMin) < 1e-6)) continue;
        Eq(sec, "f_{Rsi} = (θ_{si,min} − θ_{e}) / (θ_{i} − θ_{e})   (" + label + ")",
           $"= ({min.ThetaSiMin.ToString("0.00", Inv)} − {N(thetaE, 1)}) / ({thetaI.ToString("0.0", Inv)} − {N(thetaE, 1)}) = {F(min.Frsi, 3)}");
    }
    // The flood below reuses the same marks and zooms to the construction box of the fRsi run.
    Note(sec, "θsi,min is the coldest solved node on the interior surfaces of " + Src("THERM's Mould run", "the fRsi run") + " (constant mould BC, h = 4 W/m²K).");
    sec.AddParagraph("Colour flood (Mould run)", "Heading3");
    Img(sec, Render.FloodView(s.Mould, 760, marks, Render.ConstructionBox(s.Mould, 0.6), 600), 150, 62);
    Img(sec, Render.FloodScale(s.Mould, 460), 110, 12);
}

} // class PdfReport
