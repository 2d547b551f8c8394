using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ThermReport.Core.Drawing;

namespace ThermReport.App;

/// <summary>Bring in a PDF detail or a picture: the page is shown, the user sets its scale, draws a
/// box round the section if the page holds more, and takes either its line work, lines traced off
/// the picture, or only the page behind the drawing to trace by hand.</summary>
public sealed class PdfImportWindow : Window
{
    public sealed class Result
    {
        public required PdfUnderlay Underlay { get; init; }
        public DxfImport? Import { get; init; }
        public int LinesLeftOut { get; init; }
    }

    /// <summary>In the automated test, runs once the window is open, in place of the user.</summary>
    public static Func<PdfImportWindow, Task>? TestHook { get; set; }

    /// <summary>The drawing scale's N in 1 : N.</summary>
    public double Scale1In { get; set; } = 10;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // 25.4 / 72 mm is one PDF point at full size, so 1 : N puts N times that on each point.
    private const double MmPerPt1 = 25.4 / 72;

    private readonly PdfFile _pdf;
    private readonly bool _picture;
    private int _page;
    private List<PdfFile.Line> _lines = [];
    private (double W, double H) _size;
    private (double X0, double Y0, double X1, double Y1) _crop;
    private Task _render = Task.CompletedTask;
    private bool _busy;

    private readonly ComboBox _pages = new() { Width = 120 };
    private readonly TextBox _scale = new() { Width = 90 };
    private readonly RadioButton _vec = new() { GroupName = "pdfmode" };
    private readonly RadioButton _trace = new() { GroupName = "pdfmode", Content = new TextBlock { Text = "Auto-trace the lines of the picture (beta)" } };
    private readonly RadioButton _under = new() { GroupName = "pdfmode", Content = new TextBlock { Text = "Only put the page behind the drawing, to trace by hand" } };
    private readonly TextBlock _honest = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Border _honestBox;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private readonly Canvas _overlay = new() { Background = Brushes.Transparent };
    private readonly Rectangle _box = new() { Stroke = new SolidColorBrush(Color.Parse("#D2452B")) };
    private readonly Panel _sheet = new();
    private Point? _dragFrom;

    private PdfImportWindow(string path)
    {
        _pdf = new PdfFile(path);
        // ImportPdfAsync makes every picture into a one-page PDF in the app's Pictures folder: a
        // screenshot or scan of line art, which is what the tracer is for.
        _picture = System.IO.Path.GetDirectoryName(path) == PdfFile.PicturesDir;
        Title = "Import " + System.IO.Path.GetFileName(path);
        Width = 980; Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Ui.Panel;

        _honestBox = new Border { Background = Ui.WarnBg, BorderBrush = Ui.WarnBorder, BorderThickness = new Thickness(1),
                                  CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8), Child = _honest };
        _pages.ItemsSource = Enumerable.Range(1, _pdf.PageCount).Select(i => $"Page {i}").ToList();
        _pages.IsVisible = _pdf.PageCount > 1;
        _pages.SelectionChanged += (_, _) => { if (_pages.SelectedIndex >= 0 && _pages.SelectedIndex != _page) LoadPage(_pages.SelectedIndex); };
        _scale.Text = Scale1In.ToString("0.####", Inv);
        _scale.TextChanged += (_, _) => { if (ReadScale() is double n) Scale1In = n; };

        // The sheet is the page in points; the viewbox fits it to the window, so a pointer position
        // on the overlay is a page position in points whatever the zoom.
        _sheet.Children.Add(_image);
        _sheet.Children.Add(_overlay);
        _overlay.Children.Add(_box);
        _overlay.PointerPressed += (_, e) => { _dragFrom = e.GetPosition(_overlay); e.Pointer.Capture(_overlay); };
        _overlay.PointerMoved += (_, e) => { if (_dragFrom is { } a) SetCrop(a, e.GetPosition(_overlay)); };
        _overlay.PointerReleased += (_, e) =>
        {
            if (_dragFrom is { } a)
            {
                var b = e.GetPosition(_overlay);
                // A click without a drag puts the box back round the whole page.
                if (Math.Abs(b.X - a.X) < 2 && Math.Abs(b.Y - a.Y) < 2) SetCrop(new Point(0, 0), new Point(_size.W, _size.H));
                else SetCrop(a, b);
            }
            _dragFrom = null;
            e.Pointer.Capture(null);
        };

