using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using ThermReport.Core;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Moisture;
using ThermReport.Core.Report;

namespace ThermReport.App;

/// <summary>
/// A drawing canvas that becomes a heat-flow model. Import/draw a section,
/// draw more lines, then paint each cavity and material, put a temperature
/// on each outside edge, and solve.
/// </summary>
public sealed partial class DrawingView : UserControl
{
    /// <summary>The window hosting this view.</summary>
    public Avalonia.Controls.Window? Host => TopLevel.GetTopLevel(this) as Avalonia.Controls.Window;
    public string HostTitle
    {
        // Without a host window the cached title is the answer, and it is also used if the host's
        // title is null, so the getter never returns null.
        get => Host is null ? _title : Host.Title ?? _title;
        // The new title is cached first, so it survives until a host exists and is not lost when
        // the view is re-hosted.
        set
        {
            _title = value;
            if (Host is not null) Host.Title = value;
            TitleChanged?.Invoke(value);
        }
    }

    /// <summary>Fires when the host window's title changes.</summary>
    public event Action<string>? TitleChanged;

    public event EventHandler? OnOpen;

    /// <summary>The view's own window has opened: OnOpen runs, once.</summary>
    internal void Open()
    {
        if (_opened) return;
        _opened = true;
        OnOpen?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised when the view wants its window closed.</summary>
    public event Action? CloseRequested;

    private void HostKey(EventHandler<KeyEventArgs> handler, bool both = false) => _keys.Add((handler, both));

    /// <summary>The host window's keys, ahead of the focused control: the handlers run in the order they were
    /// hooked until one takes the key; a bubble-phase handler sees every key, taken or not.</summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        foreach (var (handler, bubble) in _keys.ToList())
            if (bubble || !e.Handled) handler(sender, e);
    }

