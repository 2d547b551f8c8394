using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Licensing;
using Xunit;

// Every test of this assembly runs on the one UI thread of the one headless App, and the workbench
// tests switch the licence gate off around a solve as the program's own self-run drivers do: the
// tests run one after another, so no other test sees that.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ThermReport.App.Tests;

/// <summary>The drawing workbench (PROJECT.md jobs 17–31) driven as a user drives it: commands typed
/// into the command box and Enter, clicks on the canvas, the toolbar and the menus.</summary>
public class WorkbenchTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("workbench-tests").FullName;
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    // ——— jobs ———

    [Fact]
    public Task CommandLineDrawsAWallAndEditsIt() => Headless.Run(async () =>
    {
        var b = await Bench.OpenAsync();
        b.Type("REC", "0,0", "@200,600");                              // a point, then @dx,dy
        b.Type("L", "200,0", "@100<0", "@0,600", "@-100,0", "");       // @length<angle; Enter ends the line
        Assert.Equal(2, b.Doc.Count);
        b.Type("L", "50,-20", "50,620", "0");                          // a typed 0 ends the line, as Enter does
        Assert.True(b.Line(50, -20, 50, 620));
        b.Type("Z", "TR");                                             // fit, then trim both overhangs
        b.Click(50, -10);
        b.Click(50, 610);
        b.Type("");
        Assert.True(b.Line(50, 0, 50, 600));
        Assert.Equal(3, b.Doc.Count);
        b.Type("U");
        Assert.True(b.Line(50, 0, 50, 620));                           // one trim undone
        b.Type("REDO");
        Assert.True(b.Line(50, 0, 50, 600));
        b.Type("XL", "0,0", "H", "XL", "0,0", "V");                    // construction lines through one point
        Assert.Equal(new[] { (0.0, 0.0, 1.0, 0.0), (0, 0, 0, 1) },
            b.Doc.XLines.Select(x => (x.A.X, x.A.Y, Math.Round(x.B.X, 9), Math.Round(x.B.Y, 9))));
        b.Type("REC", "0,700", "@300,300", "L", "100,700", "@0,300", "", "L", "200,700", "@0,300", "",
            "L", "0,800", "@300,0", "", "L", "0,900", "@300,0", "", "Z");  // a 3 × 3 grid beside the wall
        b.Key(Key.Escape);
        int mid = b.Doc.HitTest(new Vec(150, 850))!.Value;
        b.Click(150, 850);
        b.Key(Key.Delete);                                              // every line shared: left out, not erased
        Assert.True(b.Doc.Deleted[mid]);
        b.Type("U");                                                    // the region is back, the grid's last line kept
        Assert.False(b.Doc.Deleted[mid]);
        Assert.True(b.Line(0, 900, 300, 900));
        b.Menu("Crosshair: always / only while drawing");              // kept for the next opening
        Assert.True(ThermReport.Core.Project.UserPrefs.Load().CrosshairAlways);
        b.Menu("Crosshair: always / only while drawing");
        b.Close();
    });

    [Fact]
    public Task TypedWallIsPaintedBoundedSolvedExplainedAndReported() => Headless.Run(async () =>
    {
        var b = await Bench.OpenAsync();
        b.Type("REC", "0,0", "@200,600", "REC", "200,0", "@100,600", "Z");
        b.Key(Key.Escape);
        b.Paint(100, 300, "Softwood");
        b.Paint(250, 300, "Mineral wool");
        b.SetBoundary(0, 300, "Exterior");
        b.SetBoundary(300, 300, "Interior, heat flow horizontal");
        Assert.Equal(0, b.Doc.Undefined);
        await b.SolveAsync();
        // In series: Rse 0.04 + 200 mm at λ 0.13 + 100 mm at λ 0.035 + Rsi 0.13, over 600 mm and 20 K.
        double r = 0.04 + 0.2 / 0.13 + 0.1 / 0.035 + 0.13, l2d = 0.6 / r, tsi = 20 - 20 / r * 0.13;
        Assert.Equal(l2d, b.Number("L2D / ψ"), 3);
        Assert.Equal(tsi, b.Number("Surface (θsi,min / fRsi)"), 2);
        Assert.Equal(tsi / 20, b.Number("Surface (θsi,min / fRsi)", 1), 3);
        var shown = b.CanvasPixels();
        b.Menu("Isotherms on/off");                                     // the canvas repaints at once
        Assert.NotEqual(shown, b.CanvasPixels());
        b.Menu("How it's calculated…");
        var why = await b.OwnedAsync(x => x.GetVisualDescendants().OfType<SelectableTextBlock>().Any());
        Assert.Contains(why.GetVisualDescendants().OfType<SelectableTextBlock>(), t => t.Text!.Contains("L2D = Φ / (θi − θe)"));
        why.Close();
        b.Click(b.Toggle("Temperatures"));                              // off: the canvas shows the materials again
        var wood = Avalonia.Media.Color.Parse(Materials.Find("Softwood")!.Colour);
        Assert.True(b.Pixel(100, 300) is var px && Math.Abs(px.R - wood.R) + Math.Abs(px.G - wood.G) + Math.Abs(px.B - wood.B) < 12, $"{px} on screen");
        var pdf = Path.Combine(_dir, "wall.pdf");
        b.View.WriteReport(pdf);                                        // what Report (PDF)… writes where the user picks
        var bytes = File.ReadAllBytes(pdf);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.True(bytes.Length > 30_000, $"{bytes.Length} bytes");    // the pictures and tables, not an empty page
        int pictures = System.Text.RegularExpressions.Regex.Matches(System.Text.Encoding.Latin1.GetString(bytes), @"/Subtype\s*/Image").Count;
        Assert.True(pictures >= 3, $"{pictures} picture objects");      // the model, fRsi and flood pictures, not one repeated
        b.Close();
    });

    [Fact]
    public Task ASurfaceCheckStaysWithItsSection() => Headless.Run(async () =>
    {
        var other = WriteDxf(Path.Combine(_dir, "other.dxf"));
        var b = await Bench.OpenAsync(other);
        void PaintAndBound()
        {
            b.Paint(100, 300, "Softwood");
            b.Paint(250, 300, "Mineral wool");
            b.SetBoundary(0, 300, "Exterior");
            b.SetBoundary(300, 300, "Interior, heat flow horizontal");
        }
        PaintAndBound();
        b.Key(Key.S, RawInputModifiers.Control);                       // a painted section saved beside its DXF
        await b.View.LoadAsync(WriteDxf(Path.Combine(_dir, "wall.dxf")));
        PaintAndBound();
        await b.SolveAsync();
        b.Doc.MoistureSettings.WeatherFile = TestData.Epw(Path.Combine(_dir, "test.epw"));
        await b.View.RunSurfaceAsync(false);
        Assert.StartsWith("Surface check", b.Toast);
        await b.View.LoadAsync(other);                                  // the other section: its report has no surface check
        await b.SolveAsync();
        var pdf = Path.Combine(_dir, "other.pdf");
        b.View.WriteReport(pdf);
        Assert.DoesNotContain(OutlineTitles(pdf), t => t.StartsWith("Surface check"));
        b.Close();
    });

    [Fact]
    public Task DxfImportIsPaintedSavedReopenedAndExportedForTherm() => Headless.Run(async () =>
    {
        var dxf = WriteDxf(Path.Combine(_dir, "wall.dxf"));
        var b = await Bench.OpenAsync(dxf);
        Assert.Equal((2, 2), (b.Doc.Count, b.Doc.Undefined));
        b.Paint(100, 300, "Softwood");
        b.SetBoundary(0, 300, "Exterior");
        b.Key(Key.S, RawInputModifiers.Control);                       // Ctrl+S: the drawing beside its DXF
        b.Close();
        var again = await Bench.OpenAsync(dxf);
        Assert.Equal("Softwood", again.Doc.Material[again.Doc.HitTest(new Vec(100, 300))!.Value]);
        Assert.Null(again.Doc.Material[again.Doc.HitTest(new Vec(250, 300))!.Value]);
        Assert.Single(again.Doc.BcOf);
        // Export for THERM writes a DXF R12 of closed polygons, one a region, which imports back as the same regions.
        var r12 = Path.Combine(_dir, "wall-therm.dxf");
        Assert.Equal(2, again.Doc.ExportTherm(r12, 0.3));
        await again.View.LoadAsync(r12);
        Assert.Equal(2, again.Doc.Count);
        again.Close();
    });

    [Fact]
    public Task PdfAndPictureImportAsLineWorkAndTracedLines() => Headless.Run(async () =>
    {
        var b = await Bench.OpenAsync();
        string vector = Path.Combine(_dir, "wall.pdf"), picture = Path.Combine(_dir, "wall.png");
        using (var doc = new PdfDocument())
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(600); page.Height = XUnit.FromPoint(400);
            using (var g = XGraphics.FromPdfPage(page))
            {
                g.DrawRectangle(new XPen(XColors.Black, 1), 100, 50, 300, 300);
                g.DrawLine(new XPen(XColors.Black, 1), 250, 50, 250, 350);
            }
            doc.Save(vector);
        }
        using (var bmp = new SKBitmap(new SKImageInfo(600, 400, SKColorType.Bgra8888, SKAlphaType.Premul)))
        {
            using (var c = new SKCanvas(bmp))
            using (var pen = new SKPaint { Color = SKColors.Black, StrokeWidth = 3, IsAntialias = true, Style = SKPaintStyle.Stroke })
            {
                c.Clear(SKColors.White);
                c.DrawRect(100, 50, 300, 300, pen);
                c.DrawLine(250, 50, 250, 350, pen);
            }
            using var f = File.Create(picture);
            bmp.Encode(f, SKEncodedImageFormat.Png, 100);
        }
        // The user's part in the import window: scale 1 : 10, then OK.
        PdfImportWindow.TestHook = async w => { w.Scale1In = 10; await w.SetImageScaleOnceAsync(); w.Accept(); };
        try
        {
            await b.View.ImportPdfAsync(vector);
            Assert.Equal(("PDF", 2), (b.Doc.Import.Version, b.Doc.Count));
            Assert.NotNull(b.Doc.Underlay);
            // A picture goes in as a one-page PDF and is traced: the rectangle's traced sides meet at
            // its corners, so it closes into the two regions drawn.
            await b.View.ImportPdfAsync(PdfFile.ImageToPdf(picture));
            Assert.StartsWith("auto-traced", b.Doc.Import.Version);
            Assert.Equal(2, b.Doc.Count);
            // The traced lines, and nothing else, stand where they were drawn: page points from the
            // top-left, a picture's pixel (one point) 3.53 mm at 1 : 10.
            const double mm = 25.4 / 72 * 10;
            (double, double, double, double)[] drawn = [(100, 50, 400, 50), (100, 350, 400, 350), (100, 50, 100, 350), (400, 50, 400, 350), (250, 50, 250, 350)];
            Assert.Equal(drawn.Length, b.Doc.Import.Segments.Count);
            foreach (var (x1, y1, x2, y2) in drawn)
                Assert.Contains(b.Doc.Import.Segments, s => Math.Max(Vec.Dist(s.A, new Vec(x1 * mm, y1 * mm)), Vec.Dist(s.B, new Vec(x2 * mm, y2 * mm))) < 3
                    || Math.Max(Vec.Dist(s.B, new Vec(x1 * mm, y1 * mm)), Vec.Dist(s.A, new Vec(x2 * mm, y2 * mm))) < 3);
        }
        finally { PdfImportWindow.TestHook = null; }
        b.Close();
    });

    [Fact]
    public Task MaterialDialogAddsAMaterialToTheListAndTheLibrary() => Headless.Run(async () =>
    {
        var b = await Bench.OpenAsync();
        const string name = "Test board (workbench test)";
        try
        {
            b.Click(b.Button("+ Material…"));
            var dlg = await b.OwnedAsync(w => w.Title == "Add a material");
            TextBox Field(string hint) => dlg.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText?.StartsWith(hint) == true);
            var add = dlg.GetVisualDescendants().OfType<Button>().First(x => (x.Content as TextBlock)?.Text == "Add material");
            Field("e.g. Cork").Text = "Softwood";
            Field("λ").Text = "0.042";
            Bench.Press(add);
            Assert.Equal("“Softwood” is a built-in material: choose another name", b.Toast);
            Field("e.g. Cork").Text = name;
            Bench.Press(add);
            Assert.Equal(0.042, Materials.Find(name)!.Lambda);
            Assert.Equal(name, Materials.All.ElementAt(b.List.SelectedIndex).Name);    // selected for painting
            Assert.Contains(ThermReport.Core.Project.UserPrefs.Load().Materials, m => m.Name == name);
            dlg.Close();
        }
        finally
        {
            Materials.Custom.RemoveAll(m => m.Name == name);
            var prefs = ThermReport.Core.Project.UserPrefs.Load();
            if (prefs.Materials.RemoveAll(m => m.Name == name) > 0) prefs.Save();
        }
        b.Close();
    });

    // ——— rules and error paths ———

    [Fact]
    public Task CommandLineRefusesWhatItCannotRead() => Headless.Run(async () =>
    {
        var b = await Bench.OpenAsync();
        b.Type("FOO");
        Assert.StartsWith("Unknown command \"FOO\"", b.Toast);
        b.Type("L", "10,10", "1,2,3");                                  // not a point
        Assert.StartsWith("Couldn't read \"1,2,3\"", b.Toast);
        b.Type("@5<", "", "");
        Assert.StartsWith("Couldn't read \"@5<\"", b.Toast);
        Assert.Empty(b.Doc.UserSegs);                                   // one point pending: no line
        b.Key(Key.Escape);
        b.Type("REC", "0,0", "@0,100");                                 // no width
        Assert.Equal("A rectangle needs width and height", b.Toast);
        b.Type("C", "50,50", "0");
        Assert.Equal("The radius must be more than 0", b.Toast);
        Assert.Empty(b.Doc.UserSegs);
        b.Close();
    });

    [Fact]
    public Task SolveIsRefusedWithoutALicenceAndBeforeBoundaries() => Headless.Run(async () =>
    {
        var b = await Bench.OpenAsync();
        b.Type("REC", "0,0", "@200,600");                              // filled with the selected material
        b.Key(Key.Escape);
        Assert.Equal(0, b.Doc.Undefined);
        Assert.True(Licence.Enforced);
        b.Click(b.Button("Solve"));
        Assert.StartsWith("Solving and exporting need", b.Toast);
        var licence = await b.OwnedAsync(w => w is LicenceWindow);
        licence.Close();
        await b.SolveAsync(wait: false);
        Assert.Equal("Couldn't solve: Set at least one interior and one exterior boundary (Boundaries mode) before solving.", b.Toast);
        b.SetBoundary(200, 300, "Interior, heat flow horizontal");      // warm on one side, nothing cold
        await b.SolveAsync(wait: false);
        Assert.Equal("Couldn't solve: Set at least one interior and one exterior boundary (Boundaries mode) before solving.", b.Toast);
        Assert.DoesNotContain("Settled", b.Box("3 · Solve"));
        b.Close();
    });

    /// <summary>Every heading in a PDF's outline, the nested ones too.</summary>
    internal static List<string> OutlineTitles(string pdf)
    {
        static IEnumerable<string> Titles(PdfOutlineCollection o) => o.SelectMany(x => Titles(x.Outlines).Prepend(x.Title));
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        return Titles(doc.Outlines).ToList();
    }

    internal static string WriteDxf(string path)
    {
        var s = new System.Text.StringBuilder("0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n0\nSECTION\n2\nENTITIES\n");
        foreach (var (x0, x1) in new[] { (0, 200), (200, 300) })
        {
            var p = new[] { (x0, 0), (x1, 0), (x1, 600), (x0, 600) };
            for (int i = 0; i < 4; i++)
                s.Append($"0\nLINE\n8\nWALL\n10\n{p[i].Item1}\n20\n{p[i].Item2}\n11\n{p[(i + 1) % 4].Item1}\n21\n{p[(i + 1) % 4].Item2}\n");
        }
        File.WriteAllText(path, s.Append("0\nENDSEC\n0\nEOF\n").ToString());
        return path;
    }

    /// <summary>A workbench window and the controls a user reaches in it.</summary>
    sealed class Bench
    {
        public readonly DrawingWindow W;
        public DrawingView View => W.View;
        public DrawingDoc Doc => View.Doc!;
        readonly TextBox _cmd;
        readonly Control _canvas;
        public ListBox List => W.GetVisualDescendants().OfType<ListBox>().First(l => l.ItemCount == Materials.All.Count());

        Bench(DrawingWindow w)
        {
            W = w;
            _cmd = w.GetVisualDescendants().OfType<TextBox>().First(t => t.PlaceholderText?.StartsWith("Command:") == true);
            _canvas = w.GetVisualDescendants().OfType<Control>().First(c => c.GetType().Name == "DrawingCanvas");
        }

        /// <summary>The workbench in its own window, as --drawing opens it (on a DXF, or a new drawing).</summary>
        public static async Task<Bench> OpenAsync(string? dxf = null)
        {
            var w = new DrawingWindow(dxf) { Title = "LANVITOR Junction — AUTOMATED TEST" };
            w.Show();
            for (int i = 0; i < 200 && (w.View.Doc is null || dxf != null && w.View.Doc.Count == 0); i++) await Task.Delay(20);
            await Task.Delay(50);
            return new Bench(w);
        }

        public void Close() => W.Close();

        /// <summary>Each line typed into the command box, then Enter.</summary>
        public void Type(params string[] lines)
        {
            foreach (var line in lines)
            {
                _cmd.Focus();
                if (line.Length > 0) W.KeyTextInput(line);
                Key(Avalonia.Input.Key.Enter);
            }
        }

        public void Key(Key key, RawInputModifiers mods = RawInputModifiers.None)
        {
            W.KeyPress(key, mods, PhysicalKey.None, null);
            W.KeyRelease(key, mods, PhysicalKey.None, null);
        }

        /// <summary>A left click on the canvas at a drawing point (mm).</summary>
        public void Click(double x, double y) => ClickAt(Screen(x, y));

        Point Screen(double x, double y) => _canvas.TranslatePoint(
            (Point)_canvas.GetType().GetMethod("ToScreen")!.Invoke(_canvas, new object[] { new Vec(x, y) })!, W)!.Value;

        /// <summary>The colour on screen at a drawing point, from a frame rendered now.</summary>
        public Avalonia.Media.Color Pixel(double x, double y)
        {
            var p = Screen(x, y);
            using var frame = W.CaptureRenderedFrame()!;
            using var fb = frame.Lock();
            var px = new byte[4];
            System.Runtime.InteropServices.Marshal.Copy(fb.Address + (int)p.Y * fb.RowBytes + (int)p.X * 4, px, 0, 4);
            return fb.Format == Avalonia.Platform.PixelFormat.Rgba8888
                ? Avalonia.Media.Color.FromRgb(px[0], px[1], px[2]) : Avalonia.Media.Color.FromRgb(px[2], px[1], px[0]);
        }

        /// <summary>The canvas's pixels, from a frame rendered now.</summary>
        public byte[] CanvasPixels()
        {
            var o = _canvas.TranslatePoint(default, W)!.Value;
            int w = (int)_canvas.Bounds.Width * 4, h = (int)_canvas.Bounds.Height;
            using var frame = W.CaptureRenderedFrame()!;
            using var fb = frame.Lock();
            var px = new byte[w * h];
            for (int y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(fb.Address + ((int)o.Y + y) * fb.RowBytes + (int)o.X * 4, px, y * w, w);
            return px;
        }

        public void Click(Control c) => ClickAt(c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), W)!.Value);

        void ClickAt(Point p)
        {
            W.MouseMove(p);
            W.MouseDown(p, MouseButton.Left);
            W.MouseUp(p, MouseButton.Left);
        }

        public static void Press(Button b) => b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

        public Button Button(string text) => W.GetVisualDescendants().OfType<Button>().First(x => (x.Content as TextBlock)?.Text == text);

        public ToggleButton Toggle(string text) => W.GetVisualDescendants().OfType<ToggleButton>().First(x => (x.Content as TextBlock)?.Text == text);

        /// <summary>The paint bucket with a material from the list, on the region at a point.</summary>
        public void Paint(double x, double y, string material)
        {
            List.SelectedIndex = Materials.All.ToList().FindIndex(m => m.Name == material);
            if (Toggle("Paint bucket").IsChecked != true) Click(Toggle("Paint bucket"));
            Click(x, y);
        }

        /// <summary>Boundaries mode, a click on the outside edge at a point, the condition picked, Set.</summary>
        public void SetBoundary(double x, double y, string bc)
        {
            if (Toggle("Boundaries").IsChecked != true) Click(Toggle("Boundaries"));
            Click(x, y);
            W.GetVisualDescendants().OfType<ComboBox>().First(c => c.ItemCount == Bc.All.Count())
                .SelectedIndex = Bc.All.ToList().FindIndex(c => c.Name.StartsWith(bc));
            Click(Button("Set"));
        }

        /// <summary>The Solve button with the licence gate off, as the program's own self-run drivers have it.</summary>
        public async Task SolveAsync(bool wait = true)
        {
            bool was = Licence.Enforced;
            Licence.Enforced = false;
            try
            {
                Click(Button("Solve"));
                for (int i = 0; i < 500 && Toast.StartsWith("Meshing"); i++) await Task.Delay(20);
            }
            finally { Licence.Enforced = was; }
            if (wait) Assert.StartsWith("Solved", Toast);
        }

        public void Menu(string header)
        {
            IEnumerable<MenuItem> All(IEnumerable<object?> items) =>
                items.OfType<MenuItem>().SelectMany(m => All(m.Items).Prepend(m));
            var item = All(W.GetVisualDescendants().OfType<Menu>().First().Items).First(m => m.Header as string == header);
            item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        }

        public async Task<Window> OwnedAsync(Func<Window, bool> which)
        {
            for (int i = 0; i < 100; i++)
            {
                if (W.OwnedWindows.FirstOrDefault(which) is { } w) return w;
                await Task.Delay(20);
            }
            throw new Xunit.Sdk.XunitException("No such window opened");
        }

        /// <summary>A summary box's value under its heading.</summary>
        public string Box(string heading) => ((W.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == heading)
            .Parent as StackPanel)!.Children[1] as TextBlock)!.Text ?? "";

        /// <summary>The n-th number in a summary box.</summary>
        public double Number(string heading, int n = 0) => double.Parse(
            System.Text.RegularExpressions.Regex.Matches(Box(heading), @"\d+\.\d+")[n].Value, CultureInfo.InvariantCulture);

        public string Toast => W.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.MaxWidth == 700)?.Text ?? "";

        /// <summary>A drawn straight line between two points, either way round.</summary>
        public bool Line(double x1, double y1, double x2, double y2) => Doc.UserSegs.Any(s => !s.IsArc &&
            (Vec.Dist(s.A, new Vec(x1, y1)) < 1e-6 && Vec.Dist(s.B, new Vec(x2, y2)) < 1e-6 ||
             Vec.Dist(s.B, new Vec(x1, y1)) < 1e-6 && Vec.Dist(s.A, new Vec(x2, y2)) < 1e-6));
    }
}
