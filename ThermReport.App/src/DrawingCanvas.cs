using System;
using System.Collections.Generic;
using System.Linq;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using SkiaSharp;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia;

namespace ThermReport.App;

internal sealed partial class DrawingCanvas : Control {
    double _left, _top;                       // world coords at top‑left
    Point? _panFrom;
    Point? _boxFrom, _boxTo;                   // rubber‑band box start/current
    Point? _pressAt;                         // left‑press (to distinguish click/pick from box drag)
    static IBrush _checker;                    // cached checkerboard for regions with no material
    HeatResult _bandsFor;
    double _tMin, _tMax;
    bool _over;                                // pointer inside the control
    Vec? _grip;   Vec? _gripTo;                 // stretching vertex: grabbed anchor and current target
    Vec? _snap;
    long? _edgeAnchor;
    StreamGeometry _iso;
    const double Ruler = 20;                   // ruler band width in px (top and left of the canvas)
    const double NavR = 30;                    // gravity navcube outer radius

    string _navHover;

    public DrawingDoc Doc { get; set; }
    public HeatResult Result { get; set; }
    public bool Bucket { get; set; }            // if true, left click toggles deletion
    public bool BoundaryMode { get; set; }       // if true, give user a web of boundary lines they can colour in, as well as selection etc.
    public bool MembraneMode { get; set; }
    public (Avalonia.Media.Imaging.Bitmap Image, double W, double H)? Underlay { get; set; }

    public List<(string Name, List<double[]> Segs)> OneDLines 
        { get; set;} = new List<(string Name, List<double[]> Segs)>();
    public HashSet<long> SelectedJoints { get; } = new();
    public static Color BcColour(Bc bc) => bc.Adiabatic ? Color.Parse("#8A8F98")
        : bc.Name == Bc.Exterior.Name ? Color.Parse("#1F6FD1")
        : bc.Name == Bc.Interior.Name ? Color.Parse("#D0342C")
        : bc.Name == Bc.InteriorUp.Name ? Color.Parse("#E8618C")
        : bc.Name == Bc.InteriorDown.Name ? Color.Parse("#8B1E2E")
        : bc.Name == Bc.InteriorReduced.Name ? Color.Parse("#B5179E")
        : bc.Name == Bc.InteriorMould.Name ? Color.Parse("#6F3FB5")
        : bc.TempC > 10 ? Color.Parse("#A0522D") : Color.Parse("#138C8C");  // custom warm / cold

    public bool ShowTemps { get; set; }
    public event Action<int> RegionClicked;
    public event Action SelectionChanged; // raised when Selected changes

    string _tool = "";
    public bool CrosshairAlways { get; set { field = value; SyncCursor(true); InvalidateVisual(); } } = Core.Project.UserPrefs.Load().CrosshairAlways;

    public string Tool {
        get => _tool;
        set { _tool = value; SyncCursor(); }  // crosshair follows the tool unless switched on as a preference
    }
    bool CrossOn => CrosshairAlways || _tool != "";
    bool? _crossCursor;

    public void SyncCursor(bool force = false) {
        if (Bucket) return;
        bool want = CrossOn;
        if (!force && _crossCursor == want) return;
        _crossCursor = want;
        Cursor = new Cursor(want ? StandardCursorType.None : StandardCursorType.Arrow);
        InvalidateVisual();
    }
    public List<Vec> Pending { get; } = new();
    public bool Osnap { get; set; } = true;
    public bool Ortho { get; set; } = false;
    public Vec CursorWorld { get; private set; }
    public string SnapKind { get; private set; }   // how the current choice was picked
    public Vec? SnapPoint => _snap;
    public double Scale => _scale;
    public event Action<Vec> PointPicked;
    public event Action FinishRequested;
    public event Action<string> GravityPicked;
    public event Action<Vec> CursorMoved;
    public event Action<Vec, Vec, bool> SegBox;  // world a,b, crossing
    public bool PickMode { get; set; }      // picks take the raw pointer: no ortho/snap
    public bool BoxSelectMode { get; set; } // selection box may start while a tool is active
    public Func<Vec, IEnumerable<Seg>> Preview { get; set; }
    public bool ConstructionMode { get; set; }

    public HashSet<int> Selected { get; } = new();
    public HashSet<long> SelectedEdges { get; } = new();   // boundary edge keys, for brush/nudge
    public HashSet<Seg> SelectedSegs { get; } = new();
    public bool ShowUnderlay { get; set { field = value; InvalidateVisual(); } } = true;

    double _scale = 1;
    List<(IBrush Colour, StreamGeometry Fill)> _bands = new();
    readonly List<(Vec At, string Text)> _isoLabels = new();   // wherever each level's isotherm can be read off

    public bool ShowIsotherms { get; set { field = value; InvalidateVisual(); } } = true;
    public bool ShowGrid { get; set; } = true;
    public bool ShowRulers { get; set; } = true;

    public DrawingCanvas() {
        ClipToBounds = true;                   // hard rule: nothing we draw may reach the rulers
        Focusable = false;                     // keyboard shortcuts are handled at the window
        SyncCursor(true);
    }

    protected override void OnPointerEntered(PointerEventArgs e) { base.OnPointerEntered(e); _over = true; InvalidateVisual(); }
    protected override void OnPointerExited(PointerEventArgs e) { base.OnPointerExited(e); _over = false; InvalidateVisual(); }


    /// <summary>Mid‑grey plus lavender checkerboard square — the conventional "no data / transparent" signal in design tools.</summary>
    static IBrush Checker() {
        if (_checker != null) return _checker;
        var tile = new RenderTargetBitmap(new PixelSize(16, 16));
        using (var d = tile.CreateDrawingContext()) {
            d.FillRectangle(new SolidColorBrush(Color.FromRgb(160, 160, 168)), new Rect(0, 0, 16, 16));
            var lav = new SolidColorBrush(Color.FromRgb(170, 110, 200));
            d.FillRectangle(lav, new Rect(0, 0, 8, 8)); d.FillRectangle(lav, new Rect(8, 8, 8, 8));
        }
        return _checker = new ImageBrush(tile) { TileMode = TileMode.Tile, DestinationRect = new RelativeRect(0, 0, 16, 16, RelativeUnit.Absolute) };
    }

    /// <summary>Five-stop blue->cyan->green->yellow->red at f in [0,1].</summary>
    public static Color Ramp(double f) {
        f = Math.Clamp(f, 0, 1);
        var stops = new[] { (0.10, 0.20, 0.75), (0.10, 0.70, 0.95), (0.20, 0.75, 0.30), (0.95, 0.85, 0.15), (0.85, 0.15, 0.10) };
        // Clamping i to Length-2 keeps f = 1 on the last span with a = 1 instead of reading past
        // the end. f = 0.6 gives s = 2.4, i = 2, a = 0.4: 40% of the way from green to yellow.
        double s = f * (stops.Length - 1); int i = Math.Min((int)s, stops.Length - 2); double a = s - i;
        var p = stops[i]; var q = stops[i + 1];
        return Color.FromRgb((byte)(255 * (p.Item1 + (q.Item1 - p.Item1) * a)),
                             (byte)(255 * (p.Item2 + (q.Item2 - p.Item2) * a)),
                             (byte)(255 * (p.Item3 + (q.Item3 - p.Item3) * a)));
    }

    /// <summary>
    /// World to screen: world is y-up in mm, screen is y-down in pixels, so Y is flipped about
    /// _top. With _scale 2 and _left 0, world x 10 lands at screen x 20.
    /// </summary>
    Point S(Vec v) => new((v.X - _left) * _scale, (_top - v.Y) * _scale);

    /// <summary>Public view of the world-to-screen mapping.</summary>
    public Point ToScreen(Vec v) => S(v);

    /// <summary>
    /// Exact inverse of S; keep the two in step or picks and snaps drift away from what is drawn.
    /// </summary>
    Vec W(Point p) => new(p.X / _scale + _left, _top - p.Y / _scale);

