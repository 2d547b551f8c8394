/*
 * Renders a thermal model's polygons, solved mesh and boundary segments, plus derived mould and
 * hour data, into PNG byte arrays with SkiaSharp. Each public image method builds a View that maps
 * model units to pixels with y flipped. Most then hand a drawing callback to Png, which
 * supersamples by Ss and encodes. FloodView instead rasterises mesh triangles into its own bitmap
 * at the supersampled size and draws vector overlays on top. Shared helpers fan mesh elements into
 * triangles, trace isolines by linear interpolation along triangle edges, and pick colours from
 * stop or band tables.
 */
using System.Globalization;
using SkiaSharp;
using ThermReport.Core.Thm;

namespace ThermReport.Core.Report;

/// <summary>
/// Renders model geometry and simulation results as PNG images for the reports.
/// </summary>
public static class Render
{
    /// <summary>
    /// Axis-aligned rectangle in model units, X0/Y0 the minimum corner and X1/Y1 the maximum;
    /// callers divide by its spans, so they rely on X1 &gt; X0 and Y1 &gt; Y0.
    /// </summary>
    public readonly record struct Box(double X0, double Y0, double X1, double Y1);

    /// <summary>Pixel transform for a drawing surface (mm to px, y flipped, uniform scale).</summary>
    private sealed class View
    {
        /// <summary>
        /// X0 and Y1 are the model coordinates that land on pixel (0,0), the top-left corner; S is
        /// pixels per model unit.
        /// </summary>
        public readonly double X0, Y1, S;
        public readonly float W, H;
        /// <summary>
        /// Scale comes from the width alone, so the height follows the model's aspect: a 0–500 by
        /// 0–200 box at 900 px gives S = 1.8 and H = 360.
        /// </summary>
        public View(double x0, double y0, double x1, double y1, double widthPx)
        {
            X0 = x0; Y1 = y1; S = widthPx / (x1 - x0);
            W = (float)widthPx;
            H = (float)((y1 - y0) * S);
        }
        /// <summary>
        /// Y is measured down from Y1, so a larger model y appears higher in the image; in the
        /// example above, model (500, 0) maps to pixel (900, 360).
        /// </summary>
        public SKPoint P(double x, double y) => new((float)((x - X0) * S), (float)((Y1 - y) * S));
        /// <summary>
        /// Builds a closed path through the points in order; the first point is read
        /// unconditionally, so pts must not be empty.
        /// </summary>
        public SKPath Path(IReadOnlyList<Pt> pts)
        {
            var p = new SKPath();
            p.MoveTo(P(pts[0].X, pts[0].Y));
            for (int i = 1; i < pts.Count; i++) p.LineTo(P(pts[i].X, pts[i].Y));
            p.Close();
            return p;
        }
    }

