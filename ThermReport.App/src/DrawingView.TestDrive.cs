using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Moisture;
using ThermReport.Core.Report;

namespace ThermReport.App;

public sealed partial class DrawingView
{
    public async Task TestDrive(string docPath, string outDir)
    {
        Directory.CreateDirectory(outDir);
        if (File.Exists(docPath)) File.Delete(docPath);
        var doc = DrawingDoc.New(docPath);
        doc.Save();
        SetDoc(doc, Path.GetFileName(docPath));
        var log = new List<string>();
        // The three rectangles share the faces at x 20 and x 120, so the drawing splits into three
        // regions: softwood, mineral wool and softwood.
        RunLines(log, new[] { "REC", "0,0", "@20,600", "REC", "20,0", "@100,600", "REC", "120,0", "@13,600" });
        _canvas.Fit();
        await Shot(outDir, "w1-drawn.png");
        // boundaries, as the hand calculation has them: exterior left, interior right
        Paint(doc, 10, 300, "Softwood");
        Paint(doc, 70, 300, "Mineral wool");
        Paint(doc, 126, 300, "Softwood");
        foreach (var (e, va, vb) in doc.BoundaryEdges())
        {
            // The midpoint of a vertical edge equals either endpoint's X; x 0 is the exterior face
            // and x 133 the interior face (20 + 100 + 13 mm).
            var x = (doc.Net.V[va].X + doc.Net.V[vb].X) / 2;
            // Only vertical boundary edges are given a condition; the top and bottom edges keep
            // none, so the wall behaves as a one-dimensional section.
            if (Math.Abs(doc.Net.V[va].X - doc.Net.V[vb].X) > 1e-9) continue;
            if (x < 1e-6) doc.BcOf[e] = Bc.Exterior.Name;
            else if (Math.Abs(x - 133) < 1e-6) doc.BcOf[e] = Bc.Interior.Name;
        }
        SaveAndRefresh("Test drive: three-layer wall painted, boundaries set");
        await SolveAsync();
        // Series thermal resistance in m²·K/W, exterior film first: Rse 0.04, 20 mm softwood at
        // 0.13, 100 mm mineral wool at 0.035, 13 mm softwood at 0.13, then Rsi 0.13. The sum is
        // about 0.04 + 0.154 + 2.857 + 0.100 + 0.13 ≈ 3.281, so U ≈ 0.305 W/(m²·K).
        var R = 0.04 + 0.020 / 0.13 + 0.100 / 0.035 + 0.013 / 0.13 + 0.13;
        // Flow per metre run for a 20 K difference over the 600 mm height: 20 / R × 0.6, about
        // 3.66 W/m. The set-up wall later in this method is checked against this same figure, so
        // its geometry and materials have to stay identical to this wall.
        double handU = 20.0 / R * 0.6;
        // NaN stands for a failed or missing solve; the percentage in the log then reads NaN
        // instead of throwing.
        double engU = _canvas.Result?.FlowByBc.GetValueOrDefault(Bc.Interior.Name) ?? double.NaN;
        log.Add($"three-layer wall: hand calc {handU:0.000000} W/m, engine {engU:0.000000} W/m ({(engU - handU) / handU:+0.0000%;-0.0000%})");
        await Shot(outDir, "w2-solved.png");
        // the 1D method (RFC 00027): the report from the solver, a 1D U from
        // the drawing, the calibration figures by element
        if (_canvas.Result is { } wallResult)
        {
            var kT = new List<FlankElement>();
            // A single 1D element with the hand-calculated U over the whole 600 mm interior face.
            // The solved L2D should then match Σ U·l, so ψ should come out close to zero.
            kT.Add(new FlankElement("Wall, 1D", 1.0 / R, 600, null, new List<double[]>
            {
                new double[] { 133, 0, 133, 600 },
            }));
            doc.ReportInfo = new DrawingDoc.SavedReport("Three-layer wall (test)", "Test drive", kT);
            UpdateSummary();
            var nums = PdfReport.EngineNumbers(wallResult, doc.ReportInfo.Flanks);
            log.Add($"report: L2D {nums.l2DWmK:0.000000}, Σ U·l {nums.sumULWmK:0.000000}, ψ {nums.psiWmK:0.000000} W/(m·K) (should be ~0)");
            // The cut runs along the interior face at x 133 from y 0 to y 600, which is the same
            // line as the element segment above.
            var cut = OneDFromDrawing.Cut(doc, new double[] { 133, 0, 133, 600 }, out var cutNote);
            var solved = OneDFromDrawing.UFromSolve(doc, wallResult, out var solvedNote);
            log.Add($"1D from the drawing: hand calc U {1.0 / R:0.000000}; cut {cut?.U:0.000000} ({cut?.Summary}; Rsi {cut?.Rsi:0.00} Rse {cut?.Rse:0.00}){cutNote}; solved {solved:0.000000}{solvedNote}");
            await Shot(outDir, "w2b-summary.png");
            // the crosshair cursor and grid snapping (RFC 00028): hover the middle
            // layer, then use the line tool at an endpoint, then snap to grid
            _canvas.HoverForTest(new Point(_canvas.Bounds.Width * 0.62, _canvas.Bounds.Height * 0.41));
            await Shot(outDir, "x1-crosshair.png");
            StartTool("line");
            // A few pixels off the screen position of the corner (20, 600), so the endpoint snap
            // has something to find.
            _canvas.HoverForTest(_canvas.ToScreen(new Vec(20, 600)) + new Point(3, 2));
            await Shot(outDir, "x2-crosshair-endpoint.png");
            CancelTool();
            _gridSnap.IsChecked = true;
            _canvas.HoverForTest(new Point(_canvas.Bounds.Width * 0.3, _canvas.Bounds.Height * 0.7));
            await Shot(outDir, "x3-crosshair-grid.png");
            log.Add("crosshair: grid snap with no tool → snap " + _canvas.SnapKind);
            // copy and paste (RFC 00029): select everything, copy picking a corner,
            // paste picking a target; the pasted material must follow
            var beforePasteRegions = doc.Count;
            _canvas.Selected.Clear();
            for (int i = 0; i < doc.Count; i++) _canvas.Selected.Add(i);
            CopySelection();
            // This has to be read straight after CopySelection, while the tool is still waiting
            // for the reference point.
            var askedCopyPoint = _canvas.Tool == "copybase";
            OnPointPicked(new Vec(0, 0));       // reference at the lower-left corner
            StartPaste();
            OnPointPicked(new Vec(300, 0));      // target: 300 to the right
            await Shot(outDir, "c1-pasted.png");
            log.Add($"copy/paste: asked for a reference point {askedCopyPoint}; regions {beforePasteRegions} → {doc.Count}; at x 10/60/126: {WhatIs(doc, 10, 300)}, {WhatIs(doc, 60, 300)}, {WhatIs(doc, 126, 300)} → pasted at x 310/360/426: {WhatIs(doc, 310, 300)}, {WhatIs(doc, 360, 300)}, {WhatIs(doc, 426, 300)}; still pasting: {_canvas.Tool == "paste"}");
            CancelTool();
            // Undoing the paste restores the three-region wall that the later undo checks compare
            // against.
            Undo();
            // move a corner, paint a region, then undo and redo both (RFC 00030)
            var moveBefore = doc.State();
            MovePoint(new Vec(133, 600), new Vec(133, 650));
            var moveAfter = doc.State();
            _canvas.Selected.Clear();
            // Hit-testing happens after the move, because moving the corner can renumber the
            // regions.
            var movedRegion = doc.HitTest(new Vec(60, 300));
            if (movedRegion is { } mr) _canvas.Selected.Add(mr);
            _materials.SelectedIndex = Materials.All.ToList().FindIndex(m => m.Name == "EPS");
            PaintSelected();
            var afterPaint = doc.State();
            Undo();
            // Checked right after the first undo, before the second undo changes the state again.
            bool paintUndone = doc.State() == moveAfter;   // back to after the move
            var movedIndex = doc.HitTest(new Vec(60, 300));
            var afterMaterial = movedIndex is { } mm ? doc.Material[mm] ?? "" : "";
            Undo();
            bool moveUndone = doc.State() == moveBefore;
            Redo();
            bool moveRedone = doc.State() == moveAfter;
            Redo();
            bool paintRedone = doc.State() == afterPaint;
            // the 1D length (RFC 00034): measuring the whole wall from one
            // interior face gives its length, not the sum over the faces
            {
                var measured = new TextBox();
                StartMeasure(measured, "Wall");
                OnPointPicked(new Vec(133, 0));
                OnPointPicked(new Vec(133, 600));
                var oneFace = measured.Text;
                _canvas.SelectedEdges.Clear();
                foreach (var (e, va, vb) in doc.BoundaryEdges())
                    if (Math.Abs(doc.Net.V[va].X - 133) < 1e-6 && Math.Abs(doc.Net.V[vb].X - 133) < 1e-6)
                        _canvas.SelectedEdges.Add(e);
                var both = new TextBox();
                LengthFromFaces(both, "Wall");
                _canvas.SelectedEdges.Clear();
                log.Add($"1D length: measured {oneFace} mm, from the interior faces {both.Text} mm (both should be 600, after the corner move 650 for the faces)");
            }
            // 1D lines (RFC 00036): data picked at a test value, no dialog
            _pickOneDForTest = v => v == 600 ? ("Wall", 600, null, null) : null;
            var flanksBefore = doc.ReportInfo.Flanks.Count;
            StartTool("line1d");
            OnPointPicked(new Vec(133, 0));
            OnPointPicked(new Vec(133, 600));
            _pickOneDForTest = null;
            var drawnFlank = doc.ReportInfo.Flanks.LastOrDefault();
            var flanksAfter = doc.ReportInfo.Flanks.Count;
            await Shot(outDir, "d1-1d-line.png");
            Undo();
            var flanksUndone = doc.ReportInfo.Flanks.Count;
            Redo();
            var flanksRedone = doc.ReportInfo.Flanks.Count;
            log.Add($"1D line: flanks {flanksBefore} → {flanksAfter} ({drawnFlank?.Name} {drawnFlank?.LengthMm} mm, U {drawnFlank?.U:0.####}, line {drawnFlank?.Segs?.Count}); undo → {flanksUndone}; redo → {flanksRedone}");
            // Removes the 1D line that was redone, so the flank list is back to the single
            // element.
            Undo();
            // the membrane (RFC 00037): pick an interior joint edge, assign a
            // membrane, the edge gets the resistance, and it round-trips
            _membranes.IsChecked = true;
            foreach (var (e, va, vb) in doc.InternalEdges())
                if (Math.Abs(doc.Net.V[va].X - 120) < 1e-6 && Math.Abs(doc.Net.V[vb].X - 120) < 1e-6)
                    _canvas.SelectedJoints.Add(e);    // the joint at x=120
            _memPick.SelectedIndex = 0;               // "Membrane"
            SetMembranes();
            _membranes.IsChecked = false;
            await Shot(outDir, "m2-membrane.png");
            // Saving to text and reading back checks that the membrane assignment survives a save.
            log.Add($"membrane: {doc.MembraneOf.Count} joint edge(s) → {string.Join(", ", doc.MembraneOf.Values.Distinct())}; saved and back: {DrawingDoc.FromText(doc.ToText(), _ => { }).MembraneOf.Count}");
            // back to where the figures are
            Undo();
            log.Add($"undo/redo: undo paint → as after the move {paintUndone} (insulation {afterMaterial}); undo move → as before {moveUndone}; redo move {moveRedone}; redo paint {paintRedone}");
            Undo();
            Undo();
            await SolveAsync();
            log.Add($"after undo: regions {doc.Count}");
            // grid snap off, then a shot of the view in a narrow window
            _gridSnap.IsChecked = false;
            // The window width is saved and restored so the shots that follow use the normal
            // layout; the delays give layout and rendering time to settle.
            var sized = Host.Width;
            Host.Width = 1000;
            await Task.Delay(400);
            await Shot(outDir, "w2n-narrow.png");
            Host.Width = sized;
            await Task.Delay(300);
            // the surface check (RFC 00033): with the weather file named in
            // LANVITOR_TEST_EPW, else a local one, when it exists
            var epw = Environment.GetEnvironmentVariable("LANVITOR_TEST_EPW")
                ?? "C:\\Users\\tester\\Workspace\\phpp_excel_report_generator\\240116_Weather_Files\\21_CZ0609_ME_NH16_TMY.epw";
            // With no weather file present, the whole moisture block is skipped and the log simply
            // has no surface or 1D moisture lines.
            if (File.Exists(epw))
            {
                doc.MoistureSettings.WeatherFile = epw;
                // A single year keeps the surface check short enough for a self-test.
                doc.MoistureSettings.Years = 1;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                await RunSurfaceAsync(true);
                var reopenedSurface = DrawingDoc.FromText(doc.ToText(), _ => { });
                var onFile = ResultStore.Load<SurfaceMouldResult>(reopenedSurface.SurfaceResultText);
                log.Add($"surface check kept with the drawing: reopened worst {onFile?.Worst?.Material} mould {onFile?.Worst?.MaxMould:0.000}, table rows {onFile?.Table.Count}");
                log.Add($"surface check: {watch.Elapsed.TotalSeconds:0.0} s, {_surface?.Points.Count} points, worst {_surface?.Worst?.Material} mould {_surface?.Worst?.MaxMould:0.000} RH max {_surface?.Worst?.MaxRh:P1}, table rows {_surface?.Table.Count}");
                // the 1D method on the cut flanks (RFC 00040), timed and kept
                var wall2 = doc.ReportInfo.Flanks;
                // Every flank is marked as coming from a cut before the 1D moisture run. Records
                // are changed with `with` copies, so the original flank list is left alone.
                doc.ReportInfo = doc.ReportInfo with
                {
                    Flanks = wall2.Select(f => f with { Source = "cut" }).ToList(),
                };
                watch.Restart();
                await RunOneDAsync();
                var reopened1 = DrawingDoc.FromText(doc.ToText(), _ => { });
                var one = ResultStore.Load<OneDMoistureSet>(reopened1.OneDResultText);
                log.Add($"1D method: {watch.Elapsed.TotalSeconds:0.0} s, {_oneD?.Runs.Count} run(s): {string.Join("; ", _oneD?.Runs.Select(r => $"{r.AssemblyName} {r.HighestMould:0.000} at {r.HighestAt} [{string.Join(" | ", r.BuildUp)}]") ?? Array.Empty<string>())}; not run {_oneD?.NotRun.Count}; kept and reopened {one?.Runs.Count}");
                // the Surface check window, as a picture, then closed
                foreach (var w in Host.OwnedWindows.ToList())
                {
                    if (w.Title != "Surface check") continue;
                    await Task.Delay(500);
                    // Window bounds are truncated to whole pixels for the bitmap size.
                    using var shot = new RenderTargetBitmap(new PixelSize((int)w.Bounds.Width, (int)w.Bounds.Height));
                    shot.Render(w);
                    shot.Save(Path.Combine(outDir, "q1-surface-check.png"));
                    w.Close();
                }
            }
            WriteReport(Path.Combine(outDir, "w2-report.pdf"));
            // the temperatures off, then the middle layer selected by clicking,
            // to show the selection tint
            _temps.IsChecked = false;
            var mid = doc.HitTest(new Vec(70, 300));
            // Selecting the whole group, not just the hit region, gives the tint the user would
            // see after a click.
            if (mid is { } g) foreach (var i in doc.Group(g)) _canvas.Selected.Add(i);
            _canvas.InvalidateVisual();
            await Shot(outDir, "w2c-selected-region.png");
            _canvas.Selected.Clear();
            // the exterior face's edges selected, with the boundaries shown (RFC 00008)
            _bounds.IsChecked = true;
            foreach (var (e, va, vb) in doc.BoundaryEdges())
                if (Math.Abs(doc.Net.V[va].X) < 1e-6 && Math.Abs(doc.Net.V[vb].X) < 1e-6)
                    _canvas.SelectedEdges.Add(e);
            _canvas.InvalidateVisual();
            await Shot(outDir, "w2d-selected-edge.png");
            _canvas.SelectedEdges.Clear();
            _bounds.IsChecked = false;
        }

        // curves: a circle and an arc through the command line (RFC 00010)
        RunLines(log, new[] { "C", "70,300", "10", "A", "40,100", "60,130", "80,100", "L", "40,100", "80,100", "0" });
        Paint(doc, 70, 300, "Steel");
        // If the hit test misses, it falls back to region 0, so the logged material may come from
        // a different region.
        log.Add($"after the circle and arc: {doc.Count} regions, undefined {doc.Undefined}; material at the insulation still {doc.Material[doc.HitTest(new Vec(70, 500)) ?? 0]}");
        var pick = doc.HitTest(new Vec(70, 500));      // a click in the insulation
        if (pick is { } gi) log.Add($"clicking the insulation selects {doc.Group(gi).Count()} region(s) as one area (split by automatic cavity cuts)");
        // This point lies between the arc and its chord line from (40,100) to (80,100), inside the
        // sliver, which is then made an air cavity.
        var segPick = doc.HitTest(new Vec(60, 110));   // inside the arc's sliver over the top: a cavity
        if (segPick is { } sp) doc.Material[sp] = "Air cavity";
        SaveAndRefresh("Test drive: circle and arc added");
        await Shot(outDir, "w3-curves.png");
        await SolveAsync();
        log.Add($"with the steel bar and the cavity: {_canvas.Result?.FlowByBc.GetValueOrDefault(Bc.Interior.Name):0.000000} W/m in; {_results.Text.Split('\n').FirstOrDefault(l => l.StartsWith("Mesh"))}");
        await Shot(outDir, "w4-solved.png");
        // erase: one half of the circle, by clicking
        RunLines(log, new[] { "E" });
        // 1.0 is passed as the pick tolerance with the click point. The undo right after puts the
        // circle back before the drawing is reopened.
        OnErase(new Vec(70, 310), 1.0);
        log.Add($"after erasing one half of the circle: {doc.Count} regions");
        RunLines(log, new[] { "U" });
        log.Add($"after undo: {doc.Count} regions, drawn lines {doc.UserSegs.Count}");
        // saved with the drawing: close it, open it again
        var reopened = DrawingDoc.Open(docPath);
        log.Add($"re-opened: {reopened.Count} regions, {reopened.UserSegs.Count} drawn lines, undefined {reopened.Undefined}");
        // set-up lines (RFC 00018): construction lines are saved with the
        // drawing, move regions with them, and never count as material
        var sPath = Path.Combine(outDir, "setup.junction.json");
        if (File.Exists(sPath)) File.Delete(sPath);
        var sdoc = DrawingDoc.New(sPath);
        sdoc.Save();
        SetDoc(sdoc, "setup.junction.json");
        RunLines(log, new[] { "XL", "0,0", "H", "XL", "0,0", "V" });                // a horizontal and a vertical through the origin
        RunCommand("O"); RunCommand("20");                      // 20 mm offset: an operand line to pick
        OnPointPicked(new Vec(0, 50));
        // The second pick chooses the side of the offset; since the first pick is far from any
        // guide, the nearest guide, the vertical one, is offset.
        OnPointPicked(new Vec(5, 50));                          // far from the guide: the nearest one, the vertical
        RunCommand("O"); RunCommand("100");
        OnPointPicked(new Vec(20, 50));
        OnPointPicked(new Vec(25, 50));
        RunCommand("O"); RunCommand("13");
        OnPointPicked(new Vec(120, 50));
        OnPointPicked(new Vec(125, 50));
        // The 600 offset is made from the horizontal guide, giving the top of the wall; the
        // earlier offsets give the faces at x 20, 120 and 133.
        RunCommand("O"); RunCommand("600");
        OnPointPicked(new Vec(50, 0));
        OnPointPicked(new Vec(50, 5));                          // near the horizontal
        log.Add("construction lines: " + string.Join("; ", sdoc.XLines.Select(x => $"through ({x.A.X:0.##}, {x.A.Y:0.##}) dir ({x.B.X:0.##}, {x.B.Y:0.##})")));
        _canvas.Fit();
        await Shot(outDir, "w5-setup-lines.png");
        // a real test: give the layers their materials by drawing rectangles
        // over the set-up lines, and solve the result (RFC 00018)
        _materials.SelectedIndex = Materials.Builtin.FindIndex(m => m.Name == "Softwood");
        // The outer rectangle is drawn first and the insulation over it second, so the later
        // material wins in the middle, leaving softwood, mineral wool and softwood.
        RunLines(log, new[] { "REC", "0,0", "133,600" });                       // over the existing wall
        _materials.SelectedIndex = Materials.Builtin.FindIndex(m => m.Name == "Mineral wool");
        RunLines(log, new[] { "REC", "20,0", "120,600" });
        log.Add($"shape on top: {sdoc.Count} regions; at x=10 {sdoc.Material[sdoc.HitTest(new Vec(10, 300)) ?? 0]}, x=70 {sdoc.Material[sdoc.HitTest(new Vec(70, 300)) ?? 0]}, x=126 {sdoc.Material[sdoc.HitTest(new Vec(126, 300)) ?? 0]}");
        foreach (var (e, va, vb) in sdoc.BoundaryEdges())
        {
            // Unlike the first wall, x is read from one endpoint here, which is valid because the
            // edge has just been checked to be vertical.
            if (Math.Abs(sdoc.Net.V[va].X - sdoc.Net.V[vb].X) > 1e-9) continue;
            var x = sdoc.Net.V[va].X;
            if (Math.Abs(x) < 1e-6) sdoc.BcOf[e] = Bc.Exterior.Name;
            else if (Math.Abs(x - 133) < 1e-6) sdoc.BcOf[e] = Bc.Interior.Name;
        }
        SaveAndRefresh("Test drive: set-up wall, boundaries set");
        await Shot(outDir, "w6-setup-wall.png");
        await SolveAsync();
        double seEng = _canvas.Result?.FlowByBc.GetValueOrDefault(Bc.Interior.Name) ?? double.NaN;
        log.Add($"set-up wall: hand calc {handU:0.000000} W/m, engine {seEng:0.000000} W/m ({(seEng - handU)/handU:+0.0000%;-0.0000%})");
        // offset a real line (RFC 00019), then undo it
        {
            RunCommand("O"); RunCommand("50");
            OnPointPicked(new Vec(133, 300));               // the interior face of the wall
            OnPointPicked(new Vec(140, 300));               // side: right
            log.Add($"offset a real line: drawn lines {sdoc.UserSegs.Count}, last from ({sdoc.UserSegs[^1].A.X:0.##}, {sdoc.UserSegs[^1].A.Y:0.##}) to ({sdoc.UserSegs[^1].B.X:0.##}, {sdoc.UserSegs[^1].B.Y:0.##})");
            // Undoes the offset line only; the construction lines should stay, which is what the
            // log records.
            RunLines(log, new[] { "U" });
            log.Add($"after undo: drawn lines {sdoc.UserSegs.Count}, construction lines {sdoc.XLines.Count}");
        }
        var rel = DrawingDoc.Open(sPath);
        log.Add($"re-opened: {rel.Count} regions, {rel.UserSegs.Count} drawn lines, {rel.XLines.Count} construction lines");
        // move, copy, rotate, mirror (RFC 00021)
        var ePath = Path.Combine(outDir, "edit.junction.json");
        if (File.Exists(ePath)) File.Delete(ePath);
        var edoc = DrawingDoc.New(ePath);
        edoc.Save();
        SetDoc(edoc, "edit.junction.json");
        _materials.SelectedIndex = Materials.Builtin.FindIndex(m => m.Name == "Softwood");
        RunLines(log, new[] { "REC", "0,0", "100,100" });
        // Ending the line with "0" finishes the command, the same way the line command was closed
        // earlier.
        RunLines(log, new[] { "L", "50,-20", "50,120", "0" });                 // crosses the top and bottom edges
        log.Add($"rectangle + crossing line: {edoc.Count} regions");
        // trim (RFC 00022): remove the overhangs of the crossing line, both
        // sides at once, and check that nothing else moves
        RunLines(log, new[] { "TR" });
        OnPointPicked(new Vec(50, -10));
        OnPointPicked(new Vec(50, 110));
        // The empty entry works like Enter and ends the trim command; the later commands end the
        // same way.
        RunLines(log, new[] { "" });
        var trimKept = edoc.UserSegs.Where(x => !x.IsArc && Math.Abs(x.A.X - 50) < 1e-9 && Math.Abs(x.B.X - 50) < 1e-9).ToList();
        log.Add($"TRIM both overhangs: {edoc.Count} regions; middle line now {string.Join(", ", trimKept.Select(x => $"({x.A.X:0.##},{x.A.Y:0.##})-({x.B.X:0.##},{x.B.Y:0.##})"))}");
        // extend (RFC 00022): a line that stops short of the top edge
        RunLines(log, new[] { "L", "20,30", "20,60", "" });
        RunLines(log, new[] { "EX" });
        OnPointPicked(new Vec(20, 58));
        RunLines(log, new[] { "" });
        var stub = edoc.UserSegs.FirstOrDefault(x => Math.Abs(x.A.X - 20) < 1e-9 && Math.Abs(x.B.X - 20) < 1e-9);
        log.Add($"EXTEND (20,30)-(20,60) upwards: now ({stub?.A.X:0.##},{stub?.A.Y:0.##})-({stub?.B.X:0.##},{stub?.B.Y:0.##}); {edoc.Count} regions");
        // fillet (RFC 00022): round the top-left corner of the wall at 10 mm
        RunLines(log, new[] { "F", "10" });
        OnPointPicked(new Vec(30, 100));                    // the two picks choose the corner
        OnPointPicked(new Vec(0, 80));
        RunLines(log, new[] { "" });
        var arcs = edoc.UserSegs.Where(x => x.IsArc).ToList();
        log.Add($"FILLET r 10 top-left corner: {arcs.Count} arc(s); centre {(arcs.Count > 0 ? Geom.Arc(arcs[0]).c.ToString() : "-")}; {edoc.Count} regions");
        await Shot(outDir, "e1-trim-extend-fillet.png");
        RunLines(log, new[] { "M" });
        OnPointPicked(new Vec(20, 70));                    // the middle line at x=20; base point anywhere
        // The first empty entry ends the selection. The base is then (20,0) and the target is 5 to
        // the right, which moves the line at x 20 to x 25.
        RunLines(log, new[] { "", "20,0", "@5,0" });                 // relative to the base (RFC 00022)
        log.Add($"MOVE: line at x 25 now? {edoc.UserSegs.Any(x => Math.Abs(x.A.X - 25) < 1e-9 && Math.Abs(x.B.X - 25) < 1e-9)}; {edoc.Count} regions");
        RunLines(log, new[] { "CO" });                                // copy, filtered to a selection first
        _canvas.SelectedSegs.Clear();
        OnSegBox(new Vec(45, -5), new Vec(55, 105), false);   // a window around that line
        log.Add($"window box around the middle line selected {_canvas.SelectedSegs.Count} object(s)");
        // Both targets are relative to the base at (0,0), so the copies of the line at x 50 land
        // at x 30 and x 15.
        RunLines(log, new[] { "", "0,0", "@-20,0", "@-35,0", "" });  // copy twice, relative (RFC 00022)
        log.Add($"COPY twice: vertical lines at x 30 and 15: {edoc.UserSegs.Any(x => Math.Abs(x.A.X - 30) < 1e-9 && Math.Abs(x.B.X - 30) < 1e-9)}, {edoc.UserSegs.Any(x => Math.Abs(x.A.X - 15) < 1e-9 && Math.Abs(x.B.X - 15) < 1e-9)}; {edoc.Count} regions");
        RunLines(log, new[] { "RO" });
        OnPointPicked(new Vec(15, 50));                     // the copy at x=15
        RunLines(log, new[] { "", "15,50", "45" });
        // A 45° line has equal X and Y spans, and a rotation about (15,50) keeps its midpoint at x
        // 15.
        var rotated = edoc.UserSegs.FirstOrDefault(x => !x.IsArc && Math.Abs(Math.Abs(x.B.X - x.A.X) - Math.Abs(x.B.Y - x.A.Y)) < 1e-6 && Math.Abs((x.A.X + x.B.X) / 2 - 15) < 1e-6);
        log.Add($"ROTATE 45° about (15,50): " + (rotated != null ? $"({rotated.A.X:0.##},{rotated.A.Y:0.##})-({rotated.B.X:0.##},{rotated.B.Y:0.##})" : "not found"));
        RunLines(log, new[] { "MI" });
        if (rotated != null) { _canvas.SelectedSegs.Clear(); _canvas.SelectedSegs.Add(rotated); }    // mirror the rotated diagonal
        // The mirror axis is x 50, so a midpoint at x 15 maps to 85; "N" answers no to erasing the
        // source.
        RunLines(log, new[] { "", "50,0", "50,100", "N" });         // keep the original (RFC 00024)
        var mirrored = edoc.UserSegs.FirstOrDefault(x => !x.IsArc && Math.Abs((x.A.X + x.B.X) / 2 - 85) < 1e-6);
        log.Add($"MIRROR about x 50 (keep original): {(mirrored != null ? $"({mirrored.A.X:0.##},{mirrored.A.Y:0.##})-({mirrored.B.X:0.##},{mirrored.B.Y:0.##})" : "not found")}; original still there: {(rotated != null ? edoc.UserSegs.Contains(rotated) : false)}; {edoc.Count} regions");
        RunLines(log, new[] { "CHA", "5,10" });
        OnPointPicked(new Vec(80, 0));
        OnPointPicked(new Vec(100, 20));
        RunLines(log, new[] { "" });
        log.Add($"CHAMFER 5 × 10: cut line {(edoc.UserSegs.Any(x => (Vec.Dist(x.A, new Vec(95, 0)) < 1e-6 && Vec.Dist(x.B, new Vec(100, 10)) < 1e-6) || (Vec.Dist(x.B, new Vec(95, 0)) < 1e-6 && Vec.Dist(x.A, new Vec(100, 10)) < 1e-6)) ? "(95,0)-(100,10)" : "missing")}; {edoc.Count} regions");
        RunLines(log, new[] { "S" });
        // A crossing box containing the right edge's endpoints. It is picked from right to left,
        // corners (110,120) to (90,-10).
        OnSegBox(new Vec(110, 120), new Vec(90, -10), true);   // window containing the right edge's corners
        RunLines(log, new[] { "", "100,50", "@20,0" });
        log.Add($"STRETCH right side +20: right edge now at x 120? {edoc.UserSegs.Any(x => Math.Abs(x.A.X - 120) < 1e-6 && Math.Abs(x.B.X - 120) < 1e-6)}; {edoc.Count} regions");
        RunLines(log, new[] { "SC" });
        OnPointPicked(new Vec(25, 70));
        // Scaling by 0.5 about (25,50) takes y 30 to 40 and y 100 to 75, the span the check
        // expects.
        RunLines(log, new[] { "", "25,50", "0.5" });
        log.Add($"SCALE 0.5: line now (25,40)-(25,75)? {edoc.UserSegs.Any(x => Math.Abs(x.A.X - 25) < 1e-6 && Math.Abs(x.B.X - 25) < 1e-6 && Math.Abs(Math.Min(x.A.Y, x.B.Y) - 40) < 1e-6 && Math.Abs(Math.Max(x.A.Y, x.B.Y) - 75) < 1e-6)}");
        RunLines(log, new[] { "AR" });
        OnPointPicked(new Vec(25, 60));
        // One row of three copies spaced 8 mm in x: from x 25 that gives x 33 and x 41.
        RunLines(log, new[] { "", "1,3", "0,8" });                    // 1 × 3, 8 apart (RFC 00025)
        log.Add($"ARRAY 1 × 3 at 8 mm: lines at x 33 and 41? {edoc.UserSegs.Any(x => Math.Abs(x.A.X - 33) < 1e-6)}, {edoc.UserSegs.Any(x => Math.Abs(x.A.X - 41) < 1e-6)}; {edoc.Count} regions");
        RunLines(log, new[] { "M" });
        _canvas.SelectedSegs.Clear();
        OnSegBox(new Vec(60, 95), new Vec(40, 105), true);   // crossing window over the top edge
        log.Add($"crossing box over the top edge selected {_canvas.SelectedSegs.Count} object(s) (top edge + middle line touching it)");
        RunLines(log, new[] { "" });
        CancelTool();
        await Shot(outDir, "e2-move-copy-rotate-mirror.png");
        // give every region a material, as a real test would, then solve again
        for (int i = 0; i < edoc.Count; i++) edoc.Material[i] ??= "Softwood";
        foreach (var (e, va, vb) in edoc.BoundaryEdges())
        {
            if (Math.Abs(edoc.Net.V[va].X - edoc.Net.V[vb].X) > 1e-6) continue;
            var x = (edoc.Net.V[va].X + edoc.Net.V[vb].X) / 2;
            if (Math.Abs(x) < 1e-6) edoc.BcOf[e] = Bc.Exterior.Name;
            else if (Math.Abs(x - 120) < 1e-6) edoc.BcOf[e] = Bc.Interior.Name;
        }
        SaveAndRefresh("Test drive: edited drawing, boundaries set");
        await SolveAsync();
        log.Add($"solved the edited drawing: {_canvas.Result?.FlowByBc.GetValueOrDefault(Bc.Interior.Name):0.0000} W/m in, settled {_canvas.Result?.Converged}");
        await Shot(outDir, "e3-solved.png");
        RunLines(log, new[] { "U", "U" });
        log.Add($"two undos: {edoc.UserSegs.Count} drawn lines, {edoc.Count} regions");
        var edoc2 = DrawingDoc.Open(ePath);
        log.Add($"re-opened: {edoc2.Count} regions, {edoc2.UserSegs.Count} drawn lines");
        // a second document, two rectangles side by side, for selecting,
        // deleting regions and moving a corner (RFC 00016, 00018, 00019)
        StartUntitled();
        var sdoc2 = _doc;
        RunLines(log, new[] { "REC", "0,0", "100,100" });
        RunLines(log, new[] { "REC", "100,0", "200,100" });
        log.Add($"two rectangles side by side: {sdoc2.Count} regions, {sdoc2.UserSegs.Count} lines");
        var pickLeft = sdoc2.HitTest(new Vec(50, 50));
        if (pickLeft is { } ri) foreach (var i in sdoc2.Group(ri)) _canvas.Selected.Add(i);
        DeleteSelected();
        // True here means a line still runs at x 100, the shared edge, which the right rectangle
        // still needs.
        var leftGone = sdoc2.UserSegs.Any(s => Math.Abs(s.A.X - 100) < 1e-6 && Math.Abs(s.B.X - 100) < 1e-6);
        log.Add($"DELETE the left rectangle: {sdoc2.Count} region(s), {sdoc2.UserSegs.Count} lines, shared edge kept: {leftGone}");
        // MOVE a corner by a point and a displacement (RFC 00022):
        MovePoint(new Vec(200, 100), new Vec(220, 130));                // the corner, from a point to a point
        log.Add($"MOVE the corner (200,100) → (220,130): {sdoc2.Count} region(s); lines ending there: {sdoc2.UserSegs.Count(s => Vec.Dist(s.A, new Vec(220, 130)) < 1e-6 || Vec.Dist(s.B, new Vec(220, 130)) < 1e-6)}");
        await Shot(outDir, "s1-moved-point.png");
        // delete a line as well as a region: every consumer follows (RFC 00020)
        _canvas.SelectedSegs.Clear();
        _canvas.SelectedSegs.Add(sdoc2.UserSegs.First(s => Math.Abs(s.A.Y) < 1e-6 && Math.Abs(s.B.Y) < 1e-6));   // the bottom edge
        DeleteSelected();
        log.Add($"DELETE one line (the bottom edge): {sdoc2.Count} region(s), {sdoc2.UserSegs.Count} lines");
        // Three undos are meant to reverse the line delete, the corner move and the region delete,
        // in that order.
        Undo(); Undo(); Undo();
        log.Add($"three undos: {sdoc2.Count} regions, {sdoc2.UserSegs.Count} lines");
        // axis lock and ortho, as the preview shows them; all rules are
        // relative to the base point (RFC 00022)
        _canvas.Pending.Clear();
        _canvas.Pending.Add(new Vec(0, 0));                            // as if a point were picked
        // 0.5 / Scale × 3 is a small Y offset in drawing units that should fall inside the ortho
        // capture near the horizontal axis.
        var near = _canvas.Constrain(new Vec(100, 0.5 / _canvas.Scale * 3));         // three pixels below the base: ortho
        var nearKind = _canvas.InferKind;
        var far = _canvas.Constrain(new Vec(100, 40));               // off the horizontal axis: free
        log.Add($"AXIS LOCK: near horizontal → ({near.X:0.##}, {near.Y:0.##}) {nearKind}; well off it → ({far.X:0.##}, {far.Y:0.##}) {_canvas.InferKind ?? "free"}");
        _canvas.Pending.Clear();
        CancelTool();
        _cmd.Focus();

        // the DELETE key on a selection, and a line's return to its start
        // (RFC 00022)
        var keySegA = sdoc2.UserSegs.First();
        _canvas.SelectedSegs.Clear(); _canvas.SelectedSegs.Add(keySegA);
        var keySegs = sdoc2.UserSegs.Count;
        // The key event is raised on the command box, which has the focus, so this exercises the
        // real keyboard path rather than a direct call.
        _cmd.RaiseEvent(new KeyEventArgs { RoutedEvent = KeyDownEvent, Key = Key.Delete, Source = _cmd });
        log.Add($"DELETE key: lines {keySegs} → {sdoc2.UserSegs.Count} (tool '{_canvas.Tool}', command text '{_cmd.Text}')");
        Undo();
        var beforeKeyLine = sdoc2.Count;
        StartTool("line");
        // The last point repeats the first, which closes the triangle; the log then checks whether
        // the tool stopped and a region appeared.
        foreach (var p in new[] { new Vec(400, 0), new Vec(500, 0), new Vec(500, 80), new Vec(400, 0) })
            OnPointPicked(p);
        log.Add($"LINE back to its start: tool still drawing? {_canvas.Pending.Count > 0}; regions {beforeKeyLine} → {sdoc2.Count}");
        CancelTool();
        // a construction line by command, through a point at a typed angle (RFC 00028):
        var xBefore = sdoc2.XLines.Count;
        RunLines(log, new[] { "CL", "300,300", "30" });                                   // from (300,300), 30 degrees
        // default is used when no guide was added, so the angle logged is then meaningless.
        var xAdded = sdoc2.XLines.Count > xBefore ? sdoc2.XLines[^1] : default;
        log.Add($"CL from (300,300), typed 30: {sdoc2.XLines.Count - xBefore} guide, at {Math.Atan2(xAdded.B.Y, xAdded.B.X) * 180 / Math.PI:0.##}° through ({xAdded.A.X:0.##}, {xAdded.A.Y:0.##})");
        CancelTool();
        // custom materials (RFC 00032): add a material and open its edit dialog
        var cork = new JMaterial("Cork board (test)", 0.042, "#B38F6A", "test data sheet", "", 0.9, 0.9, "own", true,
            new HygroProps(110, 1560, 0.9, 10, 8, 300.0, 0.001, "sensitive",
                "", "estimated for the test drive", true));
        Materials.Register(new[] { cork });
        ShowMaterialDialog(Materials.Find(cork.Name));
        // The dialog opens in its own window without being awaited; the delay gives it time to
        // appear before the shot.
        await Task.Delay(900);     // the dialog opens on its own window: shot it and close it
        foreach (var w in Host.OwnedWindows.Where(x => x.Title?.StartsWith("Edit Cork") ?? false).ToList())
        {
            using var shotM = new RenderTargetBitmap(new PixelSize((int)w.Bounds.Width, (int)w.Bounds.Height));
            shotM.Render(w);
            shotM.Save(Path.Combine(outDir, "m-material-dialog.png"));
            w.Close();
        }
        // The test material is removed again by reference or by name, so it does not stay in the
        // material list after the test.
        Materials.Custom.RemoveAll(m => m == cork || m.Name == cork.Name);
        File.WriteAllLines(Path.Combine(outDir, "w-log.txt"), log);
    }
}