    public void Fit() {
        if (Doc == null) return;
        var pts = Doc.Net.V.Count > 0 ? Doc.Net.V : Doc.SourceSegments().SelectMany(x => new[] { x.A, x.B }).ToList();
        if (pts.Count == 0 && Underlay is { } u) pts = new List<Vec> { new(0, 0), new(u.W, u.H) };   // underlay with no drawing yet
        // Nothing to fit: fall back to 2 px per mm with the origin about 40 mm in from the
        // lower-left corner.
        if (pts.Count == 0) { _scale = 2; _left = -40; _top = Math.Max(Bounds.Height, 300) / _scale - 40; InvalidateVisual(); return; }
        double minx = pts.Min(p => p.X), maxx = pts.Max(p => p.X), miny = pts.Min(p => p.Y), maxy = pts.Max(p => p.Y);
        // Floors of 400 by 300 px give a sensible scale before the control has been laid out and
        // Bounds is still zero.
        double w = Math.Max(Bounds.Width, 400), h = Math.Max(Bounds.Height, 300);
        // The 0.92 leaves an 8% margin round the drawing, and the 1e-6 floor stops a zero-width
        // extent (one point, or a straight vertical line) from dividing by zero.
        _scale = 0.92 * Math.Min(w / Math.Max(maxx - minx, 1e-6), h / Math.Max(maxy - miny, 1e-6));
        _left = (minx + maxx) / 2 - w / 2 / _scale;
        _top = (miny + maxy) / 2 + h / 2 / _scale;
        InvalidateVisual();
    }

    public Vec? InferDir { get; private set; }      // shown by Render while picking a point

    public Vec Constrain(Vec p) {
        InferDir = null; InferKind = null;
        if (Pending.Count == 0) return p;
        var last = Pending[^1];
        var d = p - last;
        if (Ortho) return Math.Abs(d.X) >= Math.Abs(d.Y) ? new Vec(p.X, last.Y) : new Vec(last.X, p.Y);
        // Inference, not snapping: offer the X, Y and last-segment directions and prefer
        // whichever the pointer lies on.  Unlike osnap this is pure geometry, so it
        // cannot be confused by a drawing whose datum sits off the picture.
        if (d.Len * _scale < 12) return p;
        var cand = new List<(Vec Dir, string Kind)> { (new(1, 0), "on the x axis"), (new(0, 1), "on the y axis") };
        if (Pending.Count >= 2) {
            var prev = Pending[^1] - Pending[^2];
            if (prev.Len > 1e-9) {
                var u = prev * (1 / prev.Len);
                cand.Add((u, "parallel to the last line"));
                cand.Add((new Vec(-u.Y, u.X), "perpendicular to the last line"));
            }
        }
        (Vec Dir, string Kind)? best = null; double tol = 6;       // screen pixels off the direction, not mm
        // The cross product with a unit direction is the perpendicular distance from the pointer
        // to that direction line. The nearest candidate under 6 px wins, and tol shrinks as it
        // goes so a later candidate must be nearer still.
        foreach (var c in cand) { double off = Math.Abs(Vec.Cross(c.Dir, d)) * _scale; if (off < tol) { tol = off; best = c; } }
        if (best is not { } b) return p;
        InferDir = b.Dir; InferKind = b.Kind;
        // Project the pointer onto the chosen direction through the last point: it keeps the
        // distance along the guide and drops the sideways part.
        return last + b.Dir * Vec.Dot(d, b.Dir);
    }

    public string InferKind { get; private set; }

    public event Action<Vec, Vec> GripMoved;   // grabbed vertex, target

    // The selected segments' ends, de-duplicated: the vertices a stretch can grab.
    IEnumerable<Vec> Grips() =>
        SelectedSegs.SelectMany(s => new[] { s.A, s.B }).Distinct();

    /// <summary>OSNAP: what world point the pointer is aiming at.  Geometry the drawing
    /// already has — ends, intersections, midpoints, foot of the normal, nearest — ranked
    /// by distance to the pointer against one tolerance, so the nearer marker wins rather
    /// than a ranking by kind.  Null when nothing lies in range.</summary>
    (Vec At, string Kind)? FindSnap(Point screen) {
        if (Doc == null || !Osnap) return null;
        const double tolPx = 10;
        double tol = tolPx / _scale;                 // tolerance in mm at the current zoom
        Vec w = W(screen);
        var segs = Doc.SourceSegments();
        (Vec At, string kind)? best = null; double bd = tol;
        void Add(Vec v, string kind, double max) {
            double dd = Vec.Dist(v, w);
            if (dd < bd && dd <= max) { bd = dd; best = (v, kind); }
        }

        foreach (var v in Doc.Net.V) Add(v, "endpoint", tol);

        // Crossings of two infinite lines are offered wherever they fall; an infinite line
        // meets a drawn straight segment only within the segment itself.
        var xl = Doc.XLines;
        for (int h = 0; h < xl.Count; h++) {
            var (P, D) = xl[h];
            for (int j = h + 1; j < xl.Count; j++) {   // each pair once
                var (Pj, Dj) = xl[j];
                double den = Vec.Cross(D, Dj);
                if (Math.Abs(den) < 1e-12) continue;
                // Parameter along the first line where the two infinite lines meet. Parallel lines
                // (den near 0) were skipped above.
                double s2 = Vec.Cross(Pj - P, Dj) / den;
                Add(P + D * s2, "intersection", tol);
            }
            foreach (var s in segs) if (!s.IsArc) {
                Vec e = s.B - s.A, dlt = s.A - P;
                double den = Vec.Cross(D, e); if (Math.Abs(den) < 1e-12) continue;
                double t = Vec.Cross(dlt, e) / den, u = Vec.Cross(dlt, D) / den;
                // u is the parameter along the drawn segment; only 0..1 counts, with a small slack
                // so that crossings at its ends are kept.
                if (u < -1e-9 || u > 1.0 + 1e-9) continue;
                Add(P + D * t, "intersection", tol);
            }
        }

        foreach (var s in segs) { Add(s.A, "endpoint", tol); Add(s.B, "endpoint", tol); }
        foreach (var v in Pending) Add(v, "endpoint", tol);

        // Pairwise crossings among nearby source segments (line/line and line/arc).
        var near = segs.Where(sg => Geom.Dist(sg, w) < tol * 3).Take(60).ToList();
        for (int i = 0; i < near.Count; i++)
            for (int j = i + 1; j < near.Count; j++) {
                foreach (var (x, _, _) in Geom.Intersect(near[i], near[j])) Add(x, "intersection", tol);
            }

        // Priority cascade: ends and intersections first, then centres, midpoints, perpendicular
        // feet, and nearest last. A lower kind is tried only when every higher kind found nothing.
        if (best != null) return best;

        foreach (var s in segs) if (s.IsArc) Add(Geom.Arc(s).Item1, "centre", tol);
        if (best != null) return best;

        // For an arc, the middle point of a very coarse sampling is used as its midpoint.
        foreach (var s in segs) Add(s.IsArc ? s.Points(1e9)[1] : (s.A + s.B) * 0.5, "midpoint", tol);
        if (best != null) return best;

        // Perpendicular foot — only meaningful mid-command, against the last point.
        if (Pending.Count > 0) {
            var last = Pending[^1];
            foreach (var s in segs) if (!s.IsArc) {
                Vec e = s.B - s.A, f = last - s.A;
                // Parameter of the foot of the perpendicular from the last point; only feet
                // strictly inside the segment count.
                double t = Vec.Dot(f, e) / Math.Max(Vec.Dot(e, e), 1e-30);
                if (t > 0 && t < 1) Add(s.A + e * t, "perpendicular", tol);
            }
            if (best != null) return best;
        }

        // Nearest — along every segment (arcs sampled) and every infinite line,
        // at a tighter tolerance than the other kinds.
        foreach (var s in segs) {
            var pts = s.Points(0.05);
            for (int i = 0; i + 1 < pts.Count; i++) {
                Vec e = pts[i + 1] - pts[i];
                double t = Math.Clamp(Vec.Dot(w - pts[i], e) / Math.Max(Vec.Dot(e, e), 1e-30), 0, 1);
                // Nearest uses 0.6 of the tolerance, so the pointer has to be closer for it to
                // catch.
                Add(pts[i] + e * t, "nearest", tol * 0.6);
            }
        }
        foreach (var (P, D) in Doc.XLines) {
            // Foot of the pointer on the infinite line; this assumes D is unit length.
            Vec q = P + D * Vec.Dot(w - P, D);
            Add(q, "nearest", tol * 0.6);
        }
        return best;
    }

    Avalonia.Media.StreamGeometry Geo(Region f) {
        var g = new StreamGeometry();
        using (var c = g.Open()) {
            // EvenOdd fill makes each hole loop cut out of the outer loop instead of adding to it.
            c.SetFillRule(Avalonia.Media.FillRule.EvenOdd);
            // loops as polygons would do — the view is in screen pixels here, not world coordinates
            foreach (var loop in new[] { f.Outer }.Concat(f.Holes)) {
                c.BeginFigure(S(Doc.Net.V[loop[0]]), true);
                foreach (int k in loop.Skip(1)) c.LineTo(S(Doc.Net.V[k]), true);
                c.EndFigure(true);
            }
        }
        return g;
    }