    /// <summary>The drawing's shortcuts: F3 snap, F7 grid, F8 ortho, F9 grid snap, Ctrl+Z / Ctrl+Y undo and redo,
    /// Ctrl+C / Ctrl+V copy and paste, Ctrl+S save, Delete the selection, Esc ends the command.</summary>
    private void OnHostKey(object? sender, KeyEventArgs e)
    {
        // Another text box (a field of the host window) keeps its own keys; the command box shares them.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        if (focused is TextBox other && other != _cmd) return;
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool typing = !string.IsNullOrEmpty(_cmd.Text);
        switch (e.Key)
        {
            case Key.F3: _osnap.IsChecked = _osnap.IsChecked != true; break;
            case Key.F7: _grid.IsChecked = _grid.IsChecked != true; break;
            case Key.F8: _ortho.IsChecked = _ortho.IsChecked != true; break;
            case Key.F9: _gridSnap.IsChecked = _gridSnap.IsChecked != true; break;
            case Key.Z when ctrl && shift: Redo(); break;
            case Key.Y when ctrl: Redo(); break;
            case Key.Z when ctrl: Undo(); break;
            case Key.C when ctrl && !typing: CopySelection(); break;
            case Key.V when ctrl && !typing: StartPaste(); break;
            case Key.S when ctrl: _ = SaveAsync(); break;
            case Key.Delete when !typing: DeleteSelected(); break;
            case Key.Escape: CancelTool(); _cmd.Clear(); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>The command line: Enter runs what is typed (an empty line finishes the command), and typing
    /// anywhere in the drawing goes to the command box.</summary>
    private void OnHostKeyBubble(object? sender, KeyEventArgs e)
    {
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        if (focused is TextBox other && other != _cmd) return;
        if (e.Key == Key.Enter)
        {
            var text = _cmd.Text ?? "";
            _cmd.Clear();
            RunCommand(text);
            e.Handled = true;
            return;
        }
        // The character itself arrives as text input, which follows the focus into the command box.
        if (focused != _cmd && (e.KeyModifiers & ~KeyModifiers.Shift) == KeyModifiers.None
            && e.KeySymbol is { Length: 1 } ch && !char.IsControl(ch[0]) && !char.IsWhiteSpace(ch[0]))
            _cmd.Focus();
    }

    // ------------------------------------------------- screenshot test drive

    public async Task<bool> CanLeaveAsync() =>
        (HostTitle?.Contains("AUTOMATED TEST") == true)
        || _doc is not { IsUntitled: true, HasWork: true }
        || await OkToDiscardAsync();

    /// <summary>
    /// End-to-end test of the drawing tool: import a DXF test section,
    /// paint every cavity and material, put a boundary on the edges, solve,
    /// open the explanation, and make the summary + PDF — then shot each
    /// step.
    /// </summary>
    public async Task RunShotsAsync(string dxf, string outDir)
    {
        Directory.CreateDirectory(outDir);
        await LoadAsync(dxf);
        await Shot(outDir, "d1-imported.png");

        var doc = _doc!;
        // Regions are ordered from largest to smallest area. The largest gets the first material,
        // and the list repeats from the start once all six are used.
        var ids = Enumerable.Range(0, doc.Count).OrderByDescending(i => doc.Net.Regions[i].Area).ToList();
        string[] cavityList = { "Aluminium alloy", "Polyamide 6.6 + 25% glass fibre", "EPDM", "Glass (soda-lime)", "Softwood", "Air cavity" };
        for (int k = 0; k < ids.Count; k++) doc.Material[ids[k]] = cavityList[k % cavityList.Length];

        // boundary edges: the leftmost → exterior, the rightmost → interior
        var pts = doc.Net.V;
        // Edges whose midpoints lie within 3% of the width from either side become boundaries. For
        // example, with a span of 200, that is within 6 of the left or right edge.
        double minx = pts.Min(p => p.X), maxx = pts.Max(p => p.X), span = maxx - minx;
        foreach (var b in doc.BoundaryEdges())
        {
            double cx = (pts[b.A].X + pts[b.B].X) / 2;
            // The left side is exterior and the right side is interior. Edges in between keep
            // whatever boundary they had.
            if (cx < minx + 0.03 * span) doc.BcOf[b.Key] = Bc.Exterior.Name;
            if (cx > maxx - 0.03 * span) doc.BcOf[b.Key] = Bc.Interior.Name;
        }

        SaveAndRefresh("Test drive: painted, boundaries set");
        // The boundary overlay is switched on only for this shot and then switched off again.
        _bounds.IsChecked = true;
        await Shot(outDir, "d2-boundaries.png");
        _bounds.IsChecked = false;

        await SolveAsync();
        await Shot(outDir, "d3-solved.png");

        // explanation pop-up (renders the pop-up itself; main window unaffected)
        var expl = ShowExplanation();
        if (expl != null)
        {
            // The pop-up is given time to lay itself out, so its Bounds have a real size before it
            // is rendered.
            await Task.Delay(600);
            using (var bmp = new RenderTargetBitmap(new PixelSize((int)expl.Bounds.Width, (int)expl.Bounds.Height)))
            {
                bmp.Render(expl);
                bmp.Save(Path.Combine(outDir, "d4-explained.png"));
                File.WriteAllText(Path.Combine(outDir, "d4-explained.txt"), Explain.AsText(Explain.Build(doc, _canvas.Result!)));
                expl.Close();
            }
        }

        // make the summary and the PDF from the solved drawing
        if (_canvas.Result != null)
        {
            // One flanking wall is set up so the summary and the PDF have something to report.
            doc.ReportInfo = new DrawingDoc.SavedReport("Test drive", "", new() { new FlankElement("Wall (test)", 0.2, 1000, null, null, null, null) });
            UpdateSummary();
            await Shot(outDir, "d5-summary.png");
            WriteReport(Path.Combine(outDir, "d5-report.pdf"));
        }
    }

    /// <summary>Automated hatch test: the suggested materials dialog, applying its
    /// suggestions, then selecting and deleting the largest part.</summary>
    public async Task RunHatchShotsAsync(string dxf, string outDir)
    {
        Directory.CreateDirectory(outDir);
        await LoadAsync(dxf);
        var log = new List<string>();

        var hatch = ShowHatchMaterials(false);
        if (hatch != null)
        {
            await Task.Delay(700);
            using (var bmp = new RenderTargetBitmap(new PixelSize((int)hatch.Bounds.Width, (int)hatch.Bounds.Height)))
            {
                bmp.Render(hatch);
                bmp.Save(Path.Combine(outDir, "h1-dialog.png"));
            }
            hatch.Close();
        }

        ShowHatchMaterials(true);
        var doc = _doc!;
        log.Add($"after suggestions: {doc.Count} regions, {doc.Undefined} undefined; " + string.Join(", ",
            Enumerable.Range(0, doc.Count).Where(i => doc.Material[i] != null)
                .GroupBy(i => doc.Material[i]).Select(g => $"{g.Count()} {g.Key}")));
        await Shot(outDir, "h2-applied.png");

        // The part holding the most regions is picked. Regions with no part hint are ignored.
        var part = Enumerable.Range(0, doc.Count).GroupBy(i => doc.HintFor(i).Part)
            .Where(g => g.Key != null).OrderByDescending(g => g.Count()).First();
        _canvas.Selected.Clear();
        // One region of the part is selected as the seed for SelectWholePart.
        _canvas.Selected.Add(part.First());
        SelectWholePart();
        log.Add($"select whole part {part.Key}: {_canvas.Selected.Count} regions selected");
        DeleteSelected();
        log.Add($"deleted: {doc.Deleted.Count(x => x)} regions deleted");
        await Shot(outDir, "h3-part-deleted.png");
        File.WriteAllLines(Path.Combine(outDir, "h-log.txt"), log);
    }

    // ---------------------------------------------------------------- screenshot

    private async Task Shot(string dir, string name)
    {
        // Waiting on an empty Background-priority dispatch lets queued layout and render work run
        // first, so the shot shows the current state. The extra delay gives asynchronous drawing
        // time to finish.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        await Task.Delay(300);
        using var bmp = new RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height));
        // The bitmap starts transparent, where text over a see-through button renders as blots:
        // the window's background goes under the view for the shot, as it is on screen.
        var own = Background;
        Background = Host?.Background ?? Ui.CanvasBg;
        bmp.Render(this);
        Background = own;
        bmp.Save(Path.Combine(dir, name));
    }

