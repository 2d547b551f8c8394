/*
 * Helpers for the drawing editor view: tolerance-based tests on drawn segments, text formatters
 * for reports and pick lists, scripted command runs with logging, window screenshots, the ground
 * setup dialog, painting regions from hatch choices, focus and tool handoffs, mesh edge tests and
 * checks in the material definition dialog. Most are small static predicates or projections that
 * take one item, so they fit LINQ calls. The instance methods work on the view's own controls,
 * canvas selection and document, often in a set order: save state, change the document, then
 * refresh or start a tool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Moisture;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;
using ThermReport.Core.Report;
using OneDElement = ThermReport.Core.Project.OneDElement;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    // ——— Checks on drawn lines ———
    private static bool IsVerticalAt(Seg x, double at, double tol = 1e-6)
        => Math.Abs(x.A.X - at) < tol && Math.Abs(x.B.X - at) < tol;

    /// <summary>
    /// True for a straight segment whose horizontal and vertical extents are equal, so it runs at
    /// 45°, and whose midpoint x is midX. For example, (0,0)–(2,2) with midX 1 passes, and
    /// (0,0)–(2,1) fails.
    /// </summary>
    private static bool IsDiagonalAt(Seg x, double midX)
        => !x.IsArc
           && Math.Abs(Math.Abs(x.B.X - x.A.X) - Math.Abs(x.B.Y - x.A.Y)) < 1e-6
           && Math.Abs((x.A.X + x.B.X) / 2 - midX) < 1e-6;

    /// <summary>
    /// Only the midpoint x is tested, so a segment in any direction passes if it is straight and
    /// centred on midX.
    /// </summary>
    private static bool IsStraightCentredAt(Seg x, double midX)
        => !x.IsArc && Math.Abs((x.A.X + x.B.X) / 2 - midX) < 1e-6;

    /// <summary>
    /// The end order does not matter: A–B matches p–q or q–p.
    /// </summary>
    private static bool Joins(Seg x, Vec p, Vec q)
        => Vec.Dist(x.A, p) < 1e-6 && Vec.Dist(x.B, q) < 1e-6
           || Vec.Dist(x.B, p) < 1e-6 && Vec.Dist(x.A, q) < 1e-6;

    /// <summary>
    /// The ends are compared as lower and upper y, so a span drawn downwards still matches y0 to
    /// y1.
    /// </summary>
    private static bool IsVerticalSpan(Seg x, double at, double y0, double y1)
        => IsVerticalAt(x, at)
           && Math.Abs(Math.Min(x.A.Y, x.B.Y) - y0) < 1e-6
           && Math.Abs(Math.Max(x.A.Y, x.B.Y) - y1) < 1e-6;

    /// <summary>
    /// Only end A is tested, so the result depends on which way the segment was drawn.
    /// </summary>
    private static bool StartsAtX(Seg x, double at) => Math.Abs(x.A.X - at) < 1e-6;

    private static bool Touches(Seg s, Vec p) => Vec.Dist(s.A, p) < 1e-6 || Vec.Dist(s.B, p) < 1e-6;

    /// <summary>
    /// True only when both ends lie on y = 0.
    /// </summary>
    private static bool IsOnAxis(Seg s) => Math.Abs(s.A.Y) < 1e-6 && Math.Abs(s.B.Y) < 1e-6;

    /// <summary>
    /// A window with a null title counts as false.
    /// </summary>
    private static bool IsCorkEditor(Window x) => x.Title?.StartsWith("Edit Cork") ?? false;

    // ——— Lines for reports and lists ———
    private static string FaceLine(FaceResult f)
        => $"{f.Layer}: {f.Side} {f.SensitivityClass} max {f.MaxMould:0.000} RH mean {f.RhMeanLastYear:P1} max {f.RhMaxLastYear:P1} h>80 {f.HoursOver80LastYear}";

    /// <summary>
    /// An ordinal prefix test, so case and culture matter: "ground" does not match.
    /// </summary>
    private static bool IsGround(JMaterial m) => m.Name.StartsWith("Ground", StringComparison.Ordinal);

    private static string MaterialName(JMaterial m) => m.Name;

    /// <summary>
    /// False when Segs is null or empty.
    /// </summary>
    private static bool HasSegs(FlankElement f) => f.Segs is { Count: > 0 };

    private static (string, List<double[]>) FlankTrace(FlankElement f)
        => ($"1D {f.Name} ({f.LengthMm:0.0} mm)", f.Segs);

    private static double HighestMould(MoistureResult x) => x.HighestMould;

    private static bool IsSet(bool x) => x;

    private static bool IsExposed(Bc b) => !b.Adiabatic;

    /// <summary>
    /// The warm and cold tests split at 10 °C, and exactly 10 counts as cold.
    /// </summary>
    private static bool IsWarmSide(Bc b) => b.TempC > 10;

    private static bool IsColdSide(Bc b) => b.TempC <= 10;

    private static string CountLine(KeyValuePair<string, int> t) => $"{t.Value} {t.Key}";

    /// <summary>
    /// True when the third count is above zero and the fourth is zero.
    /// </summary>
    private static bool IsOpenUse((int, int, int, int) u) => u.Item3 > 0 && u.Item4 == 0;

    private static Vec Mid(Vec a, Vec b) => (a + b) * 0.5;

    private static string ChoiceLabel((double, string) x) => x.Item2;

    /// <summary>
    /// Only a U above zero passes.
    /// </summary>
    private static bool HasU(PhppAssembly a) => a.U is > 0;

    private static bool IsUsed(PhppAssembly a) => a.UsedInAreas;

    private static int AssemblyNumber(PhppAssembly a) => a.Number;

    /// <summary>
    /// The array holds x0, y0, x1, y1, and the result is the straight distance between them; for
    /// example, [0,0,3,4] gives 5.
    /// </summary>
    private static double SegLength(double[] x)
        => Math.Sqrt((x[2] - x[0]) * (x[2] - x[0]) + (x[3] - x[1]) * (x[3] - x[1]));

    /// <summary>
    /// The suffix is added only when the assembly is not used in Areas.
    /// </summary>
    private static string PhppLine(PhppAssembly x)
        => $"PHPP  {x.Id} {x.Name} — U {x.U:0.###}" + (x.UsedInAreas ? "" : " (not used in Areas)");

    private static string LibraryLine(OneDElement l) => $"My library  {l.Label} — U {l.U:0.###}";

    /// <summary>
    /// Writes the layer as a formula, thickness in metres divided by conductivity, such as
    /// "100/1000 ÷ 0.04 (…)".
    /// </summary>
    private static string LayerLine(CutLayer l) => $"{l.Mm:0.#}/1000 ÷ {l.Lambda:0.###} ({l.Material})";

    private static string ElementId(OneDElement x) => x.Id;

    /// <summary>
    /// A flank element with no PhppId counts as unmatched.
    /// </summary>
    private static bool IsUnmatched(FlankElement f) => f.PhppId == null;

    // ——— Scripted commands ———
    /// <summary>Run command lines one by one, logging each with the prompt it left.</summary>
    private void RunLines(List<string> log, params string[] lines)
    {
        foreach (string c in lines)
        {
            RunCommand(c);
            // The log line is added after the command runs, so it records the prompt that the
            // command left.
            log.Add($"> {c}   [{_prompt.Text}]");
        }
    }

    /// <summary>Assign a material (a name, 'hatch', or 'undefined').</summary>
    private static void Paint(DrawingDoc doc, double x, double y, string mat)
    {
        // HitTest yields a region index or nothing, and a miss leaves the document unchanged.
        if (doc.HitTest(new Vec(x, y)) is int r) doc.Material[r] = mat;
    }

    /// <summary>Report what is assigned at a drawing point (the ? command).</summary>
    private static string WhatIs(DrawingDoc doc, double x, double y)
    {
        // A hit region with a null material reads "undefined", and a miss reads "none".
        if (doc.HitTest(new Vec(x, y)) is int r)
            return doc.Material[r] ?? "undefined";
        return "none";
    }

    /// <summary>What a closed outline counts as: a wall drawn 1D, with 1/R
    /// and no failure or wall note.</summary>
    private static (string Title, double Area, string? Fails, string? WallNote)? ClosedShape(double R, double angleDeg)
        => ("Wall, drawn 1D", 1 / R, null, null);

    private static bool HasName(JMaterial x, JMaterial other) => x.Name == other.Name;

    // ——— Screenshots ———
    private async Task SavePrint(string outDir, string name)
    {
        // The 900 ms wait comes before the capture, so pending layout and rendering have time to
        // run.
        await Task.Delay(900);
        TopLevel? host = TopLevel.GetTopLevel(this);
        // The bitmap takes the host's width and height truncated to whole pixels; the host is
        // dereferenced without a null test.
        using var bmp = new RenderTargetBitmap(new PixelSize((int)host!.Bounds.Width, (int)host.Bounds.Height));
        bmp.Render(host);
        bmp.Save(Path.Combine(outDir, name));
    }

    /// <summary>
    /// Each import run writes its PNG under outDir with fixed arguments.
    /// </summary>
    private static Task ImportVector(PdfImportWindow w, string outDir)
        => w.TestRunAsync(39, "5", true, Path.Combine(outDir, "p1-import-window-vector.png"), false);

    private static Task ImportImage(PdfImportWindow w, string outDir)
        => w.TestRunAsync(0, "10", false, Path.Combine(outDir, "p3-import-window-image.png"), false);

    private static Task ImportPicture(PdfImportWindow w, string outDir)
        => w.TestRunAsync(0, "2.8346", false, Path.Combine(outDir, "p5-import-window-picture.png"), true);

    // ——— Scale ———
    private static bool IsNonNegativeNumber(string x, CultureInfo inv)
        => double.TryParse(x.Trim(), NumberStyles.Float, inv, out double v) && v >= 0;

    /// <summary>
    /// Scales about the view's _base point by factor k.
    /// </summary>
    private Seg ScaleSeg(Seg x, double k) => Edit.Scale(x, _base, k);

    // ——— Ground setup dialog ———
    private static GroundSetup? ReadGround(TextBox bd, TextBox wall, ComboBox side, List<string> grounds, ComboBox mat)
    {
        // B′ must be above zero and the wall thickness zero or more, so a zero wall is accepted;
        // unparsable text returns null.
        if (ParseNumber(bd.Text) is not double b || b <= 0 || ParseNumber(wall.Text) is not double t || t < 0)
            return null;
        // Side index 0 maps to true. A material index of -1 is clamped to the first ground, and an
        // empty ground list falls back to a default name.
        return new GroundSetup(b, t, 0, 0, side.SelectedIndex == 0,
            grounds.Count > 0 ? grounds[Math.Max(0, mat.SelectedIndex)] : "Ground, sand or gravel");
    }

    private static void ShowGroundMaths(TextBlock live, GroundSetup? a)
    {
        // The text spells out the sums from the setup's values, for example B′ 8 m and a 300 mm
        // wall read "0.5 × 8.00 + 0.300 = …".
        live.Text = a != null
            ? $"In from the corner to the centre line: 0.5 × {a.BDashM:0.00} + {a.WallMm / 1000:0.000} = {a.HalfM:0.000} m · out and down: max(20, 5 × {a.HalfM:0.000}) = {a.OutM:0.00} m"
            : "Enter B′ (m) and the wall thickness (mm).";
    }

    private void ApplyGround(Window w, GroundSetup? setup)
    {
        if (setup == null)
        {
            Toast("Enter B′ (m) and the wall thickness (mm) first", true);
            return;
        }
        // The setup is stored in _groundPending before the dialog closes and the ground tool
        // starts.
        _groundPending = setup;
        w.Close();
        StartTool("ground");
    }

    private static bool InBox(Vec p, double x0, double y0, double x1, double y1)
        => p.X >= x0 && p.X <= x1 && p.Y >= y0 && p.Y <= y1;

    // ——— Materials from hatches ———
    private void ApplyHatchMaterials(DrawingDoc doc,
        Dictionary<string, (string, List<int>, string)> rows,
        Dictionary<string, ComboBox> choice, List<string> names, CheckBox onlyUndefined)
    {
        int painted = 0;
        // Checkpoint runs before any region is changed.
        Checkpoint();
        var counts = new Dictionary<string, int>();
        foreach (var (key, row) in rows)
        {
            int i = choice[key].SelectedIndex;
            // Index 0 (the first entry) or no selection leaves that hatch row unpainted.
            if (i <= 0) continue;
            string name = names[i];
            foreach (int r in row.Item2)
            {
                // With "only undefined" ticked, only regions with a null material are painted;
                // otherwise existing materials are overwritten.
                if (onlyUndefined.IsChecked != true || doc.Material[r] == null)
                {
                    doc.Material[r] = name;
                    // Counts per material feed the summary message; painted is the total across
                    // all rows.
                    counts[name] = counts.GetValueOrDefault(name) + 1;
                    painted++;
                }
            }
        }
        SaveAndRefresh($"Materials from hatches: {painted} regions painted ({string.Join(", ", counts.Select(CountLine))}); {doc.Undefined} still undefined");
    }

    // ——— Status and focus ———
    private string StatusLine(DrawingDoc d)
        => $"lines {d.UserSegs.Count}, regions {d.Count}, selected lines {_canvas.SelectedSegs.Count}, ortho {_ortho.IsChecked}, snap {_osnap.IsChecked}, grid {_grid.IsChecked}, gridsnap {_gridSnap.IsChecked}, tool '{_canvas.Tool}'";

    private void FocusMaterials() => _materials.Focus();

    private void FocusRulers() => _rulers.Focus();

    private void FocusBucket() => _bucket.Focus();

    private void FocusSelf()
    {
        Focusable = true;
        Focus();
    }

    private void FocusCommand() => _cmd.Focus();

    private void StartLineFromSelection()
    {
        // The selection is copied before StartTool and re-added after it, so it survives whatever
        // StartTool does to the set.
        List<Seg> picked = _canvas.SelectedSegs.ToList();
        StartTool("line");
        foreach (Seg s in picked) _canvas.SelectedSegs.Add(s);
        // Puts "e" in the command box and focuses it.
        _cmd.Text = "e";
        _cmd.Focus();
    }

    private void EraseSelection()
    {
        List<Seg> picked = _canvas.SelectedSegs.ToList();
        // The selection is cleared and then restored after the erase tool starts.
        _canvas.SelectedSegs.Clear();
        StartTool("erase");
        foreach (Seg s in picked) _canvas.SelectedSegs.Add(s);
        _cmd.Focus();
    }

    // ——— Mesh edges ———
    private static bool IsLive(DrawingDoc doc, int i) => !doc.Deleted[i];

    /// <summary>
    /// Returns the positions of the first two vertex indices of the use tuple.
    /// </summary>
    private static (Vec, Vec) EdgeEnds(DrawingDoc doc, (int, int, int, int) u)
        => (doc.Net.V[u.Item1], doc.Net.V[u.Item2]);

    /// <summary>
    /// A point counts as on a free edge when it lies within 0.001 of any of them; the extra Seg
    /// fields are filler for the distance call.
    /// </summary>
    private static bool OnFreeEdge(List<(Vec, Vec)> free, Vec p)
        => free.Any(e => Geom.Dist(new Seg(e.Item1, e.Item2, 0, "", ""), p) < 0.001);

    /// <summary>
    /// Pairs each loop vertex with the next, wrapping from the last to the first. A pair with no
    /// entry in uses throws.
    /// </summary>
    private static bool IsOpenEdge(Dictionary<long, (int, int, int, int)> uses, List<int> loop, int k)
        => uses[TriMesh.Key(loop[k], loop[(k + 1) % loop.Count])].Item4 == 0;

    // ——— Material definition dialog ———
    private static string FormatNum(CultureInfo inv, double v, string f = "0.####") => v.ToString(f, inv);

    private static void UpdatePreview(Border preview, TextBox colour)
    {
        try
        {
            // A null colour text is parsed as "". Any parse failure is caught and clears the
            // preview.
            preview.Background = new SolidColorBrush(Color.Parse(colour.Text ?? ""));
        }
        catch
        {
            preview.Background = null;
        }
    }

    private static bool InLibrary(Dictionary<string, HygroMaterial> lib, (string, string) l) => lib.ContainsKey(l.Item1);

    private static bool IsCurrent((string, string) l, JMaterial? existing) => l.Item1 == existing?.Hygro;

    private void FillFromLibrary(CultureInfo inv, Dictionary<string, HygroMaterial> lib, (string, string)[] like,
        ComboBox startFrom, TextBox rho, TextBox cap, TextBox por, TextBox mu, TextBox w80, TextBox wf,
        TextBox aval, ComboBox cls, CheckBox estimated, TextBox moistSource)
    {
        // A selection index of -1 is clamped to the first library entry.
        HygroMaterial c = lib[like[Math.Max(0, startFrom.SelectedIndex)].Item1];
        rho.Text = FormatNum(inv, c.Rho, "0.#");
        cap.Text = FormatNum(inv, c.C, "0");
        por.Text = FormatNum(inv, c.Porosity, "0.###");
        mu.Text = FormatNum(inv, c.MuAt(0.5), "0.##");
        w80.Text = FormatNum(inv, c.W(0.8), "0.##");
        // When Wf is not above zero, the water content at 100 % RH is shown instead.
        wf.Text = FormatNum(inv, c.Wf > 0 ? c.Wf : c.W(1), "0.#");
        aval.Text = FormatNum(inv, c.A, "0.#####");
        // A sensitivity class not found in ClassKeys gives -1, which is clamped to the first
        // class.
        cls.SelectedIndex = Math.Max(0, Array.IndexOf(ClassKeys, Ncc.SensitivityClass(c.Key)));
        estimated.IsChecked = true;
        // The source note is written only when the box is empty, so the user's own text is kept.
        if ((moistSource.Text ?? "").Trim().Length == 0)
            moistSource.Text = "Started from the library's " + c.Name + ", then adjusted";
        Toast("Filled from " + c.Name + ": now change what you know for your material (density and μ matter most). Marked as estimated.", false);
    }

    /// <summary>
    /// Commas become dots before parsing, so "0,5" and "0.5" read the same.
    /// </summary>
    private static double? ReadNum(CultureInfo inv, TextBox t)
        => double.TryParse((t.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, inv, out double v) ? v : null;

    private static void CheckHygro(CultureInfo inv, TextBlock check, TextBox rho, TextBox cap, TextBox por,
        TextBox mu, TextBox w80, TextBox wf, TextBox aval)
    {
        // A is not required here; it is read separately and defaults to 0.
        if (ReadNum(inv, rho) is not double a || ReadNum(inv, cap) is not double b
            || ReadNum(inv, por) is not double c || ReadNum(inv, mu) is not double d
            || ReadNum(inv, w80) is not double e || ReadNum(inv, wf) is not double f)
        {
            check.Text = "Check: fill in every value (A may be 0).";
            check.Foreground = Ui.Muted;
            return;
        }
        var problems = new List<string>();
        if (a <= 0 || b <= 0) problems.Add("density and specific heat must be above 0");
        if (c < 0 || c > 1) problems.Add("porosity is a fraction from 0 to 1");
        if (d < 1) problems.Add("μ is 1 or more (1 = still air)");
        if (e < 0 || f < e) problems.Add("w80 must be 0 or more and not above wf");
        // Free water saturation cannot exceed the pores filled with water at 1000 kg/m³, so a
        // porosity of 0.3 allows up to 300. The check is skipped when porosity is 0.
        if (f > c * 1000 + 1e-9 && c > 0)
            problems.Add($"wf {f:0} kg/m³ can't exceed the pore volume ({c * 1000:0} kg/m³ of water)");
        if (problems.Count > 0)
        {
            check.Text = "Check: " + string.Join("; ", problems) + ".";
            check.Foreground = new SolidColorBrush(Ui.C("#B42318", "#FF7A6E"));
            return;
        }
        var h = new HygroMaterial
        {
            Key = "check", Name = "check", Rho = a, C = b, Mu = d, Porosity = c, W80 = e, Wf = f,
            A = ReadNum(inv, aval) ?? 0
        };
        try
        {
            // Init builds the sorption curve and throws for some w80 and wf pairs, which is
            // reported as the message below.
            h.Init();
        }
        catch
        {
            check.Text = "Check: w80 is too high for this wf to make a sorption curve (Künzel's form needs w80 well below wf).";
            check.Foreground = new SolidColorBrush(Ui.C("#B42318", "#FF7A6E"));
            return;
        }
        // sd is μ times 0.01 m, so μ 50 gives 0.5 m for 10 mm.
        string s = $"Check: water held at 50 / 80 / 95 % RH = {h.W(0.5):0.#} / {h.W(0.8):0.#} / {h.W(0.95):0.#} kg/m³ "
                   + $"({h.W(0.8) / a * 100:0.#} % by mass at 80 % RH); 10 mm of it has sd = {d * 0.01:0.###} m";
        check.Text = s + (ReadNum(inv, aval) is > 0
            ? $"; liquid water moves (A {ReadNum(inv, aval):0.####})."
            : "; no liquid transport (A = 0): vapour only.");
        check.Foreground = Ui.Ink;
    }

    private static void ShowModePanels(ComboBox mode, StackPanel likePanel, StackPanel ownPanel)
    {
        // Index 1 shows the library panel and index 2 the own-values panel; index 0 hides both.
        likePanel.IsVisible = mode.SelectedIndex == 1;
        ownPanel.IsVisible = mode.SelectedIndex == 2;
    }
}
