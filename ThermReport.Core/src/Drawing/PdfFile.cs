/*
 * Opens a PDF through PDFium and turns its pages into either vector line segments or pixels for
 * the tracer, and those lines into millimetre segments for import. The constructor pins the file's
 * bytes and loads the document once. Each later call loads a page, works on it and closes it
 * inside the shared Native.Sync lock, so calls from every instance are serialized. Lines walks
 * page objects, recursing into forms and composing matrices. TraceCrop renders a window with
 * RenderCrop and maps traced pixels back into the same top-left point space. ToImport clips,
 * converts and removes duplicates, and Dispose closes the document before unpinning the bytes.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using MigraDoc.DocumentObjectModel;
using MigraDoc.Rendering;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace ThermReport.Core.Drawing;

/// <summary>A PDF opened with PDFium — turn it into an underlay the tracer reads (pixels), or into
/// vectors directly (paths). Only ever touched from one thread at a time, which is how the app uses it.</summary>
public sealed class PdfFile : IDisposable
{
    /// <summary>
    /// The whole file held in memory; PDFium reads the document straight from this buffer, so it
    /// must stay alive and unmoved until the document is closed.
    /// </summary>
    private readonly byte[] _bytes;
    /// <summary>
    /// Pins _bytes so the garbage collector cannot move them while PDFium holds their address;
    /// freed on a failed load or in Dispose.
    /// </summary>
    private GCHandle _pin;
    /// <summary>
    /// PDFium document handle; zero once disposed, which is how Dispose knows it has already closed
    /// it.
    /// </summary>
    private nint _doc;

    public string Path { get; }
    public int PageCount { get; }

    public PdfFile(string path)
    {
        Path = path;
        _bytes = File.ReadAllBytes(path);
        Native.Init();
        // Pinning, loading and reading the page count all happen under the lock so no other PDFium
        // call runs in between, including the error query below.
        lock (Native.Sync)
        {
            _pin = GCHandle.Alloc(_bytes, GCHandleType.Pinned);
            _doc = Native.FPDF_LoadMemDocument64(_pin.AddrOfPinnedObject(), (nuint)_bytes.Length, null);
            if (_doc == IntPtr.Zero)
            {
                // On failure nothing will ever call Dispose on a half-built object, so the pin is
                // released here before throwing.
                _pin.Free();
                // The last error is read under the same lock right after the failed load, so it
                // belongs to this load; any code without its own wording gets the generic message.
                var why = Native.FPDF_GetLastError() switch
                {
                    3 => "it isn't a readable PDF",
                    4 => "the PDF is password protected",
                    _ => "PDFium couldn't open it",
                };
                throw new InvalidDataException(why);
            }
            // Read once here; later page indices are passed to PDFium as given.
            PageCount = Native.FPDF_GetPageCount(_doc);
        }
    }

    /// <summary>The page's size, in points.</summary>
    public (double W, double H) PageSize(int page)
    {
        lock (Native.Sync)
        {
            // PDFium returns single-precision sizes, widened to double in the tuple.
            Native.FPDF_GetPageSizeByIndexF(_doc, page, out var s);
            return (s.Width, s.Height);
        }
    }

    /// <summary>Every stroked or filled vector on a page, in PDF points with a top-left origin (the way
    /// FPDF_PageToDevice puts it onto the screen), in path order.</summary>
    public List<Line> Lines(int page)
    {
        // Returned empty when the page can't be loaded, whereas Render and RenderCrop throw in
        // that case.
        var lines = new List<Line>();
        lock (Native.Sync)
        {
            nint p = Native.FPDF_LoadPage(_doc, page);
            if (p == IntPtr.Zero) return lines;
            try
            {
                // PageSize takes Native.Sync again; the lock is re-entrant for the same thread, so
                // this nested call does not block.
                var (w, h) = PageSize(page);
                // page space is y-up; the device maps it y-down, and that map is all walking needs
                Mat toView = UserToView(p, w, h);
                int n = Native.FPDFPage_CountObjects(p);
                // Each top-level object starts from the identity matrix as its parent; Walk
                // composes its own matrix and any form matrices onto it.
                for (int i = 0; i < n; i++) Walk(Native.FPDFPage_GetObject(p, i), Mat.Id, toView, lines, 0);
            }
            finally { Native.FPDF_ClosePage(p); }
        }
        return lines;
    }

    /// <summary>Renders a page to BGRA memory at a given scale.</summary>
    public byte[] Render(int page, double pxPerPt, out int width, out int height)
    {
        var (pw, ph) = PageSize(page);
        // A 612 × 792 pt page at 2 px per point gives 1224 × 1584 pixels; the floor of 1 keeps a
        // tiny page or scale from asking for an empty bitmap.
        width = Math.Max(1, (int)Math.Round(pw * pxPerPt));
        height = Math.Max(1, (int)Math.Round(ph * pxPerPt));
        lock (Native.Sync)
        {
            nint p = Native.FPDF_LoadPage(_doc, page);
            if (p == IntPtr.Zero) throw new InvalidDataException($"page {page + 1} couldn't be read");
            nint bmp = Native.FPDFBitmap_CreateEx(width, height, 4, IntPtr.Zero, 0);
            try
            {
                // The bitmap is filled with opaque white first so areas the page leaves unpainted
                // read as paper rather than whatever the new buffer held.
                Native.FPDFBitmap_FillRect(bmp, 0, 0, width, height, 0xFFFFFFFF);
                Native.FPDF_RenderPageBitmap(bmp, p, 0, 0, width, height, 0, 1);
                // The stride PDFium chose may be wider than width × 4, so rows are copied one by
                // one into a tightly packed array of exactly width × 4 bytes per row.
                int stride = Native.FPDFBitmap_GetStride(bmp);
                var px = new byte[width * height * 4];
                nint buf = Native.FPDFBitmap_GetBuffer(bmp);
                for (int row = 0; row < height; row++)
                    Marshal.Copy(buf + row * stride, px, row * width * 4, width * 4);
                return px;
            }
            finally { Native.FPDFBitmap_Destroy(bmp); Native.FPDF_ClosePage(p); }
        }
    }

    /// <summary>Where <see cref="ImageToPdf"/> keeps the pages it makes of pictures.</summary>
    public static string PicturesDir => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                                  "LANVITOR Junction", "Pictures");

    /// <summary>Put a picture on a page as-is — a page of the picture's own size, one point per pixel —
    /// kept in the app's data folder under a name that carries a hash of the picture.</summary>
    public static string ImageToPdf(string imagePath)
    {
        // The name is derived from the file's bytes, so the same picture always maps to the same
        // PDF and a changed picture to a new one.
        byte[] raw = File.ReadAllBytes(imagePath);
        string dir = PicturesDir;
        Directory.CreateDirectory(dir);
        // Only the first 10 hex characters of the SHA-256 are kept, for example
        // "plan-1A2B3C4D5E.pdf" for plan.png.
        string pdf = System.IO.Path.Combine(dir, System.IO.Path.GetFileNameWithoutExtension(imagePath) + "-"
                                       + Convert.ToHexString(SHA256.HashData(raw)).Substring(0, 10) + ".pdf");
        // An existing file with that name is returned as-is, without decoding the picture again.
        if (File.Exists(pdf)) return pdf;

        using var src = SKBitmap.Decode(raw) ?? throw new InvalidDataException("not a picture this app can read (PNG or JPEG)");
        using var msIn = new MemoryStream();
        // Re-encoding to PNG in memory means any format SkiaSharp can decode reaches PDFsharp in a
        // form it accepts.
        src.Encode(msIn, SKEncodedImageFormat.Png, 100);       // PDFsharp reads PNG/JPEG, whatever the source was
        msIn.Position = 0;
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        // One point per pixel, so a 2000 × 1500 picture becomes a 2000 × 1500 pt page.
        page.Width = XUnit.FromPoint(src.Width);
        page.Height = XUnit.FromPoint(src.Height);
        using (var g = XGraphics.FromPdfPage(page))
        using (var img = XImage.FromStream(msIn))
            g.DrawImage(img, 0, 0, src.Width, src.Height);
        // The graphics and image are disposed by the using block before saving, so the drawing is
        // complete when the document is written.
        doc.Save(pdf);
        return pdf;
    }

    /// <summary>Trace whatever's drawn in a rectangle on a page from a render of that rectangle,
    /// at a size that stays cheap whatever the zoom.</summary>
    public List<Line> TraceCrop(int page, (double X0, double Y0, double X1, double Y1) crop, Tracer.Options? o = null)
    {
        // The corners may come in any order; they are normalised so x0 < x1 and y0 < y1.
        double x0 = Math.Min(crop.X0, crop.X1), x1 = Math.Max(crop.X0, crop.X1);
        double y0 = Math.Min(crop.Y0, crop.Y1), y1 = Math.Max(crop.Y0, crop.Y1);
        // Aims for about 3000 pixels along the longer side, held between 1 and 4 px per point: a
        // 600 pt crop gives 5, clamped to 4 (2400 px); 1500 pt gives 2; 4000 pt gives 0.75, raised
        // to 1.
        double ppt = Math.Clamp(3000 / Math.Max(x1 - x0, y1 - y0), 1, 4);
        byte[] px = RenderCrop(page, new PdfUnderlay(Path, page, x0, y0, x1, y1, 1), ppt,
                                    out int wPx, out int hPx);
        // Tracer output is in crop pixels, so each end is divided by the scale and offset by the
        // crop's corner, which puts it back in the same top-left page points that Lines returns.
        return Tracer.Trace(px, wPx, hPx, o)
            .Select(l => new Line(x0 + l.X1 / ppt, y0 + l.Y1 / ppt,
                                  x0 + l.X2 / ppt, y0 + l.Y2 / ppt, 0, true))
            .ToList();
    }

    /// <summary>Renders a window onto a page, so the tracer only reads what's on screen rather than
    /// the whole page at the same scale.</summary>
    public byte[] RenderCrop(int page, PdfUnderlay u, double pxPerPt, out int width, out int height)
    {
        var (pw, ph) = PageSize(page);
        // Only the window's size sets the bitmap size; a 200 × 100 pt window at 3 px per point
        // gives 600 × 300 pixels.
        width = Math.Max(1, (int)Math.Round((u.X1 - u.X0) * pxPerPt));
        height = Math.Max(1, (int)Math.Round((u.Y1 - u.Y0) * pxPerPt));
        lock (Native.Sync)
        {
            nint p = Native.FPDF_LoadPage(_doc, page);
            if (p == IntPtr.Zero) throw new InvalidDataException($"page {page + 1} couldn't be read");
            nint bmp = Native.FPDFBitmap_CreateEx(width, height, 4, IntPtr.Zero, 0);
            try
            {
                Native.FPDFBitmap_FillRect(bmp, 0, 0, width, height, 0xFFFFFFFF);
                // The page is rendered at its full scaled size but shifted up and left by the
                // window's corner, so only the window lands in the bitmap: with X0 = 100 and 2 px
                // per point the page starts at x = -200.
                Native.FPDF_RenderPageBitmap(bmp, p, -(int)Math.Round(u.X0 * pxPerPt), -(int)Math.Round(u.Y0 * pxPerPt),
                    (int)Math.Round(pw * pxPerPt), (int)Math.Round(ph * pxPerPt), 0, 1);
                int stride = Native.FPDFBitmap_GetStride(bmp);
                var px = new byte[width * height * 4];
                nint buf = Native.FPDFBitmap_GetBuffer(bmp);
                for (int row = 0; row < height; row++)
                    Marshal.Copy(buf + row * stride, px, row * width * 4, width * 4);
                return px;
            }
            finally { Native.FPDFBitmap_Destroy(bmp); Native.FPDF_ClosePage(p); }
        }
    }

    /// <summary>PDF points → millimetres: the lines inside a crop, y flipped so the crop's top left is
    /// the origin, leaving out points, lines drawn twice and, if asked, lines thinner than a given
    /// width on paper.</summary>
    public static DxfImport ToImport(IEnumerable<Line> lines, (double X0, double Y0, double X1, double Y1) crop,
                                     double mmPerPt, double minWidthMm = 0, string source = "PDF")
    {
        // Rounds millimetres to whole thousandths so endpoints that differ only by floating noise
        // compare equal.
        long R(double v) => (long)Math.Round(v * 1000);

        // The ratio is millimetres per point divided by the true 25.4/72 mm per point, so 1:1
        // paper size prints "1", and a 100× enlargement prints "100 : 1".
        var res = new DxfImport { Version = source, Units = $"mm (PDF at {mmPerPt / (25.4 / 72):0.###} : 1)" };
        double Left = Math.Min(crop.X0, crop.X1), Right = Math.Max(crop.X0, crop.X1);
        double Bottom = Math.Min(crop.Y0, crop.Y1), Top = Math.Max(crop.Y0, crop.Y1);
        // A line is kept only if both of its ends are inside the normalised crop, edges included;
        // a line crossing the border is counted as outside and dropped, not clipped.
        bool In(double x, double y) => x >= Left && x <= Right && y >= Bottom && y <= Top;

        // One segment per drawn line, in page order; a line drawn twice is kept once.
        var seen = new HashSet<(long, long, long, long)>();
        int thin = 0, outside = 0, dups = 0;
        foreach (var l in lines)
        {
            if (!In(l.X1, l.Y1) || !In(l.X2, l.Y2)) { outside++; continue; }
            // Only stroked lines are measured; widths are in points, so 0.5 pt is about 0.18 mm
            // and is left out when the minimum is 0.25 mm.
            if (minWidthMm > 0 && l.Stroked && l.WidthPt * 25.4 / 72 < minWidthMm) { thin++; continue; }
            // x is measured from the crop's left edge and y from its larger y edge, each scaled by
            // mmPerPt.
            Vec a = new((l.X1 - Left) * mmPerPt, (Top - l.Y1) * mmPerPt);
            Vec b = new((l.X2 - Left) * mmPerPt, (Top - l.Y2) * mmPerPt);
            if (Vec.Dist(a, b) < 0.001) continue;                           // a point, not a line
            // The key puts the end with the smaller rounded x first (then the smaller y), so a
            // line and the same line drawn backwards share one key.
            var k = R(a.X) < R(b.X) || (R(a.X) == R(b.X) && R(a.Y) <= R(b.Y))
                ? (R(a.X), R(a.Y), R(b.X), R(b.Y))
                : (R(b.X), R(b.Y), R(a.X), R(a.Y));
            if (!seen.Add(k)) { dups++; continue; }                         // traced along two paths
            res.Segments.Add(new Seg(a, b, 0, Layer: "", Part: ""));
        }

        // Only duplicates and thin lines are reported; lines dropped for lying outside the crop
        // and zero-length lines are not.
        if (dups > 0) res.Skip("drawn twice in the PDF");
        if (thin > 0) res.Warnings.Add($"{thin} thin lines left out (under {minWidthMm:0.##} mm on paper).");
        return res;
    }

    public void Dispose()
    {
        // Safe to call more than once: the handle is zeroed and the pin checked, and the document
        // is closed before its buffer is unpinned.
        lock (Native.Sync)
        {
            if (_doc != IntPtr.Zero)
            {
                Native.FPDF_CloseDocument(_doc);
                _doc = IntPtr.Zero;
            }
            if (_pin.IsAllocated) _pin.Free();
        }
    }

#region native
    /// <summary>
    /// End points in top-left view points; WidthPt is the scaled stroke width, 0 for fills and for
    /// lines that came from tracing.
    /// </summary>
    public readonly record struct Line(double X1, double Y1, double X2, double Y2,
                                       double WidthPt, bool Stroked);

    /// <summary>A PDF graphics matrix, mapping a point into the parent's space the way a content
    /// stream's cm operator does.</summary>
    private readonly record struct Mat(double A, double B, double C, double D, double E, double F)
    {
        public static readonly Mat Id = new(1, 0, 0, 1, 0, 0);
        /// <summary>
        /// Row-vector form, as in PDF: x' = A·x + C·y + E and y' = B·x + D·y + F.
        /// </summary>
        public (double X, double Y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);
        /// <summary>
        /// Returns the map that applies this matrix first and then o, so m.Then(parent) takes an
        /// object's own space into its parent's.
        /// </summary>
        public Mat Then(Mat o) => new(A * o.A + B * o.C, A * o.B + B * o.D,
                                      C * o.A + D * o.C, C * o.B + D * o.D,
                                      E * o.A + F * o.C + o.E, E * o.B + F * o.D + o.F);
    }

    /// <summary>How page space maps onto a top-left, y-down view in points — found by asking PDFium's
    /// own page-to-device map at 16 device pixels per point.</summary>
    private static Mat UserToView(nint page, double w, double h)
    {
        // Probing at 16 device pixels per point keeps PDFium's whole-pixel results to within 1/16
        // pt.
        int sw = (int)Math.Ceiling(w * 16), sh = (int)Math.Ceiling(h * 16);
        var o = PageToView(0, 0);
        var right = PageToView(1000, 0);
        var down = PageToView(0, 1000);
        // Points 1000 apart along each axis give the map's columns: if the device sends (0,0) to
        // (0,h), (1000,0) to (1000,h) and (0,1000) to (0,h-1000), the result is (1, 0, 0, -1, 0,
        // h), which flips y about the page height.
        return new Mat((right.X - o.X) / 1000, (right.Y - o.Y) / 1000, (down.X - o.X) / 1000, (down.Y - o.Y) / 1000, o.X, o.Y);

        (double X, double Y) PageToView(double x, double y)
        {
            Native.FPDF_PageToDevice(page, 0, 0, sw, sh, 0, x, y, out int dx, out int dy);
            return (dx / 16.0, dy / 16.0);
        }
    }

    /// <summary>
    /// Adds every visible segment of a path object to lines, mapped through the composed matrices,
    /// or recurses into a form object's children with their combined matrix.
    /// </summary>
    private static void Walk(nint obj, Mat parent, Mat toView, List<Line> lines, int depth)
    {
        int type = Native.FPDFPageObj_GetType(obj);
        // Anything other than a path or form is skipped, and so is anything nested deeper than 12
        // forms.
        if (type != 2 && type != 5 || depth > 12) return;            // path or nested form

        // When PDFium can't supply a matrix the object is treated as untransformed.
        Mat m = Native.FPDFPageObj_GetMatrix(obj, out var fm) != 0
            ? new Mat(fm.A, fm.B, fm.C, fm.D, fm.E, fm.F) : Mat.Id;
        Mat ctm = m.Then(parent);

        if (type == 5)
        {
            int n = Native.FPDFFormObj_CountObjects(obj);
            for (int i = 0; i < n; i++)
                Walk(Native.FPDFFormObj_GetObject(obj, (uint)i), ctm, toView, lines, depth + 1);
            return;
        }

        // Points go through the object's matrix, its parents', then the page-to-view map, in that
        // order.
        Mat full = ctm.Then(toView);
        Native.FPDFPath_GetDrawMode(obj, out int fill, out int stroke);
        bool stroked = stroke != 0;
        if (!stroked && fill == 0) return;                  // invisible — a clip or a no-op path

        double width = 0;
        if (stroked && Native.FPDFPageObj_GetStrokeWidth(obj, out float sw) != 0)
        {                                                   // line width scales with the CTM
            // The lengths of the transformed unit vectors are averaged: with x scaled by 2 and y
            // by 0.5, a 1 pt stroke becomes 1.25 pt.
            double sx = Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B);
            double sy = Math.Sqrt(ctm.C * ctm.C + ctm.D * ctm.D);
            width = sw * (sx + sy) / 2;
        }

        var start = default((double X, double Y));
        var cur = default((double X, double Y));
        var c1 = default((double X, double Y));
        var c2 = default((double X, double Y));
        // Counts curve points since the last moveto so each Bézier's three points are told apart.
        int curveAt = 0;

        int count = Native.FPDFPath_CountSegments(obj);
        for (int i = 0; i < count; i++)
        {
            nint seg = Native.FPDFPath_GetPathSegment(obj, i);
            // Segments without a readable point are skipped entirely, including any close flag
            // they carry.
            if (seg == IntPtr.Zero || Native.FPDFPathSegment_GetPoint(seg, out float fx, out float fy) == 0) continue;
            var pt = full.Apply(fx, fy);
            switch (Native.FPDFPathSegment_GetType(seg))
            {
                case 2:                                     // moveto — a fresh contour
                    start = cur = pt; curveAt = 0;
                    continue;
                case 0:                                     // lineto
                    Add(cur, pt); cur = pt;
                    break;
                case 1:                                     // one of a curve's three points
                    // The first and second points of each triple are the control points; every
                    // third is the end point, which draws the curve.
                    switch (++curveAt % 3)
                    {
                        case 1: c1 = pt; continue;
                        case 2: c2 = pt; continue;
                        default:
                            // The step count grows with the square root of the control polygon's
                            // length over 0.4 pt, kept between 2 and 48: a 10 pt polygon gives √25
                            // = 5 steps, a 0.1 pt one gives 1, raised to 2.
                            int n = Math.Clamp((int)Math.Ceiling(Math.Sqrt((Math.Sqrt((c1.X - cur.X) * (c1.X - cur.X) + (c1.Y - cur.Y) * (c1.Y - cur.Y))
                                                               + Math.Sqrt((c2.X - c1.X) * (c2.X - c1.X) + (c2.Y - c1.Y) * (c2.Y - c1.Y))
                                                               + Math.Sqrt((pt.X - c2.X) * (pt.X - c2.X) + (pt.Y - c2.Y) * (pt.Y - c2.Y))) / 0.4)),
                                               2, 48);
                            var prev = cur;
                            for (int k = 1; k <= n; k++)
                            {
                                double t = (double)k / n, u = 1 - t;
                                // The cubic Bézier evaluated at t = k/n from the current point
                                // through both control points to the end point; k = n lands
                                // exactly on pt.
                                var at = (u * u * u * cur.X + 3 * u * u * t * c1.X + 3 * u * t * t * c2.X + t * t * t * pt.X,
                                          u * u * u * cur.Y + 3 * u * u * t * c1.Y + 3 * u * t * t * c2.Y + t * t * t * pt.Y);
                                Add(prev, at); prev = at;
                            }
                            cur = pt;
                            break;
                    }
                    break;
            }
            // Checked after lines and curve end points; moveto and control points continue before
            // reaching it.
            if (Native.FPDFPathSegment_GetClose(seg) != 0)
            {                                               // a closing segment is a lineto back to the start
                Add(cur, start);
                cur = start;
            }
        }

        void Add((double X, double Y) a, (double X, double Y) b)
        {
            // Drops segments whose ends differ by less than 0.0001 pt in x plus y, such as a
            // lineto to the current point.
            if (Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) > 0.0001)
                lines.Add(new Line(a.X, a.Y, b.X, b.Y, width, stroked));
        }
    }

    private static class Native
    {
        private const string Lib = "pdfium";
        private static bool _init;
        /// <summary>
        /// One lock shared by every PdfFile, so no two PDFium calls ever overlap anywhere in the
        /// process.
        /// </summary>
        public static readonly object Sync = new();

        [DllImport(Lib)] public static extern void FPDF_InitLibrary();
        [DllImport(Lib)] public static extern uint FPDF_GetLastError();
        [DllImport(Lib, CharSet = CharSet.Ansi)]
        public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, string? password);
        [DllImport(Lib)] public static extern void FPDF_CloseDocument(nint document);
        [DllImport(Lib)] public static extern int FPDF_GetPageCount(nint document);
        [DllImport(Lib)] public static extern int FPDF_GetPageSizeByIndexF(nint document, int index, out FS_SIZEF size);
        [DllImport(Lib)] public static extern nint FPDF_LoadPage(nint document, int index);
        [DllImport(Lib)] public static extern void FPDF_ClosePage(nint page);
        [DllImport(Lib)]
        public static extern int FPDF_PageToDevice(nint page, int startX, int startY, int sizeX, int sizeY,
                                                   int rotate, double pageX, double pageY,
                                                   out int deviceX, out int deviceY);
        [DllImport(Lib)] public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);
        [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(nint bitmap);
        [DllImport(Lib)] public static extern nint FPDFBitmap_GetBuffer(nint bitmap);
        [DllImport(Lib)] public static extern int FPDFBitmap_GetStride(nint bitmap);
        [DllImport(Lib)]
        public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY,
                                                        int sizeX, int sizeY, int rotate, int flags);

        [DllImport(Lib)] public static extern int FPDFPage_CountObjects(nint page);
        [DllImport(Lib)] public static extern nint FPDFPage_GetObject(nint page, int index);
        [DllImport(Lib)] public static extern int FPDFPageObj_GetType(nint pageObject);
        [DllImport(Lib)] public static extern int FPDFPageObj_GetMatrix(nint pageObject, out FS_MATRIX matrix);
        [DllImport(Lib)] public static extern int FPDFPageObj_GetStrokeWidth(nint pageObject, out float width);
        [DllImport(Lib)] public static extern int FPDFPath_GetDrawMode(nint path, out int fillMode, out int stroke);
        [DllImport(Lib)] public static extern int FPDFFormObj_CountObjects(nint formObject);
        [DllImport(Lib)] public static extern nint FPDFFormObj_GetObject(nint formObject, uint index);
        [DllImport(Lib)] public static extern int FPDFPath_CountSegments(nint path);
        [DllImport(Lib)] public static extern nint FPDFPath_GetPathSegment(nint path, int index);
        [DllImport(Lib)] public static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);
        [DllImport(Lib)] public static extern int FPDFPathSegment_GetType(nint segment);
        [DllImport(Lib)] public static extern int FPDFPathSegment_GetClose(nint segment);

        /// <summary>
        /// Six floats in the same order as Mat, filled by PDFium through the out parameter.
        /// </summary>
        public struct FS_MATRIX { public float A, B, C, D, E, F; }
        public struct FS_SIZEF { public float Width, Height; }

        /// <summary>
        /// Called by every constructor; the flag, read and set under the lock, makes the library
        /// initialise only on the first call.
        /// </summary>
        public static void Init()
        {
            lock (Sync)
            {
                if (_init) return;
                FPDF_InitLibrary();
                _init = true;
            }
        }
    }

#endregion
}
