using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThermReport.Core.Drawing;
using ThermReport.Core.Licensing;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;
using ThermReport.Core.Report;
using ThermReport.Core.Thm;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    private async void OneDLineClick(Vec p)
    {
        // The tool is two clicks: an empty Pending list means this click is the start point.
        if (_canvas.Pending.Count == 0)
        {
            // First click: remember the START and wait for the END
            _canvas.Pending.Add(p);
            Prompt();
            _canvas.InvalidateVisual();
            return;
        }
        var start = _canvas.Pending[0];
        var lenMm = Vec.Dist(start, p);
        // The tool is cancelled before the length check and before the picker, so a rejected or
        // cancelled element still ends the tool.
        CancelTool();                                          // the tool does ONE element, then stops
        // Ends closer than 1 mm are taken as a double click on the same point and give no element.
        if (lenMm < 1.0)
        {
            Toast("1D line: the two ends are the same point — click where the element starts, then where it ends", error: true);
            return;
        }
        var seg = new[] { start.X, start.Y, p.X, p.Y };
        var pick = _pickOneDForTest;
        // A test hook, when set, replaces the picker dialog and answers synchronously.
        var el = await (pick is not null ? Task.FromResult(pick(lenMm)) : PickOneDLine(seg, lenMm));
        if (el is null) { Toast("1D line cancelled: nothing added", false); return; }
        var doc = _doc!;
        var (idHere, u, realPhppId, source) = el.Value;

        // a DRAWN element takes its U and its layer recipe from its own solved drawing, not from the PHPP
        String? recipe = null;
        double? drawnU = null;
        if (source == "drawing")
        {
            // A "drawing" element needs its own drawing solved; without a U from it the element
            // isn't added.
            // The picker hands the drawing it made back in the PHPP id's place.
            var drawing = await EditNamedDrawing(idHere, realPhppId);
            if (drawing is null || drawing.Value.Item1 is null)
            {
                Toast("1D line not added: the drawing of " + idHere + " wasn't solved, so it has no U yet", error: true);
                return;
            }
            (drawnU, recipe) = drawing.Value;
            u = drawnU.Value;
            // The PHPP id is cleared, so SyncOneDToPhpp never overwrites a U that came from a
            // drawing.
            realPhppId = null;
        }

        // The checkpoint is taken only after every early return, so a cancelled pick leaves no
        // empty undo step.
        Checkpoint();
        // The length is stored rounded to 0.1 mm; the single click segment is kept so the element
        // can be drawn again.
        var flank = new FlankElement(idHere, u, Math.Round(lenMm, 1), realPhppId, [seg], source, recipe);
        doc.ReportInfo = doc.ReportInfo with { Flanks = [.. doc.ReportInfo.Flanks, flank] };
        FlanksChanged();
        try { doc.Save(); }
        catch (Exception ex) { Toast("Couldn't save the 1D line: " + ex.Message, error: true); return; }
        UpdateSummary();
        _canvas.InvalidateVisual();                             // the section geometry is unchanged, so no
        if (_canvas.Result is not null)                        //   re-solve: the current result is passed on
            ResultsChanged?.Invoke(_canvas.Result, doc);

        // name the resulting ψ, or say that a solve is needed to get it
        var hn = _canvas.Result is null ? null : PdfReport.EngineNumbers(_canvas.Result, doc.ReportInfo.Flanks).psiWmK;
        Toast($"1D {idHere} ({lenMm:0.0} mm), U {u:0.###}{(realPhppId is null ? "" : " from the PHPP")} added" +
            (hn is double h ? $": ψ {h:0.0000} W/(m·K)" : " · solve to get ψ"), error: false);
    }

    /// <summary>Bring every 1D element cut from the drawing up to date with the drawing's layers as they are now,
    /// so the Summary and the PDF never report a U the section no longer produces.</summary>
    private void SyncCuts()
    {
        var doc = _doc;
        // Quick exit when no element is an unlinked "cut" one, so nothing is re-read and nothing
        // is saved. Elements tied to a PHPP construction are kept in step by SyncOneDToPhpp
        // instead.
        if (doc is null || doc.ReportInfo.Flanks.All(f => f.Source != "cut" || f.PhppId is not null)) return;

        var changed = new List<String>();
        var flanks = doc.ReportInfo.Flanks.Select(f =>
        {
            if (f.Source != "cut" || f.PhppId is not null || f.Segs is not { Count: > 0 } segs) return f;
            // Only the first segment is cut again; the U read from it replaces the stored one.
            var cut = OneDFromDrawing.Cut(doc, segs[0], out var why, false);
            if (cut is null)
            {
                // A failed re-read keeps the old U and reports why, so one bad element never
                // blocks the others.
                Toast($"1D {f.Name}: couldn't read the layers again ({why}) — U {f.U:0.###} kept", error: true);
                return f;
            }
            // A difference below 1e-6 counts as equal, so rounding noise neither rewrites the file
            // nor raises a toast.
            if (Math.Abs(cut.U - f.U) < 1e-6) return f;
            changed.Add($"{f.Name} {f.U:0.###} → {cut.U:0.###}");
            return f with { U = cut.U };
        }).ToList();
        if (changed.Count == 0) return;
        doc.ReportInfo = doc.ReportInfo with { Flanks = flanks };
        // A failed save is ignored here: the updated flanks stay in memory and are written by the
        // next save that succeeds.
        try { doc.Save(); } catch { }
        Toast("1D U-values updated from the drawing's layers: " + string.Join(", ", changed), error: false);
    }

    /// <summary>The PHPP's opaque constructions changed while this drawing was open: bring every 1D component
    /// tied to one up to date, so the Summary, the 2D view and the report never quietly disagree. A component
    /// with no PHPP construction in this file is left exactly as it was added. Returns whether anything moved.</summary>
    private bool SyncOneDToPhpp()
    {
        var doc = _doc;
        var phpp = PhppSource?.Invoke();
        // Nothing to do without a document, without a workbook, or when no element names a PHPP
        // construction.
        if (doc is null || phpp is null || !doc.ReportInfo.Flanks.Any(f => f.PhppId is not null)) return false;
        var changed = new List<String>();
        var flanks = doc.ReportInfo.Flanks.Select(f =>
        {
            // An element whose PHPP id isn't found in this workbook is returned unchanged, as the
            // summary promises.
            if (f.PhppId is null || phpp.FindUValue(f.PhppId) is not { } live) return f;
            // Both U and name must match for an element to count as unchanged; a renamed
            // construction is also carried over.
            if (Math.Abs(live.U - f.U) < 1e-9 && string.Equals(live.Name, f.Name, StringComparison.Ordinal)) return f;
            changed.Add($"{f.Name} {f.U:0.###} → {live.U:0.###}");
            return f with { U = live.U, Name = live.Name };
        }).ToList();
        if (changed.Count == 0) return false;
        doc.ReportInfo = doc.ReportInfo with { Flanks = flanks };
        try { doc.Save(); } catch { }
        Toast("1D U-values updated from the PHPP: " + string.Join(", ", changed), error: false);
        return true;
    }

    /// <summary>The drawing's 1D elements, in one place: what the PDF's ψ is measured AGAINST. Add, fix and
    /// delete happen here.</summary>
    private void Show1DDialog()
    {
        if (_doc is null) { Toast("Nothing here yet: draw the section first", true); return; }
        var doc = _doc;
        var (editor, read) = OneDEditor(doc);
        var save = new Button { Content = new TextBlock { Text = "Save" }, Background = new SolidColorBrush(Color.Parse("#12324A")), Foreground = Brushes.White };
        var cancel = new Button { Content = new TextBlock { Text = "Cancel" } };
        var win = new Window { Title = "1D elements", Width = 960, Height = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        win.Content = new ScrollViewer { Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 10,
            Children =
            {
                new TextBlock { Text = "1D elements: what ψ is measured against", FontSize = 16, FontWeight = FontWeight.SemiBold },
                editor,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, save } },
            },
        } };
        cancel.Click += (_, _) => win.Close();
        save.Click += (_, _) =>
        {
            var elements = read();
            // A null from read() leaves the window open so the entries can be corrected; nothing
            // is checkpointed or saved.
            if (elements is null) return;
            Checkpoint();
            // The dialog's list replaces all flanks; an empty list removes every 1D element,
            // leaving L2D only.
            doc.ReportInfo = doc.ReportInfo with { Flanks = elements };
            FlanksChanged();
            try { doc.Save(); }
            catch (Exception ex) { Toast("Couldn't save the 1D elements: " + ex.Message, error: true); return; }
            UpdateSummary();
            if (_canvas.Result is not null) ResultsChanged?.Invoke(_canvas.Result, doc);   // ψ moved
            var psi = _canvas.Result is null ? null : PdfReport.EngineNumbers(_canvas.Result, elements).psiWmK;
            Toast(elements.Count == 0 ? "1D elements cleared: L2D only" :
                $"{elements.Count} 1D element{(elements.Count == 1 ? "" : "s")} saved" + (psi is double p ? $": ψ {p:0.0000} W/(m·K)" : " · solve to get ψ"), error: false);
            win.Close();
        };
        win.Show(Host);
    }

    public event Action<string>? ReportWritten;

    /// <summary>Wait (up to a minute) for the drawing's solution, then open the report.</summary>
    public async Task ReportWhenReadyAsync()
    {
        // Polls every 200 ms, up to 300 times, which is about one minute.
        for (var i = 0; i < 300 && _canvas.Result is null; i++)
            await Task.Delay(200);
        if (_canvas.Result is null)
        {
            Toast("Solve the drawing first (Solve), then Report (PDF)…", error: true);
            return;
        }
        await ReportAsync();
    }

    /// <summary>The drawing's PDF report, saved where the user picks.</summary>
    private async Task ReportAsync()
    {
        if (_doc is null || _canvas.Result is null)
        {
            Toast("Solve the drawing first (Solve), then Report (PDF)…", error: true);
            return;
        }
        if (!Licensed()) return;
        var name = _doc.ReportInfo.Title.Length > 0 ? _doc.ReportInfo.Title
            : Path.GetFileNameWithoutExtension(_doc.DxfPath.Length > 0 ? _doc.DxfPath : _doc.DocPath.Replace(".junction.json", ""));
        if (name.Length == 0) name = "Drawing";
        var file = await Host!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the report (PDF)",
            DefaultExtension = "pdf",
            SuggestedFileName = string.Concat(name.Split(Path.GetInvalidFileNameChars())) + ".pdf",
        });
        var path = file?.TryGetLocalPath();
        if (path is null) return;
        Toast("Writing the report…", error: false);
        try
        {
            await Task.Run(() => WriteReport(path));
            var msg = "Report written: " + path;
            Toast(msg, error: false);
            ReportWritten?.Invoke(msg);
        }
        catch (Exception ex)
        {
            Toast("Couldn't write the report: " + ex.Message, error: true);
        }
    }

    /// <summary>Write this drawing as a THERM package (a ZIP) — to keep, or to email to be solved elsewhere.</summary>
    private async Task ExportPackageAsync(bool email)
    {
        if (_doc is null)
        {
            Toast("Nothing here yet: draw or import a section first", error: true);
            return;
        }
        // Packaging is refused while any region has no material, since THERM needs one in every
        // region.
        if (_doc.Undefined > 0)
        {
            Toast($"Paint the {_doc.Undefined} undefined region(s) first: THERM needs a material in every region", error: true);
            return;
        }
        var name = _doc.ReportInfo.Title.Length > 0 ? _doc.ReportInfo.Title
            : Path.GetFileNameWithoutExtension(_doc.DxfPath.Length > 0 ? _doc.DxfPath : _doc.DocPath.Replace(".junction.json", ""));
        if (name.Length == 0) name = "Drawing";
        var file = await Host.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = email ? "Save the THERM package to email" : "Save the THERM package",
            DefaultExtension = "zip",
            SuggestedFileName = string.Concat(name.Split(Path.GetInvalidFileNameChars())) + "-therm-package.zip",
        });
        var path = file?.TryGetLocalPath();
        if (path is null) return;
        try
        {
            var from = Licence.Status().Email ?? "";
            // Packaging runs off the UI thread; the sender address is empty when the licence gives
            // none.
            var manifest = await Task.Run(() => ThermPackage.Create(path, new (string, DrawingDoc)[] { (name, _doc) }, from));
            // A detail with a non-null Result marks a drawing that couldn't be packaged; the first
            // one is shown and nothing more is done.
            var failed = manifest.Details.FirstOrDefault(d => d.Result is not null);
            if (failed is not null)
            {
                Toast("Not packaged: " + failed.Result, error: true);
                return;
            }
            if (!email)
            {
                Toast("THERM package saved: " + Path.GetFileName(path) + ". On a Windows PC with THERM 7.8: File → Process a THERM package…", error: false);
                return;
            }
            // The mailto link can't attach the ZIP, so the folder holding it is shown for
            // attaching it by hand.
            Process.Start(new ProcessStartInfo(ThermPackage.MailtoUrl(Path.GetFileName(path))) { UseShellExecute = true });
            if (OperatingSystem.IsMacOS())
                Process.Start("open", new[] { "-R", path });
            else if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            Toast($"Email to packages@solver.example opened: attach {Path.GetFileName(path)} (shown in the folder window) and send. " +
                "Your package is solved in THERM 7.8 and sent straight back. Nothing is kept: the files are deleted once the reply is sent.", error: false);
        }
        catch (Exception ex)
        {
            Toast("Couldn't make the THERM package: " + ex.Message, error: true);
        }
    }

    /// <summary>Solve a received THERM package with the THERM installed here, writing a "-solved" ZIP beside it.</summary>
    private async Task ProcessPackageAsync()
    {
        if (!ThermRunner.Available)
        {
            Toast("THERM 7.8 isn't installed on this computer (Windows only): send the package to someone who has it", error: true);
            return;
        }
        var files = await Host.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Process a THERM package",
            FileTypeFilter = [new FilePickerFileType("THERM package") { Patterns = ["*.zip"] }],
        });
        var zip = files.FirstOrDefault()?.TryGetLocalPath();
        if (zip is null) return;
        // The solved ZIP is written beside the input as "<name>-solved.zip", replacing any file of
        // that name.
        var outZip = Path.Combine(Path.GetDirectoryName(zip)!, Path.GetFileNameWithoutExtension(zip) + "-solved.zip");
        try
        {
            // Progress messages arrive off the UI thread and are shown on it, in order, before the
            // summary below.
            var manifest = await ThermPackage.ProcessAsync(zip, outZip, m => Dispatcher.UIThread.Invoke(() => Toast(m, error: false)), false, default);
            Toast($"THERM package {manifest.Status}: {manifest.Details.Count(d => d.Result == "solved")} of {manifest.Details.Count} solved → {Path.GetFileName(outZip)} (send it back; delete both ZIPs once sent)",
                error: manifest.Status != "solved");
        }
        catch (Exception ex)
        {
            Toast("Couldn't process the THERM package: " + ex.Message, error: true);
        }
    }

    /// <summary>The element's length is counted from the boundary edges selected in the drawing, summed; the
    /// edges' segments go into the box's Tag with it.</summary>
    private void LengthFromFaces(TextBox into, string name)
    {
        if (_doc is null || _canvas.SelectedEdges.Count == 0)
        {
            Toast("Turn on Boundaries and select the element's interior faces first (click a face; Shift+click runs anticlockwise to the next)", error: true);
            return;
        }
        // Only boundary edges whose id is in the selection count; the length is the sum of their
        // vertex-to-vertex distances.
        var edges = _doc.BoundaryEdges().Where(e => _canvas.SelectedEdges.Contains(e.Item1)).ToList();
        var lenMm = edges.Sum(e => Vec.Dist(_doc.Net.V[e.Item2], _doc.Net.V[e.Item3]));
        // Invariant culture, so the length parses the same whatever the user's decimal separator.
        into.Text = lenMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        // The edges' segments travel in the Tag with the length, for the dialog to store with the
        // element.
        into.Tag = edges.Select(e => new[] { _doc.Net.V[e.Item2].X, _doc.Net.V[e.Item2].Y, _doc.Net.V[e.Item3].X, _doc.Net.V[e.Item3].Y }).ToList();
        Toast(((string.IsNullOrWhiteSpace(name) ? "1D element" : name.Trim())) + $": length {lenMm:0.#} mm from {edges.Count} selected edge{(edges.Count == 1 ? "" : "s")} · Save in the 1D elements window to keep it", error: false);
    }
}
