/*
 * Supplies the bundled Liberation Sans font files to both PdfSharp and SkiaSharp, and draws the
 * annual mould-index and RH chart as PNG bytes. Install registers a global PdfSharp resolver that
 * maps every requested family to one of four embedded faces. The Skia accessors load and cache
 * typefaces on first use. Draw scales a canvas, paints risk bands, axes and year gridlines, then
 * overlays the RH and mould traces and encodes the result.
 */
using PdfSharp.Drawing;

namespace ThermReport.Core.Report;

/// <summary>Bundled OFL fonts (Liberation Sans ≙ Arial) loaded into PDFs as a font resolver.</summary>
public sealed class Fonts : PdfSharp.Fonts.IFontResolver
{
    public const string Family = "Liberation Sans";
    /// <summary>
    /// Guarded by Gate, so concurrent Install calls register the resolver only once and later calls
    /// return at once.
    /// </summary>
    static bool _installed;
    static readonly Dictionary<string, SkiaSharp.SKTypeface> _faces = new();
    static readonly object Gate = new();
    public static void Install()
    {
        lock (Gate)
        {
            if (_installed) return;
            PdfSharp.Fonts.GlobalFontSettings.FontResolver = new Fonts();
            _installed = true;
        }
    }

    /// <summary>
    /// Reads the embedded resource "Fonts.&lt;face&gt;.ttf" into a byte array; a missing resource
    /// throws InvalidOperationException instead of returning null.
    /// </summary>
    public static byte[] Load(string face)
    {
        using var s = typeof(Fonts).Assembly.GetManifestResourceStream("Fonts." + face + ".ttf")
                      ?? throw new InvalidOperationException("Font resource " + face + " missing");
        using var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
    }

    /// <summary>Bundled metric-compatible Arial for the SkiaSharp chart rasteriser.</summary>
    public static SkiaSharp.SKTypeface Skia
    {
        get
        {
            // Lazily loaded on first access without a lock; font data that fails to parse falls
            // back to Skia's default typeface.
            if (_skia == null)
            {
                using var d = SkiaSharp.SKData.CreateCopy(Load("LiberationSans-Regular"));
                _skia = SkiaSharp.SKTypeface.FromData(d) ?? SkiaSharp.SKTypeface.Default;
            }
            return _skia;
        }
    }
    static SkiaSharp.SKTypeface? _skia;

    public static SkiaSharp.SKTypeface SkiaFace(bool bold, bool italic)
    {
        var face = (bold, italic) switch
        {
            (true, true) => "LiberationSans-BoldItalic",
            (true, _) => "LiberationSans-Bold",
            (_, true) => "LiberationSans-Italic",
            _ => "LiberationSans-Regular"
        };
        // Each face is loaded at most once and cached; the lock serialises the check-and-insert,
        // and an unparsable face falls back to the regular Skia typeface.
        lock (_faces)
        {
            if (!_faces.TryGetValue(face, out var tf))
            {
                using var d = SkiaSharp.SKData.CreateCopy(Load(face));
                _faces[face] = tf = SkiaSharp.SKTypeface.FromData(d) ?? Skia;
            }
            return tf;
        }
    }

    /// <summary>
    /// The family name is ignored, so every family resolves to a Liberation Sans face; the face
    /// name returned here is what GetFont later receives.
    /// </summary>
    public PdfSharp.Fonts.FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
        new((bold, italic) switch
        {
            (true, true) => "LiberationSans-BoldItalic",
            (true, _) => "LiberationSans-Bold",
            (_, true) => "LiberationSans-Italic",
            _ => "LiberationSans-Regular"
        });

    public byte[] GetFont(string faceName) => Load(faceName);
}

