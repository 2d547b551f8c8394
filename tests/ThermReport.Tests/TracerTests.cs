using SkiaSharp;
using ThermReport.Core.Drawing;
using Xunit;

namespace ThermReport.Tests;

public class TracerTests
{
    // A horizontal line crossed by a vertical one (so both are split at the crossing and must be
    // joined again), and a diagonal on its own; all in one picture's coordinates.
    private static readonly (double X1, double Y1, double X2, double Y2)[] Drawn =
    {
        (20, 50, 380, 50), (200, 20, 200, 280), (40, 100, 180, 260),
    };

    /// <summary>Every drawn line has one traced segment whose ends lie within tol of its ends
    /// (either way round), and nothing else is traced.</summary>
    private static void AssertTraced(IReadOnlyCollection<(double X1, double Y1, double X2, double Y2)> traced, double tol)
    {
        static double D(double ax, double ay, double bx, double by) => Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
        foreach (var d in Drawn)
            Assert.Contains(traced, t =>
                Math.Max(D(t.X1, t.Y1, d.X1, d.Y1), D(t.X2, t.Y2, d.X2, d.Y2)) <= tol ||
                Math.Max(D(t.X1, t.Y1, d.X2, d.Y2), D(t.X2, t.Y2, d.X1, d.Y1)) <= tol);
        Assert.Equal(Drawn.Length, traced.Count);
    }

    [Fact]
    public void PictureLinesTraceToSegments()
    {
        const float stroke = 3;
        using var bmp = new SKBitmap(new SKImageInfo(400, 300, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var c = new SKCanvas(bmp))
        using (var pen = new SKPaint { Color = SKColors.Black, StrokeWidth = stroke, IsAntialias = true, Style = SKPaintStyle.Stroke })
        {
            c.Clear(SKColors.White);
            foreach (var d in Drawn) c.DrawLine((float)d.X1, (float)d.Y1, (float)d.X2, (float)d.Y2, pen);
        }
        var lines = Tracer.Trace(bmp.Bytes, bmp.Width, bmp.Height);
        // Thinning leaves a free end short by about half the stroke's width.
        AssertTraced(lines.Select(l => (l.X1, l.Y1, l.X2, l.Y2)).ToList(), 3 + stroke / 2);
    }

    [Fact]
    public void BlankPictureTracesNothing()
    {
        var white = Enumerable.Repeat((byte)255, 50 * 40 * 4).ToArray();
        Assert.Empty(Tracer.Trace(white, 50, 40));
    }
}
