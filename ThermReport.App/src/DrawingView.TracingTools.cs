using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Report;
using static ThermReport.Core.Drawing.Geom;

namespace ThermReport.App;

// The tracing tools: a tape measure (a guide at a typed distance from a point or a line) and a
// protractor (an angled guide at a typed angle, or a rise:run pitch).
public sealed partial class DrawingView
{
    // A typed distance places one guide, then the tape starts again. From a point, the guide runs
    // across the direction towards the cursor; from a line, it runs parallel on the cursor's side.
    bool TapeTyped(double d)
    {
        if (_stage != "tape2") return false;
        var cur = _canvas.Constrain(_canvas.CursorWorld);
        if (_tapeFromPoint)
        {
            var d1 = cur - _tapeBase;
            // A zero direction has no unit vector, so the distance is not placed until the cursor
            // moves away from the base.
            if (d1.Len < 1e-9) { Toast("Move the cursor the way to measure, then type the distance", true); return true; }
            var u = Unit(d1);
            AddGuide(_tapeBase + u * d, Perp(u), $"Guide marking {d:0.##} mm from the point");
        }
        else
        {
            var (p, dir) = _tapeLine!.Value;
            // The sign of the cursor's offset picks the side; on the line itself it defaults to
            // the positive side.
            var side = Math.Sign(TapeOffset(cur));
            if (side == 0) side = 1;
            AddGuide(p + Perp(dir) * (d * side), dir, $"Parallel guide {d:0.##} mm away");
        }
        RestartTape();
        return true;
    }

    void RestartTape()
    {
        _canvas.Pending.Clear(); _canvas.Preview = null; _tapeLine = null; _stage = "tape1";
        Prompt(); _canvas.InvalidateVisual();
    }

    // A base point, a second click along the baseline, then a click through which the angled
    // guide runs from the base point. Three stages.
    void ProtractorClick(Vec p)
    {
        switch (_stage)
        {
            case "prot1":
                _protBase = p; _canvas.Pending.Add(p); _stage = "prot2";
                _canvas.Preview = cur => (Vec.Dist(cur, _protBase) < 1e-9) ? Array.Empty<Seg>()
                    : [new Seg(_protBase, cur, 0, "", "")];
                break;
            // Clicking the base point again would give a zero-length baseline and a NaN direction
            // from Unit, so it is ignored.
            case "prot2" when Vec.Dist(p, _protBase) < 1e-9:
                return;                                 // can't set a baseline of nothing
            case "prot2":
                _protRef = Unit(p - _protBase); _stage = "prot3";
                _canvas.Preview = cur => (Vec.Dist(cur, _protBase) < 1e-9) ? Array.Empty<Seg>()
                    : [XLineSeg((_protBase, Unit(cur - _protBase)))];
                break;
            case "prot3" when Vec.Dist(p, _protBase) < 1e-9:
                return;
            case "prot3":
                // Atan2 of cross and dot gives the signed angle from the baseline, from -180° to
                // 180°; only its size is shown.
                double ang = Math.Atan2(Vec.Cross(_protRef, p - _protBase),
                                        Vec.Dot(_protRef, p - _protBase)) * 180.0 / Math.PI;
                AddGuide(_protBase, p - _protBase, $"Angled guide at {Math.Abs(ang):0.##}° from the baseline");
                _canvas.Pending.Clear(); _canvas.Preview = null; _stage = "prot1";
                break;
        }
        Prompt(); _canvas.InvalidateVisual();
    }