public static class MoistureChart
{
    /// <summary>Annual mould-index and RH traces for one junction worst interior point —
    /// ASHRAE-style bands at mould indices 1/2/3, red limit at 3.</summary>
    public static byte[] Draw(IReadOnlyList<double> mouldDaily, IReadOnlyList<double> rhDaily,
        double widthPx = 760, double heightPx = 230)
    {
        // Renders at 2.5x density (1900x575 for the default 760x230); the canvas scale keeps later
        // coordinates in logical pixels.
        float scale = 2.5f;
        using var surf = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(
            (int)(widthPx * scale), (int)(heightPx * scale), SkiaSharp.SKColorType.Rgba8888,
            SkiaSharp.SKAlphaType.Premul));
        var cv = surf.Canvas; cv.Clear(SkiaSharp.SKColors.White); cv.Scale(scale);
        // With the default size, the plot spans x 46..714 and y 14..200.
        float l = 46, r = (float)widthPx - 46, t = 14, b = (float)heightPx - 30;
        var f = Fonts.Skia;
        using var fSm = new SkiaSharp.SKFont(f, 10.5f * 1, 1, 0);
        using var axP = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColor.Parse("#5A6672"), StrokeWidth = 0.8f, IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke };
        using var gridP = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColor.Parse("#E3E8EE"), StrokeWidth = 0.6f, IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke };
        using var darkP = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColor.Parse("#1D2530"), IsAntialias = true };
        // Only the mould series sets the day axis, and the RH trace shares that scale; the guards
        // stop an empty or one-day series from dividing by zero.
        int n = System.Math.Max(mouldDaily.Count, 1);
        float dayX(int d) => l + (r - l) * d / System.Math.Max(n - 1, 1);
        // Index 0..6 fills the plot height, so at default size index 3 sits at y = 200 - 186*0.5 =
        // 107. RH is a 0..1 fraction.
        float mouldY(double m) => b - (b - t) * (float)(System.Math.Clamp(m, 0, 6) / 6.0);
        float rhY(double rh) => b - (b - t) * (float)System.Math.Clamp(rh, 0, 1);
        // Bands are painted first so that gridlines and traces draw over them; the top band covers
        // indices 3 to 6.
        using (var bandP = new SkiaSharp.SKPaint { IsAntialias = false })
        {
            bandP.Color = SkiaSharp.SKColor.Parse("#E8F5EA"); cv.DrawRect(l, mouldY(1), r - l, mouldY(0) - mouldY(1), bandP);
            bandP.Color = SkiaSharp.SKColor.Parse("#FFF6CC"); cv.DrawRect(l, mouldY(2), r - l, mouldY(1) - mouldY(2), bandP);
            bandP.Color = SkiaSharp.SKColor.Parse("#FFE2C2"); cv.DrawRect(l, mouldY(3), r - l, mouldY(2) - mouldY(3), bandP);
            bandP.Color = SkiaSharp.SKColor.Parse("#F8D7D5"); cv.DrawRect(l, mouldY(6), r - l, mouldY(3) - mouldY(6), bandP);
        }
        for (int k = 0; k <= 6; k++)
        {
            cv.DrawLine(l, mouldY(k), r, mouldY(k), gridP);
            cv.DrawText(k.ToString(), l - 6, mouldY(k) + 3.5f, SkiaSharp.SKTextAlign.Right, fSm, darkP);
        }
        foreach (var rv in new double[] { 0, .25, .5, .75, 1 })
        {
            cv.DrawLine(r, rhY(rv), r + 3, rhY(rv), axP);
            cv.DrawText($"{rv*100:0} %", r + 6, rhY(rv) + 3.5f, SkiaSharp.SKTextAlign.Left, fSm, darkP);
        }
        // For 1095 days nyears is 3: lines fall at days 0, 365, 730 and 1094 (clamped), and labels
        // at days 182, 547 and 912.
        int nyears = (int)System.Math.Round(n / 365.0);
        for (int y = 0; y <= nyears; y++) { float x = dayX(System.Math.Min(y * 365, n - 1)); cv.DrawLine(x, t, x, b, gridP);
            if (y < nyears) cv.DrawText($"year {y+1}", dayX(System.Math.Min(y * 365 + 182, n - 1)), b + 14, SkiaSharp.SKTextAlign.Center, fSm, darkP); }
        cv.DrawRect(l, t, r - l, b - t, axP);
        // Drawn after the frame so the dashed limit stays visible over the bands.
        using (var limP = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColor.Parse("#C0392B"), StrokeWidth = 1.2f, IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke, PathEffect = SkiaSharp.SKPathEffect.CreateDash(new float[] { 6, 4 }, 0) })
        { cv.DrawLine(l, mouldY(3), r, mouldY(3), limP);
            cv.DrawText("3: ASHRAE 160 / NCC limit", r - 4, mouldY(3) - 4, SkiaSharp.SKTextAlign.Right, fSm, new SkiaSharp.SKPaint { Color = SkiaSharp.SKColor.Parse("#C0392B"), IsAntialias = true }); }
        void line(IReadOnlyList<double> v, Func<double, float> y, SkiaSharp.SKColor c, float w)
        {
            if (v.Count == 0) return; using var p = new SkiaSharp.SKPaint { Color = c, StrokeWidth = w, IsAntialias = true, Style = SkiaSharp.SKPaintStyle.Stroke };
            using var path = new SkiaSharp.SKPath(); path.MoveTo(dayX(0), y(v[0])); for (int d = 1; d < v.Count; d++) path.LineTo(dayX(d), y(v[d])); cv.DrawPath(path, p);
        }
        // RH is drawn first, so the mould trace stays on top where they cross.
        line(rhDaily, rhY, SkiaSharp.SKColor.Parse("#8DB3D9"), 0.7f);
        line(mouldDaily, mouldY, SkiaSharp.SKColor.Parse("#12324A"), 1.8f);
        cv.DrawText("mould index", l + 6, t + 12, SkiaSharp.SKTextAlign.Left, fSm, new SkiaSharp.SKPaint { Color = SkiaSharp.SKColor.Parse("#12324A"), IsAntialias = true });
        cv.DrawText("daily max RH (right axis)", l + 86, t + 12, SkiaSharp.SKTextAlign.Left, fSm, new SkiaSharp.SKPaint { Color = SkiaSharp.SKColor.Parse("#5F8FBF"), IsAntialias = true });
        using var img = surf.Snapshot();
        using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 92);
        return data.ToArray();
    }
}
