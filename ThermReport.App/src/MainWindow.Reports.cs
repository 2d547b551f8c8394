/*
 * Builds a detail's PDF report and drives the moisture runs behind it. GenerateAsync checks the
 * licence and inputs, generates any linked slab-edge detail first so its ψ is known, and picks a
 * weather source: the project's weather file, or a copy of the settings that carries the PHPP's
 * monthly climate. It then runs each moisture assembly off the UI thread, writes the report in the
 * background, and stores ψ, fRsi and mould results on the setup before saving, logging and opening
 * the PDF. MoistureStates reads each drawing's stored quick and full results. MoistureSection and
 * RunBatchTestAsync use those states to show or start full runs, sharing _batchCts with
 * AbandonRuns.
 */
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThermReport.Core.Drawing;
using ThermReport.Core.Moisture;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;
using ThermReport.Core.Report;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The catalogue flag is passed on to ReportProject.Generate and to the recursive slab-edge
    /// call, so an edge generated here gets a catalogue copy too when this report does.
    /// </summary>
    async Task GenerateAsync(DetailSetup setup, bool catalogue)
    {
        if (!Licensed()) return;
        var d = setup.Detail;
        if (d.Sides.Count == 0) { Toast("Link the THERM detail folder first", true); return; }
        // A U-value of zero or below marks a 1D element with no PHPP assembly chosen, and the
        // report is refused until every element has one.
        if (d.Sides.SelectMany(s => s.OneD).Any(e => e.U <= 0)) { Toast("Choose a PHPP assembly for every 1D element", true); return; }

        // A sill subtracts its slab edge's ψ: generate the edge first, once, and use the ψ it gives.
        foreach (var s in d.Sides.Where(x => x.SlabEdge?.DetailKey is not null))
        {
            var edge = _project!.Details.FirstOrDefault(x => x.TbKey == s.SlabEdge!.DetailKey);
            if (edge is null) continue;
            // The edge != setup test keeps a detail from generating itself when it names itself as
            // its own slab edge.
            if (edge.LastPsiInternal is null && edge != setup)
            {
                Toast("Generating the slab edge report (" + edge.Detail.Heading + ") first: the sill subtracts its ψ", false);
                await GenerateAsync(edge, catalogue);
                // If the edge report failed and still has no ψ, the sill has nothing to subtract,
                // so this report stops here.
                if (edge.LastPsiInternal is null) return;
            }
            // This runs for every edge found, whether it was generated just now or earlier.
            LinkSlabEdge(s, edge);
        }

        Toast("Generating " + d.Heading + "…", false);
        try
        {
            var outDir = Path.Combine(_project!.Folder, "THERM reports");
            Directory.CreateDirectory(outDir);
            // Spaces become underscores, then invalid file-name characters do too. For example,
            // "Wall / roof" becomes "Wall___roof". Two headings that map to the same name write to
            // the same PDF.
            var safe = string.Concat(d.Heading.Replace(" ", "_").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var pdf = Path.Combine(outDir, safe + ".pdf");
            d.PhppFile = _project.PhppFile;                             // the report shows the 1D build-ups from its U-values sheet
            var ms = _project.Moisture;
            List<MoistureResult>? moisture = null;
            if (ms.WeatherFile is null || !File.Exists(ms.WeatherFile))
            {
                // The project has no weather file, but the .phpp may carry a climate: the moisture run is then a screen.
                // Say so, and say which climate.
                var monthly = _phpp?.MonthlyClimate;
                if (monthly is not null)
                {
                    // The JSON round trip makes a separate copy, so the project's own settings
                    // keep their weather file and never gain the monthly climate. Only this run
                    // uses the copy.
                    ms = JsonSerializer.Deserialize<MoistureSettings>(JsonSerializer.Serialize(ms))!;
                    ms.WeatherFile = null;
                    ms.Monthly = monthly;
                    // A band of "near" is spelled out in words, and any other band text is shown
                    // as it stands.
                    if (setup.IncludeMoisture) Toast($"Moisture: no weather file set, so the PHPP's climate ({monthly.Name}, {(monthly.Band == "near" ? "near the mould threshold" : monthly.Band)}) is used as a screen — see the report's notes", false);
                }
            }
            if (setup.IncludeMoisture && ms.HasWeather)
            {
                var runs = ReportProject.MoistureRuns(d, _phpp);
                var cache = Path.Combine(outDir, "moisture_cache");
                moisture = new();
                // The runs are awaited one after another, so only one solver runs at a time here.
                foreach (var (asm, stud) in runs)
                {
                    Toast($"Moisture: {asm.Id} {(stud ? "stud/rafter path" : "insulated bay")} ({moisture.Count + 1} of {runs.Count}), running in the background — the report is written when it's done…", false);
                    // Only InvalidDataException is absorbed. Any other exception escapes to the
                    // outer catch and fails the whole report.
                    try
                    {
                        // The solver runs off the UI thread.
                        var r = await Task.Run(() => MoistureRun.Run(asm, stud, ms, _phpp, cache, null));
                        moisture.Add(r);
                    }
                    catch (InvalidDataException ex)
                    {
                        // An assembly that can't be read is a hole in this detail's moisture result, not a failure of the
                        // report: leave it out and say why.
                        Toast($"Moisture: {asm.Id} {(stud ? "stud path" : "bay")} left out — {ex.Message}", true);
                    }
                }
            }
            else if (setup.IncludeMoisture)
            {
                Toast("Moisture check skipped: no weather file set (top bar), and no climate could be read from the PHPP", true);
            }
            // Moisture settings and results reach the report only when the setup asks for
            // moisture. The results list can still be null there when no weather source was found.
            var (sides, cataloguePdf) = await Task.Run(() =>
                ReportProject.Generate(outDir, d, catalogue, pdf,
                    setup.IncludeMoisture ? ms : null, setup.IncludeMoisture ? moisture : null));
            setup.LastPdf = pdf;
            if (cataloguePdf != null)
            {
                // A fresh catalogue copy invalidates an earlier submission of it.
                setup.LastCataloguePdf = cataloguePdf;
                // The catalogue's metadata is read from a .json file beside the catalogue PDF with
                // the same name. If that file is missing, the read throws into the outer catch,
                // after LastPdf has already been set.
                setup.LastCatalogueMeta = File.ReadAllText(Path.ChangeExtension(cataloguePdf, ".json"));
                setup.CatalogueSubmission = null;
                setup.CatalogueSentAt = null;
            }
            // One side gives its own ψ, and several sides give the largest. For example, sides at
            // 0.012 and 0.031 store 0.031.
            setup.LastPsiInternal = sides.Count == 1 ? sides[0].Psi : sides.Max(s => s.Psi);
            // External ψ is kept only when every side has a conversion or any side has a slab
            // edge. Otherwise it is null, and the toast falls back to the internal ψ.
            setup.LastPsiExternal = sides.All(s => s.Conversion != null) || sides.Any(s => s.Input.SlabEdge != null) ? sides.Max(s => s.PsiPhpp) : null;
            // ToDictionary throws on two sides with the same name, which lands in the outer catch.
            setup.LastSidePsi = sides.ToDictionary(s => s.Name, s => s.PsiPhpp);
            // This keeps the lowest governing fRsi over the sides. When no side has one,
            // DefaultIfEmpty yields a single null and Min returns null.
            setup.LastFrsi = sides.Select(s => s.MouldCheck?.Governing?.Frsi).Where(x => x.HasValue).DefaultIfEmpty().Min();
            // This keeps the worst mould index over the runs that finished, or null when none
            // finished.
            setup.LastMould = moisture is { Count: > 0 } ? moisture.Max(m => m.HighestMould) : null;
            // Results are saved before the log and the open, so a failure in those steps still
            // leaves them on the setup.
            Save();
            RefreshList();
            Log(outDir, d, sides, pdf);
            Toast("Report written: " + Path.GetFileName(pdf) + " · ψ " + Fmt(setup.LastPsiExternal ?? setup.LastPsiInternal, 3) +
                (setup.LastMould is double m ? $" · highest mould index {m:0.00}" : "") + (cataloguePdf == null ? "" : " · catalogue copy made"), false);
            OpenFile(pdf);
        }
        catch (Exception ex) { Toast("Report failed: " + ex.Message, true); }
    }

    /// <summary>
    /// Appends one markdown table row per report. The header is written only when the log file is
    /// first created.
    /// </summary>
    static void Log(string outDir, Detail d, List<SideResult> sides, string pdf)
    {
        var doc = Path.Combine(outDir, "report_log.md");
        if (!File.Exists(doc))
            File.WriteAllText(doc, "# Report log\n\n| When | Detail | ψ internal | ψ external | fRsi | PDF |\n|---|---|---|---|---|---|\n");
        var psi = string.Join("; ", sides.Select(s => $"{s.Name} {s.Psi:0.000}"));
        // The ψ external column lists only the sides that have a conversion, so it can be empty
        // while the ψ internal column is not.
        var ext = string.Join("; ", sides.Where(s => s.Conversion != null).Select(s => $"{s.Name} {s.Conversion!.PsiE:0.000}"));
        var frsi = string.Join("; ", sides.Where(s => s.MouldCheck?.Governing != null).Select(s => $"{s.Name} {s.MouldCheck!.Governing!.Frsi:0.000}"));
        // The time is local and day-first, for example "05/03/2024 14:07".
        File.AppendAllText(doc, $"| {DateTime.Now:dd/MM/yyyy HH:mm} | {d.Heading} | {psi} | {ext} | {frsi} | {Path.GetFileName(pdf)} |\n");
    }

    private static void OpenFile(string path)
    {
        try
        {
            // macOS opens the file through the open command, and other systems use shell execute,
            // which hands it to the default app. Any failure is swallowed.
            if (OperatingSystem.IsMacOS()) System.Diagnostics.Process.Start("open", new[] { path });
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch { /* leave the file for the user to open */ }
    }

    /// <summary>
    /// RunBatchTestAsync subscribes to this event to learn that a batch of full runs has finished.
    /// </summary>
    public event Action? BatchDone;

    /// <summary>A one-click check: builds a throwaway two-wall project, runs the quick screen on each wall, then the full
    /// moisture runs two at a time through the UI, waits for them and reports each drawing's state. Writes
    /// <paramref name="outDir"/>/batch-test.txt (one line per check) and /b1-project.png.</summary>
    public async Task RunBatchTestAsync(string outDir, string wallJson, string epw)
    {
        Directory.CreateDirectory(outDir);
        var junct = Path.Combine(outDir, "Batch test.junct");
        // Any earlier test project is deleted, so each test starts from an empty file.
        if (File.Exists(junct)) File.Delete(junct);
        var own = new OwnSetup { Building = "Batch test", FrsiMode = "zone", Zone = 4 };
        own.Details.Add(new OwnDetail { Key = "own:1", Name = "Wall A", Kind = "tb", Group = 15 });
        own.Details.Add(new OwnDetail { Key = "own:2", Name = "Wall B", Kind = "tb", Group = 15 });
        var p = ReportProject.CreateOwn(junct, own);
        var log = new List<string>();
        foreach (var k in new[] { "own:1", "own:2" })
        {
            // Each wall gets its own parse of the same JSON, so the two drawings share no state.
            var doc = DrawingDoc.FromText(File.ReadAllText(wallJson), _ => { }, 0.5);
            doc.MoistureSettings.WeatherFile = epw;
            doc.MoistureSettings.Years = 1;
            doc.Solve(1);
            var quick = Junction2D.RunQuick(doc, doc.MoistureSettings);
            doc.QuickResultText = ResultStore.Save(quick);
            var detail = new DetailSetup { TbKey = k };
            detail.Drawings.Add(new DetailDrawing { Name = "Section", Text = doc.ToText() });
            p.Details.Add(detail);
            log.Add($"{k}: quick run mould {quick.Summary.HighestMould:0.000}, full estimate {quick.FullMinutesEstimate:0.00} min ({quick.Nodes} points quick)");
        }
        p.Save();
        // The saved project is reloaded into the window, so the states below come from what the
        // window sees.
        await LoadOwnAsync(junct);
        List<MoistState> states = MoistureStates();
        log.Add("before: " + string.Join("; ", states.Select(s => $"{s.Label} full {s.Full} quick {s.Quick} est {s.EstimateMin:0.00}")));
        // Both at once; wait for the batch, at most 15 minutes.
        var done = new TaskCompletionSource();
        // TrySetResult makes any repeated raise of the event harmless.
        BatchDone += () => done.TrySetResult();
        // Only drawings with a quick screen and no full run are started, two at a time.
        await RunAllFullAsync(states.Where(s => s.Quick && !s.Full).ToList(), 2);
        // A timeout raises no error: the states are read either way, so unfinished runs show up as
        // not full in the log.
        await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(15)));
        List<MoistState> after = MoistureStates();
        log.Add("after: " + string.Join("; ", after.Select(s => $"{s.Label} full {s.Full} mould {s.Mould:0.000}")));
        // What a reopened project carries.
        var reopened = ReportProject.OpenOwn(junct);
        log.Add("saved in the project file: " + string.Join(", ", reopened.Details.SelectMany(d => d.Drawings)
            .Select(d => d.Text.Contains("\"MoistResult\":\"") ? "full result kept" : "MISSING")));
        ShowMatch();
        await Task.Delay(600);
        // The capture is sized to the window's bounds, truncated to whole pixels.
        using (var img = new RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height))) { img.Render(this); img.Save(Path.Combine(outDir, "b1-project.png")); }
        File.WriteAllLines(Path.Combine(outDir, "batch-test.txt"), log);
        // Leave no trace in this machine's recent list.
        var prefs = UserPrefs.Load();
        // Recent entries under the output folder are matched without regard to case. The
        // preferences are saved only when an entry was removed.
        if (prefs.Recent.RemoveAll(x => x.StartsWith(outDir, StringComparison.OrdinalIgnoreCase)) > 0) prefs.Save();
    }

    /// <summary>Put the running work away: cancel the batch and abandon every open drawing's run.</summary>
    void AbandonRuns()
    {
        _batchCts?.Cancel();
        foreach (var v in _views.Values) v.Abandon();
        // Clearing the map after abandoning means later lookups find no stale views.
        _views.Clear();
    }

    /// <summary>Every drawing's moisture state, in project order.</summary>
    List<MoistState> MoistureStates()
    {
        var list = new List<MoistState>();
        // With no project open, the list is empty.
        if (_project is null) return list;
        foreach (var setup in _project.Details)
        foreach (var drawing in setup.Drawings)
        {
            bool full = false, quick = false;
            double? estimate = null, mould = null;
            try
            {
                if (drawing.Text.Length > 0)
                {
                    // Any parse or load error falls to the empty catch and leaves the drawing
                    // reported as not run.
                    using var doc = JsonDocument.Parse(drawing.Text);
                    if (doc.RootElement.TryGetProperty("MoistResult", out var mr) && mr.ValueKind == JsonValueKind.String)
                    {
                        full = true;
                        mould = ResultStore.Load<JunctionMoistureResult>(mr.GetString())?.Summary.HighestMould;
                    }
                    if (doc.RootElement.TryGetProperty("QuickResult", out var qr) && qr.ValueKind == JsonValueKind.String
                        && ResultStore.Load<JunctionMoistureResult>(qr.GetString()) is { } q)
                    {
                        quick = true;
                        estimate = q.FullMinutesEstimate;
                        // A full result's mould index wins, and the quick one is used only when
                        // there is no full run.
                        if (!full) mould = q.Summary.HighestMould;
                    }
                }
            }
            catch { }
            // The label uses the TB group's name when one matches the key, and otherwise the
            // detail's title.
            string label = _tbs.FirstOrDefault(t => t.Key == setup.TbKey)?.Name ?? setup.Detail.Title;
            list.Add(new MoistState(setup, drawing, label + " — " + drawing.Name, full, quick, estimate, mould));
        }
        return list;
    }

    /// <summary>A detail's own PDF: its first drawing's report when there are drawings, else its THERM report.
    /// A detail with neither gets a note, not a guess.</summary>
    async Task ReportForAsync(DetailSetup d, TbGroup tb)
    {
        var first = d.Drawings.FirstOrDefault();
        if (first is not null)
        {
            OpenDetailDrawing(d, tb, first);
            // The method waits only if opening the drawing left a view for it in _views.
            if (_views.TryGetValue(first, out var v)) await v.ReportWhenReadyAsync();
        }
        else if (d.Detail.Sides.Count > 0)
        {
            await GenerateAsync(d, false);
            RefreshList();
            // The match view is shown again only when the generation left nothing on screen.
            if (_current is null && _shownDrawing is null) ShowMatch();
        }
        else Toast(tb.Name + ": nothing to report yet — draw it or link its THERM files first", true);
    }

    /// <summary>Each drawing's moisture state, and "Run all" for every drawing with a quick screen but no full run. Nothing runs
    /// until somebody presses it.</summary>
    void MoistureSection()
    {
        var states = MoistureStates();
        if (states.Count == 0) return;
        _editor.Children.Add(H("Moisture (2D): full runs"));
        // Runs at a time: half the cores, at least one, at most four.
        var pending = states.Where(s => s.Quick && !s.Full).ToList();
        // For example, 12 cores give 6, capped at 4. A single core gives 0, which is raised to 1.
        int share = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));
        foreach (var s in states)
            _editor.Children.Add(Note(s.Full ? $"✓ {s.Label}: full run done, highest mould index {s.Mould:0.00}"
                : s.Quick ? $"◐ {s.Label}: quick run (screening) mould {s.Mould:0.00} · full run pending, about {s.EstimateMin:0} min"
                : "○ " + s.Label + ": not run yet (open the drawing: Moisture → Run, a quick run that estimates the full one)"));
        if (pending.Count > 0)
        {
            double sequential = pending.Sum(p => p.EstimateMin ?? 0);
            // The estimate is the longest single run or the total divided by the share, whichever
            // is larger. For example, runs of 10, 4 and 4 minutes with a share of 2 give max(10,
            // 18 / 2) = 10. Missing estimates count as 0.
            double wall = Math.Max(pending.Max(p => p.EstimateMin ?? 0), sequential / share);
            // The button is disabled while _batchCts is set, meaning a batch is under way.
            var runAll = new Button { Content = new TextBlock { Text = _batchCts is null ? $"Run all {pending.Count} full run{(pending.Count == 1 ? "" : "s")} (about {wall:0} min, {share} at a time)" : "Full runs going…" }, IsEnabled = _batchCts is null, Margin = new Thickness(0, 4) };
            // The click uses the pending list as it stood when the panel was built.
            runAll.Click += async (_, _) => await RunAllFullAsync(pending, share);
            var stop = new Button { Content = new TextBlock { Text = "Stop" }, IsVisible = _batchCts is not null };
            // Cancelling stops the batch, while runs that have already finished stay stored.
            stop.Click += (_, _) => { _batchCts?.Cancel(); Toast("Stopping the full runs (the finished ones are kept)", false); };
            _editor.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8d, Children = { runAll, stop } });
            _editor.Children.Add(Note($"They run in the background, {share} at a time on this computer; keep working or leave it running. Reports can be written meanwhile: they show the surface check and the quick run as screening until a detail's full run is done."));
        }
        // The latest batch status, if any, is shown under the buttons.
        if (_batchStatus.Length > 0) _editor.Children.Add(Note(_batchStatus));
    }
}
