/*
 * Runs three background moisture analyses for the drawing view: the 1D build-up runs, the
 * interior-surface mould check and the ventilated-cavity suggestion. Each one captures the current
 * document before calling Task.Run and builds toasts or windows from the result on the UI thread.
 * The 1D run and the surface check also record generation counters and compare them with the live
 * fields after the await, so results for a replaced or edited drawing are dropped. Progress
 * messages from worker threads reach the UI through Dispatcher.UIThread.Post. The 1D run and the
 * cavity suggestion block a second start with a running flag that is cleared in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThermReport.Core;
using ThermReport.Core.Drawing;
using ThermReport.Core.Phpp;
using ThermReport.Core.Engine;
using ThermReport.Core.Moisture;
using ThermReport.Core.Report;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    /// <summary>Runs the 1D moisture check for every planned build-up off the UI thread,
    /// shows progress in the summary, and stores the finished set with the drawing.
    /// Results are dropped if the drawing or its 1D elements changed while the runs went.</summary>
    public async Task RunOneDAsync()
    {
        // Both a loaded document and a solved canvas result are required before anything is
        // planned.
        if (_doc is null || _canvas.Result is null) { Toast("Solve first", true); return; }
        // The flag is set only after planning succeeds and is cleared in finally, so a second call
        // made while the first is still awaiting stops here.
        if (_oneDRunning) { Toast("The 1D runs are already going", true); return; }
        DrawingDoc doc = _doc;
        var settings = doc.MoistureSettings;
        if (!settings.HasWeather) { Toast("Choose the site's weather file first, or the PHPP's climate (Moisture…)", true); return; }
        var phpp = PhppSource?.Invoke();
        // The JSON round trip gives the worker its own MoistureSettings object, so edits to
        // doc.MoistureSettings made during the run never reach the jobs.
        settings = System.Text.Json.JsonSerializer.Deserialize<MoistureSettings>(System.Text.Json.JsonSerializer.Serialize(settings))!;   // the job's own copy of the settings
        var (jobs, notRun) = OneDMoisture.Plan(doc, phpp, settings);
        // These snapshots are compared after the await; a change to either counter means the rows
        // describe a model that no longer exists.
        int gen0 = _modelGen, flank0 = _flankGen;   // the drawing as the run reads it
        if (jobs.Count == 0)
        {
            // If Plan produced no jobs, its not-run reasons are listed. When there are none, a
            // hint about adding 1D elements is shown instead.
            Toast("No 1D build-ups to run" + (notRun.Count > 0 ? ": " + string.Join("; ", notRun) : ": add 1D elements (1D line) with a PHPP assembly or \"From this drawing\""), error: true);
            return;
        }

        // Setting the flag before the first await closes the window for a second start.
        _oneDRunning = true;
        _moistProgress = $"1D: {jobs.Count} build-up(s)…";
        UpdateSummary();
        Toast($"1D runs started in the background: {jobs.Count} build-up{(jobs.Count == 1 ? "" : "s")}, " +
              $"{settings.Years} years each (a minute or two each, several at once). Keep working; a message says when they're done.");
        try
        {
            // The progress callback runs on the worker, and Post moves it to the UI thread. It
            // checks _oneDRunning there, so a message that arrives after finally has cleared the
            // flag cannot bring back a stale progress line.
            var set = await Task.Run(() => OneDMoisture.Run(jobs, notRun, OneDCacheDir, msg =>
                Dispatcher.UIThread.Post(() => { if (_oneDRunning) { _moistProgress = msg; UpdateSummary(); } })));
            // This return happens without a toast. The finally block still clears the flag and the
            // progress text.
            if (!ReferenceEquals(doc, _doc)) return;   // the drawing was replaced while it ran: its results no longer belong here
            if (gen0 != _modelGen || flank0 != _flankGen) { Toast("The drawing or its 1D elements changed while the 1D runs went: their results weren't kept — run them again", error: true); return; }   // the model the run read changed in place: its rows are stale
            _oneD = set;
            // A failed serialise or save is ignored. The set stays in _oneD for this session
            // either way.
            try { doc.OneDResultText = ResultStore.Save(set); doc.Save(); } catch { }
            // MaxBy returns null when Runs is empty, and the message below handles that case. With
            // peaks of 1.2 and 3.4, worst is the 3.4 run, and because 3.4 ≥ 3 the toast is marked
            // as an error.
            var worst = set.Runs.MaxBy(r => r.HighestMould);
            // Seconds is divided by 60, so a 150 s run shows as 2.5 min.
            Toast($"1D runs done ({set.Seconds / 60:0.0} min): " +
                  string.Join(", ", set.Runs.Select(r => $"{RunName(r)} {r.HighestMould:0.00}")) +
                  (worst is null ? "" : $" — highest {worst.HighestMould:0.00} at {worst.HighestAt}") +
                  (set.NotRun.Count > 0 ? " · not run: " + string.Join("; ", set.NotRun) : ""),
                error: worst is not null && worst.HighestMould >= 3);
        }
        catch (Exception e) { Toast("1D runs failed: " + e.Message, error: true); }
        finally { _oneDRunning = false; _moistProgress = null; UpdateSummary(); }
    }

    /// <summary>The interior-surface mould check (VTT) as its own background task: a
    /// weather year forced down every surface's temperature factor, the VTT index
    /// through every hourly surface humidity. The result is kept with the drawing
    /// unless the drawing changed while it ran.</summary>
    /// <param name="showWindow">Whether to open the results window when done.</param>
    public async Task RunSurfaceAsync(bool showWindow = true)
    {
        if (_doc is null || _canvas.Result is null) { Toast("Solve first", true); return; }
        DrawingDoc doc = _doc;
        // Only _modelGen is captured here. Flank edits are not checked for this run.
        int gen0 = _modelGen;   // the drawing geometry the run will read
        Toast("Surface check running in the background (seconds)…");
        try
        {
            // Unlike the 1D run, the live doc.MoistureSettings object is passed to the worker, not
            // a copy.
            var res = await Task.Run(() => SurfaceMould.Run(doc, doc.MoistureSettings));
            doc.Solve(1.0);
            // Both a replaced document and an edited one end the same way: the result is dropped
            // and an error toast is shown.
            if (!ReferenceEquals(doc, _doc) || gen0 != _modelGen) { Toast("The drawing changed during the surface check: its result wasn't kept — run it again", error: true); return; }   // the model it ran on isn't the one on screen any more
            _surface = res;
            try { doc.SurfaceResultText = ResultStore.Save(res); doc.Save(); } catch { }
            var worst = res.Worst;
            Toast(worst is null
                    ? $"Surface check: no mould-sensitive surface ({res.Seconds:0.0} s)"
                    : $"Surface check ({res.Years} yr, {res.Seconds:0.0} s): highest mould index {worst.MaxMould:0.00} on {worst.Material}, "
                      + $"RH up to {worst.MaxRh:P0}, {worst.HoursOver80} h above 80 % in the last year",
                error: worst is not null && worst.MaxMould >= 3);
            // With showWindow false, the result is still stored and reported in a toast.
            if (showWindow) ShowSurfaceResults(res);
        }
        catch (Exception e) { Toast("Surface check failed: " + e.Message, true); }
    }

    /// <summary>
    /// Builds a scrollable, non-modal results window owned by Host from one SurfaceMouldResult.
    /// </summary>
    private void ShowSurfaceResults(SurfaceMouldResult res)
    {
        var w = new Window { Title = "Surface check", Width = 780, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = "Surface check: interior surfaces, hour by hour", FontSize = 16, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = $"{res.Weather}, {res.Years} year(s), indoor {res.Indoor}. Each surface point's temperature factor comes from one heat solve with Rsi 0.25 inside; "
            + "its temperature and RH for every hour follow from that (θs = θe + f·(θi − θe), RH = p_i / psat(θs)), and the VTT mould index runs through the hours in order. Interior surfaces only: mould inside the build-up needs the full run.",
            TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12 });
        var worst = res.Worst;
        // When Worst is null, the whole block is skipped, including the colour scale, the banner
        // and the per-material rows. In those rows, "lowest f" is the minimum over every point of
        // that material, not just its worst point.
        if (worst is not null)
        {
            // The report colour for the peak index is converted component by component into an
            // Avalonia colour for the banner background.
            var kc = ThermReport.Core.Report.Render.MouldColour(worst.MaxMould);
            var bg = Avalonia.Media.Color.FromRgb(kc.Red, kc.Green, kc.Blue);
            panel.Children.Add(new Image
            {
                Source = new Bitmap(new MemoryStream(ThermReport.Core.Report.Render.MouldScale(worst.MaxMould, 640f, 64f))),
                MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left
            });
            // The banner text is white above index 2 and a dark green-grey at or below it, so it
            // stays readable on the colour from MouldColour.
            panel.Children.Add(new Border { Background = new SolidColorBrush(bg), CornerRadius = new CornerRadius(4), Padding = new Avalonia.Thickness(10, 6),
                Child = new TextBlock { Text = $"Highest mould index {worst.MaxMould:0.00} — {PdfReport.MouldBand(worst.MaxMould)} · "
                    + $"{worst.Material} at ({worst.At.X:0}, {worst.At.Y:0}) mm, temperature factor {worst.F:0.000}, RH up to {worst.MaxRh:P0}, {worst.HoursOver80} h above 80 % (last year)",
                    Foreground = new SolidColorBrush(worst.MaxMould > 2 ? Avalonia.Media.Colors.White : Avalonia.Media.Color.Parse("#1B2A1E")), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap } });
            // the worst point of each material, highest mould index first
            foreach (var p in res.Points.GroupBy(p => p.Material).Select(g => g.MaxBy(p => p.MaxMould)).OrderByDescending(p => p.MaxMould))
                panel.Children.Add(new TextBlock { FontSize = 12, Text = $"  {p.Material} ({p.Class.Replace('_', ' ')}): mould {p.MaxMould:0.00}, lowest f {res.Points.Where(q => q.Material == p.Material).Min(q => q.F):0.000}, RH max {p.MaxRh:P0}, {p.HoursOver80} h > 80 %" });
        }
        // Notes from the result are shown whether or not a worst point exists.
        foreach (var n in res.Notes) panel.Children.Add(new TextBlock { Text = n, Foreground = Ui.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Hours of the weather year per 0.1 °C of outdoor temperature", FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 8, 0, 0) });
        // HoursChart returns image bytes that Bitmap decodes. It draws HoursPerBand starting from
        // BandStart.
        panel.Children.Add(new Image { Source = new Bitmap(new MemoryStream(ThermReport.Core.Report.Render.HoursChart(res.BandStart, res.HoursPerBand, 720f, 220f))), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left });
        // The table section appears only when the result carries rows.
        if (res.Table.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = "At the coldest surface point, per 0.1 °C of outdoor temperature (mean indoor conditions in those hours)", FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 8, 0, 0) });
            // The header spacing matches the field widths in the loop below (7, 7, 7, 8, 7, 6), so
            // the columns line up in the monospace box.
            var sb = new StringBuilder("  θe °C   hours   θi °C   p_i Pa   θs °C    RH\n");
            // Each row is one 0.1 °C outdoor band. Rows above 0.8 RH get a marker.
            foreach (var (te, h, ti, p, ts, rh) in res.Table)
                sb.AppendLine($"{te,7:0.0} {h,7} {ti,7:0.0} {p,8:0} {ts,7:0.0} {rh,6:P0}{(rh > 0.8 ? "  ▲ over 80 %" : "")}");
            // A read-only TextBox keeps the fixed-width table copyable, and the font list falls
            // back across platforms.
            panel.Children.Add(new TextBox { Text = sb.ToString(), IsReadOnly = true, FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 12, Height = 260, AcceptsReturn = true });
        }
        w.Content = new ScrollViewer { Content = panel };
        // The window is shown with Host as its owner and no null check, unlike the cavity window.
        w.Show(Host);
    }

    /// <summary>"Suggest": runs a ventilated air-cavity depth sweep behind the first
    /// flank whose 1D cut allows it — 4 façades × 4 depths and a no-cavity run,
    /// 5 years each — and shows each façade's results in a window and as a message.</summary>
    private async Task SuggestCavityAsync()
    {
        if (_doc is null || _canvas.Result is null) { Toast("Solve first: the suggestion uses the solved section", true); return; }
        // Guards against overlapping suggestion runs. The flag is cleared in finally.
        if (_cavityRunning) { Toast("A cavity suggestion is already running", true); return; }
        var s = _doc.MoistureSettings;
        // s refers to the live settings object; it is not copied for the worker.
        if (!s.HasWeather) { Toast("Set the weather first (Analyse → Moisture…): the cavity's airflow comes from its wind", true); return; }
        // the first flank with a usable cut; the depth needs the 1D line behind it
        CutResult? cut = null;
        var wall = ""; var why = new List<string>();
        // Only flanks with at least one segment are tried, and each is cut along its first
        // segment.
        foreach (var f in _doc.ReportInfo.Flanks.Where(f => f.Segs is { Count: > 0 }))
        {
            // When Cut returns null, run holds the reason, which is collected for the message at
            // 164.
            var c = OneDFromDrawing.Cut(_doc, f.Segs[0], out var run, true);
            if (c is null) { why.Add(f.Name + ": " + run); continue; }
            // A non-null WhyNot means the cut cannot take a cavity. The reason is recorded and the
            // search moves on.
            var nope = CavitySuggest.WhyNot(c);
            if (nope is not null) { why.Add(f.Name + ": " + nope); continue; }
            // The search stops at the first usable flank, so later flanks are never tested.
            cut = c; wall = f.Name; break;
        }
        // An empty why list means no flank had any segments, so the hint asks for a 1D line.
        if (cut is null) { Toast("No wall to test: " + (why.Count > 0 ? string.Join("; ", why) : "draw a 1D line through the wall (1D line button) first"), true); return; }
        _cavityRunning = true;
        Toast($"Cavity suggestion started in the background: {wall} ({cut.Summary}), 4 façades × 4 depths and no cavity, 5 years each — a few minutes");
        try
        {
            // The final argument 5 is the per-run year count. Progress text is written straight
            // into _status on the UI thread.
            var res = await Task.Run(() => CavitySuggest.Run(wall, cut, s, m => Dispatcher.UIThread.Post(
                () => _status.Text = m), 5));
            var lines = CavitySuggest.Lines(res);
            var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = "Ventilated cavity behind the " + res.Outer + " — " + res.Wall,
                FontWeight = FontWeight.SemiBold, FontSize = 15 });
            foreach (var (name, _) in CavitySuggest.Facades)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                row.Children.Add(new TextBlock { Text = name, Width = 60, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold });
                // A null DepthMm sorts as -1, so the no-cavity cell comes first in each façade
                // row, ahead of the tested depths.
                foreach (var cell in res.Cells.Where(c => c.Facade == name).OrderBy(c => c.DepthMm ?? -1))
                {
                    // State maps the peak's mould state to text, background and border colour
                    // strings, which are parsed below.
                    var (txt, bg, br) = Ui.State(Ui.MouldState(cell.Peak));
                    var dot = new Border { Background = new SolidColorBrush(Avalonia.Media.Color.Parse(bg)),
                        BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse(br)), BorderThickness = new Avalonia.Thickness(1),
                        CornerRadius = new CornerRadius(4), Padding = new Avalonia.Thickness(8, 4), Width = 92,
                        Child = new TextBlock { Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(txt)),
                            Text = $"{(cell.DepthMm is { } dd ? $"{dd:0} mm" : "none")}\n{cell.Peak:0.00}", TextAlignment = TextAlignment.Center } };
                    row.Children.Add(dot);
                }
                panel.Children.Add(row);
            }
            foreach (var l in lines) panel.Children.Add(new TextBlock { Text = l, TextWrapping = TextWrapping.Wrap });
            foreach (var n in res.Notes) panel.Children.Add(new TextBlock { Text = n, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12 });
            panel.Children.Add(new TextBlock { Text = CavityVentilation.Assumptions(s.VentSlotMm), TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12 });
            panel.Children.Add(new TextBlock { Text = "Check the chosen depth with the full 2D run: paint the cavity \"Air cavity, ventilated (to outside)\" and run again.",
                TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12 });
            var w = new Window { Title = "Suggested cavity", Width = 720, Height = 560,
                Content = new ScrollViewer { Content = panel }, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // Without a Host, the window opens unowned.
            if (Host is not null) w.Show(Host); else w.Show();
            // For each façade the toast says "none needed" when the no-cavity peak is at most 1.
            // Otherwise it gives the depth from Smallest with limit 3, or "no depth tested" when
            // that returns null. For example, a no-cavity peak of 2.4 with Smallest returning 40
            // shows "40 mm".
            Toast("Cavity suggestion ready: " + string.Join(" · ", CavitySuggest.Facades.Select(f =>
                f.Item1 + " " + (res.NoCavity(f.Item1) <= 1 ? "none needed" : (res.Smallest(f.Item1, 3) is { } d ? $"{d:0} mm" : "no depth tested")))));
        }
        catch (Exception e) { Toast("Couldn't suggest a cavity: " + e.Message, error: true); }
        finally { _cavityRunning = false; UpdateStatus(); }
    }
}
