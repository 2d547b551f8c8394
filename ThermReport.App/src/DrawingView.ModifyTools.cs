/*
 * Handles canvas clicks and typed text for the editing tools, box selection and tape guides, as a
 * state machine driven by the `_stage` string. Fields such as `_base`, `_mirrorA`, `_fillet1`,
 * `_cham1`, `_stretchBox` and the `_tape*` values carry picks from one click to the next. The
 * canvas `Preview` lambdas show the pending result as the cursor moves. Every document edit goes
 * through `ApplyChange`, which checkpoints, applies, clears the selection and then saves.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ThermReport.Core.Drawing;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    /// <summary>
    /// Returns true when the click was consumed by a modify tool and false for other tools. The
    /// pick tolerance is 8 screen pixels converted to world units, so at Scale 2 it is 4.
    /// </summary>
    private bool OnEditClick(Vec p)
    {
        if (_doc is null) return false;
        double tol = 8.0 / _canvas.Scale;
        var tool = _canvas.Tool;
        if (tool == "trim")
        {
            var s = Edit.Pick(_doc, p, tol);
            if (s is null) { Toast("No line there", true); return true; }
            // The click point goes to Trim along with the picked segment, so the spot clicked
            // matters, not just the line.
            ApplyChange(Edit.Trim(_doc, s, p));
            return true;
        }
        if (tool == "extend")
        {
            var s = Edit.Pick(_doc, p, tol);
            if (s is null) { Toast("No line there", true); return true; }
            var ch = Edit.Extend(_doc, s, p, out string err);
            // When Extend gives no message, a generic one is shown instead.
            if (ch is null) Toast(err ?? "Couldn't extend that", true);
            else ApplyChange(ch);
            return true;
        }
        if (tool == "fillet")
        {
            var s = Edit.Pick(_doc, p, tol);
            if (s is null) { Toast("No line there", true); return true; }
            // The first fillet pick is stored with its click point, highlighted and moved to stage
            // pick2; nothing is changed yet.
            if (_fillet1 is null) { _fillet1 = (s, p); _canvas.SelectedSegs.Clear(); _canvas.SelectedSegs.Add(s); _stage = "pick2"; Prompt(); _canvas.InvalidateVisual(); return true; }
            // The stored pick is consumed and the stage reset before Fillet runs, so a failed
            // fillet still starts over at the first pick.
            var (s1, p1) = _fillet1.Value; _fillet1 = null; _stage = "pick1"; _canvas.SelectedSegs.Clear();
            var ch = Edit.Fillet(s1, p1, s, p, _filletR, out string ferr);
            if (ch is null) Toast(ferr ?? "Couldn't fillet those", true); else ApplyChange(ch);
            Prompt();
            return true;
        }
        if (tool == "chamfer")
        {
            var s = Edit.Pick(_doc, p, tol);
            if (s is null) { Toast("No line there", true); return true; }
            // Chamfer follows the same two-pick pattern as fillet, with its own stored pick and
            // two distances.
            if (_cham1 is null) { _cham1 = (s, p); _canvas.SelectedSegs.Clear(); _canvas.SelectedSegs.Add(s); _stage = "pick2"; Prompt(); _canvas.InvalidateVisual(); return true; }
            var (s1, p1) = _cham1.Value; _cham1 = null; _stage = "pick1"; _canvas.SelectedSegs.Clear();
            var ch = Edit.Chamfer(s1, p1, s, p, _chamD1, _chamD2, out string cerr);
            if (ch is null) Toast(cerr ?? "Couldn't chamfer those", true); else ApplyChange(ch);
            Prompt();
            return true;
        }
        if (tool is not ("move" or "copy" or "rotate" or "mirror" or "stretch" or "scale" or "array")) return false;
        // In the select stage a click toggles membership: Remove returns false when the segment is
        // absent, which then adds it. A click on empty space only refreshes the prompt.
        if (_stage == "select")
        {
            var s = Edit.Pick(_doc, p, tol);
            if (s is not null && !_canvas.SelectedSegs.Remove(s)) _canvas.SelectedSegs.Add(s);
            Prompt();
            _canvas.InvalidateVisual();
            return true;
        }
        // The selection is copied once here, so previews and transforms work on a fixed list even
        // after SelectedSegs is cleared.
        var sel = _canvas.SelectedSegs.ToList();
        switch (tool)
        {
            // Base point for the size factor.
            case "scale" when _stage == "base":
                _base = p; _stage = "factor"; break;
            case "stretch" when _stage == "base":
                _base = p; _stage = "second"; _canvas.Pending.Clear(); _canvas.Pending.Add(p);
                {
                    // Without a recorded stretch window, a ±1e12 box stands in for the whole
                    // plane, so every selected segment falls inside it.
                    var box = _stretchBox ?? (new Vec(-1e12, -1e12), new Vec(1e12, 1e12));
                    // The preview reruns Stretch on every cursor move, using the offset from the
                    // base point, and shows only the added segments.
                    _canvas.Preview = cur => Edit.Stretch(sel, box.Item1, box.Item2, cur - _base).Add;
                }
                break;
            case "stretch" when _stage == "second":
                var sbox = _stretchBox ?? (new Vec(-1e12, -1e12), new Vec(1e12, 1e12));
                ApplyChange(Edit.Stretch(sel, sbox.Item1, sbox.Item2, p - _base)); CancelTool(); return true;
            case "move" when _stage == "base": case "copy" when _stage == "base": case "rotate" when _stage == "base":
                // Rotate next waits for an angle point; move and copy wait for a second point. The
                // base is marked as pending.
                _base = p; _stage = tool == "rotate" ? "angle" : "second"; _canvas.Pending.Clear(); _canvas.Pending.Add(p);
                _canvas.Preview = tool == "rotate"
                    ? cur => { var v = cur - _base; return v.Len < 1e-9 ? sel : sel.Select(x => Geom.Rotate(x, _base, Math.Atan2(v.Y, v.X))); }
                    : cur => sel.Select(x => Geom.Move(x, cur - _base));
                break;
            case "move" when _stage == "second":
                // The message gives the offset to two decimals, e.g. base (0,0) and click
                // (10.5,-3) gives "(10.5, -3) mm".
                ApplyChange(Edit.Transform(sel, x => Geom.Move(x, p - _base), false, $"Moved {sel.Count} object{(sel.Count == 1 ? "" : "s")} by ({(p - _base).X:0.##}, {(p - _base).Y:0.##}) mm"));
                CancelTool(); return true;
            case "copy" when _stage == "second":
                ApplyChange(Edit.Transform(sel, x => Geom.Move(x, p - _base), true, $"Copied {sel.Count} object{(sel.Count == 1 ? "" : "s")} by ({(p - _base).X:0.##}, {(p - _base).Y:0.##}) mm"));
                // keep all selected for chained copies and leave the tool open:
                _canvas.SelectedSegs.Clear(); foreach (var s in sel) _canvas.SelectedSegs.Add(s);
                // The stage stays "second" and `_base` is unchanged, so each further click places
                // another copy measured from the same base point.
                break;
            case "rotate" when _stage == "angle":
                var v = p - _base;
                // A click on the base point has no direction, so it is ignored and the stage stays
                // at angle.
                if (v.Len < 1e-9) return true;
                DoRotate(Math.Atan2(v.Y, v.X)); return true;
            case "mirror" when _stage == "mirror1":
                _mirrorA = p; _stage = "mirror2"; _canvas.Pending.Clear(); _canvas.Pending.Add(p);
                // The mirror line runs from the first point to the cursor; nothing is previewed
                // while the two coincide.
                _canvas.Preview = cur => Vec.Dist(cur, _mirrorA) < 1e-9 ? Array.Empty<Seg>() : sel.Select(x => Geom.Mirror(x, _mirrorA, cur));
                break;
            case "mirror" when _stage == "mirror2":
                if (Vec.Dist(p, _mirrorA) < 1e-9) return true;
                // The second mirror point is kept in `_base`, freezing the line; DoMirror later
                // applies it.
                _base = p; _stage = "confirm";
                _canvas.Preview = _ => sel.Select(x => Geom.Mirror(x, _mirrorA, _base));
                break;
        }
        // Shared tail for the cases that only advance a stage: refresh modes, prompt and canvas.
        SetModes();
        Prompt();
        _canvas.InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Rotates the selection about `_base` and ends the tool. The message shows degrees, e.g. π/2
    /// becomes 90°.
    /// </summary>
    private void DoRotate(double rad)
    {
        var sel = _canvas.SelectedSegs.ToList();
        ApplyChange(Edit.Transform(sel, x => Geom.Rotate(x, _base, rad), false,
            $"Rotated {sel.Count} object{(sel.Count == 1 ? "" : "s")} by {rad * 180.0 / Math.PI:0.##}°"));
        CancelTool();
    }

    private void DoMirror(bool deleteOriginals)
    {
        var sel = _canvas.SelectedSegs.ToList();
        // The keep flag is the inverse of deleteOriginals, matching the copy case, which passes
        // true to keep the originals.
        ApplyChange(Edit.Transform(sel, x => Geom.Mirror(x, _mirrorA, _base), !deleteOriginals,
            $"Mirrored {sel.Count} object{(sel.Count == 1 ? "" : "s")}{(deleteOriginals ? " (originals deleted)" : "")}"));
        CancelTool();
    }

    /// <summary>
    /// Adds segments inside a dragged box to the selection. A window pick needs every sample point
    /// inside; a crossing pick needs one sample inside or a crossing with any box edge. Both allow
    /// 1e-6 of slack.
    /// </summary>
    private void OnSegBox(Vec a, Vec b, bool crossing)
    {
        if (_doc is null) return;
        // The corners are normalised, so the drag can go in any direction.
        double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
        if (_canvas.Tool == "stretch")
        {
            // The stretch tool keeps this box as the region passed to Edit.Stretch later.
            _stretchBox = (new Vec(x0, y0), new Vec(x1, y1));
            crossing = true;                                     // a stretch window is always crossing
        }
        // The box edges are built as segments so Geom.Intersect can detect segments that cross the
        // box without a sample point inside.
        var bx = new Seg[] { new(new Vec(x0, y0), new Vec(x1, y0), 0, "", ""), new(new Vec(x1, y0), new Vec(x1, y1), 0, "", ""),
                                    new(new Vec(x1, y1), new Vec(x0, y1), 0, "", ""), new(new Vec(x0, y1), new Vec(x0, y0), 0, "", "") };
        bool In(Vec v) => v.X >= x0 - 1e-6 && v.X <= x1 + 1e-6 && v.Y >= y0 - 1e-6 && v.Y <= y1 + 1e-6;
        int n = 0;
        foreach (var s in _doc.SourceSegments())
        {
            var pts = s.Points(0.10);
            bool hit = crossing
                ? pts.Any(In) || bx.Any(e => Geom.Intersect(s, e).Count > 0)
                : pts.All(In);
            // Only segments that Add reports as new are counted.
            if (hit && _canvas.SelectedSegs.Add(s)) n++;
        }
        Prompt();
        _canvas.InvalidateVisual();
    }

    // ------------------------------------------------------------ editing
    private void ApplyChange(Edit.Change c)
    {
        if (_doc is null) return;
        // The checkpoint is taken before the document changes, so it captures the prior state.
        Checkpoint();
        _doc.Apply(c);
        _canvas.SelectedSegs.Clear();
        // Construction geometry saves straight away and isn't counted as a region.
        if (c.Remove.Concat(c.Add).All(x => x.Layer == "CONSTRUCTION"))
        {
            // All is also true for an empty change, so one with nothing removed or added takes
            // this path. If saving fails, the change stays applied and the error is only toasted.
            try { _doc.Save(); Toast(c.What + " (construction)", false); }
            catch (Exception ex) { Toast(c.What + ", but couldn't save: " + ex.Message, true); }
            _canvas.InvalidateVisual();
            return;
        }
        // Other changes rebuild the regions and save, and the message appends the new region
        // count.
        RebuildAndSave($"{c.What} · {_doc.Count} regions");
    }

    // -------------------------------------------------------- tape geometry

    private static Vec Unit(Vec d) => d * (1.0 / Math.Max(d.Len, 1e-12));
    /// <summary>
    /// Turns a direction 90° anticlockwise, e.g. (1,0) to (0,1).
    /// </summary>
    private static Vec Perp(Vec u) => new(-u.Y, u.X);

    /// <summary>
    /// Signed distance of cur from the tape line, positive on the Perp side. With o=(0,0), u=(1,0)
    /// and cur=(5,3) it gives 3. It needs `_tapeLine` to be set.
    /// </summary>
    private double TapeOffset(Vec cur)
    {
        var (o, u) = _tapeLine!.Value;
        return Vec.Dot(cur - o, Perp(u));
    }

    // -------------------------------------------------- tape click handling
    private void TapeClick(Vec p)
    {
        if (_doc is null) return;
        // The first tape click chooses a reference: a straight segment, then an xline within
        // tolerance, otherwise the bare point.
        if (_stage == "tape1")
        {
            double tol = 8.0 / _canvas.Scale;
            Vec q = p;
            // An exact snap to an endpoint, intersection, midpoint or centre forces a point
            // anchor, skipping the line pick.
            var snapAtP = _canvas.SnapKind is "endpoint" or "intersection" or "midpoint" or "centre" &&
                          _canvas.SnapPoint is Vec sp && Vec.Dist(sp, p) < 1e-9;
            var seg = snapAtP ? null : Edit.Pick(_doc, q, tol);
            var xl = ((Vec O, Vec D)?)null;
            if (!snapAtP && seg is null) foreach (var x in _doc.XLines)
                {
                    // The first xline whose across-line offset from the click is under the
                    // tolerance wins.
                    if (Math.Abs(Vec.Dot(q - x.Item1, Perp(x.Item2))) < tol) { xl = (x.Item1, x.Item2); break; }
                }
            var near = Edit.Pick(_doc, q, tol);
            // The click is projected onto the nearest straight segment's line to give the
            // angled-guide anchor, e.g. A=(0,0), B=(10,0) and q=(4,2) give (4,0).
            _tapeClick = near is { IsArc: false } ? near.A + Unit(near.B - near.A) *
                         Vec.Dot(q - near.A, Unit(near.B - near.A)) : q;
            if (seg is not null && !seg.IsArc) { _tapeLine = (seg.A, Unit(seg.B - seg.A)); _tapeFromPoint = false; }
            else if (xl is { } g) { _tapeLine = g; _tapeFromPoint = false; }
            else { _tapeBase = p; _tapeFromPoint = true; _canvas.Pending.Add(p); }
            _stage = "tape2";
            // From a point, the preview guide runs from the base toward the cursor. From a line,
            // it is a parallel guide at the cursor's offset.
            _canvas.Preview = cur =>
            {
                if (_tapeFromPoint)
                    return Vec.Dist(cur, _tapeBase) < 1e-9 ? Array.Empty<Seg>()
                        : new[] { Geom.XLineSeg((_tapeBase, Unit(cur - _tapeBase)), 1e6) };
                var (o, u) = _tapeLine!.Value;
                return new[] { Geom.XLineSeg((o + Perp(u) * TapeOffset(cur), u), 1e6) };
            };
            Prompt();
            _canvas.InvalidateVisual();
        }
        else
        {
            if (_tapeFromPoint)
            {
                // A second click on the base point is ignored and the tape stays live.
                if (Vec.Dist(p, _tapeBase) < 1e-9) return;
                AddGuide(_tapeBase, p - _tapeBase,
                    $"Guide through two points ({Vec.Dist(p, _tapeBase):0.##} mm apart)");
            }
            else
            {
                var (o, u) = _tapeLine!.Value;
                // The offset is signed, so the guide lands on the cursor's side of the line.
                double off = TapeOffset(p);
                AddGuide(o + Perp(u) * off, u,
                    $"Parallel guide {Math.Abs(off):0.##} mm away");
            }
            RestartTape();
        }
    }

    /// <summary>Honour a typed measurement while the tape is live; false → fall through to drawing.</summary>
    private bool TapeTypedText(string t)
    {
        // Typed text only counts once the first tape pick is made.
        if (_stage != "tape2") return false;
        string low = t.Trim().ToLowerInvariant();
        // "h"/"v" is a horizontal or vertical guide through the picked point
        if (_tapeFromPoint && low is "h" or "v")
        {
            AddGuide(_tapeBase, low == "h" ? new Vec(1, 0) : new Vec(0, 1), low == "h" ? "Horizontal guide" : "Vertical guide");
            RestartTape();
            return true;
        }
        // an angle from the picked line, or from horizontal when anchored at a point;
        // written as 15, 15°, <15 or as a pitch
        if (_tapeFromPoint || low.StartsWith('<') || low.Contains(':') ? true : low.EndsWith('°'))
        {
            var v = ParseAngle(low.TrimStart('<'));
            // When ParseAngle gives null, the text falls through to the offset parse.
            if (v is { } deg)
            {
                (Vec o2, Vec u2) = _tapeFromPoint ? (_tapeBase, new Vec(1, 0)) : _tapeLine!.Value;
                Vec anchor = _tapeFromPoint ? _tapeBase : _tapeClick;
                // positive = swing anticlockwise from the reference — but if the cursor is
                // on the other side, mirror the swing so the guide follows the cursor
                Vec hint = _canvas.Constrain(_canvas.CursorWorld) - anchor;
                // The swing side comes from the cross product of the reference and the cursor
                // direction. A cursor exactly on the reference counts as anticlockwise.
                int side = Math.Sign(Vec.Cross(u2, hint));
                if (side == 0) side = 1;
                double s = deg * Math.PI / 180.0 * side;
                // Standard rotation of the reference: u2=(1,0), 30° and side 1 give about (0.866,
                // 0.5).
                var dir = new Vec(u2.X * Math.Cos(s) - u2.Y * Math.Sin(s), u2.X * Math.Sin(s) + u2.Y * Math.Cos(s));
                AddGuide(anchor, dir,
                    $"Angled guide at {deg:0.##}° from {(_tapeFromPoint ? "horizontal" : "the line")}" + (low.Contains(':') ? " (pitch " + low + ")" : ""));
                RestartTape();
                return true;
            }
        }
        // otherwise: an exact offset distance (needs a line to offset from)
        return double.TryParse(low, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d > 0
            && TapeTyped(d);
    }
}