    // "30" or "1:2" (a pitch, rise:run), a trailing ° or d.
    static double? ParseAngle(string t)
    {
        var inv = CultureInfo.InvariantCulture;
        // Trailing degree marks are stripped, so "30°", "30d" and "30D" all read as 30.
        t = t.Trim().TrimEnd('°', 'd', 'D');
        var parts = t.Split(':');
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, inv, out double rise)
            && double.TryParse(parts[1], NumberStyles.Float, inv, out double run) && run != 0)
            return Math.Atan2(rise, run) * 180.0 / Math.PI;
        return double.TryParse(t, NumberStyles.Float, inv, out double deg) ? deg : null;
    }

    bool ProtractorTyped(string t)
    {
        if (_stage is not ("prot2" or "prot3") || ParseAngle(t) is not double a) return false;
        // At the second stage no baseline is set yet, so the angle is measured from the positive X
        // axis.
        var b = _stage == "prot3" ? _protRef : new Vec(1, 0);
        var v = _canvas.CursorWorld - _protBase;
        // The guide turns towards the cursor's side of the base direction; with the cursor exactly
        // on it, the side is taken as positive.
        int side = Math.Sign(Vec.Cross(b, v)); if (side == 0) side = 1;
        double rad = a * Math.PI / 180.0 * side;
        var dir = new Vec(b.X * Math.Cos(rad) - b.Y * Math.Sin(rad),
                          b.X * Math.Sin(rad) + b.Y * Math.Cos(rad));
        AddGuide(_protBase, dir, $"Angled guide at {a:0.##}° from {(_stage == "prot3" ? "the baseline" : "horizontal")}"
            + (t.Contains(':') ? " (pitch " + t.Trim() + ")" : ""));
        _canvas.Pending.Clear(); _canvas.Preview = null; _stage = "prot1";
        Prompt(); _canvas.InvalidateVisual();
        return true;
    }

    void AddGuide(Vec p, Vec dir, string what)
    {
        if (_doc is null) return;
        Checkpoint();
        _doc.XLines.Add((p, Unit(dir)));
        try { _doc.Save(); Toast(what, false); }
        catch (Exception ex) { Toast($"{what}, but couldn't save: {ex.Message}", true); }
    }

    // Throw away the tracing: the construction geometry only (drawn construction segments and
    // guide lines), never section geometry, and saved as a normal edit, so Undo brings it back.
    void ClearConstruction()
    {
        if (_doc is null) return;
        int guides = _doc.XLines.Count;
        // Counted before clearing so the message reports what was taken out.
        int segs = _doc.UserSegs.Count(x => x.Layer == "CONSTRUCTION");
        if (guides + segs == 0) { Toast("There are no guides or construction lines to clear", true); return; }
        // The checkpoint comes before any change, so Undo restores the guides and construction
        // lines.
        Checkpoint();
        _doc.XLines.Clear();
        _doc.UserSegs.RemoveAll(x => x.Layer == "CONSTRUCTION");
        try
        {
            _doc.Save();
            Toast($"Cleared {guides} guide{(guides == 1 ? "" : "s")} and {segs} construction "
                + $"line{(segs == 1 ? "" : "s")} (Undo brings them back)", false);
        }
        catch (Exception ex) { Toast($"Cleared the construction, but couldn't save: {ex.Message}", true); }
        _canvas.InvalidateVisual();
    }

    void AddXLine(Vec p, Vec dir)
    {
        if (_doc is null) return;
        Checkpoint();
        // Stored normalised so later distance tests with Cross give true perpendicular distances.
        _doc.XLines.Add((p, dir * (1.0 / dir.Len)));
        _canvas.Pending.Clear();
        double ang = Math.Atan2(dir.Y, dir.X) * 180.0 / Math.PI;
        SaveKeepSolve($"Construction line through ({p.X:0.##}, {p.Y:0.##}) at {ang:0.##}° "
            + "(for snapping only; not part of the section)");
        Prompt();
    }

    // Offset: type the distance, click the line to copy, click the side to copy it to. The
    // distance sticks until it is typed again. The nearest construction line or section line
    // within a few pixels of the click is taken.
    void OnOffsetClick(Vec at)
    {
        if (_doc is null) return;
        if (_offsetDist is not double d) { Toast("Type the offset distance first (mm)", true); return; }
        // Eight screen pixels converted to millimetres, so the pick reach stays the same at any
        // zoom.
        double tol = 8.0 / _canvas.Scale;
        if (_offsetSource is null)
        {
            object? best = null; double bd = tol;
            foreach (var l in _doc.XLines)
            {
                // The cross product with a unit direction is the perpendicular distance to the
                // infinite guide.
                double dd = Math.Abs(Vec.Cross(l.B, at - l.A));
                if (dd < bd) { bd = dd; best = l; }
            }
            foreach (var s in _doc.SourceSegments())
            {
                // Arcs are flattened into short pieces so the same point-to-segment distance
                // serves both kinds.
                var pts = s.Points(0.05);
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    var u = pts[i + 1] - pts[i];
                    // Projection clamped to the segment; the 1e-30 floor stops a divide by zero on
                    // a repeated point.
                    double tt = Math.Clamp(Vec.Dot(at - pts[i], u) / Math.Max(Vec.Dot(u, u), 1e-30), 0, 1);
                    double dd = Vec.Dist(at, pts[i] + u * tt);
                    if (dd < bd) { bd = dd; best = s; }
                }
            }
            if (best is null) { Toast("No line there to offset", true); return; }
            _offsetSource = best;
            Prompt();
        }
        else
        {
            object srcObj = _offsetSource;
            // Cleared before the copy, so every second click starts a fresh pick even when the
            // copy is refused.
            _offsetSource = null;
            if (srcObj is ValueTuple<Vec, Vec> xl)
            {
                var perp = new Vec(-xl.Item2.Y, xl.Item2.X);
                int side = Math.Sign(Vec.Dot(at - xl.Item1, perp));
                if (side == 0) side = 1;
                Checkpoint();
                _doc.XLines.Add((xl.Item1 + perp * (d * side), xl.Item2));
                SaveKeepSolve($"Offset a construction line by {d:0.##} mm");
            }
            else if (srcObj is Seg s)
            {
                Seg copy;
                if (!s.IsArc)
                {
                    var e = s.B - s.A; var n = new Vec(-e.Y, e.X) * (1.0 / e.Len);
                    int side = Math.Sign(Vec.Dot(at - s.A, n)); if (side == 0) side = 1;
                    copy = new Seg(s.A + n * (d * side), s.B + n * (d * side), 0,
                                   s.Layer == "CONSTRUCTION" ? "CONSTRUCTION" : "DRAWN", "");
                }
                else
                {
                    // An arc offsets to a concentric arc of the radius changed by the distance, on
                    // the side the chosen point falls (inside, smaller; outside, larger), keeping
                    // the same span of angle.
                    double span = 4.0 * Math.Atan(s.Bulge);          // signed included angle
                    double L = Vec.Dist(s.A, s.B);
                    // Radius from chord and span: a 100 mm chord with bulge 1 (span 180°) gives R
                    // = 100 / (2·sin 90°) = 50 mm.
                    double R = L / (2.0 * Math.Abs(Math.Sin(span / 2.0)));
                    var e = s.B - s.A; var n = new Vec(-e.Y, e.X) * (1.0 / L);
                    // The centre sits on the chord's perpendicular bisector, R·cos(span/2) from
                    // the midpoint, on the side the bulge's sign picks; for a half circle (bulge
                    // 1, span 180°) that distance is zero and the centre is the chord midpoint.
                    var centre = (s.A + s.B) * 0.5 + n * (R * Math.Cos(span / 2.0) * Math.Sign(span));
                    int side = Vec.Dist(at, centre) > R ? 1 : -1;
                    // Scaling both ends about the centre by R2/R keeps the bulge valid, since the
                    // included angle is unchanged.
                    double R2 = R + side * d;
                    Vec Move(Vec u) => centre + (u - centre) * (R2 / R);
                    // An inward offset of the radius or more leaves no arc, so nothing is
                    // committed and the source choice is already cleared.
                    if (R2 <= 1e-6) { Toast("That offset would shrink the arc to nothing", true); Prompt(); return; }
                    copy = new Seg(Move(s.A), Move(s.B), s.Bulge,
                                   s.Layer == "CONSTRUCTION" ? "CONSTRUCTION" : "DRAWN", "");
                }
                Commit([copy], $"an offset copy {d:0.##} mm away", false);
            }
            Prompt();
        }
    }

    // Erase the line (section geometry, or a construction line) under the pointer.
    void OnErase(Vec at, double tolMm)
    {
        if (_doc is null) return;
        // The nearest source line or construction line within the tolerance; with neither, the
        // shape under the pointer.
        Seg? hit = null;
        double bd = tolMm;
        foreach (var s in _doc.SourceSegments())
        {
            var pts = s.Points(0.05);
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var u = pts[i + 1] - pts[i];
                double t = Math.Clamp(Vec.Dot(at - pts[i], u) / Math.Max(Vec.Dot(u, u), 1e-30), 0, 1);
                double dd = Vec.Dist(at, pts[i] + u * t);
                if (dd < bd) { bd = dd; hit = s; }
            }
        }
        int xi = -1;
        // Guides are tested after section lines with the tightened distance, so a guide wins only
        // if strictly nearer.
        for (int i = 0; i < _doc.XLines.Count; i++)
        {
            var l = _doc.XLines[i];
            double dd = Math.Abs(Vec.Cross(l.B, at - l.A));
            if (dd < bd) { bd = dd; xi = i; }
        }
        if (xi >= 0)
        {
            Checkpoint();
            _doc.XLines.RemoveAt(xi);
            SaveKeepSolve("Erased a construction line");
        }
        else if (hit is null)
        {
            // With no line within reach, a click inside a live region deletes its whole group
            // instead.
            int? hRegion = _doc.HitTest(at);
            if (hRegion is int cR && !_doc.Deleted[cR])
            {
                _canvas.Selected.Clear(); _canvas.SelectedSegs.Clear();
                foreach (int i in _doc.Group(cR)) _canvas.Selected.Add(i);
                DeleteSelected(); return;
            }
            Toast("Nothing there to erase: click a line, or inside a shape", true);
        }
        else
        {
            Checkpoint();
            // A drawn segment is taken out of the user list; any other is recorded as removed.
            if (!_doc.UserSegs.Remove(hit)) _doc.Removed.Add(DrawingDoc.SegKey(hit));
            RebuildAndSave($"Erased a line {hit.Length:0.##} mm long · {_doc.Count} regions");
        }
    }

    // The undo trail: Undo and Redo step through the saved states (Step), the one place that puts
    // a state back.
    void Undo() => Step(_undo, _redo, "Undone");
    void Redo() => Step(_redo, _undo, "Redone");

    void Step(Stack<(string State, string View)> from, Stack<(string State, string View)> to, string verb)
    {
        if (_doc is null || from.Count == 0)
        { Toast(verb == "Undone" ? "Nothing to undo" : "Nothing to redo", true); return; }
        // Cancelling before popping keeps pending clicks from being applied onto the restored
        // state.
        if (_canvas.Tool != "") CancelTool();   // a half-drawn thing belongs to the state being left

        var (back, _) = from.Pop();
        // The state being left goes onto the other stack before the restore, so a failed SetState
        // still leaves it there; the popped state is lost.
        to.Push((_doc.State(), ""));
        // The model, flank list and solved flag are captured first so the restore can be compared
        // against them and a no-op geometry change keeps the solve.
        string model = _doc.ModelState();
        string flanks = JsonSerializer.Serialize(_doc.ReportInfo.Flanks);
        bool solved = _doc.WasSolved;
        string message;
        try { _doc.SetState(back); }
        catch (Exception ex) { Toast($"Couldn't {verb.ToLowerInvariant()[..^1]}: {ex.Message}", true); return; }
        _canvas.Selected.Clear(); _canvas.SelectedEdges.Clear(); _canvas.SelectedSegs.Clear();

        message = $"{verb} · {_doc.Count} regions · {_undo.Count} undo / {_redo.Count} redo steps";
        // Only a real model change goes through the full save and refresh, which drops the solved
        // result.
        if (_doc.ModelState() != model)
            SaveAndRefresh(message);
        else
        {
            // The model itself is unchanged, so the solved state stays as it was.
            _doc.WasSolved = solved;
            if (JsonSerializer.Serialize(_doc.ReportInfo.Flanks) != flanks) FlanksChanged();
            try { _doc.Save(); Toast(message, false); }
            catch (Exception ex) { Toast($"{message}, but couldn't save: {ex.Message}", true); }
            UpdateSummary();
            if (_canvas.Result is { } restored) ResultsChanged?.Invoke(restored, _doc);
            _canvas.InvalidateVisual();
            UpdateStatus();
        }
    }

    // Rebuild the regions after a geometry change, then save and refresh.
    void RebuildAndSave(string message)
    {
        try
        {
            _doc!.Rebuild();
            _canvas.Selected.Clear(); _canvas.SelectedEdges.Clear();
            SaveAndRefresh(message);
        }
        catch (Exception ex) { Toast($"Couldn't rebuild the regions: {ex.Message}", true); }
    }

    // The check boxes under the drawing (regions, boundaries, solve, ψ, surface temperature and
    // moisture), the moisture tick and the report button, filled in from the current doc, solve
    // result and moisture results.
    void UpdateSummary()
    {
        // The 1D sync runs first, so the results listeners see the updated flanks before the boxes
        // are filled.
        if (SyncOneDToPhpp() && _canvas.Result is { } fresh && _doc is not null)
            ResultsChanged?.Invoke(fresh, _doc);
        _canvas.OneDLines = _doc is null ? [] : _doc.ReportInfo.Flanks
            .Where(f => f.Segs is { Count: > 0 })
            .Select(f => ($"1D {f.Name} ({f.LengthMm:0.0} mm)", f.Segs!)).ToList();

        if (_boxes.Count == 0)
            return; // not laid out yet

        void Set(int i, string text, string state)
        {
            var (box, title, value) = _boxes[i];
            var (fg, bg, bd) = Ui.State(state);
            title.Foreground = Ui.Muted;
            value.Text = text; value.Foreground = new SolidColorBrush(Color.Parse(fg));
            box.Background = new SolidColorBrush(Color.Parse(bg));
            box.BorderBrush = new SolidColorBrush(Color.Parse(bd));
        }
        var result = _canvas.Result;
        // Box 5 holds the moisture figures, so fewer than six boxes leaves nothing to fill.
        if (_boxes.Count < 6) return;

        // The moisture tick and box follow whether the moisture overlay can show.
        _moistTickSync = true; _moistTick.IsChecked = MoistOn; _moistTickSync = false;
        _boxes[5].Border.IsVisible = MoistOn;
        _reportBtn.IsEnabled = _doc is not null && result is not null;
        _reportBtn.Background = _reportBtn.IsEnabled ? new SolidColorBrush(Color.Parse("#12324A")) : null;
        _reportBtn.Foreground = _reportBtn.IsEnabled ? Brushes.White : null;
        if (_moistCts is not null || _oneDRunning)
            Set(5, (_moistProgress ?? "Moisture: Starting…").Replace("Moisture: ", ""), "go");
        else if (_moist is { Quick: true } q)
            Set(5, $"Quick: mould {q.Summary.HighestMould:0.00} · full run ≈ {q.FullMinutesEstimate:0} min (click)",
                Ui.MouldState(q.Summary.HighestMould));
        else if (_moist is { } mm)
            Set(5, mm.Summary.Faces.Count == 0 ? "✓ Run: no timber or insulation"
                : $"Mould index {mm.Summary.HighestMould:0.00}{(mm.Summary.StillRising is null ? "" : " · still rising")}",
                mm.Summary.Faces.Count == 0 ? "ok" : Ui.MouldState(mm.Summary.HighestMould));
        else if (_oneD is { Runs: { Count: > 0 } } d)
            Set(5, $"1D: mould {d.Runs.Max(x => x.HighestMould):0.00} · 2D not run (click)",
                 Ui.MouldState(d.Runs.Max(x => x.HighestMould)));
        else Set(5, _moistStale ? "Changed: run again" : result is null ? "Solve first" : "Ready: click to set up",
                 _moistStale ? "warn" : result is null ? "" : "go");

        // With a 2D run shown, the highest 1D mould index goes beside it.
        if (_moistCts is null && _moist is not null && !_oneDRunning && _oneD is { Runs: { Count: > 0 } } d1)
        { _boxes[5].Val.Text += $" · 1D {d1.Runs.Max(x => x.HighestMould):0.00}"; }

        if (_doc is null)
        {
            for (int i = 0; i < 5; i++) Set(i, "—", "");
            ToolTip.SetTip(_reportBtn, "Draw or import a section first");
            return;
        }

        // Deleted regions still hold their index, so they are subtracted from the count.
        int placed = _doc.Count - _doc.Deleted.Count(x => x);
        bool allDrawn = placed > 0 && _doc.Undefined == 0;
        Set(0, placed == 0 ? "No regions yet"
             : allDrawn ? $"✓ All {placed} painted" : $"{_doc.Undefined} of {placed} undefined",
            placed == 0 ? "" : allDrawn ? "ok" : "warn");

        var cls = _doc.BoundaryEdges()
            .Select(e => DrawingDoc.BcNamed(_doc.BcOf.GetValueOrDefault(e.Key)))
            .Where(b => !b.Adiabatic).ToList();
        // A boundary above 10 °C counts as interior and one at or below 10 °C as exterior;
        // adiabatic edges count as neither.
        bool safe = cls.Any(b => b.TempC > 10);
        bool indoors = cls.Any(b => b.TempC <= 10);
        Set(1, safe && indoors ? "✓ Interior + exterior" : safe ? "Exterior still needed"
             : indoors ? "Interior still needed" : "None set yet",
            safe && indoors ? "ok" : placed == 0 ? "" : "warn");

        bool ready = allDrawn && safe && indoors;
        if (result is null)
        {
            Set(2, _solvedOnce ? (ready ? "Changed: solve again" : "Changed since solving")
                 : (ready ? "Ready: press Solve" : "Not solved"),
                ready ? "go" : _solvedOnce ? "warn" : "");
            Set(3, _doc.ReportInfo.Flanks.Count > 0
                     ? $"{_doc.ReportInfo.Flanks.Count} 1D element(s) set"
                     : "Click: set 1D elements", "");
            Set(4, "—", "");
            ToolTip.SetTip(_reportBtn, ready ? "Solve first: the report shows the current solution"
                : "Paint every region, set an interior and an exterior surface, then Solve");
            return;
        }

        (_, _, _, double psi, double margin, double? psiBs, _) =
            PdfReport.EngineNumbers(result, _doc.ReportInfo.Flanks);
        Set(2, result.Converged ? $"✓ Settled · {result.Mesh.Tri.Count:N0} triangles"
                                : $"Not settled ({result.LastChange:P1})",
            result.Converged ? "ok" : "warn");
        Set(3, psiBs is { } p ? $"{psi:0.0000} / ψ {p:0.0000}" : $"{psi:0.0000} · click: 1D for ψ",
            psiBs is null ? "go" : "ok");
        Set(4, $"{result.MinInteriorT:0.00} °C / {margin:0.000}", "ok");
        ToolTip.SetTip(_reportBtn, result.Converged
            ? "Write the PDF: model, temperatures, results and the working"
            : "The mesh didn't settle: the PDF says so on its first page");
    }
}