    void BuildBands(HeatResult r) {
        _bandsFor = r; _bands.Clear();
        // Cache key: the bands are rebuilt only when a different HeatResult object comes in.
        _tMin = r.T.Min(); _tMax = r.T.Max();
        const int BUCKETS = 48;
        var buckets = new List<int>[BUCKETS];
        for (int i = 0; i < BUCKETS; i++) buckets[i] = new List<int>();
        for (int k = 0; k < r.Mesh.Tri.Count; k++) {
            var tr = r.Mesh.Tri[k];
            double t = (r.T[tr[0]] + r.T[tr[1]] + r.T[tr[2]]) / 3;
            // A uniform field (min equal to max) puts every triangle in the middle bucket instead
            // of dividing by zero.
            double f = _tMax > _tMin ? (t - _tMin) / (_tMax - _tMin) : .5;
            // Each triangle goes in one of 48 buckets by its mean temperature. The clamp keeps f =
            // 1 in the last bucket rather than index 48.
            buckets[Math.Clamp((int)(f * BUCKETS), 0, BUCKETS - 1)].Add(k);
        }
        for (int bi = 0; bi < BUCKETS; bi++) {
            if (buckets[bi].Count == 0) continue;
            StreamGeometry sg = new(); using (var c = sg.Open())
                foreach (int k in buckets[bi]) {
                    var tr = r.Mesh.Tri[k];
                    // Geometry is kept in world mm with Y negated. Render adds scale and offset
                    // with a transform, so zooming and panning do not rebuild the bands.
                    c.BeginFigure(new Point(r.Mesh.P[tr[0]].X, -r.Mesh.P[tr[0]].Y), true);
                    c.LineTo(new Point(r.Mesh.P[tr[1]].X, -r.Mesh.P[tr[1]].Y), true);
                    c.LineTo(new Point(r.Mesh.P[tr[2]].X, -r.Mesh.P[tr[2]].Y), true);
                    c.EndFigure(true);
                }
            _bands.Add((new SolidColorBrush(Ramp((bi + .5) / BUCKETS)), sg));
        }

        _isoLabels.Clear();
        _iso = new StreamGeometry();
        // Roughly eight isotherms, on a step rounded to 0.5 °C and at least 0.5. A range of 20 °C
        // gives a step of 2.5; a range of 1 °C gives 0.5.
        double step = Math.Max(.5, Math.Round((_tMax - _tMin) / 8 * 2) / 2);
        using var iso = _iso.Open();
        // Levels start at the first multiple of step at or above _tMin and stop below _tMax, so no
        // level falls outside the field.
        for (double level = Math.Ceiling(_tMin / step) * step; level < _tMax; level += step) {
            var segs = new List<(Vec A, Vec B)>();
            foreach (var tr in r.Mesh.Tri) {
                var seg = new List<Vec>(2);
                for (int e = 0; e < 3; e++) {
                    int i = tr[e], j = tr[(e + 1) % 3];
                    double ti = r.T[i] - level, tj = r.T[j] - level;
                    // An edge carries the level only when its ends lie on opposite sides of it; t
                    // is the linear interpolation point along the edge.
                    if ((ti < 0) != (tj < 0)) { double t = ti / (ti - tj); seg.Add(r.Mesh.P[i] + (r.Mesh.P[j] - r.Mesh.P[i]) * t); }
                }
                // A triangle crossed by the level meets it on exactly two edges. Any other count,
                // such as a node exactly on the level, gives no segment.
                if (seg.Count == 2) segs.Add((seg[0], seg[1]));
            }
            foreach (var (a, b) in segs) {
                // same y-up to y-down flip as the filled bands, or the lines mirror the shapes
                iso.BeginFigure(new Point(a.X, -a.Y), false); iso.LineTo(new Point(b.X, -b.Y), true); iso.EndFigure(false);
            }
            // The label sits at the middle segment in list order, which lies somewhere on that
            // level's line.
            if (segs.Count > 0) { var (a, b) = segs[segs.Count / 2]; _isoLabels.Add(((a + b) * .5, level.ToString("0.0"))); }
        }
    }

    public ThermReport.Core.Moisture.JunctionMoistureResult MouldMap { get; set; }
    public bool ShowMould { get; set; }

    public static Color MouldColour(double m) {
        SKColor c = ThermReport.Core.Report.Render.MouldColour(m);
        return Color.FromRgb(c.Red, c.Green, c.Blue);
    }