    private void Toast(string text, bool error = false)
    {
        _toastText.Text = text;
        _toast.Background = new SolidColorBrush(Color.Parse(error ? "#B3261E" : "#12324A"));
        _toast.IsVisible = true;
        var stamp = text;
        // The timer hides the toast only if it still shows this same text. A later toast shown
        // within the delay keeps its own full time instead of being hidden by this older timer.
        DispatcherTimer.RunOnce(() => { if (_toastText.Text == stamp) _toast.IsVisible = false; },
            TimeSpan.FromSeconds(error ? 8 : 5));
    }

    /// <summary>
    /// A SelectedIndex of -1 (nothing picked) is clamped to the first item, and an index that is
    /// too large is clamped to the last.
    /// </summary>
    private JMaterial Chosen => Materials.All.ElementAt(Math.Clamp(_materials.SelectedIndex, 0, Materials.All.Count() - 1));
    private Bc ChosenBc => Bc.All.ElementAt(Math.Clamp(_bcPick.SelectedIndex, 0, Bc.All.Count() - 1));

    private void FillBcPick()
    {
        var keep = _bcPick.SelectedIndex;
        _bcPick.Items.Clear();
        foreach (var b in Bc.All)
        {
            var swatch = new Border
            {
                Width = 14, Height = 4, Background = new SolidColorBrush(DrawingCanvas.BcColour(b)),
                VerticalAlignment = VerticalAlignment.Center,
            };
            _bcPick.Items.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                // a named/saved boundary isn't fixed at Exterior/Interior (its
                // temperature may be for the other side), so don't print one
                Children = { swatch,
                    new TextBlock { Text = b.Adiabatic ? b.Name
                        : Bc.Custom.Contains(b) ? b.Name
                        : $"{b.Name}, {b.TempC:0} °C" } },
            });
        }
        // The previous choice is kept if it is still in range. Otherwise the second entry is
        // chosen.
        _bcPick.SelectedIndex = keep >= 0 && keep < _bcPick.Items.Count ? keep : 1;
    }

    // ------------------------------------------------------------------ loading

    private async Task ImportAsync()
    {
        if (!await OkToDiscardAsync()) return;
        var top = TopLevel.GetTopLevel(Host)!.StorageProvider;
        var file = (await top.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import a section drawing (DXF)",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("DXF drawing") { Patterns = new[] { "*.dxf" } } },
        })).FirstOrDefault();
        var path = file?.TryGetLocalPath();
        if (path != null) await LoadAsync(path);
    }

    public async Task LoadAsync(string path)
    {
        Toast($"Importing {Path.GetFileName(path)}…");
        try
        {
            // Parsing runs on a worker thread so the window stays responsive while a large DXF
            // loads.
            var doc = await Task.Run(() => DrawingDoc.Load(path, 0.5));
            SetDoc(doc, Path.GetFileName(path));
            var net = doc.Net;
            var note = doc.Import.Warnings.Count > 0 ? " · " + string.Join(" ", doc.Import.Warnings) : "";
            // The toast uses error styling when the import produced no regions at all.
            Toast($"Imported {Path.GetFileName(path)}: {doc.Count} regions ({doc.Undefined} undefined) · " +
                  $"{doc.Joined.GapsClosed} gaps closed, {net.PointsAveraged} points averaged onto shared lines, " +
                  $"{net.Crossings} crossings split, {net.Cuts} cavity cuts{note}", doc.Count == 0);
        }
        catch (Exception ex) { Toast($"Couldn't import {Path.GetFileName(path)}: {ex.Message}", error: true); }
    }

    /// <summary>
    /// Everything tied to the previous document (results, selections, undo/redo, temperature view)
    /// is reset, because none of it applies to the new one.
    /// </summary>
    private void SetDoc(DrawingDoc doc, string title)
    {
        _doc = doc;
        _canvas.Doc = doc;
        LoadUnderlay(doc);
        _canvas.Result = null;
        _canvas.Pending.Clear();
        _canvas.Selected.Clear();
        _canvas.SelectedEdges.Clear();
        _undo.Clear();
        _redo.Clear();
        // The temperature view is disabled until a new solve gives it something to show.
        _temps.IsChecked = false;
        _temps.IsEnabled = false;
        _results.Text = "";
        // Moisture, surface and 1D results and the mould overlay belong to the previous document.
        _moist = null; _moistStale = false;
        _surface = null;
        _oneD = null;
        _canvas.MouldMap = null;
        _mould.IsChecked = false;
        _mould.IsEnabled = false;
        FillMaterials();
        FillBcPick();
        _canvas.Fit();
        // The automated-test marker is kept in the title because other checks look for it.
        HostTitle = HostTitle?.Contains("AUTOMATED TEST") == true ? "LANVITOR Junction — AUTOMATED TEST (closes itself, please leave it) — " + title
            : "LANVITOR Junction — " + title;
        UpdateStatus();
        _cmd.Focus();
        // a document that was solved: solve it again and restore its saved
        // results (not in the automated test)
        if (doc.WasSolved && HostTitle?.Contains("AUTOMATED TEST") != true)
        {
            // Posted so that SetDoc finishes and returns before solving starts. The results are
            // restored only after the solve, because RestoreResults needs a canvas result.
            Dispatcher.UIThread.Post(async () =>
            {
                Toast("Restoring the solution (solving it again)…");
                await SolveAsync();
                RestoreResults(doc);
            });
        }
    }

    // ------------------------------------------------------------------ title/status

    public DrawingDoc? Doc => _doc;

    public bool MoistureRunning => _moistCts != null;

    /// <summary>Takes a finished junction-moisture result: shows it on the mould
    /// overlay and in the summary.</summary>
    public void TakeFullResult(JunctionMoistureResult res)
    {
        // A new result replaces any stale flag, so the overlay and the summary treat it as
        // current.
        _moist = res; _moistStale = false;
        _canvas.MouldMap = res;
        _mould.IsEnabled = true;
        UpdateSummary();
        _canvas.InvalidateVisual();
    }

    /// <summary>Reloads the last saved moisture, surface and 1D results for the
    /// current, solved section and says what came back.</summary>
    private void RestoreResults(DrawingDoc doc)
    {
        // The user may have loaded another document while the solve ran, or the solve may have
        // given no result. In either case nothing is restored onto the wrong section.
        if (!ReferenceEquals(doc, _doc) || _canvas.Result == null) return;
        // A saved full moisture run is preferred. The quick run is the fallback only when no full
        // one was stored.
        var m = ResultStore.Load<JunctionMoistureResult>(doc.MoistureResultText)
             ?? ResultStore.Load<JunctionMoistureResult>(doc.QuickResultText);
        // An empty point list counts as nothing restored, so the mould overlay stays off.
        if (m != null && m.Points.Count > 0)
        {
            _moist = m; _moistStale = false;
            _canvas.MouldMap = m; _mould.IsEnabled = true;
        }
        _surface = ResultStore.Load<SurfaceMouldResult>(doc.SurfaceResultText);
        _oneD = ResultStore.Load<OneDMoistureSet>(doc.OneDResultText);
        UpdateSummary();
        // Only the kinds that actually came back are listed. The toast is skipped when none did.
        if (_moist != null || _surface != null || _oneD != null)
            Toast("Restored the last results: " + string.Join(", ", new[]
            {
                _moist == null ? null
                    : $"{(_moist.Quick ? "quick run" : "moisture")} (mould {_moist.Summary.HighestMould:0.00})",
                _surface?.Worst is { } s ? $"surface check (mould {s.MaxMould:0.00})" : null,
                _oneD?.Runs is { Count: > 0 } o
                    ? $"1D build-ups (highest {o.Max(x => x.HighestMould):0.00})" : null,
            }.Where(x => x != null)));
    }

    /// <summary>Automated PDF-import test: (1) a vector PDF → its line work, with the
    /// page behind it; (2) an image PDF → the page kept behind for tracing; (3) an
    /// optional picture, made into a PDF and auto-traced.</summary>
    public async Task RunPdfTestAsync(string outDir, string vectorPdf, string imagePdf, string? picture = null)
    {
        Directory.CreateDirectory(outDir);
        var log = new List<string>();

        // (1) vector
        PdfImportWindow.TestHook = async w => { w.Scale1In = 10; await w.SetImageScaleOnceAsync(); w.Accept(); };
        await ImportPdfAsync(vectorPdf);
        _canvas.Fit();
        await Shot(outDir, "p2-vector-imported.png");
        log.Add($"vector: regions {_doc?.Count}, undefined {_doc?.Undefined}, underlay {(_canvas.Underlay is { } u ? $"{u.W:0} × {u.H:0} mm" : "none")}, source '{_doc?.Import.Version}'");

        // (2) image-based
        PdfImportWindow.TestHook = w => { w.Accept(); return Task.CompletedTask; };   // show the honest message, click OK
        await ImportPdfAsync(imagePdf);
        _canvas.Fit();
        await Shot(outDir, "p4-underlay.png");
        log.Add($"image: regions {_doc?.Count}, underlay {(_canvas.Underlay is { } u2 ? $"{u2.W:0} × {u2.H:0} mm, {u2.Image.PixelSize.Width} × {u2.Image.PixelSize.Height} px" : "none")}");

        // (2b) a PICTURE (screenshot): bytes → a real PDF → tracing tools offered
        if (picture != null)
        {
            var converted = PdfFile.ImageToPdf(picture);
            PdfImportWindow.TestHook = async w => { w.Scale1In = 10; await w.SetImageScaleOnceAsync(); w.Accept(); };
            await ImportPdfAsync(converted);
            _canvas.Fit();
            await Shot(outDir, "p6-auto-traced.png");
            log.Add($"picture auto-traced: {_doc?.Import.Segments.Count} lines, {_doc?.Count} regions, source '{_doc?.Import.Version}'");
        }

        // saving with an underlay then reopening keeps it
        var saved = DrawingDoc.FromText(_doc!.ToText(), _ => { }, 0.5);
        // 25.4 / 72 is the millimetres per PDF point at full size, so dividing by it gives the
        // scale. For example, 3.528 mm per point gives 1 : 10.
        log.Add($"saved and reopened: underlay {(saved.Underlay != null ? $"page {saved.Underlay.Page + 1}, 1 : {saved.Underlay.MmPerPt / (25.4 / 72):0.##}" : "none")}");
        PdfImportWindow.TestHook = null;
        File.WriteAllLines(Path.Combine(outDir, "pdf-test.txt"), log);
    }

    private async Task ImportPdfAsync()
    {
        if (!await OkToDiscardAsync()) return;
        var top = TopLevel.GetTopLevel(Host)!.StorageProvider;
        var files = await top.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import a PDF detail or a picture (screenshot, scan)",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("PDF or picture") { Patterns = new[] { "*.pdf", "*.PDF", "*.png", "*.PNG", "*.jpg", "*.jpeg", "*.JPG" } } },
        });
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        // a picture (screenshot/scan): make a faithful one-page PDF right away, so every
        // later step (rendering, the underlay, tracing, sizing) works on a real PDF
        if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            // The conversion runs off the UI thread. A picture that can't be read ends the import
            // with an error toast.
            try { path = await Task.Run(() => PdfFile.ImageToPdf(path)); }
            catch (Exception ex) { Toast($"Couldn't read that picture: {ex.Message}", error: true); return; }
        }
        await ImportPdfAsync(path);
    }

    /// <summary>Imports a PDF detail: its line work when it has any (the page kept
    /// behind it), otherwise a fresh drawing with the page behind for tracing.</summary>
    public async Task ImportPdfAsync(string path)
    {
        PdfImportWindow.Result? res;
        // In the automated test the dialog is told so, and it can then be driven by TestHook.
        try { res = await PdfImportWindow.ShowAsync(Host!, path, HostTitle?.Contains("AUTOMATED TEST") == true); }
        catch (Exception ex) { Toast($"Couldn't open {Path.GetFileName(path)}: {ex.Message}", error: true); return; }
        // A null result means the dialog was cancelled. The current document is left as it is.
        if (res is null) return;   // cancelled

        // An empty underlay path means the page gave no picture, so no underlay is attached.
        var under = res.Underlay.Path.Length > 0 ? res.Underlay : null;
        try
        {
            if (res.Import is { } imp)
            {
                // vector: traced geometry, image kept behind it for comparison
                var doc = await Task.Run(() => DrawingDoc.FromImport(imp, path, under, null, 0.5));
                SetDoc(doc, Path.GetFileName(path) + " (imported, not saved)");
                var net = doc.Net;
                if (imp.Version.StartsWith("auto-traced"))
                    Toast($"Auto-traced {imp.Segments.Count} lines (beta) → {doc.Count} regions. Check every line " +
                        "against the faded picture behind: hatched or sloping parts may come in pieces; " +
                        "finish them with L (line) and the edit tools, then paint.",
                        error: doc.Count == 0);
                else
                    Toast($"Imported the line work from {Path.GetFileName(path)}: {doc.Count} regions " +
                        $"({doc.Undefined} undefined) · {doc.Joined.GapsClosed} gaps closed, " +
                        $"{net.Crossings} crossings split · {res.LinesLeftOut} pieces outside the box or left out" +
                        (under != null ? " · page kept faded behind (View → PDF underlay)" : "") +
                        ". Erase what isn't part of the section, then paint.", error: doc.Count == 0);
            }
            else
            {
                // image only: a fresh drawing with the page behind for hand tracing
                var doc = DrawingDoc.New("", 0.5);
                doc.Underlay = under;
                SetDoc(doc, "Tracing " + Path.GetFileName(path) + " (not saved)");
                // Same scale formula as the saved-underlay check: millimetres per point over 25.4
                // / 72.
                Toast($"{Path.GetFileName(path)} is behind the drawing at 1 : {res.Underlay.MmPerPt / (25.4/72):0.##}: " +
                    $"trace it with L (line) and REC (rectangle); its bottom-left corner is 0,0");
            }
        }
        catch (Exception ex) { Toast($"Couldn't import {Path.GetFileName(path)}: {ex.Message}", error: true); }
    }
}
