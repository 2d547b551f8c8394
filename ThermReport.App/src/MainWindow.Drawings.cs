using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Moisture;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;
using ThermReport.Core.Report;

namespace ThermReport.App;

// The detail editor's drawing section, and the hand-off to the drawing workbench inside this window.
public sealed partial class MainWindow : Window
{

    /// <summary>The drawings of a detail: name, side (for a frame) and what's been solved; open,
    /// unlink or delete each one, add new ones, and link a saved drawing not matched yet.</summary>
    private void BuildDrawingsSection(DetailSetup setup, TbGroup tb, Button pickTherm, ComboBox? folderBox)
    {
        // Frame details have keys that start with "frame:"; only they get the weakest-flank
        // summary and a Sill/Head/Jamb picker on each drawing row.
        var isFrame = tb.Key.StartsWith("frame:");
        if (isFrame)
        {
            // Frame weakest wins — of the flanks that have a drawing, the one with the lowest fRsi
            // is what the window is sized against.
            var worst = setup.Drawings.Where(d => d.Frsi != null).MinBy(d => d.Frsi!.Value);
            // MinBy returns null when no drawing has an fRsi yet, so the summary line only shows
            // once at least one flank is solved.
            if (worst != null)
                _editor.Children.Add(new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    Margin = new Avalonia.Thickness(0, 0, 0, 4),
                    Text = $"Lowest fRsi of the window system: {worst.Frsi:0.000} — {(worst.Side ?? "?").ToLowerInvariant()} ({worst.Name})"
                        + (setup.Drawings.Count(d => d.Frsi != null) >= 3 ? ""
                            : $" · {setup.Drawings.Count(d => d.Frsi != null)} of 3 sides solved"),
                });
        }
        // Every drawing's own row — its name, its side, and what's been solved.
        foreach (var dr in setup.Drawings.ToList())
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new TextBlock { Text = "Drawing", FontWeight = FontWeight.SemiBold, Width = 110,
                VerticalAlignment = VerticalAlignment.Center });
            var name = new TextBox { Text = dr.Name, Width = 260 };
            // An empty or whitespace name is kept as the empty string after Trim; the old name is
            // kept only when Text is null.
            name.LostFocus += (_, _) => { dr.Name = name.Text?.Trim() ?? dr.Name; Save(); BuildEditor(setup, tb); };
            row.Children.Add(name);
            if (isFrame)                 // which flank it is (Sill/Head/Jamb)
            {
                // A side that is null or not in Sides gives IndexOf −1, which Math.Max turns into
                // index 0, so the box always shows a valid entry.
                var side = new ComboBox { ItemsSource = Sides, SelectedIndex = Math.Max(0, Array.IndexOf(Sides, dr.Side ?? "Sill")), Width = 110 };
                // A frame drawing with no side is given the shown default on the spot. The value
                // only persists if a later Save runs.
                if (dr.Side == null) dr.Side = Sides[side.SelectedIndex];
                // SelectedIndex can be −1 while the selection is cleared, so it is clamped the
                // same way before Sides is indexed.
                side.SelectionChanged += (_, _) => { dr.Side = Sides[Math.Max(0, side.SelectedIndex)]; Save(); BuildEditor(setup, tb); };
                row.Children.Add(side);
            }
            // The Junction solver comparison divides by the THERM flow, so a stored flow of zero
            // gives an infinite or NaN percentage. The "drawing changed" note compares the drawing
            // text that was solved in THERM with the current text.
            var status = (dr.SolvedAt.HasValue
                ? $"L2D {dr.L2D:0.0000}" + (dr.Psi is { } ps ? $" · ψ {ps:0.0000}" : " · ψ needs 1D elements")
                    + (dr.Frsi is { } fr ? $" · fRsi {fr:0.000}" : "") + $" · solved {dr.SolvedAt:dd/MM/yyyy HH:mm}"
                : "not solved yet")
                + (dr.Therm is { } th
                    ? $"\nTHERM 7.8 ({dr.ThermSolvedAt:dd/MM/yyyy}): Φ {th.ThermInteriorFlow:0.0000} W/m, θsi,min {th.ThermMinInteriorT:0.00} °C"
                        + $" · Junction solver {(th.JunctionInteriorFlow / th.ThermInteriorFlow - 1) * 100:+0.00;-0.00;+0.00} %, "
                        + $"{th.JunctionMinInteriorT - th.ThermMinInteriorT:+0.00;-0.00;+0.00} K"
                        + (dr.ThermOfText != dr.Text ? " · drawing changed since: solve in THERM again" : "")
                    : "");
            row.Children.Add(new TextBlock { Text = status, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center,
                Width = 380, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            var open = new Button { Content = new TextBlock { Text = "Open" } };
            open.Click += (_, _) => OpenDetailDrawing(setup, tb, dr);
            var unlink = new Button { Content = new TextBlock { Text = "Unlink" } };
            // Unlink keeps the drawing entry and its results but empties its text and drops its
            // cached view, so the next Open starts from an empty text.
            unlink.Click += (_, _) => { dr.Text = ""; _views.Remove(dr); Save(); BuildEditor(setup, tb); };
            var del = new Button { Content = new TextBlock { Text = "Delete" } };
            // The open view is dropped along with the drawing, so the view cache keeps no view for
            // a drawing that no longer exists.
            del.Click += (_, _) => { setup.Drawings.Remove(dr); _views.Remove(dr); Save(); BuildEditor(setup, tb); };
            row.Children.AddRange(new Control[] { open, unlink, del });
            _editor.Children.Add(row);
        }
        // Make another drawing for this detail — a fresh worksheet, or one imported from a DXF or THERM file.
        var add = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var addOne = new Button { Content = new TextBlock { Text = "New drawing" } };
        addOne.Click += (_, _) => AddDetailDrawing(setup, tb, null);
        var addDxf = new Button { Content = new TextBlock { Text = "New drawing from a DXF…" } };
        addDxf.Click += (_, _) => AddDetailDrawing(setup, tb, "pick");
        var addThm = new Button { Content = new TextBlock { Text = "New drawing from a THERM file…" } };
        addThm.Click += (_, _) => AddDetailDrawing(setup, tb, "pick-thm");
        add.Children.AddRange(new Control[] { pickTherm, addOne, addDxf, addThm });
        _editor.Children.Add(add);
        var drawRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (folderBox != null) drawRow.Children.Add(folderBox);
        var loose = _project?.Drawings ?? new();
        if (loose.Count > 0)
        {
            // The combo lists names only, so the click handler finds the drawing again by name;
            // with duplicate names the first match is linked.
            var pickDr = new ComboBox { ItemsSource = loose.Select(d => d.Name).ToList(), PlaceholderText = $"a saved drawing ({loose.Count} not matched yet)", Width = 300 };
            var linkDr = new Button { Content = new TextBlock { Text = "Link it" } };
            linkDr.Click += (_, _) => LinkDrawing(setup, tb, loose, pickDr);
            drawRow.Children.AddRange(new Control[] { pickDr, linkDr });
        }
        if (drawRow.Children.Count > 0) _editor.Children.Add(drawRow);
    }

    /// <summary>Add a drawing to the current detail — a worksheet, or a drawing imported from a file — and
    /// open it; a frame's new drawing takes the first side not drawn yet.</summary>
    private async void AddDetailDrawing(DetailSetup setup, TbGroup tb, string? dxf)
    {
        // "pick" and "pick-thm" ask for the DXF or THERM file; a cancelled picker adds nothing.
        if (dxf is "pick" or "pick-thm")
        {
            var thm = dxf == "pick-thm";
            dxf = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = (thm ? "THERM file for " : "DXF for ") + tb.Name,
                AllowMultiple = false,
                FileTypeFilter = [thm ? new FilePickerFileType("THERM 7 model") { Patterns = ["*.thm", "*.THM"] } : new FilePickerFileType("DXF drawing") { Patterns = ["*.dxf"] }],
            })).FirstOrDefault()?.TryGetLocalPath();
            if (dxf == null) return;
        }
        var isFrame = tb.Key.StartsWith("frame:");
        // Sides already used by this detail's drawings; the new frame drawing takes the first free
        // one, or Sill once all are taken.
        var used = setup.Drawings.Select(d => d.Side).ToHashSet();
        var dr = new DetailDrawing
        {
            Name = dxf != null ? Path.GetFileNameWithoutExtension(dxf) : $"Drawing {setup.Drawings.Count + 1}",
            Side = isFrame ? Sides.FirstOrDefault(s => !used.Contains(s)) ?? "Sill" : null,
        };
        setup.Drawings.Add(dr);
        Save();
        Toast($"Added {dr.Name} to {tb.Name}{(dr.Side != null ? " (the " + dr.Side.ToLowerInvariant() + ")" : "")} — kept in the project file");
        BuildEditor(setup, tb);
        // The editor is rebuilt before the open, so the new row is already listed while the
        // workbench loads or an import fails.
        OpenDetailDrawing(setup, tb, dr, dxf);
    }

    /// <summary>Open one of a detail's drawings in the drawing workbench — from its saved text, or
    /// imported from a DXF or THERM file.</summary>
    private void OpenDetailDrawing(DetailSetup setup, TbGroup tb, DetailDrawing dr, string? dxf = null)
    {
        // A drawing that's already open is just shown again — no rebuilding from the saved text.
        if (dxf == null && _views.TryGetValue(dr, out var existing))
        {
            // Only a plain open reuses a cached view. An import always builds a new one and
            // replaces the cached view.
            _ = ShowDrawingAsync(existing, tb.Name + " — " + dr.Name);
            return;
        }
        DrawingDoc doc;
        var frameMissing = new List<string>();
        bool reportAdded = false;
        try
        {
            // A file ending ".thm" (in any case) is read as THERM and reports missing frame parts
            // into frameMissing. Any other path is read as DXF. A parse failure shows a Toast and
            // opens nothing.
            doc = dxf == null ? DrawingDoc.FromText(dr.Text, t => SetDrawingText(dr, t))
                : dxf.EndsWith(".thm", StringComparison.OrdinalIgnoreCase)
                    ? DrawingDoc.FromThm(ThermReport.Core.Thm.ThmReader.Read(dxf), t => SetDrawingText(dr, t), frameMissing)
                    : DrawingDoc.FromDxf(dxf, t => SetDrawingText(dr, t));
        }
        catch (Exception ex) { Toast("Couldn't open the drawing: " + ex.Message, true); return; }
        // A drawing without flank elements gets the detail's 1D elements copied in from the THERM
        // side, so ψ can be worked out; the values can still be edited in the drawing.
        if (doc.ReportInfo.Flanks.Count == 0)
        {
            // Only the first side that has any 1D elements is used. Elements from other sides are
            // not merged in.
            var side = setup.Detail.Sides.FirstOrDefault(s => s.OneD.Count > 0);
            if (side != null)
            {
                var flanks = side.OneD.Select(o =>
                {
                    var elem = o.Name;
                    return new FlankElement(
                        Name: elem,
                        U: o.U,
                        LengthMm: Math.Round(o.Length * 1000, 1),
                        PhppId: System.Text.RegularExpressions.Regex.Match(elem, @"^\d+ud\b") is { Success: true } pm ? pm.Value : null);
                }).ToList();
                doc.ReportInfo = new DrawingDoc.SavedReport(
                    setup.Detail.Title.Length > 0 ? setup.Detail.Title : tb.Name,
                    ProjectName,
                    flanks);
                reportAdded = true;
            }
        }
        // The document is saved when it was just imported, or when flanks were copied in, so the
        // new content is on disk before the view opens.
        if (dxf != null || reportAdded) doc.Save();
        if (reportAdded)
            Toast("1D elements copied from the THERM side (" + string.Join(", ", doc.ReportInfo.Flanks.Select(f => $"{f.Name} {f.LengthMm / 1000:0.###} m")) + "): check the lengths match this drawing in Report (PDF)…");
        var view = new DrawingView(doc, tb.Name + " — " + dr.Name)
        {
            PhppSource = () => _phpp,
            ProjectMoisture = () => _project?.Moisture,          // the project's own spec
            MoistureOn = () => setup.IncludeMoisture,
            SetMoistureOn = on => SetIncludeMoisture(setup, on),
        };
        // The view is cached before its results hook is attached and before it is shown, so a
        // second Open finds it.
        _views[dr] = view;
        HookResults(view, dr);
        _ = ShowDrawingAsync(view, tb.Name + " — " + dr.Name);
        if (frameMissing.Count > 0) Toast("From THERM: " + string.Join(" ", frameMissing));
    }

    /// <summary>Show an empty drawing in this window and run the drawing's key test into outDir.</summary>
    public async Task RunEmbeddedClKeyTestAsync(string outDir)
    {
        // The string cast picks the constructor overload that starts with no document.
        var dw = new DrawingView((string?)null) { PhppSource = () => _phpp, ProjectMoisture = () => _project?.Moisture };
        await ShowDrawingAsync(dw, "Drawing");
        // This gives the workbench time to lay out before the key test sends input.
        await Task.Delay(500);
        await dw.RunClKeyTestAsync(outDir);
    }

    /// <summary>Show an empty drawing in this window and run the drawing's key test into outDir.</summary>
    public async Task RunEmbeddedKeyTestAsync(string outDir)
    {
        var dw = new DrawingView((string?)null) { PhppSource = () => _phpp, ProjectMoisture = () => _project?.Moisture };
        await ShowDrawingAsync(dw, "Drawing");
        await Task.Delay(500);
        await dw.RunKeyTestAsync(outDir);
    }

    /// <summary>Show a drawing in this window, go back to the project, and record snapshots and a log
    /// of both steps in outDir.</summary>
    public async Task RunEmbedTestAsync(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var dw = new DrawingView((string?)null) { PhppSource = () => _phpp, ProjectMoisture = () => _project?.Moisture };
        await ShowDrawingAsync(dw, "Drawing");
        await SaveScreenshotAsync(outDir, "e1-drawing-in-main-window.png");
        // ReferenceEquals checks that the view is hosted in this window and not a separate one.
        var log = new List<string> { $"drawing shown: host is the main window? {ReferenceEquals(dw.Host, this)}; title '{Title}'" };
        await LeaveDrawingAsync();
        await SaveScreenshotAsync(outDir, "e2-back-to-project.png");
        log.Add($"after Back: drawing shown? {_shownDrawing != null}; title '{Title}'");
        File.WriteAllLines(Path.Combine(outDir, "embed-log.txt"), log);
    }

    /// <summary>Swap back to the project page, after the drawing's save prompt.</summary>
    private async Task<bool> LeaveDrawingAsync()
    {
        var view = _shownDrawing;
        if (view == null) { ShowProjectPage(); return true; }
        // The workbench is cleared only after CanLeaveAsync allows it, so a declined prompt leaves
        // both the view and _shownDrawing in place.
        if (!await view.CanLeaveAsync()) return false;     // save prompt declined — drawing stays
        _drawHost.Children.Clear();
        _shownDrawing = null;
        ShowProjectPage();
        return true;
    }

    /// <summary>Bring the project page back from the drawing. No animation — visibility swap only.
    /// The open detail's editor is rebuilt when one's open, and the list refreshes.</summary>
    private void ShowProjectPage()
    {
        _drawHost.IsVisible = false;
        if (_body != null) _body.IsVisible = true;
        // The program's version in the title.
        Title = $"LANVITOR Junction {typeof(MainWindow).Assembly.GetName().Version?.ToString(3)}";
        if (_current is { } cur)
        {
            var grp = _tbs?.FirstOrDefault(t => t.Key == cur.TbKey);
            // The editor is rebuilt only when the current detail's group still exists in _tbs.
            if (grp != null) BuildEditor(cur, grp);      // re-read ReportInfo/Results (drawing may have saved)
        }
        RefreshList();
    }

    /// <summary>Fold a drawing's results into its detail, and pass the drawing's report notes on.</summary>
    private void HookResults(DrawingView w, DetailDrawing dr)
    {
        w.ReportWritten += msg => Toast(msg);
        // Every result updates the drawing's saved text, and its ψ and fRsi go to the detail.
        w.ResultsChanged += (res, doc) =>
        {
            dr.Text = doc.ToText();
            TakeEngineResult(dr, res, doc);
        };
    }
}