    /// <summary>Mould overlay: each triangle filled by the highest mould index reached at its nodes,
    /// grouped in quarter steps of the 0..6 scale, with its own legend at the bottom.</summary>
    void DrawMould(DrawingContext dc) {
        if (!ShowMould || MouldMap is not { } map) return;
        var geos = new Dictionary<int, StreamGeometry>();
        var ctxs = new Dictionary<int, StreamGeometryContext>();
        for (int t = 0; t < map.Triangles.Count; t++) {
            var tri = map.Triangles[t];
            double worst = double.NaN;
            foreach (int n in tri)
                if (!double.IsNaN(map.NodeMaxMould[n]))
                    worst = double.IsNaN(worst) ? map.NodeMaxMould[n] : Math.Max(worst, map.NodeMaxMould[n]);
            if (double.IsNaN(worst)) continue;                   // no node of this triangle is assessed
            // Quarter steps: a worst index of 2.6 becomes key 10, drawn in the colour of 2.5.
            int key = (int)Math.Round(Math.Clamp(worst, 0, 6) * 4);
            if (!ctxs.TryGetValue(key, out var c)) {
                var g = new StreamGeometry();
                geos[key] = g;
                ctxs[key] = c = g.Open();
            }
            c.BeginFigure(new Point(map.Points[tri[0]].X, -map.Points[tri[0]].Y), true);
            c.LineTo(new Point(map.Points[tri[1]].X, -map.Points[tri[1]].Y), true);
            c.LineTo(new Point(map.Points[tri[2]].X, -map.Points[tri[2]].Y), true);
            c.EndFigure(true);
        }
        // Each geometry context has to be closed before its geometry is drawn.
        foreach (var c in ctxs.Values) c.Dispose();
        // Same y-flip and scale as the temperature bands: x·_scale − _left·_scale, and −y·_scale +
        // _top·_scale.
        using (dc.PushTransform(new Matrix(_scale, 0, 0, _scale, -_left * _scale, _top * _scale))) {
            foreach (var (key, g) in geos) {
                var b = new SolidColorBrush(MouldColour(key / 4.0));
                // A hairline pen of the fill colour, scaled back to screen width, closes the seams
                // between neighbouring triangles.
                dc.DrawGeometry(b, new Pen(b, .6 / _scale), g);
            }
        }
        double x0 = 32, y0 = Bounds.Height - NavR;
        for (int x = 0; x < 120; x++) dc.FillRectangle(new SolidColorBrush(MouldColour(x / 119.0 * 6)), new Rect(x0 + x * 2, y0, 2, 12));
        foreach (int v in new[] { 0, 1, 3, 6 })
            dc.DrawText(new FormattedText(v.ToString(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Ui.Ink),
                new Point(x0 + v / 6.0 * 238 - 3, y0 - 15));
        dc.DrawText(new FormattedText("highest mould index reached (timber and insulation only)", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Typeface.Default, 11, Ui.Ink), new Point(x0 + 250, y0 - 1));
    }

    public bool GridSnap { get; set; }

    /// <summary>A fixed grid-snap spacing in mm; 0 takes the spacing of the grid shown at this zoom.</summary>
    public double Grid { get; set; }

    /// <summary>Which way is down: the drawing's own setting, shown by the gravity control.</summary>
    public string Gravity { get => Doc?.Gravity; set { if (Doc != null) Doc.Gravity = value; InvalidateVisual(); } }

    /// <summary>Major grid spacing that keeps major lines at least 70 px apart, snapped to 1 2 5 and its decades,
    /// and the minor step that divides it into 4 or 5 spaces.  Keeping every spacing on this fixed list is what stops the
    /// grid from rescaling itself as you zoom.</summary>
    public (double Step, double Major) GridStep() {
        // World length that spans 70 px at this zoom. Example: at 0.5 px/mm, want = 140 mm, dec =
        // 100 and major = 200.
        double want = 70 / Math.Max(_scale, 1e-9);
        double dec = Math.Pow(10, Math.Floor(Math.Log10(want)));
        double major = new[] { 1.0, 2, 5, 10 }.Select(f => f * dec).First(s => s >= want - 1e-12);
        // lead is the leading digit of major (1, 2 or 5). A major of 200 has lead 2 and is cut
        // into 4 steps of 50; 100 or 500 are cut into 5.
        double lead = Math.Round(major / Math.Pow(10, Math.Floor(Math.Log10(major) + 1e-9)));
        return (major / (lead == 2 ? 4 : 5), major);
    }

    void DrawGrid(DrawingContext dc) {
        if (!ShowGrid) return;
        var (step, major) = GridStep();
        Vec min = W(new Point(0, Bounds.Height)), max = W(new Point(Bounds.Width, 0));
        var minor = new Pen(new SolidColorBrush(Ui.GridMinor));
        var maj = new Pen(new SolidColorBrush(Ui.GridMajor));
        var axis = new Pen(new SolidColorBrush(Ui.GridAxis));
        bool Is(double v, double step) => Math.Abs(v / step - Math.Round(v / step)) < 1e-6;
        // Starting at a floored multiple of step keeps the lines on fixed world values, so they do
        // not drift as the view pans.
        for (double x = Math.Floor(min.X / step) * step; x <= max.X; x += step) {
            // Rounding to whole pixels and adding 0.5 lines a 1 px line up with the pixel grid so
            // it stays crisp.
            double s = Math.Round(S(new Vec(x, 0)).X) + .5;
            dc.DrawLine(Math.Abs(x) < step * 1e-6 ? axis : Is(x, major) ? maj : minor, new Point(s, 0), new Point(s, Bounds.Height));
        }
        for (double y = Math.Floor(min.Y / step) * step; y <= max.Y; y += step) {
            double s = Math.Round(S(new Vec(0, y)).Y) + .5;
            dc.DrawLine(Math.Abs(y) < step * 1e-6 ? axis : Is(y, major) ? maj : minor, new Point(0, s), new Point(Bounds.Width, s));
        }
    }

    void DrawRulers(DrawingContext dc) {
        if (!ShowRulers) return;
        var (step, major) = GridStep();
        bool Is(double v, double step) => Math.Abs(v / step - Math.Round(v / step)) < 1e-6;
        var bg = new SolidColorBrush(Ui.RulerBg);
        var pen = new Pen(new SolidColorBrush(Ui.RulerLine));
        var ink = new SolidColorBrush(Ui.RulerInk);
        dc.FillRectangle(bg, new Rect(0, 0, Bounds.Width, Ruler));
        dc.FillRectangle(bg, new Rect(0, 0, Ruler, Bounds.Height));
        dc.DrawLine(pen, new Point(Ruler, 19.5), new Point(Bounds.Width, 19.5));            // band edges
        dc.DrawLine(pen, new Point(19.5, Ruler), new Point(19.5, Bounds.Height));
        var vmin = W(new Point(0, Bounds.Height)); var vmax = W(new Point(Bounds.Width, 0));
        // Values within rounding of zero become exact 0, so the label reads "0" rather than "-0".
        string Tick(double v) { double a = Math.Abs(v) < major * 1e-6 ? 0 : v; return a.ToString(major < 1 ? "0.##" : "0", System.Globalization.CultureInfo.InvariantCulture); }   // never "-0"
        for (double v = Math.Floor(vmin.X / step) * step; v <= vmax.X; v += step) {
            double sx = Math.Round(S(new Vec(v, 0)).X) + 0.5;
            // Ticks that would fall in the corner square are skipped.
            if (sx < Ruler) continue;
            bool maj = Is(v, major);
            dc.DrawLine(pen, new Point(sx, maj ? 4 : 15), new Point(sx, Ruler));
            if (maj) dc.DrawText(new FormattedText(Tick(v), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 10, ink), new Point(sx + 3, 2));
        }
        for (double v = Math.Floor(vmin.Y / step) * step; v <= vmax.Y; v += step) {
            double sy = Math.Round(S(new Vec(0, v)).Y) + 0.5;
            if (sy < Ruler) continue;
            bool maj = Is(v, major);
            dc.DrawLine(pen, new Point(maj ? 4 : 15, sy), new Point(Ruler, sy));
            if (maj) {
                var ft = new FormattedText(Tick(v), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 10, ink);
                double cx = 2, cy = sy - 3;                       // rotate about the label's anchor
                // Rotating a quarter turn about the anchor runs the left-ruler labels up the band.
                using (dc.PushTransform(Matrix.CreateTranslation(-cx, -cy) * Matrix.CreateRotation(-Math.PI / 2) * Matrix.CreateTranslation(cx, cy)))
                    dc.DrawText(ft, new Point(cx, cy));
            }
        }
        var p = S(SnapPoint ?? CursorWorld);          // mark the pointer's position on both rulers
        var mark = new Pen(new SolidColorBrush(Color.Parse("#F08A00")), 1.5);
        if (p.X > Ruler) dc.DrawLine(mark, new Point(p.X, 0), new Point(p.X, Ruler));
        if (p.Y > Ruler) dc.DrawLine(mark, new Point(0, p.Y), new Point(Ruler, p.Y));
        dc.FillRectangle(bg, new Rect(0, 0, Ruler, Ruler));   // the corner keeps its own face
        dc.DrawText(new FormattedText("mm", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Typeface.Default, 9, ink), new Point(2, 4));
    }

    public override void Render(DrawingContext dc) {
        {
            dc.FillRectangle(Ui.CanvasBg, new Rect(Bounds.Size));
            // The underlay image spans world (0,0) to (W,H). Its top-left on screen is world (0,H)
            // because of the y flip.
            if (Underlay is { } ul && ShowUnderlay && Doc != null) using (dc.PushOpacity(Ui.Dark ? 0.28 : 0.38)) {
                    dc.DrawImage(ul.Image, new Rect(ul.Image.Size),
                        new Rect(S(new Vec(0, ul.H)), S(new Vec(ul.W, 0))));
                }
        }
        DrawGrid(dc);
        if (Doc == null) { DrawCrosshair(dc); DrawRulers(dc); return; }
        var freeLine = new Pen(new SolidColorBrush(Color.Parse("#C0392B")), 1) { DashStyle = DashStyle.Dash };

        if (ShowTemps && Result is HeatResult r) {
            // Reference comparison: the same result object reuses the cached bands and isotherms.
            if (_bandsFor != r) BuildBands(r);
            using (dc.PushTransform(new Matrix(_scale, 0, 0, _scale, -_left * _scale, _top * _scale))) {
                foreach (var b in _bands) dc.DrawGeometry(b.Colour, new Pen(b.Colour, .6 / _scale), b.Fill);
                if (ShowIsotherms && _iso != null)
                    dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(200, 20, 20, 20)), .8 / _scale), _iso);
            }
            if (ShowIsotherms)
                foreach (var (At, Text) in _isoLabels) {
                    var ft = new FormattedText(Text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 10.5, Brushes.Black);
                    var p = S(At);
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(190, 255, 255, 255)), null, new Rect(p.X - ft.Width / 2 - 2, p.Y - ft.Height / 2, ft.Width + 4, ft.Height));
                    dc.DrawText(ft, new Point(p.X - ft.Width / 2, p.Y - ft.Height / 2));
                }
            var rim = new Pen(Brushes.Black, .6);                              // drawn loops
            foreach (var seg in Doc.SourceSegments()) {
                var pts = seg.Points(.5 / _scale);
                for (int i = 0; i + 1 < pts.Count; i++) dc.DrawLine(rim, S(pts[i]), S(pts[i + 1]));
            }
            for (int x = 0; x < 120; x++) dc.FillRectangle(new SolidColorBrush(Ramp(x / 119.0)), new Rect(32 + x * 2, Bounds.Height - NavR, 2, 12));
            var lo = new FormattedText($"{_tMin:0.0} °C", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Ui.Ink);
            dc.DrawText(lo, new Point(32, Bounds.Height - 46));
            var hi = new FormattedText($"{_tMax:0.0} °C", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Ui.Ink);
            dc.DrawText(hi, new Point(272 - hi.Width, Bounds.Height - 46));
            if (!double.IsNaN(r.MinInteriorT)) {
                var m = S(r.MinInteriorAt);
                dc.DrawEllipse(null, new Pen(Ui.Ink, 2), m, 7, 7);
                dc.DrawText(new FormattedText($"θsi,min {r.MinInteriorT:0.00} °C", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 12, Ui.Ink),
                    new Point(m.X + 10, m.Y - 8));
            }
            DrawGravity(dc);
            DrawCrosshair(dc);
            DrawRulers(dc);
        } else {

            IBrush fill = Checker();
            for (int i = 0; i < Doc.Count; i++) {
                var g = Geo(Doc.Net.Regions[i]);
                // Deleted regions keep their place in the index but get no fill, so they read as
                // holes.
                if (Doc.Deleted[i]) { dc.DrawGeometry(null, freeLine, g); continue; }   // a deleted region: dashed outline only, no fill
                var mat = ThermReport.Core.Drawing.Materials.Find(Doc.Material[i]);
                IBrush col = mat != null ? new SolidColorBrush(Color.Parse(mat.Colour)) : fill;
                dc.DrawGeometry(col, mat == null ? null : new Pen(col, .8), g);
            }
            DrawMould(dc);
            var tint = new SolidColorBrush(Color.FromArgb(0x6E, 240, 138, 0));  // selected: warm amber wash, still reads over clay/mineral-wool greys
            foreach (int i in Selected) dc.DrawGeometry(tint, null, Geo(Doc.Net.Regions[i]));
            var source = new Pen(new SolidColorBrush(Ui.SourceLine), 1);
            var drawn = new Pen(new SolidColorBrush(Ui.DrawnLine), 1.6);
            var construction = new Pen(new SolidColorBrush(Color.Parse("#4A90D9")), 1.2)
                { DashStyle = new DashStyle(new[] { 6.0, 3.0 }, 0) };   // dashed, so it never reads as part of the drawing
            foreach (var s in Doc.SourceSegments()) {
                var pts = s.Points(.5 / _scale);
                var pen = s.Layer == "DRAWN" ? drawn : s.Layer == "CONSTRUCTION" ? construction : source;
                for (int i = 0; i + 1 < pts.Count; i++) dc.DrawLine(pen, S(pts[i]), S(pts[i + 1]));
            }
            // shared-edge seam: the segments of boundary lying strictly between two selected regions disappear from the selection display
            if (Selected.Count > 0) {
                // boundary = edges appearing in exactly one selected face's outer loop
                var count = new Dictionary<long, (int A, int B, int N)>();
                foreach (int reg in Selected) {
                    var loop = Doc.Net.Regions[reg].Outer;
                    for (int i = 0; i < loop.Count; i++) {
                        int va = loop[i], vb = loop[(i + 1) % loop.Count];
                        long k = TriMesh.Key(va, vb);
                        // An edge keyed once belongs to the outline of the selection. An edge
                        // shared by two selected faces is counted twice and so is left out.
                        count[k] = count.TryGetValue(k, out var e) ? (e.A, e.B, e.N + 1) : (va, vb, 1);
                    }
                }
                var cap = new Pen(Brushes.White, 6) { LineCap = PenLineCap.Round };
                var selLine = new Pen(new SolidColorBrush(Color.Parse("#F08A00")), 3.5) { LineCap = PenLineCap.Round };
                // All white caps go down before any amber line, so a cap never covers a
                // neighbouring edge's amber.
                foreach (var (A, B, N) in count.Values) if (N == 1) dc.DrawLine(cap, S(Doc.Net.V[A]), S(Doc.Net.V[B]));
                foreach (var (A, B, N) in count.Values) if (N == 1) dc.DrawLine(selLine, S(Doc.Net.V[A]), S(Doc.Net.V[B]));
            }
            if (BoundaryMode) {
                // white cap under the selected edges first, then every boundary edge in its condition's colour
                var cap = new Pen(Brushes.White, 10) { LineCap = PenLineCap.Round };
                foreach (var (k, A, B) in Doc.BoundaryEdges()) {
                    if (!SelectedEdges.Contains(k)) continue;
                    dc.DrawLine(cap, S(Doc.Net.V[A]), S(Doc.Net.V[B]));
                }
                foreach (var (k, A, B) in Doc.BoundaryEdges()) {
                    var bc = DrawingDoc.BcNamed(Doc.BcOf.GetValueOrDefault(k));
                    bool sel = SelectedEdges.Contains(k);
                    var c = sel ? Color.Parse("#F08A00") : BcColour(bc);
                    dc.DrawLine(new Pen(new SolidColorBrush(c), sel ? 6 : bc.Adiabatic ? 2.5 : 4.5) { LineCap = PenLineCap.Round },
                        S(Doc.Net.V[A]), S(Doc.Net.V[B]));
                }
            }
            if (MembraneMode) {
                var bar = new Pen(new SolidColorBrush(Color.FromArgb(110, 120, 120, 120)), 1.5);
                foreach (var (k, A, B) in Doc.InternalEdges())
                    dc.DrawLine(SelectedJoints.Contains(k) ? new Pen(new SolidColorBrush(Color.Parse("#F08A00")), 6) { LineCap = PenLineCap.Round } : bar,
                        S(Doc.Net.V[A]), S(Doc.Net.V[B]));
            }
            // each joint with a membrane is drawn dashed in the membrane's colour
            foreach (var (k, w) in Doc.MembraneOf) if (Membranes.Find(w) is { } m) {
                // A joint key packs two vertex indices: the high 32 bits and the low 32 bits.
                var (p, q) = (Doc.Net.V[(int)(k >> 32)], Doc.Net.V[(int)(k & 0xFFFFFFFF)]);
                dc.DrawLine(new Pen(new SolidColorBrush(Color.Parse(m.Colour)), 3.5) { DashStyle = new DashStyle(new[] { 3.0, 2.0 }, 0) }, S(p), S(q));
            }
            // Each 1D line: a flap offset to the open side of its segments, and a name card.
            int li = 0; var cardRects = new List<Rect>();                          // stagger overlapping cards
            foreach (var (name, segs) in OneDLines) {
                var tea = new SolidColorBrush(Color.Parse("#0E8C7F"));
                var channel = new Pen(tea, 2);
                var exit = new Pen(tea, .8) { DashStyle = new DashStyle(new[] { 3.0, 3.0 }, 0) };
                // Flaps of successive lines sit 26, 44 or 62 px out in turn, so neighbouring lines
                // do not draw over one another.
                double off = 26 + 18 * (li++ % 3);
                Point fa = default, fb = default; double fbest = -1;        // flap centre -> card anchor
                foreach (var sgm in segs) {
                    var a = new Vec(sgm[0], sgm[1]); var b = new Vec(sgm[2], sgm[3]);
                    var d = b - a; double len = Math.Max(d.Len, 1e-9);
                    var n = new Vec(-d.Y / len, d.X / len);
                    var mid = (a + b) * 0.5 + n * (3.0 / _scale);      // probe just off the channel itself
                    var face = Doc.HitTest(mid);
                    // If the probe just off the segment falls in a live region, the flap would
                    // cover material, so it is folded to the other side.
                    if (face is int fi && !Doc.Deleted[fi]) n *= -1;            // fold the opposite way
                    var ext = n * (off / _scale);
                    var sa = S(a); var sb = S(b); var sa2 = S(a + ext); var sb2 = S(b + ext);
                    dc.DrawLine(exit, sa, sa2); dc.DrawLine(exit, sb, sb2);    // cross-section exits
                    dc.DrawLine(channel, sa2, sb2);                            // the flap itself
                    foreach (var pt in new[] { sa2, sb2 }) dc.DrawEllipse(tea, null, pt, 2.5, 2.5);
                    if (len > fbest) { fbest = len; (fa, fb) = (sa2, sb2); }   // on the longest segment
                }
                // the line's name, as a small inked card beside the flap
                var p = new Point((fa.X + fb.X) / 2, (fa.Y + fb.Y) / 2);
                var ft = new FormattedText(name, System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, Typeface.Default, 12, new SolidColorBrush(Color.Parse("#0E8C7F")));
                var box = new Rect(p.X + 6, p.Y - 9, ft.Width + 6, ft.Height + 2);
                // A card that overlaps an earlier one is pushed down a line at a time, at most 20
                // times.
                for (int g = 0; g < 20 && cardRects.Any(rc => rc.Intersects(box)); g++) box = box.Translate(new Vector(0, ft.Height + 4));
                cardRects.Add(box);
                dc.DrawRectangle(new SolidColorBrush(Ui.Dark ? Color.FromArgb(200, 20, 24, 30) : Color.FromArgb(220, 255, 255, 255)), null, box);
                dc.DrawText(ft, new Point(box.X + 3, box.Y + 1));
            }
            {
                var selSeg = new Pen(new SolidColorBrush(Color.Parse("#F08A00")), 3);    // segment selection: amber
                foreach (var s in SelectedSegs) {
                    var pts = s.Points(.5 / _scale);
                    for (int i = 0; i + 1 < pts.Count; i++) dc.DrawLine(selSeg, S(pts[i]), S(pts[i + 1]));
                }
            }
            // Vertex stretch-handles: grips at the selected segments' ends, and while one
            // is being dragged the rubber band from it to its snap target.
            if (Tool == "") {
                var handle = new SolidColorBrush(Color.Parse("#1F6FD1"));
                var ring = new Pen(Brushes.White, 1.5);
                foreach (var g in Grips()) {
                    var p = S(g);
                    dc.DrawRectangle(handle, ring, new Rect(p.X - 5, p.Y - 5, 10, 10));
                }
                if (_grip is { } g0) {
                    Vec from = g0, to = _gripTo ?? from;
                    var band = new Pen(new SolidColorBrush(Color.Parse("#F08A00")), 2) { DashStyle = DashStyle.Dash };
                    // Every source segment touching the grabbed vertex is redrawn with that end
                    // moved to the target, previewing the stretch.
                    foreach (var s in Doc.SourceSegments().Where(x => Vec.Dist(x.A, from) < 1e-6 || Vec.Dist(x.B, from) < 1e-6)) {
                        Vec a = Vec.Dist(s.A, from) < 1e-6 ? to : s.A;
                        Vec b = Vec.Dist(s.B, from) < 1e-6 ? to : s.B;
                        dc.DrawLine(band, S(a), S(b));
                    }
                    var p = S(to);
                    dc.DrawRectangle(new SolidColorBrush(Color.Parse("#F08A00")), ring, new Rect(p.X - 6, p.Y - 6, 12, 12));
                    if (SnapKind is { } k)
                        dc.DrawText(new FormattedText(k, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                            Typeface.Default, 11, new SolidColorBrush(Ui.C("#1F9D55", "#3DDC84"))), new Point(p.X + 10, p.Y + 6));
                }
            }
            // Infinite construction lines, drawn as the full width of the current view so
            // they read as datum lines rather than as part of the drawing.
            var cl = new Pen(new SolidColorBrush(Color.Parse("#4A90D9")), 1) { DashStyle = new DashStyle(new[] { 6.0, 4.0 }, 0) };
            // Four screen sizes in world units, so the datum lines run past every edge of the view
            // at any pan.
            double big = 4 * Math.Max(Bounds.Width, Bounds.Height) / _scale;
            foreach (var (P, D) in Doc.XLines) {
                // Centre the drawn stretch on the view centre's projection onto the line, so the
                // view never sees either end.
                double mid = Vec.Dot(W(new Point(Bounds.Width / 2, Bounds.Height / 2)) - P, D);
                dc.DrawLine(cl, S(P + D * (mid - big)), S(P + D * (mid + big)));
            }
            if (Tool != "") {
                // The construction being built, and what the pointer is doing now.
                var pick = _snap ?? Constrain(CursorWorld);
                // Precedence: && binds before the "is ... or" pattern only through the parentheses
                // of the pattern, so this reads as ConstructionMode and one of the four tools.
                bool constructing = ConstructionMode && Tool is "line" or "rect" or "circle" or "arc";
                var ghost = new Pen(new SolidColorBrush(constructing ? Color.Parse("#4A90D9") : Color.Parse("#F08A00")), 1.6) { DashStyle = DashStyle.Dash };
                for (int i = 0; i + 1 < Pending.Count; i++)
                    dc.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#F08A00")), 2), S(Pending[i]), S(Pending[i + 1]));
                if (Pending.Count > 0) {
                    var a = Pending[0];
                    switch (Tool) {
                        case "line": dc.DrawLine(ghost, S(Pending[^1]), S(pick)); break;
                        case "rect": dc.DrawRectangle(null, ghost, new Rect(S(a), S(pick)).Normalize()); break;
                        case "circle":
                            double rr = Vec.Dist(a, pick) * _scale;
                            dc.DrawEllipse(null, ghost, S(a), rr, rr); break;
                        case "arc": dc.DrawLine(ghost, S(Pending[^1]), S(pick)); break;
                        case "xline": {                                // hairline through the two clicks
                                Vec d = pick - a;
                                if (d.Len > 1e-9) {
                                    Vec u = d * (1 / d.Len);
                                    dc.DrawLine(cl, S(a - u * big), S(a + u * big));
                                }
                                break;
                            }
                    }
                }
                if (Pending.Count > 0 && Tool is "move" or "copy" or "rotate" or "mirror" or "line1d" or "stretch" or "measure1d")
                    dc.DrawLine(ghost, S(Pending[^1]), S(pick));
                if (Pending.Count > 0 && Tool is "measure1d" or "line1d") {     // live length of the span being picked
                    var mid = S((Pending[^1] + pick) * .5);
                    dc.DrawText(new FormattedText($"{Vec.Dist(Pending[^1], pick):0.#} mm",
                        System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface.Default, 12,
                        new SolidColorBrush(Color.Parse("#F08A00"))), new Point(mid.X + 8, mid.Y - 18));
                }
                // Live preview of what the tool will produce at the pick.
                if (Preview != null)
                    foreach (var s in Preview(pick)) {
                        var pts = s.Points(.5 / _scale);
                        for (int i = 0; i + 1 < pts.Count; i++) dc.DrawLine(ghost, S(pts[i]), S(pts[i + 1]));
                    }
                // The guide is drawn only when no snap is proposed, so the two never compete on
                // screen.
                if (_snap == null && InferDir is { } id && Pending.Count > 0) {   // the inference guide, when nothing is snapped
                    var clr = InferKind.Contains("x axis") ? Color.Parse("#D0342C")
                           : InferKind.Contains("y axis") ? Color.Parse("#2e9e4f") : Color.Parse("#B03AC8");
                    var ip = new Pen(new SolidColorBrush(clr), 1.4) { DashStyle = new DashStyle(new[] { 2.0, 3.0 }, 0) };
                    var last = Pending[^1];
                    dc.DrawLine(ip, S(last - id * big), S(last + id * big));
                    var p = S(pick);
                    dc.DrawText(new FormattedText(InferKind, System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, Typeface.Default, 11, new SolidColorBrush(clr)), new Point(p.X + 12, p.Y - 20));
                }
                if (_snap is { } atm && SnapKind is { } kind && kind != "grid") {   // the snap marker, at the point being proposed
                    var p = S(atm);
                    var sn = new Pen(new SolidColorBrush(Ui.C("#1F9D55", "#3DDC84")), 2);   // distinct from the amber leader line
                    switch (kind) {
                        case "endpoint":      dc.DrawRectangle(null, sn, new Rect(p.X - 6, p.Y - 6, 12, 12)); break;
                        case "intersection":
                            dc.DrawLine(sn, new Point(p.X - 6, p.Y - 6), new Point(p.X + 6, p.Y + 6));
                            dc.DrawLine(sn, new Point(p.X - 6, p.Y + 6), new Point(p.X + 6, p.Y - 6));
                            break;
                        case "centre":        dc.DrawEllipse(null, sn, p, 6, 6);
                            dc.DrawLine(sn, new Point(p.X - 3, p.Y), new Point(p.X + 3, p.Y));
                            dc.DrawLine(sn, new Point(p.X, p.Y - 3), new Point(p.X, p.Y + 3)); break;
                        case "midpoint":
                            dc.DrawLine(sn, new Point(p.X - 7, p.Y + 6), new Point(p.X, p.Y - 7));
                            dc.DrawLine(sn, new Point(p.X, p.Y - 7), new Point(p.X + 7, p.Y + 6));
                            dc.DrawLine(sn, new Point(p.X + 7, p.Y + 6), new Point(p.X - 7, p.Y + 6)); break;
                        case "perpendicular":
                            dc.DrawLine(sn, new Point(p.X - 7, p.Y + 6), new Point(p.X + 7, p.Y + 6));
                            dc.DrawLine(sn, new Point(p.X, p.Y + 6), new Point(p.X, p.Y - 7)); break;
                        default: dc.DrawEllipse(null, sn, p, 6, 6); break;
                    }
                    dc.DrawText(new FormattedText(kind, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        Typeface.Default, 11, sn.Brush), new Point(p.X + 10, p.Y + 6));
                }
            }
            if (_boxFrom is { } f0 && _boxTo is { } f1) {
                // A drag from right to left selects everything it touches (crossing), one from left to right only what it wholly contains (window); the colour shows which.
                bool crossing = f1.X < f0.X;
                var kc = crossing ? Color.Parse("#1F6FD1") : Color.Parse("#1F9D55");
                dc.DrawRectangle(new SolidColorBrush(kc, .14), new Pen(new SolidColorBrush(kc), 1.2) { DashStyle = crossing ? DashStyle.Dash : null },
                    new Rect(f0, f1));
            }
            DrawGravity(dc);
            DrawCrosshair(dc);
            DrawRulers(dc);             // last, so nothing we draw above can paint across the band
        }
    }

    /// <summary>The crosshair that stands in for the pointer while it is hidden: hairlines across the whole
    /// canvas through the point under it (the snap point when there is one), with a small pick box.</summary>
    void DrawCrosshair(DrawingContext dc) {
        if (!CrossOn || !_over) return;
        var p = S(SnapPoint ?? CursorWorld);
        double x = Math.Round(p.X) + .5, y = Math.Round(p.Y) + .5;
        var pen = new Pen(new SolidColorBrush(Ui.C("#12324A", "#C8CDD3"), .8), 1);
        dc.DrawLine(pen, new Point(x, 0), new Point(x, Bounds.Height));
        dc.DrawLine(pen, new Point(0, y), new Point(Bounds.Width, y));
        dc.DrawRectangle(null, pen, new Rect(x - 4, y - 4, 8, 8));
    }

    // The gravity navigation cube is drawn at the top-right, to keep it clear of the rulers and
    // of the legend, which lives at the bottom.
    Point NavCentre => new(Bounds.Width - NavR - 14, 60);

    /// <summary>Which gravity control the point lies on: an arrow's direction, "into" at the hub,
    /// or null when out beyond the cube.</summary>
    string NavHit(Point p) {
        var d = p - NavCentre; double r = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        if (Doc == null || r > NavR) return null;
        // Inside 9 px is the hub; the 7 px ring drawn there fits within it.
        if (r < 9) return "into";                       // hub: into the page
        // Outside the hub, the dominant axis of the offset chooses the arrow; on an exact diagonal
        // the vertical one wins.
        return Math.Abs(d.X) > Math.Abs(d.Y) ? (d.X > 0 ? "right" : "left") : (d.Y > 0 ? "down" : "up");
    }

    static readonly (string dir, Vector u)[] NavArrows = {
        ("down", new(0, 1)), ("up", new(0, -1)), ("left", new(-1, 0)), ("right", new(1, 0)) };

    void DrawGravity(DrawingContext dc) {
        if (Doc == null) return;
        var c = NavCentre;
        var on = new SolidColorBrush(Ui.C("#1F6FD1", "#5AA0F0"));
        var off = Ui.Muted;
        dc.DrawEllipse(new SolidColorBrush(Ui.C("#FFFFFF", "#1E2227"), .92), new Pen(Ui.Line, 1.2), c, NavR, NavR);
        foreach (var (dir, u) in NavArrows) {
            bool active = Doc.Gravity == dir; bool hover = _navHover == dir;
            var v = new Vector(-u.Y, u.X);                       // across the arrow
            var tip = c + u * 26; var baseC = tip - u * 11;
            var head = new StreamGeometry(); using (var gc = head.Open()) {
                gc.BeginFigure(tip, true); gc.LineTo(baseC + v * 7, true); gc.LineTo(baseC - v * 7, true); gc.EndFigure(true);
            }
            dc.DrawGeometry(active ? on : hover ? Ui.Ink : null, new Pen(active ? on : hover ? Ui.Ink : off, 1.3), head);
            if (active) dc.DrawLine(new Pen(on, 2), c + u * 9, tip - u * 10);
        }
        bool intoActive = Doc.Gravity == "into", intoHover = _navHover == "into";
        var hub = new Pen(intoActive ? on : intoHover ? Ui.Ink : off, intoActive ? 2 : 1.3);
        dc.DrawEllipse(intoActive ? new SolidColorBrush(Ui.C("#E8F0FB", "#22344A")) : null, hub, c, 7, 7);
        dc.DrawLine(hub, new Point(c.X - 5, c.Y - 5), new Point(c.X + 5, c.Y + 5));
        dc.DrawLine(hub, new Point(c.X - 5, c.Y + 5), new Point(c.X + 5, c.Y - 5));
        // The label follows the hover until the new gravity is set, so clicking is unmistakable.
        var label = (_navHover is { } h && h != Doc.Gravity) ? "set: " + DrawingDoc.GravityText(h) : "gravity: " + DrawingDoc.GravityText(Doc.Gravity);
        var ft = new FormattedText(label, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Typeface.Default, 11, Ui.Ink);
        // The label is kept 6 px in from the right edge when centring it under the cube would run
        // off the control.
        var lp = new Point(Math.Min(c.X - ft.Width / 2, Bounds.Width - ft.Width - 6), c.Y + NavR + 4);
        dc.DrawRectangle(new SolidColorBrush(Ui.C("#FFFFFF", "#1E2227"), .85), null, new Rect(lp.X - 3, lp.Y - 1, ft.Width + 6, ft.Height + 2));
        dc.DrawText(ft, lp);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        base.OnPointerPressed(e);
        var mp = e.GetCurrentPoint(this);
        var pos = mp.Position;
        // While points are pending, a right press ends the command instead of starting a pan.
        if (Tool != "" && mp.Properties.IsRightButtonPressed && Pending.Count > 0) {   // RMB ends the command, AutoCAD-style
            FinishRequested?.Invoke(); e.Handled = true; return;
        }
        // The gravity control is checked before grips and box selection, so it can be clicked over
        // the drawing.
        if (mp.Properties.IsLeftButtonPressed && NavHit(pos) is { } dir) { GravityPicked?.Invoke(dir); e.Handled = true; return; }
        if (mp.Properties.IsRightButtonPressed || mp.Properties.IsMiddleButtonPressed) { _panFrom = pos; return; }
        if (!mp.Properties.IsLeftButtonPressed) return;
        if (Tool == "" && !BoundaryMode && !Bucket && Doc != null)
            foreach (var g in Grips()) {
                var sp = S(g);
                // Grips catch within a 7 px square, a little larger than the 10 px handle drawn.
                if (Math.Abs(sp.X - pos.X) <= 7 && Math.Abs(sp.Y - pos.Y) <= 7) {
                    _grip = g; _gripTo = g; e.Handled = true; return;
                }
            }
        _pressAt = pos;
        // _pressAt is set on every left press; the box starts only when selecting, or when a tool
        // allows a box.
        if ((Tool == "" && !Bucket) || BoxSelectMode) { _boxFrom = pos; _boxTo = pos; }
    }

    protected override void OnPointerMoved(PointerEventArgs e) {
        base.OnPointerMoved(e);
        _over = true;
        var nh = NavHit(e.GetPosition(this));
        if (nh != _navHover) { _navHover = nh; InvalidateVisual(); }
        MoveTo(e.GetPosition(this));
    }

    /// <summary>Headless equivalent of OnPointerMoved for one pointer position; used by tests.</summary>
    public void HoverForTest(Point p) { _over = true; MoveTo(p); }

    void MoveTo(Point p) {
        CursorWorld = W(p);
        if (_grip is { } grip) {                        // stretching a vertex: the osnap picks the snap target
            var s = FindSnap(p);
            // A snap onto the grabbed vertex itself would make the drag a no-op, so it is ignored
            // and the pointer used.
            if (s != null && Vec.Dist(s.Value.At, _grip.Value) < 1e-9) s = null;
            _gripTo = s?.At ?? CursorWorld;
            _snap = s?.At;
            SnapKind = s?.Kind;
            CursorMoved?.Invoke(_gripTo.Value);
            InvalidateVisual(); return;
        }
        if (Tool != "" && !PickMode) {
            var s = FindSnap(p);                       // OSNAP: geometry already in the drawing wins...
            if (s == null && GridSnap) {               // ...then the grid, which snaps while it is on
                double g = Grid > 0 ? Grid : GridStep().Step;
                // The grid snaps the constrained point, so ortho and inference still hold before
                // rounding.
                var q = Constrain(CursorWorld);
                s = (new Vec(Math.Round(q.X / g) * g, Math.Round(q.Y / g) * g), "grid");
            }
            _snap = s?.At;
            SnapKind = s?.Kind;
            InvalidateVisual();
        } else if (Tool == "" && GridSnap && !Bucket && !BoundaryMode) {
            // Plain selection: the pointer marker snaps to the grid when it is on.
            double g = Grid > 0 ? Grid : GridStep().Step;
            _snap = new Vec(Math.Round(CursorWorld.X / g) * g, Math.Round(CursorWorld.Y / g) * g);
            SnapKind = "grid";
            InvalidateVisual();
        } else { _snap = null; SnapKind = null; InvalidateVisual(); }
        CursorMoved?.Invoke(_snap ?? Constrain(CursorWorld));
        // Pan shifts the view origin by the pointer's move in world units; Y is added because
        // screen Y runs down.
        if (_panFrom is { } f) { _left -= (p.X - f.X) / _scale; _top += (p.Y - f.Y) / _scale; _panFrom = p; InvalidateVisual(); }
        else if (_boxFrom != null) {
            _boxTo = p;
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) {
        base.OnPointerReleased(e);
        var p = e.GetPosition(this);
        // Ending a pan does nothing else, so a right or middle drag never selects.
        if (_panFrom != null) { _panFrom = null; return; }
        if (_grip is { } g0) {                       // a grab that moved becomes one undoable edit
            var to = _gripTo ?? g0;
            _grip = null; _gripTo = null; _snap = null; SnapKind = null;
            if (Vec.Dist(g0, to) > 1e-9) GripMoved?.Invoke(g0, to);
            InvalidateVisual(); return;
        }
        if (Doc == null) return;
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift), ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        if (_boxFrom is { } bf && Tool != "" && BoxSelectMode) {      // a network is chosen by a box like anything else
            _boxFrom = null; _boxTo = null;
            // A movement of 4 px or less (Manhattan) counts as a click and becomes a point pick,
            // not a box.
            if (Math.Abs(bf.X - p.X) + Math.Abs(bf.Y - p.Y) <= 4) { InvalidateVisual(); if (_pressAt != null) { _pressAt = null; PointPicked?.Invoke(W(p)); } return; }
            _pressAt = null;
            SegBox?.Invoke(W(bf), W(p), p.X < bf.X);
            InvalidateVisual(); return;
        }
        // A near-still press drops the box, so it is handled below as a click.
        if (_boxFrom is { } f && Math.Abs(f.X - p.X) + Math.Abs(f.Y - p.Y) <= 4) { _boxFrom = null; _boxTo = null; }   // a click meant to pick, not a nudge
        if (_boxFrom is { } fr) {
            var r = new Rect(fr, p).Normalize();
            // Window mode needs every end inside; crossing also takes anything with an end inside
            // or an edge passing through.
            bool crossing = p.X < fr.X;                 // drag left to right: everything wholly inside; right to left: anything touched
            var corners = new[] { (r.TopLeft, r.TopRight), (r.TopRight, r.BottomRight), (r.BottomRight, r.BottomLeft), (r.BottomLeft, r.TopLeft) };
            // does the screen segment [u,v] cross any edge of the box?  catches a line that passes
            // through the box with both its ends outside.
            bool Crosses(Point u, Point v) => corners.Any(s =>
                Cross(u, v, s.Item1) * Cross(u, v, s.Item2) < 0 &&
                Cross(s.Item1, s.Item2, u) * Cross(s.Item1, s.Item2, v) < 0);
            static double Cross(Point o, Point u, Point v) => (u.X - o.X) * (v.Y - o.Y) - (u.Y - o.Y) * (v.X - o.X);
            if (MembraneMode) {
                if (!shift) SelectedJoints.Clear();
                foreach (var (k, A, B) in Doc.InternalEdges()) {
                    var u = S(Doc.Net.V[A]); var v = S(Doc.Net.V[B]);
                    if (crossing ? r.Contains(u) || r.Contains(v) || Crosses(u, v) : r.Contains(u) && r.Contains(v)) SelectedJoints.Add(k);
                }
                _boxFrom = null; _boxTo = null; _pressAt = null; InvalidateVisual(); SelectionChanged?.Invoke(); return;
            }
            if (BoundaryMode) {
                if (!shift) SelectedEdges.Clear();
                foreach (var (k, A, B) in Doc.BoundaryEdges()) {
                    var u = S(Doc.Net.V[A]); var v = S(Doc.Net.V[B]);
                    if (crossing ? r.Contains(u) || r.Contains(v) || Crosses(u, v) : r.Contains(u) && r.Contains(v)) SelectedEdges.Add(k);
                }
                _boxFrom = null; _boxTo = null; _pressAt = null; InvalidateVisual(); SelectionChanged?.Invoke(); return;
            }
            if (!shift) { Selected.Clear(); SelectedSegs.Clear(); }
            for (int i = 0; i < Doc.Count; i++) {
                var loop = Doc.Net.Regions[i].Outer;                       // the face is the outer boundary
                bool inside = crossing
                    ? Enumerable.Range(0, loop.Count).Any(k => {
                          var u = S(Doc.Net.V[loop[k]]); var v = S(Doc.Net.V[loop[(k + 1) % loop.Count]]);
                          return r.Contains(u) || r.Contains(v) || Crosses(u, v);
                      })
                      || Doc.HitTest(W(r.Center)) == i
                    : loop.All(v => r.Contains(S(Doc.Net.V[v])));
                if (inside) Selected.Add(i);
            }
            SegBox?.Invoke(W(fr), W(p), p.X < fr.X);
            _boxFrom = null; _boxTo = null; _pressAt = null; InvalidateVisual();
            SelectionChanged?.Invoke();
            return;
        }

        // A press that moved more than 4 px is neither a click nor a box here, so nothing happens.
        if (_pressAt is not { } q || Math.Abs(q.X - p.X) + Math.Abs(q.Y - p.Y) > 4) { _pressAt = null; return; }
        _pressAt = null;
        // Picks honour the snap and constraint unless PickMode asks for the raw pointer.
        if (Tool != "") { if (PointPicked is { } ap) ap(PickMode ? W(p) : _snap ?? Constrain(W(p))); return; }

        if (MembraneMode) {
            long? best = null; double bd = 8;                        // px, from the joint edge to the click
            foreach (var (k, A, B) in Doc.InternalEdges()) {
                double dd = DistToSeg(p, S(Doc.Net.V[A]), S(Doc.Net.V[B]));
                if (dd < bd) { bd = dd; best = k; }
            }
            if (!shift) SelectedJoints.Clear();
            // The run of joints up to a 30° corner is selected as one.
            if (best is { } bk) foreach (long k in Doc.InternalRun(bk)) SelectedJoints.Add(k);   // a straight run reads as one joint
            InvalidateVisual(); SelectionChanged?.Invoke(); return;
        }
        if (BoundaryMode) {
            long? hit = null; double bd = 8;
            foreach (var (k, A, B) in Doc.BoundaryEdges()) {
                var pa = S(Doc.Net.V[A]); var pb = S(Doc.Net.V[B]);
                double dd = DistToSeg(p, pa, pb);     // called a lot: inline, no closure
                if (dd < bd) { bd = dd; hit = k; }
            }
            // Shift+click from a selected anchor adds every edge between the anchor and this one;
            // Ctrl+click adds this edge's straight run; a bare click replaces the selection with it.
            bool to = shift && _edgeAnchor is { } anchor && SelectedEdges.Contains(anchor) && hit != null;
            if (!shift && !ctrl) SelectedEdges.Clear();
            if (hit is { } h) {
                var run = to ? Doc.BoundaryPath(_edgeAnchor.Value, h).Concat(Doc.BoundaryRun(h)) : Doc.BoundaryRun(h);
                foreach (long k in run) SelectedEdges.Add(k);
                _edgeAnchor = h;                                // the next shift extends from here
            }
            InvalidateVisual(); SelectionChanged?.Invoke(); return;
        }

        var face = Doc.HitTest(W(p));
        if (Bucket && face != null) { RegionClicked?.Invoke(face.Value); return; }   // bucket tool: click a face to delete/restore it

        if (!Bucket) {                                     // pick the source segment nearest the click
            var world = W(p);
            // Six pixels at the current zoom, in mm, so segment picking feels the same at any
            // zoom.
            Seg nearest = null; double best = 6 / _scale;      // threshold in mm at the current zoom
            foreach (var sg in Doc.SourceSegments()) {
                double d = Geom.Dist(sg, world);
                if (d < best) { best = d; nearest = sg; }
            }
            if (nearest is Seg hit) {
                if (!shift) { SelectedSegs.Clear(); Selected.Clear(); }
                // Toggle: clicking a selected segment removes it.
                if (!SelectedSegs.Remove(hit)) SelectedSegs.Add(hit);
                InvalidateVisual(); SelectionChanged?.Invoke(); return;
            }
            if (!shift) SelectedSegs.Clear();
        }

        if (!shift) Selected.Clear();
        if (face is int tap) {
            var group = Doc.Group(tap).ToList();   // the face and its group, toggled as one
            // The whole group follows the clicked face's state, so a group with mixed state
            // becomes wholly one.
            bool was = Selected.Contains(tap);
            foreach (int g in group) {
                if (was) Selected.Remove(g); else Selected.Add(g);
            }
        }
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    // Distance from p to the screen segment [a,b], in pixels.
    static double DistToSeg(Point p, Point a, Point b) {
        double dx = b.X - a.X, dy = b.Y - a.Y, d2 = dx * dx + dy * dy;
        // Clamping t to 0..1 measures to the nearer end beyond the segment. A zero-length segment
        // measures to a.
        double t = d2 > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / d2, 0, 1) : 0;
        double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e) {
        base.OnPointerWheelChanged(e);
        var p = e.GetPosition(this);
        var world = W(p);
        // Each notch changes scale by a factor of 1.2, so one notch in and one out leave it as it
        // was.
        _scale *= e.Delta.Y > 0 ? 1.2 : 1 / 1.2;
        // Zoom about the pointer: the world point under it is put back at the same screen pixel
        // after the scale changes.
        _left = world.X - p.X / _scale; _top = world.Y + p.Y / _scale;
        InvalidateVisual();
    }
}
