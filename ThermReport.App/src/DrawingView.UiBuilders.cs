/*
 * Connects the drawing view to THERM through two file-picker flows: one reads a solved results
 * package and the other exports the drawing as DXF. It also supplies small static builders for
 * buttons, menus, labelled rows, text and material colours. Both THERM flows ask the window's
 * storage provider for a local path, stop without a message when none comes back, and report any
 * outcome or exception through Toast. CaptureAsync lets layout and rendering settle, works out a
 * pixel rectangle from the summary strip to the canvas's far corner, and passes it to
 * WindowCapture, falling back to Shot when that fails.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using Avalonia.Media.Imaging;
using ThermReport.Core.Moisture;
using ThermReport.Core.Thm;
using MatDef = ThermReport.Core.Drawing.JMaterial;


namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    // ---- THERM --------------------------------------------------------------

    private async Task OpenThermResultsAsync()
    {
        var storage = TopLevel.GetTopLevel(Host)!.StorageProvider;
        var file = (await storage.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Open THERM results",
            FileTypeFilter = new[] { new FilePickerFileType("Solved THERM package") { Patterns = new[] { "*.zip" } } } })).FirstOrDefault();
        // A cancelled picker gives a null file and a non-local file gives a null path, and both
        // end here.
        string? path = file?.TryGetLocalPath(); if (path == null) return;
        try
        {
            var (m, res) = ThermPackage.ReadResults(path);
            // A package whose status is still "to process" has no results to show, so it is
            // rejected first.
            if (m.Status == "to process") { Toast("This package hasn't been through THERM yet", true); return; }

            // Each solved result's summary is followed by every detail whose result is set and
            // isn't "solved", written as "Name: result".
            var unsolved = res.Select(ThermPackage.Summary)
                .Concat(m.Details.Where(d => d.Result != null && d.Result != "solved").Select(d => d.Name + ": " + d.Result)).ToList();
            _results.Text = "THERM results (" + m.Processed + "):\n" + string.Join("\n", unsolved);
            // Each deviation is (Junction flow / THERM flow − 1) × 100 with a forced sign, so
            // flows of 10.2 and 10.0 show "+2.0 %".
            Toast($"THERM results: {res.Count} detail(s) solved — " + string.Join(" · ",
                res.Select(r => $"{r.Name}: Junction solver {((r.JunctionInteriorFlow / r.ThermInteriorFlow) - 1) * 100:+0.0;-0.0;0.0} % vs THERM")), false);
        }
        catch (Exception ex) { Toast("Couldn't read the THERM results: " + ex.Message, true); }
    }

    private async Task ExportThermAsync()
    {
        // Export needs a document, which comes from drawing or from a DXF import.
        if (_doc == null) { Toast("Nothing here yet: draw the section (L line, REC rectangle) or import a DXF", true); return; }
        if (!Licensed()) return;
        var storage = TopLevel.GetTopLevel(Host)!.StorageProvider;
        // The suggested name prefers the DXF path and otherwise strips ".junction.json" from the
        // document path, so "wall.junction.json" becomes "wall-therm.dxf".
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export for THERM (DXF R12, one closed polygon per region)",
            SuggestedFileName = Path.GetFileNameWithoutExtension(_doc.DxfPath.Length > 0 ? _doc.DxfPath : _doc.DocPath.Replace(".junction.json", "")) + "-therm.dxf",
            DefaultExtension = "dxf"
        });
        string? path = file?.TryGetLocalPath(); if (path == null) return;
        try
        {
            // The export runs off the UI thread. According to the toast, 0.3 is the merge distance
            // in mm, and the call returns the region count.
            int n = await Task.Run(() => _doc.ExportTherm(path, 0.3));
            Toast($"Exported {n} regions to {Path.GetFileName(path)} for THERM (points within 0.3 mm merged; deleted regions left out). " +
                  "THERM's auto convert handles simple sections; detailed extrusions are for the Junction solver.", false);
        }
        catch (Exception ex) { Toast("Couldn't export: " + ex.Message, true); }
    }
    /// <summary>
    /// ClassKeys and ClassNames pair by index, with four entries each.
    /// </summary>
    private static readonly string[] ClassKeys = { "very_sensitive", "sensitive", "medium_resistant", "resistant" };
    private static readonly string[] ClassNames = { "Very sensitive (untreated timber)", "Sensitive (planed timber, paper-faced)", "Medium resistant", "Resistant" };

    // ---- small UI helpers ------------------------------------------------

    internal static Button MakeButton(string text, Action click) { var b = new Button { Content = new TextBlock { Text = text } }; b.Click += (_, _) => click(); return b; }
    internal static MenuItem MenuEntry(string header, Action click) { var m = new MenuItem { Header = header }; m.Click += (_, _) => click(); return m; }
    internal static MenuItem SubMenu(string header, params Control[] items) { var m = new MenuItem { Header = header }; foreach (var i in items) m.Items.Add(i); return m; }
    internal static Separator MenuSeparator() => new();

    internal static Control ToolbarDivider() => new Border
    { Width = 1, Height = 24, Background = Ui.Line, Margin = new Thickness(4, 0, 12, 6), VerticalAlignment = VerticalAlignment.Center };

    internal static TextBlock Caption(string s) => new()
    { Text = s, FontSize = 10, Foreground = Ui.Muted, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };

    /// <summary>
    /// Commas become dots so "2,5" parses as 2.5. Null, empty or unparsable text gives null, and so
    /// does "1,000.5", because it turns into "1.000.5".
    /// </summary>
    internal static double? ParseNumber(string? t) =>
        double.TryParse((t ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// A null note still adds an empty text block, so the row always has three children: a 170-wide
    /// label, the control and the muted note.
    /// </summary>
    internal static StackPanel NoteRow(string label, Control c, string? note = null)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        sp.Children.Add(new TextBlock { Text = label, Width = 170, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(c);
        sp.Children.Add(new TextBlock { Text = note ?? "", Foreground = Ui.Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        return sp;
    }

    /// <summary>
    /// The entry at index k holds the box border, its title and its value text. Ui.State returns
    /// the three colour strings that Color.Parse reads.
    /// </summary>
    private void SetBox(int k, string text, string state)
    {
        var (b, title, val) = _boxes[k];
        var (fg, bg, line) = Ui.State(state);
        title.Foreground = Ui.Muted; val.Text = text;
        val.Foreground = new SolidColorBrush(Color.Parse(fg));
        b.Background = new SolidColorBrush(Color.Parse(bg));
        b.BorderBrush = new SolidColorBrush(Color.Parse(line));
    }

    /// <summary>
    /// Only the edge id is used for the lookup, and the two ints are ignored. The document must
    /// already be loaded.
    /// </summary>
    private Core.Engine.Bc? EdgeBc((long id, int, int) e) =>
        DrawingDoc.BcNamed(_doc!.BcOf.GetValueOrDefault(e.id));

    private async Task CaptureAsync(string dir, string name, bool crop = true)
    {
        // An empty Background-priority dispatch lets pending layout and render work run, and the
        // 700 ms delay gives the screen time before the picture is taken.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background); await Task.Delay(700);
        // crop to the summary strip + the drawing
        Rect? src = null;
        // The rectangle goes from the summary's top-left to the canvas's bottom-right in Host
        // coordinates and is scaled to pixels. At scaling 1.5, (100, 40) becomes (150, 60). If
        // either point can't be translated, src stays null and the whole window is saved.
        if (crop && Host != null)
            if (_summary.TranslatePoint(new Point(0, 0), Host) is { } t0 && _canvas.TranslatePoint(new Point(_canvas.Bounds.Width, _canvas.Bounds.Height), Host) is { } t1)
                src = new Rect(t0, t1) * Host.RenderScaling;
        // Shot is the fallback when there is no Host window or the render capture fails.
        if (Host == null || !WindowCapture.Save(Host, Path.Combine(dir, name), src)) await Shot(dir, name);
    }

    /// <summary>A picture of a whole window at its screen resolution, cut to a rectangle in pixels when one is given.
    /// False when it couldn't be made.</summary>
    private static class WindowCapture
    {
        internal static bool Save(Window w, string path, Rect? crop)
        {
            // Any exception yields false, so the caller falls back.
            try
            {
                double scale = w.RenderScaling;
                // The pixel size is truncated. A DPI of 96 × scale keeps the bitmap's size in
                // device-independent units equal to the window's.
                var size = new PixelSize((int)(w.Bounds.Width * scale), (int)(w.Bounds.Height * scale));
                using var whole = new RenderTargetBitmap(size, new Vector(96 * scale, 96 * scale));
                whole.Render(w);
                if (crop is not { } c) { whole.Save(path); return true; }
                // The crop is clipped to the window bitmap, and a crop that falls wholly outside
                // gives false.
                var r = new PixelRect((int)c.X, (int)c.Y, (int)c.Width, (int)c.Height).Intersect(new PixelRect(size));
                if (r.Width <= 0 || r.Height <= 0) return false;
                using var cut = new RenderTargetBitmap(new PixelSize(r.Width, r.Height), new Vector(96 * scale, 96 * scale));
                // The source rectangle is given in device-independent units, so pixel values are
                // divided by scale: a crop starting at pixel 150 at scale 1.5 starts at 100.
                using (var dc = cut.CreateDrawingContext())
                    dc.DrawImage(whole, new Rect(r.X / scale, r.Y / scale, r.Width / scale, r.Height / scale),
                        new Rect(0, 0, r.Width / scale, r.Height / scale));
                cut.Save(path);
                return true;
            }
            catch { return false; }
        }
    }

    internal static TextBox Field(string text, string hint, double width = 110) =>
        new() { Text = text ?? "", Watermark = hint, Width = width };

    /// <summary>
    /// This is the same as WideRow except that the label is 150 wide instead of 170.
    /// </summary>
    internal static Control Row(string label, params Control[] cs)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        sp.Children.Add(new TextBlock { Text = label, Width = 150, VerticalAlignment = VerticalAlignment.Center });
        foreach (var c in cs) sp.Children.Add(c);
        return sp;
    }

    /// <summary>
    /// An unknown or null key gets the fallback colour "#C9B18A".
    /// </summary>
    internal static string MaterialColour(string? key) => key switch             // the colour of the material, in cross-section
    {
        "softwood" or "plywood" or "osb" => "#D9B47A",
        "mineral_wool" or "glass_wool" => "#F2D45C",
        "eps" or "xps" or "pir" => "#D8E2EE",
        "gypsum_board" => "#ECE8DF",
        "concrete" or "fibre_cement" or "cement_render" => "#B5B5B5",
        "clay_brick" => "#B9714F",
        "air_layer" => "#E6F3FF",
        _ => "#C9B18A"
    };
    internal static Control WideRow(string label, params Control[] cs)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        sp.Children.Add(new TextBlock { Text = label, Width = 170, VerticalAlignment = VerticalAlignment.Center });
        foreach (var c in cs) sp.Children.Add(c);
        return sp;
    }

    /// <summary>
    /// Values below 1.5 read as "about a minute". Other values are rounded by the "0" format, so
    /// 2.4 gives "about 2 min" and 1.5 gives "about 2 min".
    /// </summary>
    internal static string Minutes(double v) => v < 1.5 ? "about a minute" : $"about {v:0} min";

    internal static TextBlock Para(string t, bool bold = false, IBrush? fg = null) =>
        new() { Text = t, TextWrapping = TextWrapping.Wrap, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, Foreground = fg ?? Ui.Ink };
    /// <summary>
    /// U is shown with at most three decimals, so 0.1234 gives "0.123". Assemblies not used in
    /// Areas get a note appended.
    /// </summary>
    internal static string AssemblyLabel(Core.Phpp.PhppAssembly a) => $"{a.Id} {a.Name} — U {a.U:0.###}" + (a.UsedInAreas ? "" : " (not used in Areas)");
    internal static TextBlock Bold(string t) => new() { Text = t, FontWeight = FontWeight.SemiBold };
}