    /// <summary>
    /// Bounding box over every polygon vertex; with no vertices at all the Min call throws instead
    /// of returning a box.
    /// </summary>
    public static Box BBox(ThmModel m)
    {
        var pts = m.Polygons.SelectMany(p => p.Points).ToList();
        return new Box(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));
    }

    /// <summary>
    /// Shoelace formula: the wrapped index closes the ring, and the absolute value makes clockwise
    /// and counter-clockwise rings compare alike. The unit square (0,0),(1,0),(1,1),(0,1) gives
    /// terms 0+1+1+0 = 2, so area 1.
    /// </summary>
    private static double Area(IReadOnlyList<Pt> pts)
    {
        double a = 0;
        for (int i = 0; i < pts.Count; i++)
            a += pts[i].X * pts[(i + 1) % pts.Count].Y - pts[(i + 1) % pts.Count].X * pts[i].Y;
        return Math.Abs(a / 2);
    }

    /// <summary>The construction rectangle: the padded bounding box of all polygons but the largest
    /// (the background). Returns null when there are fewer than two polygons or the background is not
    /// far wider than the rest, which tells the view to show the whole model instead.</summary>
    public static Box? ConstructionBox(ThmModel m, double pad = 0.6)
    {
        // With a single polygon there is no remainder to bound, so the caller falls back to the
        // whole model.
        if (m.Polygons.Count < 2) return null;
        // Chosen by area, not width; on equal areas MaxBy keeps the first polygon.
        var big = m.Polygons.MaxBy(p => Area(p.Points))!;
        // The != compares against the chosen instance, so only that one polygon is left out of the
        // bounds.
        var rest = m.Polygons.Where(p => p != big).SelectMany(p => p.Points).ToList();
        double x0 = rest.Min(p => p.X), y0 = rest.Min(p => p.Y), x1 = rest.Max(p => p.X), y1 = rest.Max(p => p.Y);
        // A largest polygon less than three times as wide as the rest is part of the construction.
        if (big.Points.Max(p => p.X) - big.Points.Min(p => p.X) < 3 * (x1 - x0))
            return null;
        // Padding is a fraction of the longer side of the remainder: a 300 by 100 construction
        // with pad 0.6 grows by 180 on every side, to 660 by 460.
        double pad2 = Math.Max(x1 - x0, y1 - y0) * pad;
        return new Box(x0 - pad2, y0 - pad2, x1 + pad2, y1 + pad2);
    }

    /// <summary>
    /// Yields one triple per triangle, each corner carrying its position and node temperature, by
    /// splitting every element into a fan around its first sorted vertex.
    /// </summary>
    private static IEnumerable<((double x, double y, double t) A, (double x, double y, double t) B, (double x, double y, double t) C)>
        Triangles(Mesh mesh)
    {
        foreach (var e in mesh.Elements)
        {
            // Node ids with no coordinate entry are dropped, so an element with fewer than three
            // known nodes yields nothing.
            var pts = e.Where(mesh.Nodes.ContainsKey).Select(n => mesh.Nodes[n]).ToList();
            if (pts.Count < 3) continue;
            double cx = pts.Average(p => p.X), cy = pts.Average(p => p.Y);
            // Sorting by angle around the centroid puts the nodes in ring order; for convex
            // elements the fan then covers the element without overlap, and a quad becomes two
            // triangles sharing pts[0] and pts[2].
            pts.Sort((a, b) => Math.Atan2(a.Y - cy, a.X - cx).CompareTo(Math.Atan2(b.Y - cy, b.X - cx)));
            for (int i = 1; i < pts.Count - 1; i++) yield return (pts[0], pts[i], pts[i + 1]);   // fan (handles quads)
        }
    }

    /// <summary>Segments where level <paramref name="level"/> crosses the triangles.</summary>
    private static List<((double, double), (double, double))> Isoline<T>(
        List<T> tris, double level,
        Func<T, ((double x, double y, double t) A, (double x, double y, double t) B, (double x, double y, double t) C)> get)
    {
        // Each triangle contributes at most one segment, joining the points where the level
        // crosses two of its edges.
        var segs = new List<((double, double), (double, double))>();
        foreach (var tri in tris)
        {
            var p = get(tri);
            var a = p.Item1; var b = p.Item2; var c = p.Item3;
            var hits = new List<(double, double)>(3);
            foreach (var (l, r) in new[] { (a, b), (b, c), (c, a) })
            {
                double da = l.t - level, db = r.t - level;
                // A node exactly at the level counts as not below, so the signs of da and db
                // differ here and da - db is never zero.
                if ((da < 0) != (db < 0))
                {
                    // Fraction along the edge where the level is met: l.t = 10, r.t = 14 and level
                    // 11 give da = -1, db = 3, t = 0.25.
                    double t = da / (da - db);
                    hits.Add((l.x + t * (r.x - l.x), l.y + t * (r.y - l.y)));
                }
            }
            // Sign changes around a closed three-edge loop number zero or two, so every crossed
            // triangle produces exactly one segment.
            if (hits.Count == 2) segs.Add((hits[0], hits[1]));
        }
        return segs;
    }

    /// <summary>
    /// Extremes over all nodes, including any no element uses; an empty node set makes Min throw.
    /// </summary>
    private static (double lo, double hi) TempRange(Mesh mesh) =>
        (mesh.Nodes.Values.Min(n => n.T), mesh.Nodes.Values.Max(n => n.T));

    /// <summary>WUFI-style 3D/flood-plot surface (blue → red → light red), as 0–255 RGB.</summary>
    public static SKColor FloodColour(double t, double lo, double hi)
    {
        // Stops map a normalised position to RGB; between neighbouring stops each channel is
        // interpolated linearly and rounded.
        var stops = new (double v, int r, int g, int b)[]
        {
            (0.00, 60, 0, 80), (0.12, 150, 0, 200), (0.28, 0, 0, 255), (0.42, 0, 200, 255),
            (0.55, 0, 200, 0), (0.68, 255, 255, 0), (0.82, 255, 0, 0), (1.00, 255, 230, 230)
        };
        // A flat range maps to the first stop, and values outside lo..hi are clamped. For example
        // t = 15, lo = 10, hi = 20 gives f = 0.5, between stops 0.42 and 0.55 with u ≈ 0.615, so
        // the colour is (0, 200, 98).
        double f = hi == lo ? 0 : Math.Clamp((t - lo) / (hi - lo), 0, 1);
        for (int i = 0; i < stops.Length - 1; i++)
        {
            var (v0, r0, g0, b0) = stops[i];
            var (v1, r1, g1, b1) = stops[i + 1];
            // After clamping, f is at most the last stop, so a number always returns in this loop.
            if (f <= v1)
            {
                double u = (f - v0) / (v1 - v0);
                return new SKColor((byte)Math.Round(r0 + u * (r1 - r0)), (byte)Math.Round(g0 + u * (g1 - g0)),
                    (byte)Math.Round(b0 + u * (b1 - b0)));
            }
        }
        // Reached only when f is NaN, because every comparison with NaN is false.
        return new SKColor(255, 230, 230);
    }

    private static SKPaint Stroke(SKColor c, float w) =>
        new() { Color = c, StrokeWidth = w, IsStroke = true, IsAntialias = true };

    private static SKPaint Fill(SKColor c) => new() { Color = c, IsAntialias = true, Style = SKPaintStyle.Fill };

    /// <summary>Font used for all labels.</summary>
    private static SKTypeface Face => Fonts.Skia;

    /// <summary>
    /// Draws one label, optionally rotated about its anchor and optionally over a white stroked
    /// copy of itself. Save and Restore keep the rotation from affecting later drawing.
    /// </summary>
    private static void Text(SKCanvas cv, string s, float x, float y, float size, SKColor colour,
        SKTextAlign align = SKTextAlign.Center, bool halo = true, float rotateDeg = 0)
    {
        using var f = new SKFont(Face, size);
        cv.Save();
        if (rotateDeg != 0) cv.RotateDegrees(rotateDeg, x, y);
        if (halo)   // white outline so readings stay legible over hatched constructions
            using (var h = new SKPaint { Color = SKColors.White, IsStroke = true, StrokeWidth = 3,
                IsAntialias = true, StrokeJoin = SKStrokeJoin.Round })
                cv.DrawText(s, x, y, align, f, h);
        using var p = Fill(colour);
        cv.DrawText(s, x, y, align, f, p);
        cv.Restore();
    }

    /// <summary>
    /// Every pixel size passed around this class is in 1x units; Png and FloodView multiply the
    /// bitmap size by this factor and scale the canvas to match.
    /// </summary>
    public const float Ss = 2.5f;   // Super-sampling factor of every raster

    /// <summary>
    /// Bitmap sides are rounded and kept at least 1 pixel. After Scale, the callback draws in 1x
    /// units, so a 900 by 360 request yields a 2250 by 900 PNG.
    /// </summary>
    private static byte[] Png(float w, float h, Action<SKCanvas> draw)
    {
        int pw = Math.Max(1, (int)Math.Round(w * Ss)), ph = Math.Max(1, (int)Math.Round(h * Ss));
        using var surface = SKSurface.Create(new SKImageInfo(pw, ph, SKColorType.Rgba8888, SKAlphaType.Premul));
        var cv = surface.Canvas;
        cv.Clear(SKColors.White);
        cv.Scale(Ss);
        draw(cv);
        using var img = surface.Snapshot();
        using var data = img.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    /// <summary>
    /// A tag's colour is picked by the tag's position in ordinal-sorted order, cycling after five.
    /// Overview and TagLegend sort the same way, so the legend matches the drawing.
    /// </summary>
    public static readonly SKColor[] TagColours =
    {
        SKColor.Parse("#D00000"), SKColor.Parse("#0050C8"), SKColor.Parse("#7A3E00"),
        SKColor.Parse("#008A3A"), SKColor.Parse("#8A2BE2")
    };

    /// <summary>
    /// Grouping by name keeps duplicate material names from making ToDictionary throw. The first
    /// entry's colour is used, and an unparsable colour falls back to light grey.
    /// </summary>
    private static Dictionary<string, SKColor> MaterialColours(ThmModel m) =>
        m.Materials.GroupBy(x => x.Name).ToDictionary(g => g.Key,
            g => SKColor.TryParse(g.First().Colour, out var c) ? c : SKColors.LightGray);

    /// <summary>
    /// Fills each polygon in its material tint. Without traced outlines, each polygon is then
    /// stroked in black. With traced outlines, each polygon gets a thin edge in its own tint, and
    /// the traced segments are drawn in black after all polygons so they lie above every fill.
    /// </summary>
    private static void Polygons(SKCanvas cv, ThmModel m, View v, float stroke, bool fill = true)
    {
        var mat = MaterialColours(m);
        using var outline = Stroke(SKColors.Black, stroke);
        foreach (var poly in m.Polygons)
        {
            // Polygons with fewer than two points are skipped.
            if (poly.Points.Count < 2) continue;
            using var path = v.Path(poly.Points);
            if (fill)
            {
                var c = mat.TryGetValue(poly.Material, out var fc) ? fc : SKColors.LightGray;
                using var fp = Fill(c);
                cv.DrawPath(path, fp);
                if (m.Outlines != null)          // traced outlines follow: edge in the tint colour
                {
                    using (var tint = Stroke(c, 0.6f))
                        cv.DrawPath(path, tint);
                }
            }
            if (m.Outlines == null)              // no traced outlines: black polygon outlines
                cv.DrawPath(path, outline);
        }
        if (m.Outlines != null)                  // solid outlines traced from the model geometry
            foreach (var (a, b) in m.Outlines)
                cv.DrawLine(v.P(a.X, a.Y), v.P(b.X, b.Y), outline);
    }

    /// <summary>
    /// Even-odd ray cast towards +x. The half-open y test excludes horizontal edges, so the
    /// division never sees b.Y equal to a.Y. Points lying exactly on an edge may fall either way.
    /// </summary>
    private static bool Inside(Pt p, IReadOnlyList<Pt> poly)
    {
        bool inside = false;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % poly.Count];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
        }
        return inside;
    }

    /// <summary>Linear dimension: extension lines to the measured edge, a dimension line with
    /// oblique-stroke ends offset <see cref="DimLine.OffsetPx"/> outside the construction (on the side
    /// away from the material), the measured length centred above it in the dimension's colour.</summary>
    private static void Dimension(SKCanvas cv, ThmModel m, View v, DimLine d)
    {
        double dx = d.B.X - d.A.X, dy = d.B.Y - d.A.Y;
        // A zero-length dimension uses len 1 to avoid dividing by zero, which leaves a zero
        // normal.
        double len = Math.Sqrt(dx * dx + dy * dy); if (len == 0) len = 1;
        double px = -dy / len, py = dx / len;      // unit normal, both sides equal
        // The probe sits two model units from the edge midpoint along the normal. If it falls
        // inside any polygon, the normal is flipped, so the dimension is drawn on the side facing
        // away from material.
        var probe = new Pt((d.A.X + d.B.X) / 2 + px * 2, (d.A.Y + d.B.Y) / 2 + py * 2);
        if (m.Polygons.Any(p2 => Inside(probe, p2.Points))) { px = -px; py = -py; }

        var a = v.P(d.A.X, d.A.Y);           // on the measured edge line
        var b = v.P(d.B.X, d.B.Y);
        // Negating y turns the model-space normal into screen space, where y grows downward.
        float nx = (float)px, ny = (float)(-py);   // pixel y is flipped
        float off = d.OffsetPx;
        var oa = new SKPoint(a.X + nx * off, a.Y + ny * off);     // dimension-line ends
        var ob = new SKPoint(b.X + nx * off, b.Y + ny * off);

        using var line = Stroke(d.Colour, 0.9f);
        // Extension lines start 4 px off the measured edge and run 5 px past the dimension line.
        cv.DrawLine(a.X + nx * 4, a.Y + ny * 4, oa.X + nx * 5, oa.Y + ny * 5, line);   // extension
        cv.DrawLine(b.X + nx * 4, b.Y + ny * 4, ob.X + nx * 5, ob.Y + ny * 5, line);
        cv.DrawLine(oa, ob, line);                                                      // dimension line
        float ux = ob.X - oa.X, uy = ob.Y - oa.Y, ulen = MathF.Sqrt(ux * ux + uy * uy);
        if (ulen == 0) ulen = 1;
        ux /= ulen; uy /= ulen;
        // With u and n perpendicular unit vectors, (u - n) has length √2. Scaling by 0.7071 and 6
        // gives a diagonal tick of half-length 6 px, slanted between the line direction and the
        // inward side.
        float s = (ux - nx) * 0.7071f * 6, t = (uy - ny) * 0.7071f * 6;   // oblique stroke, dim unit dir 45deg
        using var tick = Stroke(d.Colour, 1.8f);
        foreach (var e in new[] { oa, ob })
            cv.DrawLine(e.X - s, e.Y - t, e.X + s, e.Y + t, tick);
        float ang = MathF.Atan2(uy, ux) * 180f / MathF.PI;
        // Angles beyond ±90° are turned half a revolution, so the text never reads upside down.
        if (ang > 90 || ang < -90) ang += 180;
        // The text centre sits 9 px beyond the dimension line along the outward normal; the +4
        // below lowers the baseline so the glyphs sit around that point.
        float tx = (oa.X + ob.X) / 2 + nx * 9, ty = (oa.Y + ob.Y) / 2 + ny * 9;
        Text(cv, d.Text, tx, ty + 4, 12, d.Colour, SKTextAlign.Center, rotateDeg: ang);
    }

    /// <summary>Isotherm spacing: an eighth of the temperature range rounded to 0.5, at least 0.5.</summary>
    private static double Step(double lo, double hi) =>
        Math.Max(0.5, Math.Round((hi - lo) / 8 * 2) / 2);

    /// <summary>
    /// Whole-model overview: tinted material polygons, optional black isotherms labelled with their
    /// temperature, every boundary segment that carries a U-factor tag drawn bold in that tag's colour,
    /// optional dimension lines, and a gravity badge to the right of the drawing.
    /// </summary>
    public static byte[] Overview(ThmModel m, double widthPx = 900, bool isotherms = true,
        double maxHPx = 520, IReadOnlyList<DimLine>? dims = null, Box? viewBox = null)
    {
        // An explicit viewBox replaces the model extent, for example the padded box from
        // ConstructionBox.
        var bb = viewBox ?? BBox(m);
        double x0 = bb.X0, y0 = bb.Y0, x1 = bb.X1, y1 = bb.Y1;
        double fullW = widthPx;
        bool hasDims = dims != null && dims.Count > 0;
        // Narrows the width so the height at this scale stays within maxHPx: a 1000 by 800 box at
        // 900 px would be 720 px tall, so the width becomes 520 × 1000 / 800 = 650.
        if ((y1 - y0) / (x1 - x0) * widthPx > maxHPx) widthPx = maxHPx * (x1 - x0) / (y1 - y0);
        // Dimension lines lie outside the construction, so with dimensions the view reserves a pixel
        // margin on every side, converted to model units by the fit ratio.
        double ipad = (x1 - x0) * (hasDims ? 0.14 : 0.03), vpad = (y1 - y0) * (hasDims ? 0.08 : 0);
        if (hasDims)
        {
            double margin = dims!.Max(dm => dm.OffsetPx);
            double sidePx = Math.Max(130, margin + 70), topPx = Math.Max(45, margin + 34);
            double spanX = x1 - x0, spanY = y1 - y0;
            // fit is the pixels per model unit that leave sidePx at left and right and topPx above
            // and below within fullW by maxHPx. When it is not positive, the fractional pads set
            // above are kept.
            double fit = Math.Min((fullW - 2 * sidePx) / spanX, (maxHPx - 2 * topPx) / spanY);
            if (fit > 0)
            {
                // View adds ipad on all four sides but vpad only above and below, so vpad
                // subtracts the ipad already there. The width is recomputed so View's scale equals
                // fit. At 900 by 520 with 40 px offsets and a 1000 by 300 box, fit = 0.64, ipad ≈
                // 203 and the width stays 900.
                ipad = sidePx / fit; vpad = topPx / fit - ipad;
                widthPx = spanX * fit + 2 * sidePx;
            }
        }
        var v = new View(x0 - ipad, y0 - vpad - ipad, x1 + ipad, y1 + vpad + ipad, widthPx);
        // The image is widened by BadgeW, so the gravity badge lies to the right of the clipped
        // drawing.
        return Png(v.W + BadgeW, v.H, cv =>
        {
            cv.Save();
            cv.ClipRect(new SKRect(0, 0, v.W, v.H));    // dimension offsets push lines past the image
            Polygons(cv, m, v, 0.8f);
            if (isotherms && m.Mesh is { } mesh)
            {
                var tris = Triangles(mesh).ToList();
                var (lo, hi) = TempRange(mesh);
                double step = Step(lo, hi);
                using var iso = Stroke(SKColors.Black, 0.6f);
                // Levels are the multiples of step from the first one at or above lo, up to but
                // excluding hi. For lo = 12.3 and hi = 19.8, the step is round(1.875) / 2 = 1,
                // giving levels 13 to 19.
                for (double lvl = Math.Ceiling(lo / step) * step; lvl < hi; lvl += step)
                {
                    var segs = Isoline<((double x, double y, double t) A, (double x, double y, double t) B, (double x, double y, double t) C)>(
                        tris, lvl, t => t);
                    if (segs.Count == 0) continue;
                    foreach (var (p, q) in segs) cv.DrawLine(v.P(p.Item1, p.Item2), v.P(q.Item1, q.Item2), iso);
                    // The label goes on the middle segment in list order, which follows the mesh
                    // element order rather than the position along the line.
                    var (lp, lq) = segs[segs.Count / 2];
                    var lc = v.P((lp.Item1 + lq.Item1) / 2, (lp.Item2 + lq.Item2) / 2);
                    Text(cv, lvl.ToString("0.0"), lc.X, lc.Y - 2, 11, SKColors.Black);
                }
            }
            var tags = m.BcSegments.Select(s => s.UFactorTag).Where(t => t != "").Distinct().OrderBy(t => t, StringComparer.Ordinal).ToList();
            foreach (var seg in m.BcSegments.Where(s => s.UFactorTag != ""))   // the boundary, by request
            {
                // The index in the sorted distinct tag list picks the colour, the same index
                // TagLegend uses; alpha 217 of 255 lets the geometry show faintly through.
                using var hl = Stroke(TagColours[tags.IndexOf(seg.UFactorTag) % TagColours.Length].WithAlpha(217), 4);
                // Only the first and last points of each segment are joined by a straight line.
                cv.DrawLine(v.P(seg.Points[0].X, seg.Points[0].Y), v.P(seg.Points[^1].X, seg.Points[^1].Y), hl);
            }
            if (dims != null)
                foreach (var d in dims) Dimension(cv, m, v, d);
            // Removing the clip here lets the badge draw into the extra BadgeW strip.
            cv.Restore();
            GravityBadge(cv, v.W, m.GravityDir);
        });
    }

    /// <summary>
    /// Width in 1x pixels of the strip added on the right for the gravity badge.
    /// </summary>
    private const float BadgeW = 50;

    private static void GravityBadge(SKCanvas cv, float w, string g)
    {
        // The badge is centred 25 px past the drawing edge, the middle of the 50 px strip, and 8
        // px below the top.
        float r = 15, cx = w + 25, cy = r + 8;
        var ink = new SKColor(29, 37, 48);
        using (var fill = Fill(SKColors.White.WithAlpha(230))) cv.DrawCircle(cx, cy, r, fill);
        using var arrow = Stroke(ink, 1.4f);
        cv.DrawCircle(cx, cy, r, arrow);
        if (g == "into")
        {
            cv.DrawCircle(cx, cy, 7, arrow);   // into the page: cross
            cv.DrawLine(cx - 5, cy - 5, cx + 5, cy + 5, arrow);
            cv.DrawLine(cx - 5, cy + 5, cx + 5, cy - 5, arrow);
        }
        else
        {
            // Any value other than "into", "up", "left" or "right" gets a downward arrow.
            var (dx, dy) = g switch { "up" => (0f, -1f), "left" => (-1f, 0f), "right" => (1f, 0f), _ => (0f, 1f) };
            // The arrow head's base corners lie 6 px back from the tip and 4 px to either side
            // along this perpendicular.
            float px = -dy, py = dx;            // perpendicular unit vector for the arrow head
            var tip = new SKPoint(cx + dx * 10, cy + dy * 10);
            cv.DrawLine(cx - dx * 10, cy - dy * 10, tip.X, tip.Y, arrow);
            using var head = new SKPath();
            head.MoveTo(tip);
            head.LineTo(tip.X - dx * 6 + px * 4, tip.Y - dy * 6 + py * 4);
            head.LineTo(tip.X - dx * 6 - px * 4, tip.Y - dy * 6 - py * 4);
            head.Close();
            using var hp = Fill(ink);
            cv.DrawPath(head, hp);
        }
        Text(cv, "gravity", cx, cy + r + 11, 9, ink);
    }

    /// <summary>Colour chips for the U-request letters on the overview, in ordinal tag order.</summary>
    public static List<(SKColor Colour, string Tag)> TagLegend(ThmModel m) =>
        m.BcSegments.Select(s => s.UFactorTag).Where(t => t != "").Distinct().OrderBy(t => t, StringComparer.Ordinal)
            .Select((t, k) => (TagColours[k % TagColours.Length], t)).ToList();

    /// <summary>
    /// Close-up around the marked points: material polygons with isotherms, each labelled at the
    /// segment nearest the marks' centre, and one callout box per mark (the first red at the left,
    /// the others blue at the right) linked to a ring on its point.
    /// </summary>
    public static byte[] MouldView(ThmModel m, IReadOnlyList<Mark> marks, double halfWidthMm = 200,
        double widthPx = 900, double aspect = 0.62)
    {
        // The marks must not be empty, since their Min and Max are taken below.
        var mesh = m.Mesh ?? throw new InvalidDataException("Mould file has no solved mesh");
        var bb = BBox(m);
        double cx = (marks.Min(k => k.X) + marks.Max(k => k.X)) / 2;
        double cy = (marks.Min(k => k.Y) + marks.Max(k => k.Y)) / 2;
        // The half-width is at least halfWidthMm and at least 0.75 of the marks' spread in x, or
        // in y divided by the aspect. The marks then span at most two thirds of the view either
        // way.
        double halfW = Math.Max(halfWidthMm, Math.Max((marks.Max(k => k.X) - marks.Min(k => k.X)) * 0.75,
            (marks.Max(k => k.Y) - marks.Min(k => k.Y)) * 0.75 / aspect));
        // Capped by the model's longer side, so a large spread of marks does not zoom out far
        // beyond the model.
        halfW = Math.Min(halfW, Math.Max(bb.X1 - bb.X0, bb.Y1 - bb.Y0));
        // The height follows the aspect: a 200 mm half-width at 0.62 gives a 124 mm half-height,
        // and a 900 px wide image 558 px tall.
        double halfH = halfW * aspect;
        var v = new View(cx - halfW, cy - halfH, cx + halfW, cy + halfH, widthPx);
        var tris = Triangles(mesh).ToList();
        var (lo, hi) = TempRange(mesh);
        double step = Step(lo, hi);
        return Png(v.W, v.H, cv =>
        {
            cv.Save();
            cv.ClipRect(new SKRect(0, 0, v.W, v.H));
            Polygons(cv, m, v, 1f);
            using var iso = Stroke(SKColors.Black, 0.8f);
            var labels = new List<(SKPoint At, double Level)>();
            for (double lvl = Math.Ceiling(lo / step) * step; lvl < hi; lvl += step)
            {
                var segs = Isoline(tris, lvl, t => t);
                if (segs.Count == 0) continue;
                foreach (var (p, q) in segs) cv.DrawLine(v.P(p.Item1, p.Item2), v.P(q.Item1, q.Item2), iso);
                // Labels each level on the segment whose midpoint has the smallest squared
                // distance to the centre of the marks.
                var (lp, lq) = segs.MinBy(s => Math.Pow((s.Item1.Item1 + s.Item2.Item1) / 2 - cx, 2)
                                             + Math.Pow((s.Item1.Item2 + s.Item2.Item2) / 2 - cy, 2));
                labels.Add((v.P((lp.Item1 + lq.Item1) / 2, (lp.Item2 + lq.Item2) / 2), lvl));
            }
            foreach (var (at, level) in labels)   // labels after all lines, so no isotherm crosses them
                Text(cv, level.ToString("0.0"), at.X, at.Y - 3, 13, SKColors.Black);
            cv.Restore();
            // Callouts are drawn after the clip is removed, and after every isotherm, so they sit
            // on top.
            for (int k = 0; k < marks.Count; k++)
            {
                var mk = marks[k];
                var pt = v.P(mk.X, mk.Y);
                var colour = k == 0 ? SKColor.Parse("#D00000") : SKColor.Parse("#0050C8");
                string[] lines = mk.Label.Split('\n');
                // The box size is estimated, not measured: 7.2 px per character of the longest
                // line plus 9 px, and 17 px per line plus 8 px.
                float boxW = 9 + 7.2f * lines.Max(l => l.Length);
                float boxH = 8 + 17 * lines.Length;
                // The first box goes to the top-left corner; every later mark uses the same
                // top-right position.
                float bx = k == 0 ? 8 : v.W - 8 - boxW, by = 8;
                using var leader = Stroke(colour, 1.5f);
                // The leader runs from the point to the bottom centre of its box; the box is
                // filled afterwards, so it covers the line's end.
                cv.DrawLine(pt.X, pt.Y, bx + boxW / 2, by + boxH, leader);
                using var ring = Stroke(colour, Ss);
                cv.DrawCircle(pt, 6, ring);
                var box = new SKRoundRect(new SKRect(bx, by, bx + boxW, by + boxH), 5);
                using var bg = Fill(SKColors.White);
                cv.DrawRoundRect(box, bg);
                cv.DrawRoundRect(box, leader);
                for (int i = 0; i < lines.Length; i++)
                    Text(cv, lines[i], bx + 8, by + 19 + 17 * i, 13, SKColors.Black, SKTextAlign.Left, false);
            }
        });
    }

    /// <summary>
    /// Indexed by MouldBandIndex; the map, its legend and the scale all take their colours from
    /// here.
    /// </summary>
    private static readonly SKColor[] MouldBands =
    {
        new(46, 158, 79), new(232, 197, 46), new(240, 130, 30), new(198, 40, 40)
    };

    /// <summary>BioClimate-style band index: 0 none/traces, 1 microscopic, 2 colonies, 3 visible.</summary>
    public static int MouldBandIndex(double m) => m <= 1 ? 0 : m <= 2 ? 1 : m <= 3 ? 2 : 3;

    /// <summary>
    /// Maps a mould value to its band colour through MouldBandIndex.
    /// </summary>
    public static SKColor MouldColour(double m) => MouldBands[MouldBandIndex(m)];

    /// <summary>
    /// WUFI-style qualitative mould scale with the value marked on it: four bands, linear over 0–3
    /// with a compressed 3–6 tail.
    /// </summary>
    public static byte[] MouldScale(double m, float widthPx = 640, float heightPx = 64)
    {
        // The bar spans the width less 14 px on each side and is cut into four equal segments, one
        // per band.
        float pad = 14, bar0 = pad, bar1 = widthPx - pad, y = 22, h = 16, seg = (bar1 - bar0) / 4;
        string[] names = { "none / traces", "microscopic", "colonies", "visible mould" };
        return Png(widthPx, heightPx, cv =>
        {
            for (int i = 0; i < 4; i++)
            {
                using var fill = Fill(MouldBands[i]);
                // Inner segment edges are inset 1 px to leave a gap between bands; only the two
                // outer segments get rounded corners.
                var rect = new SKRoundRect(new SKRect(bar0 + i * seg + (i == 0 ? 0 : 1), y, bar0 + (i + 1) * seg - (i == 3 ? 0 : 1), y + h),
                    i == 0 || i == 3 ? 5 : 0);
                cv.DrawRoundRect(rect, fill);
                if (i == 0 || i == 3)                               // square the flat-side corners
                    cv.DrawRect(i == 0 ? new SKRect(bar0 + seg / 2, y, bar0 + seg - 1, y + h)
                        : new SKRect(bar0 + 3 * seg + 1, y, bar0 + 3.5f * seg, y + h), fill);
                Text(cv, names[i], bar0 + (i + 0.5f) * seg, y + h + 15, 11, SKColor.Parse("#3A4250"), halo: false);
            }
            double clamped = Math.Clamp(m, 0, 6);
            // Values 0–3 move one segment per unit, and 3–6 share the last segment: m = 4.5 lands
            // at 3.5 segments from bar0, and anything above 6 stops at the right end.
            float x = clamped <= 3 ? bar0 + (float)(clamped * seg)
                                   : bar0 + 3 * seg + (float)((clamped - 3) / 3 * seg);   // compressed 3-6 tail
            string[] ticks = { "0", "1", "2", "3", "6" };
            for (int i = 0; i <= 4; i++)   // tick labels; one under the value label would draw on top of it
                if (Math.Abs(bar0 + i * seg - Math.Clamp(x, bar0 + 14, bar1 - 14)) > 30)
                    Text(cv, ticks[i], bar0 + i * seg, y - 5, 10, SKColor.Parse("#6B7078"), halo: false);
            using (var knob = Fill(SKColors.White))
                cv.DrawCircle(x, y + h / 2, 8.5f, knob);
            using (var knob = Fill(SKColors.Black))
                cv.DrawCircle(x, y + h / 2, 6.5f, knob);
            // The value label is kept 14 px inside the bar ends so it does not run off the image;
            // the invariant culture always prints a dot as the decimal separator.
            Text(cv, m.ToString("0.00", CultureInfo.InvariantCulture), Math.Clamp(x, bar0 + 14, bar1 - 14), y - 5, 11, SKColors.Black);
        });
    }

    /// <summary>
    /// Continuous mould surface plot: each triangle is filled with the band colour of the highest
    /// mould value at its nodes.
    /// </summary>
    public static byte[] MouldMapView(ThmModel m, IReadOnlyList<(double x, double y)> points,
        IReadOnlyList<int[]> tris, IReadOnlyList<double> nodeMax, (double x, double y)? worst,
        double widthPx = 760, double maxHPx = 560)
    {
        // Applies the same height cap as Overview, narrowing the width when the model is tall.
        var bb = BBox(m);
        if ((bb.Y1 - bb.Y0) / (bb.X1 - bb.X0) * widthPx > maxHPx) widthPx = maxHPx * (bb.X1 - bb.X0) / (bb.Y1 - bb.Y0);
        double pad = (bb.X1 - bb.X0) * 0.03;
        var v = new View(bb.X0 - pad, bb.Y0 - pad, bb.X1 + pad, bb.Y1 + pad, widthPx);
        const float legendH = 40;                 // own band under the image: nothing is drawn over the model
        return Png(v.W, v.H + legendH, cv =>
        {
            Polygons(cv, m, v, 0.8f);
            using (var fill = Fill(SKColors.White.WithAlpha(150)))    // materials still read faintly under it
                foreach (var poly in m.Polygons)
                {
                    using var path = v.Path(poly.Points);
                    cv.DrawPath(path, fill);
                }
            foreach (var tri in tris)
            {
                // mx ends as the highest non-NaN value among the triangle's nodes. A triangle
                // whose nodes are all NaN stays unfilled, so the washed-out materials show through
                // there.
                double mx = double.NaN;
                foreach (int n in tri)
                    if (!double.IsNaN(nodeMax[n])) mx = double.IsNaN(mx) ? nodeMax[n] : Math.Max(mx, nodeMax[n]);
                if (double.IsNaN(mx)) continue;
                using var path = new SKPath();
                // Only the first three indices of each entry are drawn; they index both points and
                // nodeMax.
                path.MoveTo(v.P(points[tri[0]].x, points[tri[0]].y));
                path.LineTo(v.P(points[tri[1]].x, points[tri[1]].y));
                path.LineTo(v.P(points[tri[2]].x, points[tri[2]].y));
                path.Close();
                using (var fill = Fill(MouldColour(mx))) cv.DrawPath(path, fill);
                // Stroking the edge in the fill colour closes the light seams antialiasing would
                // leave between neighbouring triangles.
                using var edge = Stroke(MouldColour(mx), 0.5f);
                cv.DrawPath(path, edge);
            }
            using (var outlines = Stroke(SKColors.Black, 0.8f))   // construction lines over the surface
                if (m.Outlines is { } ol)
                    foreach (var (a, bpt) in ol) cv.DrawLine(v.P(a.X, a.Y), v.P(bpt.X, bpt.Y), outlines);
            // Rings the worst location when one is given.
            if (worst is { } w8)
            {
                using var wp = Stroke(SKColors.Black, Ss);
                cv.DrawCircle(v.P(w8.x, w8.y), 8, wp);
            }
            // The legend is 300 px wide, centred, 8 px below the model area. Unlike MouldScale, it
            // is linear over 0–6, so the 3–6 band takes half its length.
            float lx = v.W / 2 - 150, x1 = v.W / 2 + 150, y = v.H + 8;
            foreach (var (a, bv) in new[] { (0.0, 1.0), (1.0, 2.0), (2.0, 3.0), (3.0, 6.0) })
            {
                using var fill = Fill(MouldColour((a + bv) / 2));
                // Each band is widened by 0.3 px so no gap shows between neighbours.
                cv.DrawRect(new SKRect(lx + (x1 - lx) * (float)(a / 6), y, lx + (x1 - lx) * (float)(bv / 6) + 0.3f, y + 12), fill);
            }
            foreach (var t in new[] { 0, 1, 2, 3, 6 })
                Text(cv, t.ToString(), lx + (x1 - lx) * t / 6, y + 26, 11, SKColors.Black, halo: false);
        });
    }

    /// <summary>Temperature flood plot: every mesh triangle filled pixel by pixel with the
    /// interpolated temperature colour, material outlines, optional mark circles and the gravity badge on top.</summary>
    public static byte[] FloodView(ThmModel m, double widthPx = 760, IReadOnlyList<Mark>? marks = null,
        Box? viewBox = null, double maxHPx = 600)
    {
        var mesh = m.Mesh ?? throw new InvalidDataException("No solved mesh");
        double x0, y0, x1, y1;
        var bb = viewBox ?? BBox(m);
        x0 = bb.X0; y0 = bb.Y0; x1 = bb.X1; y1 = bb.Y1;
        // Applies the same height cap as Overview, so tall models do not exceed maxHPx.
        if ((y1 - y0) / (x1 - x0) * widthPx > maxHPx) widthPx = maxHPx * (x1 - x0) / (y1 - y0);  // long artefacts fit the page
        var v = new View(x0, y0, x1, y1, widthPx);
        var (lo, hi) = TempRange(mesh);
        // A 256-entry lookup: entry k holds the colour of lo + (hi - lo) × k / 255, so pixels do
        // not need FloodColour's stop search.
        var ramp = Enumerable.Range(0, 256).Select(k => FloodColour(lo + (hi - lo) * k / 255, lo, hi)).ToArray();
        // A flat field uses span 1 so the index below does not divide by zero; every pixel then
        // gets entry 0.
        double span = hi - lo == 0 ? 1 : hi - lo;
        // Unlike Png, these sizes have no lower bound of one pixel.
        int w = (int)Math.Round(v.W * Ss), h = (int)Math.Round(v.H * Ss);
        using var bitmap = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        bitmap.Erase(SKColors.White);
        var pixels = bitmap.GetPixelSpan();
        foreach (var (a, b, c) in Triangles(mesh))
        {
            var pa = v.P(a.x, a.y); var pb = v.P(b.x, b.y); var pc = v.P(c.x, c.y);
            // Corners move into supersampled pixel coordinates, matching the bitmap.
            double ax = pa.X * Ss, ay = pa.Y * Ss, bx = pb.X * Ss, by = pb.Y * Ss, cx = pc.X * Ss, cy = pc.Y * Ss;
            // det is twice the signed area in pixels; near-zero triangles are skipped, since the
            // weights below divide by it.
            double det = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
            if (Math.Abs(det) < 1e-12) continue;
            // The triangle's pixel bounding box, clamped to the bitmap, limits the per-pixel test.
            int y0i = Math.Max(0, (int)Math.Min(ay, Math.Min(by, cy))), y1i = Math.Min(h - 1, (int)Math.Max(ay, Math.Max(by, cy)));
            int x0i = Math.Max(0, (int)Math.Min(ax, Math.Min(bx, cx))), x1i = Math.Min(w - 1, (int)Math.Max(ax, Math.Max(bx, cx)));
            for (int py = y0i; py <= y1i; py++)
                for (int px = x0i; px <= x1i; px++)
                {
                    // Each pixel is sampled at its centre.
                    double fx = px + .5, fy = py + .5;
                    // Barycentric weights l1, l2 and l3 sum to 1, and all are non-negative inside
                    // the triangle.
                    double l1 = ((by - cy) * (fx - cx) + (cx - bx) * (fy - cy)) / det;
                    double l2 = ((cy - ay) * (fx - cx) + (ax - cx) * (fy - cy)) / det;
                    double l3 = 1 - l1 - l2;
                    // The small negative tolerance lets pixels on a shared edge be painted by both
                    // neighbours rather than by neither.
                    if (l1 < -1e-6 || l2 < -1e-6 || l3 < -1e-6) continue;
                    // Temperature is interpolated linearly from the three corner values.
                    double t = l1 * a.t + l2 * b.t + l3 * c.t;
                    // t = lo gives entry 0 and t = hi gives entry 255; the clamp guards rounding
                    // at the ends.
                    var col = ramp[Math.Clamp((int)((t - lo) / span * 255), 0, 255)];
                    // Four bytes per pixel in RGBA order with rows of w pixels; alpha 255 makes
                    // the premultiplied values equal the plain colour.
                    int off = (py * w + px) * 4;
                    pixels[off] = col.Red; pixels[off + 1] = col.Green; pixels[off + 2] = col.Blue; pixels[off + 3] = 255;
                }
        }
        // The surface is wider by the badge strip at supersampled size. The bitmap is drawn before
        // Scale, so it maps one to one onto surface pixels.
        using var surface = SKSurface.Create(new SKImageInfo(w + (int)Math.Round(BadgeW * Ss), h, SKColorType.Rgba8888, SKAlphaType.Premul));
        var cv = surface.Canvas;
        cv.Clear(SKColors.White);
        cv.DrawBitmap(bitmap, 0, 0);
        cv.Scale(Ss);
        Polygons(cv, m, v, 0.8f, fill: false);   // flood colours are semantic; no material tint over them
        if (marks != null)
        {
            using var markPen = Stroke(SKColors.Black, Ss);
            foreach (var mk in marks) cv.DrawCircle(v.P(mk.X, mk.Y), 7, markPen);
        }
        GravityBadge(cv, v.W, m.GravityDir);
        using var img = surface.Snapshot();
        using var data = img.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    /// <summary>Bar chart of hours per 0.1 °C temperature bin from <paramref name="start"/>, ticks every 5 °C.</summary>
    public static byte[] HoursChart(double start, IReadOnlyList<int> hours, float widthPx = 720, float heightPx = 220)
    {
        return Png(widthPx, heightPx, cv =>
        {
            float padL = 44, padR = 10, padT = 10, padB = 30;
            // At least 1, so empty or all-zero data draws flat bars instead of dividing by zero.
            int max = Math.Max(1, hours.Count == 0 ? 1 : hours.Max());
            float plotW = widthPx - padR - padL;
            float barW = plotW / Math.Max(1, hours.Count);
            using var bar = Fill(SKColor.Parse("#3C78B4"));
            for (int i = 0; i < hours.Count; i++)
            {
                // Bar height is proportional to hours over the tallest bin within the plot area.
                float h = (heightPx - padT - padB) * hours[i] / max;
                // Bars stay at least 0.6 px wide, so very long series remain visible.
                cv.DrawRect(padL + i * barW, heightPx - padB - h, Math.Max(barW, .6f), h, bar);
            }
            using var axis = Stroke(SKColors.Black, 1f);
            cv.DrawLine(padL, heightPx - padB, widthPx - padR, heightPx - padB, axis);
            cv.DrawLine(padL, padT, padL, heightPx - padB, axis);
            // Each bin spans 0.1 °C. Ticks fall on multiples of 5 between start and the end of the
            // last bin.
            double end = start + hours.Count * .1;
            for (double t = Math.Ceiling(start / 5) * 5; t <= end; t += 5)
            {
                // The x position counts bins from start: with start = -3.4, the 0 °C tick lies 34
                // bars right of padL.
                float x = padL + (float)((t - start) / .1) * barW;
                cv.DrawLine(x, heightPx - padB, x, heightPx - padB + 4, axis);
                Text(cv, $"{t:0} °C", x, heightPx - padB + 17, 11, SKColors.Black, halo: false);
            }
            Text(cv, $"{max} h", padL - 4, padT + 10, 11, SKColors.Black, SKTextAlign.Right, false);
            Text(cv, "0", padL - 4, heightPx - padB, 11, SKColors.Black, SKTextAlign.Right, false);
        });
    }

    /// <summary>Temperature colour bar for the flood plot, ticks at round values and the extremes at either end.</summary>
    public static byte[] FloodScale(ThmModel m, double widthPx = 460)
    {
        // Requires a solved mesh.
        var (lo, hi) = TempRange(m.Mesh!);
        float w = (float)widthPx, bar0 = 52, bar1 = w - bar0, h = 34;
        return Png(w, h, cv =>
        {
            // The bar is drawn as 120 slices, each coloured at its centre and overlapping the next
            // by 0.3 px.
            for (int i = 0; i < 120; i++)
            {
                using var p = Fill(FloodColour(lo + (hi - lo) * (i + .5) / 120, lo, hi));
                cv.DrawRect(new SKRect(bar0 + (bar1 - bar0) * i / 120, 2, bar0 + (bar1 - bar0) * (i + 1) / 120 + .3f, 16), p);
            }
            using var axis = Stroke(SKColors.Black, 0.8f);
            cv.DrawRect(new SKRect(bar0, 2, bar1, 16), axis);
            // ticks land on nice values with at most ~10 across any range, so neither 0-3 nor 0-75 cram the label row
            double dStep = (new[] { 1.0, 2.0, 2.5, 5.0, 10.0 }).First(s => (hi - lo) / s <= 10);
            // The 1e-9 tolerance keeps a tick exactly at hi despite floating-point accumulation.
            for (double val = Math.Ceiling(lo / dStep) * dStep; val <= hi + 1e-9; val += dStep)
            {
                float x = (float)(bar0 + (bar1 - bar0) * (val - lo) / (hi - lo));
                cv.DrawLine(x, 16, x, 20, axis);
                // Values within 1e-9 of zero are printed as 0, so accumulated steps never show
                // "-0".
                Text(cv, (Math.Abs(val) >= 1e-9 ? val : 0).ToString("0.#"), x, 31, 11, SKColors.Black, halo: false);
            }
            // The extremes are printed just outside the bar ends, right-aligned on the left and
            // left-aligned on the right.
            Text(cv, $"{lo:0.0} °C", bar0 - 5, 13, 11, SKColors.Black, SKTextAlign.Right, false);
            Text(cv, $"{hi:0.0} °C", bar1 + 5, 13, 11, SKColors.Black, SKTextAlign.Left, false);
        });
    }
}
