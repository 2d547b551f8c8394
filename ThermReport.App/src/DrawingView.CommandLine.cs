/*
 * Handles the drawing view's typed command line and point input. PromptText builds the prompt from
 * the active tool, the count of pending points and the current `_stage`. RunCommand turns typed
 * text into a tool switch, a tool setting, or a point. OnPointPicked takes each point, typed or
 * clicked, and routes it to the active tool. Finish handles Enter. These methods share
 * `_canvas.Tool`, `_canvas.Pending`, `_stage` and the per-tool fields (`_chamD1`, `_filletR`,
 * `_offsetDist`, `_arrRows`, and so on), so a tool moves forward as points or values arrive until
 * it has enough to commit.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using ThermReport.Core.Drawing;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    /// <summary>
    /// The prompt depends on the tool, the pending-point count `n` and `_stage`, and the switch
    /// order matters. The guarded arms ("move or copy … when select", "move or copy when base",
    /// "scale or array when select") must stay above the plain "move", "copy", "scale" and "array"
    /// arms, or the earlier stages would show the later prompt. An empty or unknown tool falls
    /// through to "Command:".
    /// </summary>
    private void PromptText()
    {
        // Command-line prompt, AutoCAD style.
        int n = _canvas.Pending.Count;
        _prompt.Text = _canvas.Tool switch
        {
            "line" => n == 0 ? "LINE  first point:" : "LINE  next point (Enter/Esc to finish, C to close):",
            "rect" => n == 0 ? "RECTANGLE  first corner:" : "RECTANGLE  opposite corner (or @width,height):",
            "circle" => n == 0 ? "CIRCLE  centre:" : "CIRCLE  radius (type it, or click a point on the circle):",
            "arc" => n == 0 ? "ARC  start point:" : n == 1 ? "ARC  a point on the arc:" : "ARC  end point:",
            "erase" => "ERASE  click a line (or construction line) to remove it (Esc to stop):",
            "paste" => "PASTE  new point for the reference point (click or type x,y; Esc to stop):",
            "line1d" => _canvas.Pending.Count == 0 ? "1D LINE  first end (where the element starts at the cut edge):" : "1D LINE  second end (at the junction):",
            "measure1d" => _canvas.Pending.Count == 0 ? $"MEASURE 1D LENGTH ({_measureFor})  first point:" : $"MEASURE 1D LENGTH ({_measureFor})  second point:",
            "copybase" => "COPY  reference point (click or type x,y; Esc = its lower-left corner):",
            "ground" => "GROUND MODEL  click the top outer corner of the ground (outside face of the wall at ground level; snaps apply):",
            "trim" => "TRIM  click the part of a line to cut away (other lines cut it; Esc to stop):",
            "extend" => "EXTEND  click near the end of a line to extend (Esc to stop):",
            "fillet" => _stage == "pick1" ? $"FILLET radius {_filletR:0.##} mm  type a new radius, or click the first line (on the part to keep):" : "FILLET  click the second line (on the part to keep):",
            "move" or "copy" or "rotate" or "mirror" when _stage == "select"
                => $"{_canvas.Tool.ToUpperInvariant()}  select objects: click lines, drag a box (left→right window, right→left crossing); Enter when done  [{_canvas.SelectedSegs.Count} selected]",
            "move" or "copy" when _stage == "base" => $"{_canvas.Tool.ToUpperInvariant()}  base point:",
            "move" => "MOVE  second point (or @dx,dy):",
            "copy" => "COPY  second point (or @dx,dy); Enter to finish:",
            "rotate" => _stage == "base" ? "ROTATE  base point:" : "ROTATE  angle in degrees (anticlockwise), or click a point:",
            "mirror" => _stage == "mirror1" ? "MIRROR  first point of the mirror line:"
                : _stage == "mirror2" ? "MIRROR  second point of the mirror line:"
                : "MIRROR  delete the original objects? Y / N  <N>:",
            "chamfer" => _stage == "pick1" ? $"CHAMFER {_chamD1:0.##} × {_chamD2:0.##} mm  type new distances (d or d1,d2), or click the first line (on the part to keep):" : "CHAMFER  click the second line (on the part to keep):",
            "stretch" => _stage == "select" ? $"STRETCH  drag a crossing box (right→left) over the ends to move; Enter when done  [{_canvas.SelectedSegs.Count} selected]"
                : _stage == "base" ? "STRETCH  base point:"
                : "STRETCH  second point (or @dx,dy):",
            "scale" or "array" when _stage == "select"
                => $"{_canvas.Tool.ToUpperInvariant()}  select objects: click lines or drag a box; Enter when done  [{_canvas.SelectedSegs.Count} selected]",
            "scale" => _stage == "base" ? "SCALE  base point:" : "SCALE  scale factor (e.g. 2 or 0.5):",
            "array" => _stage == "arrcount" ? "ARRAY  rows,columns (e.g. 3,4):"
                : $"ARRAY {_arrRows} × {_arrCols}  row spacing,column spacing in mm (e.g. 100,50; negative goes down/left):",
            "tape" => _stage == "tape1" ? "CL  click a line or guide (parallel guides, or an angle to it), or a point:"
                : _tapeFromPoint ? "CL  type the angle from horizontal (30, or a pitch 1:4), or H / V — or click a second point for a guide through both"
                : "CL  move to the side and click, or type the offset (mm), or an angle to the line (<30 or 1:4):",
            "protractor" => _stage == "prot1" ? "PROTRACTOR  click the corner (vertex):"
                 : _stage == "prot2" ? "PROTRACTOR  click a point on the baseline, or type an angle from horizontal (30 or a pitch 1:4):"
                 : "PROTRACTOR  type the angle from the baseline (30 or a pitch 1:4), or click:",
            "xline" => n == 0 ? "CONSTRUCTION LINE  through point:" : "CONSTRUCTION LINE  direction: click a second point, or type H / V / an angle:",
            "offset" => _offsetDist == null ? "OFFSET  distance (mm):" : _offsetSource == null ? $"OFFSET {_offsetDist:0.##} mm  click the line to offset:" : "OFFSET  click the side to offset to:",
            _ => "Command:",
        };
    }

    /// <summary>
    /// Tests run in a fixed order: exact command words first, then values that only the active tool
    /// understands, then coordinates and lengths. That is why "c" starts or closes something
    /// instead of being read as text, and why a number typed during fillet becomes a radius instead
    /// of a point.
    /// </summary>
    private void RunCommand(string text)
    {
        // The command line: single letters (L, C, A, E, U, TR, EX, F), names,
        // points (x,y or @dx,dy), and lengths — a length continues the segment in the
        // direction of the cursor.
        string t = text.Trim();
        // With the invariant culture, "0.5" always parses with a dot, which leaves the comma free
        // to separate x,y.
        CultureInfo inv = CultureInfo.InvariantCulture;
        if (t.Length == 0) { Finish(); return; }
        // `l` is used only to match words; `t` keeps the original case for parsing and for error
        // messages.
        string l = t.ToLowerInvariant();
        switch (l)
        {
            case "l" or "line" or "pl" or "pline": StartTool("line"); return;
            case "1d" or "1dl" or "1dline": StartTool("line1d"); return;
            case "rect" or "rec" or "rectang" or "rectangle": StartTool("rect"); return;
            case "arc" or "a": StartTool("arc"); return;
            case "e" or "erase":
                // If something is already selected, E deletes it at once instead of entering the
                // erase tool.
                if (_canvas.Selected.Count > 0 || _canvas.SelectedSegs.Count > 0) { DeleteSelected(); return; }
                StartTool("erase"); return;
            case "xl" or "xline": StartTool("xline"); return;
            case "cl" or "tape" or "t": StartTool("tape"); return;
            case "p" or "pr" or "protractor": StartTool("protractor"); return;
            case "tr" or "trim": StartTool("trim"); return;
            case "ex" or "extend": StartTool("extend"); return;
            case "f" or "fillet": StartTool("fillet"); return;
            case "m" or "move": StartTool("move"); return;
            case "co" or "cp" or "copy": StartTool("copy"); return;
            case "ro" or "rotate": StartTool("rotate"); return;
            case "mi" or "mirror": StartTool("mirror"); return;
            case "cha" or "chamfer": StartTool("chamfer"); return;
            case "s" or "stretch": StartTool("stretch"); return;
            case "sc" or "scale": StartTool("scale"); return;
            case "ar" or "array": StartTool("array"); return;
            case "o" or "offset":
                // Clearing `_offsetDist` makes PromptText ask for the distance again, so each new
                // OFFSET starts from the distance step.
                StartTool("offset"); _offsetDist = null; Prompt(); return;
            // `IsChecked` is a nullable bool, so `!= true` also turns an unset (null) state into
            // checked.
            case "con" or "construction": _constr.IsChecked = _constr.IsChecked != true; return;
            case "u" or "undo": Undo(); return;
            case "redo": Redo(); return;
            case "z" or "zoom": _canvas.Fit(); return;
            case "ortho": _ortho.IsChecked = _ortho.IsChecked != true; return;
            case "c" or "close":
                // A line with at least two pending points is closed by appending its first point;
                // Finish then sees first == last and commits it as closed. For example, A,B,C
                // becomes A,B,C,A and gives three segments. With fewer points, or another tool,
                // "c" starts a circle instead.
                if (_canvas.Tool == "line" && _canvas.Pending.Count >= 2)
                {
                    _canvas.Pending.Add(_canvas.Pending[0]);   // close the line by joining the first point
                    Finish();
                    return;
                }
                // Otherwise "c" starts a circle.
                StartTool("circle");
                return;
            case "circle": StartTool("circle"); return;
        }
        // Tape and protractor get the first chance at typed text; when they return false, the text
        // goes on to the general point parsing below.
        if (_canvas.Tool == "tape" && TapeTypedText(t)) return;
        if (_canvas.Tool == "protractor" && ProtractorTyped(t)) return;
        // Construction line: a first direction typed right after the x,y point — "H" / "V" / an angle.
        if (_canvas.Tool == "xline" && _canvas.Pending.Count == 1
            && (l == "h" || l == "v" || double.TryParse(t, NumberStyles.Float, inv, out _)))
        {
            // H is 0°, V is 90°, and any other number is degrees anticlockwise from +X; for
            // example, 45 gives the direction (0.707, 0.707).
            double dirDeg = l == "h" ? 0 : l == "v" ? 90 : double.Parse(t, inv);
            AddXLine(_canvas.Pending[0], new Vec(Math.Cos(dirDeg * Math.PI / 180.0), Math.Sin(dirDeg * Math.PI / 180.0)));
            return;
        }
        if (_canvas.Tool == "chamfer" && _stage == "pick1")
        {
            // "10" sets both chamfer distances to 10, and "10,20" sets 10 and 20. Negative values,
            // or more than two parts, are not taken here and fall through to the point parsing.
            string[] pieces = t.Split(new[] { ',', ';' });
            if (pieces.Length is 1 or 2
                && pieces.All(x => double.TryParse(x.Trim(), NumberStyles.Float, inv, out double v) && v >= 0))
            {
                _chamD1 = double.Parse(pieces[0].Trim(), inv);
                _chamD2 = pieces.Length == 2 ? double.Parse(pieces[1].Trim(), inv) : _chamD1;
                Toast($"Chamfer distances {_chamD1:0.##} × {_chamD2:0.##} mm", false);
                Prompt();
                return;
            }
        }
        if (_canvas.Tool == "scale" && _stage == "factor")
        {
            // The factor must be above 0. It scales the selected segments about `_base` (2 doubles
            // them, 0.5 halves them), and then the tool ends.
            if (double.TryParse(t, NumberStyles.Float, inv, out double k) && k > 0)
            {
                List<Seg> sel = _canvas.SelectedSegs.ToList();
                ApplyChange(Edit.Transform(sel, x => Edit.Scale(x, _base, k), false, $"Scaled {sel.Count} object{(sel.Count == 1 ? "" : "s")} ×{k:0.###}"));
                CancelTool();
                return;
            }
            Toast("Type a scale factor above 0 (2 doubles, 0.5 halves)", true);
            return;
        }
        // The two array stages read a comma- or semicolon-separated pair: counts first, then
        // spacings.
        if (_canvas.Tool == "array" && _stage is "arrcount" or "arrspace")
        {
            string[] pieces = t.Split(new[] { ',', ';' });
            if (_stage == "arrcount")
            {
                // Both counts must be at least 1, 1,1 is rejected, and the product is capped at
                // 400 cells. For example, 3,4 (12 cells) is accepted and 20,21 (420) is not.
                if (pieces.Length == 2 && int.TryParse(pieces[0].Trim(), out int rows) && int.TryParse(pieces[1].Trim(), out int cols)
                    && rows >= 1 && cols >= 1 && rows * cols > 1 && rows * cols <= 400)
                {
                    _arrRows = rows; _arrCols = cols; _stage = "arrspace"; Prompt();
                }
                else Toast("Type rows,columns (e.g. 3,4; up to 400 cells)", true);
                return;
            }
            // Spacings may be negative or zero; by the prompt, a negative spacing runs down or
            // left.
            if (pieces.Length == 2 && double.TryParse(pieces[0].Trim(), NumberStyles.Float, inv, out double rowY)
                && double.TryParse(pieces[1].Trim(), NumberStyles.Float, inv, out double colX))
            { ApplyChange(Edit.Array(_canvas.SelectedSegs.ToList(), _arrRows, _arrCols, rowY, colX)); CancelTool(); }
            else Toast("Type the row spacing and column spacing in mm (e.g. 100,50)", true);
            return;
        }
        // At any fillet stage, a non-negative number replaces the radius; 0 is accepted.
        if (_canvas.Tool == "fillet" && double.TryParse(t, NumberStyles.Float, inv, out double nr) && nr >= 0)
        {
            _filletR = nr;
            Toast($"Fillet radius {nr:0.##} mm", false);
            Prompt();
            return;
        }
        // Typed degrees are converted to radians before rotating.
        if (_canvas.Tool == "rotate" && _stage == "angle" && double.TryParse(t, NumberStyles.Float, inv, out double deg))
        {
            DoRotate(deg * Math.PI / 180.0);
            return;
        }
        if (_canvas.Tool == "mirror" && _stage == "confirm")
        {
            // Only y or yes deletes the originals; any other answer keeps them, as Enter does.
            DoMirror(l == "y" || l == "yes");
            return;
        }
        if (_canvas.Tool == "offset")
        {
            // A typed distance also clears the chosen source line, so the line has to be clicked
            // again after the distance changes.
            if (double.TryParse(t, NumberStyles.Float, inv, out double d) && d > 0)
            {
                _offsetDist = d; _offsetSource = null; Prompt();
            }
            else Toast("Type the offset distance in mm, then click the line and the side", true);
            return;
        }
        // With no tool, or in erase, text that isn't a command is reported as unknown instead of
        // being read as a point.
        if (_canvas.Tool is "" or "erase")
        {
            Toast($"Unknown command \"{t}\". Try L, REC, C, A, E, U", true);
            return;
        }
        // Relative input is measured from the last pending point, or from the origin when there is
        // none, so "@100,0" typed first gives (100,0).
        Vec last = _canvas.Pending.Count > 0 ? _canvas.Pending[^1] : new Vec(0, 0);
        Vec? target = null;
        Match m;
        // Polar input "@length<angle", in degrees: from (0,0), "@500<30" gives (433.01, 250).
        if ((m = Regex.Match(t, @"^@\s*(-?[\d.]+)\s*<\s*(-?[\d.]+)$")).Success)
        {
            double len = double.Parse(m.Groups[1].Value, inv);
            double ang = double.Parse(m.Groups[2].Value, inv) * Math.PI / 180.0;
            target = last + new Vec(Math.Cos(ang), Math.Sin(ang)) * len;
        }
        else if ((m = Regex.Match(t, @"^(@)?\s*(-?[\d.]+)\s*[,;]\s*(-?[\d.]+)$")).Success)
        {
            Vec v = new(double.Parse(m.Groups[2].Value, inv), double.Parse(m.Groups[3].Value, inv));
            target = m.Groups[1].Success ? last + v : v;
        }
        else if (double.TryParse(t, NumberStyles.Float, inv, out double len1))
        {
            // A circle's radius.
            if (_canvas.Tool == "circle" && _canvas.Pending.Count == 1) { AddCircle(_canvas.Pending[0], len1); return; }
            // A bare length needs a start point, except when it is a circle's radius.
            if (_canvas.Pending.Count == 0) { Toast("Click or type the first point first", true); return; }
            if (len1 == 0) { Finish(); return; }   // a length of 0 ends the command, as Enter does
            // A length: continue in the direction of travel (cursor, constrained).
            Vec d = _canvas.Constrain(_canvas.CursorWorld) - last;
            if (d.Len < 1e-9) d = new Vec(1, 0);
            target = last + d * (len1 / d.Len);
        }
        if (target == null)
        {
            Toast($"Couldn't read \"{t}\". Points: x,y · @dx,dy · @length<angle · a length", true);
            return;
        }
        // A typed point takes the same path as a click.
        OnPointPicked(target.Value);
    }

    /// <summary>
    /// Routing order: erase and offset first, then OnEditClick, which returns true when an edit
    /// tool has used the point, then the other special tools. What is left (line, rect, circle,
    /// arc) collects points in `_canvas.Pending`. Nothing happens without a document.
    /// </summary>
    private void OnPointPicked(Vec p)
    {
        if (_doc is null) return;
        // The pick tolerance is 8 screen units divided by `_canvas.Scale`, the same measure as the
        // close-snap test in the line case.
        if (_canvas.Tool == "erase") { OnErase(p, 8.0 / _canvas.Scale); return; }
        if (_canvas.Tool == "offset") { OnOffsetClick(p); return; }
        if (OnEditClick(p)) return;
        if (_canvas.Tool == "ground") { GroundClick(p); return; }
        if (_canvas.Tool == "paste") { PasteAt(p); return; }
        if (_canvas.Tool == "copybase") { CopyBaseAt(p); return; }
        if (_canvas.Tool == "measure1d") { MeasureClick(p); return; }
        if (_canvas.Tool == "line1d") { OneDLineClick(p); return; }
        if (_canvas.Tool == "tape") { TapeClick(p); return; }
        if (_canvas.Tool == "protractor") { ProtractorClick(p); return; }
        if (_canvas.Tool == "xline")
        {
            // The first construction-line point is stored as the through-point; the second gives
            // the direction. A second click on the same spot is ignored.
            if (_canvas.Pending.Count == 0) { _canvas.Pending.Add(p); Prompt(); _canvas.InvalidateVisual(); return; }
            Vec dir = p - _canvas.Pending[0];
            if (dir.Len < 1e-9) return;
            AddXLine(_canvas.Pending[0], dir);
            return;
        }
        var pend = _canvas.Pending;
        string drawTool = _canvas.Tool;
        switch (drawTool)
        {
            case "line":
                // A click on the previous point is ignored, so the line gets no zero-length
                // segment.
                if (pend.Count > 0 && Vec.Dist(pend[^1], p) < 1e-6) return;
                // Clicking back near the start closes the outline.
                if (pend.Count >= 3 && Vec.Dist(p, pend[0]) * _canvas.Scale < 8)
                {
                    pend.Add(pend[0]);
                    Finish();
                    return;
                }
                pend.Add(p);
                break;
            case "rect":
                if (pend.Count == 0) { pend.Add(p); break; }
                Vec a = pend[0];
                // A click level with or plumb to the first corner would give a flat rectangle, so
                // it is rejected.
                if (Math.Abs(p.X - a.X) < 1e-6 || Math.Abs(p.Y - a.Y) < 1e-6) { Toast("A rectangle needs width and height", true); return; }
                // Corners go round in order from the first corner to the opposite one. The first
                // corner (0,0) and the opposite corner (200,100) give four segments and "Rectangle
                // 200 × 100 mm".
                Vec[] corners = { a, new Vec(p.X, a.Y), p, new Vec(a.X, p.Y) };
                Commit(Enumerable.Range(0, 4)
                    .Select(i => new Seg(corners[i], corners[(i + 1) % 4], 0, "DRAWN", "")).ToList(),
                    $"Rectangle {Math.Abs(p.X - a.X):0.##} × {Math.Abs(p.Y - a.Y):0.##} mm", true);
                pend.Clear();
                break;
            case "circle":
                if (pend.Count == 0) { pend.Add(p); break; }
                // The radius is the distance from the centre to the click.
                AddCircle(pend[0], Vec.Dist(pend[0], p));
                return;
            case "arc":
                pend.Add(p);
                // Points collect until there are three. The pending list is then cleared whether
                // or not an arc exists, so a collinear triple starts over.
                if (pend.Count != 3) break;
                var arcSegs = ArcThrough(pend[0], pend[1], pend[2]);
                pend.Clear();
                if (arcSegs == null) { Toast("Those three points are in a line: no arc through them", true); break; }
                Commit(arcSegs, "Arc", false);
                break;
        }
        Prompt();
        _canvas.InvalidateVisual();
    }

    /// <summary>
    /// The pending centre is cleared first, so the next click starts a new circle. The circle is
    /// stored as two half-circles with bulge 1 (tan(180°/4) = 1) between the ends of its horizontal
    /// diameter.
    /// </summary>
    private void AddCircle(Vec c, double r)
    {
        _canvas.Pending.Clear();
        if (r <= 1e-6) { Toast("The radius must be more than 0", true); return; }
        Commit(new List<Seg> { new(c + new Vec(r, 0), c - new Vec(r, 0), 1, "DRAWN", ""), new(c - new Vec(r, 0), c + new Vec(r, 0), 1, "DRAWN", "") },
               $"Circle radius {r:0.##} mm", true);
        Prompt();
        // Stay in circle mode — pick again, or type a radius / coordinates.
    }

    /// <summary>An arc through three points, as arc segments (bulge = tan(sweep/4), sign = direction). Null if collinear.</summary>
    private static List<Seg>? ArcThrough(Vec a, Vec b, Vec c)
    {
        // `d` is twice the cross product of the two chords; it is zero when the points are
        // collinear.
        double d = 2 * Vec.Cross(b - a, c - a);
        if (Math.Abs(d) < 1e-9) return null;   // collinear: no arc through them
        double ab = Vec.Dot(b - a, b - a), ac = Vec.Dot(c - a, c - a);
        // This is the circumcentre, taken relative to `a`. For a(0,0), b(1,1), c(2,0): d = −4, ab
        // = 2 and ac = 4, giving the centre (1,0) and radius 1.
        Vec centre = a + new Vec(((c - a).Y * ab - (b - a).Y * ac) / d, ((b - a).X * ac - (c - a).X * ab) / d);
        double Ang(Vec t) => Math.Atan2(t.Y - centre.Y, t.X - centre.X);
        // The sign of the turn at `b` decides the direction. For the example above it is −2, so
        // the arc runs clockwise.
        bool ccw = Vec.Cross(b - a, c - b) > 0;   // the pick order gives the direction of the sweep
        double sweep = Ang(c) - Ang(a);
        // The sweep is normalised into (0, 2π] anticlockwise or [−2π, 0) clockwise, so the arc
        // passes through `b`. In the example, the sweep is 0 − π = −π, which is kept.
        if (ccw) { while (sweep <= 0) sweep += 2 * Math.PI; }
        else { while (sweep >= 0) sweep -= 2 * Math.PI; }
        // Splitting an arc of more than 180° keeps each piece's |bulge| = |tan(sweep/4)| at or
        // below 1. The example gives one piece with bulge tan(−π/4) = −1.
        int n = Math.Abs(sweep) > Math.PI ? 2 : 1;   // split an over-180° arc into two
        double r = Vec.Dist(centre, a);
        var segs = new List<Seg>();
        double a0 = Ang(a);
        for (int i = 0; i < n; i++)
        {
            double aStart = a0 + sweep * i / n, aEnd = a0 + sweep * (i + 1) / n;
            Vec p0 = centre + new Vec(Math.Cos(aStart), Math.Sin(aStart)) * r;
            // The outer ends are pinned to the exact picked points `a` and `c`, so rounding in
            // cos/sin can't move them.
            Vec p1 = i == n - 1 ? c : centre + new Vec(Math.Cos(aEnd), Math.Sin(aEnd)) * r;
            if (i == 0) p0 = a;
            segs.Add(new Seg(p0, p1, Math.Tan((aEnd - aStart) / 4), "DRAWN", ""));
        }
        return segs;
    }

    /// <summary>
    /// This is the Enter action. In a select stage it moves on; for copy in its second stage it
    /// ends; for mirror's question it keeps the originals; for other edit tools it ends the tool. A
    /// line with at least two points is committed; otherwise the pending points are dropped.
    /// </summary>
    private void Finish()
    {
        var pend = _canvas.Pending;
        if (_stage == "select")
        {
            if (_canvas.SelectedSegs.Count == 0) { Toast("Select lines first (click them or drag a box)", true); return; }
            // The stage after selecting is mirror1 for mirror, arrcount for array, and base for
            // the other tools. An empty selection stays in the select stage with a warning.
            _stage = _canvas.Tool == "mirror" ? "mirror1" : _canvas.Tool == "array" ? "arrcount" : "base"; SetModes(); Prompt(); _canvas.InvalidateVisual();
            return;
        }
        if (_canvas.Tool == "copy" && _stage == "second") { CancelTool(); return; }   // Enter ends the copying
        if (_canvas.Tool == "mirror" && _stage == "confirm") { DoMirror(false); return; }   // Enter = keep the originals
        if (_canvas.Tool is "trim" or "move" or "extend" or "fillet" or "rotate" or "mirror" or "chamfer" or "stretch" or "scale" or "array")
        { CancelTool(); return; }
        if (_canvas.Tool == "line" && pend.Count >= 2)
        {
            // Segments of near-zero length are dropped, for example where a point was entered
            // twice.
            List<Seg> segs = Enumerable.Range(0, pend.Count - 1).Select(i => new Seg(pend[i], pend[i + 1], 0, "DRAWN", ""))
                .Where(x => Vec.Dist(x.A, x.B) > 1e-6).ToList();
            // `closed` is passed to Commit as its third argument, as rect and circle pass true and
            // arc passes false.
            bool closed = Vec.Dist(pend[0], pend[^1]) < 1e-6;   // joined back onto the start → a closed outline
            pend.Clear();
            Commit(segs, $"{segs.Count} line{(segs.Count == 1 ? "" : "s")}{(closed ? " (closed)" : "")}", closed);
        }
        else pend.Clear();
        Prompt();
        _canvas.InvalidateVisual();
    }
}