        var ok = new Button { Content = new TextBlock { Text = "Import" }, Background = new SolidColorBrush(Color.Parse("#12324A")), Foreground = Brushes.White };
        var cancel = new Button { Content = new TextBlock { Text = "Cancel" } };
        ok.Click += (_, _) => Accept();
        cancel.Click += (_, _) => Close(null);

        var top = new StackPanel
        {
            Margin = new Thickness(16, 14, 16, 8), Spacing = 8,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
                {
                    _pages,
                    new TextBlock { Text = "Scale  1 :", VerticalAlignment = VerticalAlignment.Center },
                    _scale,
                } },
                _honestBox,
                new StackPanel { Spacing = 2, Children = { _vec, _trace, _under } },
                new TextBlock { Text = "Drag a box round the section to take only that part of the page; a click puts the box back round the whole page.",
                                Foreground = Ui.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap },
            }
        };
        var bottom = new DockPanel { Margin = new Thickness(16, 8, 16, 14) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancel, ok } };
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        bottom.Children.Add(_status);
        var page = new Border { Margin = new Thickness(16, 0), BorderBrush = Ui.Line, BorderThickness = new Thickness(1),
                                Background = Ui.CanvasBg, Child = new Viewbox { Stretch = Stretch.Uniform, Child = _sheet } };

        var dock = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        dock.Children.Add(top);
        dock.Children.Add(bottom);
        dock.Children.Add(page);
        Content = dock;

        LoadPage(0);
        Closed += (_, _) => _pdf.Dispose();
    }

    /// <summary>Opens the window on a PDF and waits for it: null when cancelled.</summary>
    public static async Task<Result?> ShowAsync(Window owner, string path, bool test)
    {
        var w = new PdfImportWindow(path);
        if (test && TestHook is { } hook)
            w.Opened += async (_, _) => await hook(w);
        return await w.ShowDialog<Result?>(owner);
    }

    /// <summary>Page pixels (BGRA, as PdfFile renders them) → a bitmap to show.</summary>
    public static Bitmap ToBitmap(byte[] bgra, int w, int h)
    {
        var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try
        {
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, pin.AddrOfPinnedObject(),
                              new PixelSize(w, h), new Vector(96, 96), w * 4);
        }
        finally { pin.Free(); }
    }

    /// <summary>Puts <see cref="Scale1In"/> into the scale box and waits until the page is shown
    /// with it.</summary>
    public async Task SetImageScaleOnceAsync()
    {
        _scale.Text = Scale1In.ToString("0.####", Inv);
        await _render;
    }

    /// <summary>Import with the choices made: hands the result back and closes.</summary>
    public async void Accept()
    {
        if (_busy) return;
        if (ReadScale() is not double n) { _status.Text = "Enter the scale as 1 : N, e.g. 10 for 1 : 10."; return; }
        Scale1In = n;
        double mm = n * MmPerPt1;
        var crop = _crop;
        var under = new PdfUnderlay(_pdf.Path, _page, crop.X0, crop.Y0, crop.X1, crop.Y1, mm);
        if (_under.IsChecked == true) { Close(new Result { Underlay = under }); return; }

        List<PdfFile.Line> lines = _lines;
        string source = "PDF";
        if (_trace.IsChecked == true)
        {
            _busy = true;
            _status.Text = "Tracing the picture…";
            int page = _page;
            try { lines = await Task.Run(() => _pdf.TraceCrop(page, crop)); }
            catch (Exception ex) { _status.Text = "Couldn't trace it: " + ex.Message; _busy = false; return; }
            source = "auto-traced (beta)";
        }
        var imp = PdfFile.ToImport(lines, crop, mm, source: source);
        Close(new Result { Underlay = under, Import = imp, LinesLeftOut = lines.Count - imp.Segments.Count });
    }

    /// <summary>The test driver's stand-in for the user: page, scale (N of 1 : N), the line work or
    /// not, a shot of the window, and tracing or not; then imports.</summary>
    public async Task TestRunAsync(int page, string scale, bool vectors, string png, bool trace)
    {
        if (page != _page) _pages.SelectedIndex = page;
        _scale.Text = scale;
        if (vectors && _vec.IsEnabled) _vec.IsChecked = true;
        else if (trace) _trace.IsChecked = true;
        else _under.IsChecked = true;
        await _render;
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        await Task.Delay(300);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(png))!);
        using (var bmp = new RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height)))
        {
            bmp.Render(this);
            bmp.Save(png);
        }
        Accept();
    }

    /// <summary>Reads a page's line work and shows it, the box round the whole page.</summary>
    private void LoadPage(int page)
    {
        _page = page;
        _pages.SelectedIndex = page;
        _size = _pdf.PageSize(page);
        _lines = _pdf.Lines(page);
        _sheet.Width = _size.W; _sheet.Height = _size.H;
        _box.StrokeThickness = Math.Max(_size.W, _size.H) / 300;
        SetCrop(new Point(0, 0), new Point(_size.W, _size.H));

        _vec.Content = new TextBlock { Text = $"Take the line work drawn in the PDF ({_lines.Count} lines on this page)" };
        _vec.IsEnabled = _lines.Count > 0;
        _honestBox.IsVisible = _lines.Count == 0;
        _honest.Text = "This page holds no line work to take: it is a picture (a scan or screenshot). " +
                       "It goes behind the drawing at the scale set here, to trace by hand with L (line) and REC (rectangle)" +
                       (_picture ? ", or its lines can be traced for you (beta): check every one afterwards." : "; auto-tracing (beta) works best on clean line art.");
        (_lines.Count > 0 ? _vec : _picture ? _trace : _under).IsChecked = true;

        // The preview is rendered off the UI thread at about 1600 px on the longer side.
        double ppt = Math.Clamp(1600 / Math.Max(_size.W, _size.H), 0.2, 4);
        _status.Text = "Rendering the page…";
        _render = RenderAsync();

        async Task RenderAsync()
        {
            try
            {
                var px = await Task.Run(() => { var b = _pdf.Render(page, ppt, out int w, out int h); return (b, w, h); });
                if (page != _page) return;
                _image.Source = ToBitmap(px.b, px.w, px.h);
                _image.Width = _size.W; _image.Height = _size.H;
                _status.Text = "";
            }
            catch (Exception ex) { _status.Text = "Couldn't show the page: " + ex.Message; }
        }
    }

    private void SetCrop(Point a, Point b)
    {
        double Cx(double x) => Math.Clamp(x, 0, _size.W);
        double Cy(double y) => Math.Clamp(y, 0, _size.H);
        _crop = (Cx(Math.Min(a.X, b.X)), Cy(Math.Min(a.Y, b.Y)), Cx(Math.Max(a.X, b.X)), Cy(Math.Max(a.Y, b.Y)));
        Canvas.SetLeft(_box, _crop.X0); Canvas.SetTop(_box, _crop.Y0);
        _box.Width = _crop.X1 - _crop.X0; _box.Height = _crop.Y1 - _crop.Y0;
    }

    private double? ReadScale() =>
        double.TryParse((_scale.Text ?? "").Replace(',', '.'), NumberStyles.Float, Inv, out var v) && v > 0 ? v : null;
}
