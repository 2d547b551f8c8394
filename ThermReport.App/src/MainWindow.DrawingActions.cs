/*
 * Handles the drawing rows in a detail setup's editor, the drawing page's pop-out, window
 * screenshots, engine results and the check before sending values to the PHPP. Most actions follow
 * one pattern: change the project model, call Save, then rebuild the editor or refresh the list
 * and show a toast. Engine results and PDF paths are written back to the drawing and to the setup
 * that owns it, found by searching the project's details for the one whose Drawings contains it.
 * PhppSend holds the send panel's controls and its plan. Check_Click plans on a worker thread and
 * enables Write only when at least one target is not skipped, and Invalidate clears that plan
 * again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;
using ThermReport.Core.Report;

namespace ThermReport.App;

/// <summary>
/// The drawing rows of a detail setup (delete, rename, side, link), the drawing page's pop-out, the
/// window screenshot, the engine result callbacks and the PHPP check before sending.
/// </summary>
public sealed partial class MainWindow : Window
{
    async Task DeleteDrawingAsync(DetailSetup setup, TbGroup tb, DetailDrawing dr)
    {
        // A declined confirmation returns with nothing changed; otherwise the drawing leaves the
        // setup and the editor is rebuilt without its row.
        if (!await Confirm("Delete drawing",
                $"Delete the drawing “{dr.Name}”? It's kept only in this project, so it can't be brought back. (Unlink keeps it.)",
                "Send"))
            return;

        setup.Drawings.Remove(dr);
        Save();
        Toast($"Deleted the drawing {dr.Name}", false);
        BuildEditor(setup, tb);
    }

    void RenameDrawing(DetailDrawing dr, TextBox name)
    {
        // Null text counts as empty, so blank or unchanged names cause no save and no toast.
        var text = (name.Text ?? "").Trim();
        if (text.Length > 0 && text != dr.Name)
        {
            dr.Name = text;
            Save();
            Toast($"Renamed the drawing to {text}", false);
        }
    }

    void SetDrawingSide(DetailSetup setup, DetailDrawing dr, ComboBox side)
    {
        // With no selection, SelectedIndex is -1 and is clamped to 0, which picks the first entry
        // of Sides; the setup's TakeDrawingResults is called only after the new side is set.
        dr.Side = Sides[Math.Max(0, side.SelectedIndex)];
        setup.TakeDrawingResults(dr);
        Save();
        Toast($"{dr.Name} is the {dr.Side.ToLowerInvariant()}", false);
    }

    void LinkDrawing(DetailSetup setup, TbGroup tb, List<DetailDrawing> loose, ComboBox pickDr)
    {
        if (pickDr.SelectedIndex < 0)
        {
            Toast("Pick the saved drawing to link first", true);
            return;
        }

        // The combo's index goes straight into loose, so its items must be in the same order as
        // that list.
        var dr = loose[pickDr.SelectedIndex];
        _project.MatchDrawing(dr, tb, _phpp, _folders);
        Save();
        RefreshList();
        // ψ is added with four decimals only when MatchDrawing left a Psi value on the drawing.
        Toast($"Linked {dr.Name} to {tb.Name}{(dr.Psi is { } psi ? $" (ψ {psi:0.0000})" : "")}", false);
        BuildEditor(setup, tb);
    }

    void SetDrawingText(DetailDrawing dr, string text)
    {
        dr.Text = text;
        Save();
    }

    void SetIncludeMoisture(DetailSetup setup, bool v)
    {
        setup.IncludeMoisture = v;
        Save();
        RefreshList();
    }

    async Task LeaveIfShownAsync(DrawingView view)
    {
        if (_shownDrawing == view) await LeaveDrawingAsync();
    }

    void PopOutDrawing(DrawingView view, string label)
    {
        // The view is detached from the drawing host first because an Avalonia control can have
        // only one visual parent; the new DrawingWindow, owned by this window, then hosts it.
        _drawHost.Children.Clear();
        _shownDrawing = null;
        ShowProjectPage();
        new DrawingWindow(view).Show(this);
        Toast($"{label} is in its own window now", false);
    }

    async Task SaveScreenshotAsync(string outDir, string name)
    {
        await Task.Delay(700);
        // Capture happens after a 700 ms wait, and the bitmap size truncates Bounds to whole
        // pixels, so a width of 1280.6 gives 1280.
        using var bmp = new RenderTargetBitmap(new PixelSize((int)Bounds.Width, (int)Bounds.Height));
        bmp.Render(this);
        bmp.Save(Path.Combine(outDir, name));
    }

    void RecordPdf(DetailDrawing dr, string path)
    {
        // The owner is the first detail whose Drawings contains dr; with no project or no owner,
        // nothing is recorded or saved.
        var owner = _project?.Details.FirstOrDefault(s => s.Drawings.Contains(dr));
        if (owner is not null)
        {
            owner.LastPdf = path;
            Save();
            RefreshList();
        }
    }

    void TakeEngineResult(DetailDrawing dr, HeatResult r, DrawingDoc d)
    {
        // EngineNumbers returns seven values, and only L2D, fRsi and ψ are kept; they are computed
        // with the flanks from the drawing's report info.
        var (_, _, _, l2d, frsi, psi, _) = PdfReport.EngineNumbers(r, d.ReportInfo.Flanks);
        dr.L2D = l2d;
        dr.Psi = psi;
        dr.Frsi = frsi;
        dr.MinSurfaceC = r.MinInteriorT;
        dr.SolvedAt = DateTime.Now;

        var owner = _project?.Details.FirstOrDefault(s => s.Drawings.Contains(dr));
        owner?.TakeDrawingResults(dr);
        Save();

        // The editor is rebuilt only when the owner is the setup currently open, so a result for
        // another setup leaves the open editor alone.
        if (owner is not null && _current == owner)
        {
            var tb = _tbs.FirstOrDefault(t => t.Key == owner.TbKey);
            if (tb is not null) BuildEditor(owner, tb);
        }
        RefreshList();
    }

    /// <summary>The check before sending the reports' values into the PHPP: what would change, and where.</summary>
    sealed class PhppSend
    {
        public MainWindow Owner;
        /// <summary>
        /// Each row pairs a frame side with a combo whose selected index picks from that row's
        /// sources.
        /// </summary>
        public List<(PhppFrame frame, string side, ComboBox pick, List<string> sources)> FrameRows;
        public ReportProject Project;
        public PhppProject Phpp;
        public Button Write, Check;
        public CheckBox Frsi;
        public StackPanel Result;
        public List<PhppWriter.Target> Plan;

        /// <summary>
        /// Falls back to the detail's Title when no TbGroup matches the setup's TbKey.
        /// </summary>
        public string NameOf(DetailSetup d) =>
            Owner._tbs.FirstOrDefault(t => t.Key == d.TbKey)?.Name ?? d.Detail.Title;

        public void StoreFrameSources()
        {
            foreach (var (frame, side, pick, sources) in FrameRows)
            {
                // Creates the per-frame map on first use; a later store for the same frame and
                // side overwrites the earlier one, and a pick of -1 takes the first source.
                if (!Project.FrameSources.TryGetValue(frame.Id, out var bySide))
                    Project.FrameSources[frame.Id] = bySide = new Dictionary<string, string>();
                bySide[side] = sources[Math.Max(0, pick.SelectedIndex)];
            }
        }

        public void Invalidate()
        {
            // Any change that calls this forces a new Check before Write can be used again.
            Write.IsEnabled = false;
            Plan = null;
        }

        public async void Check_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The frame choices are stored in the project and saved before the cells are built
            // from it.
            StoreFrameSources();
            Owner.Save();
            var cells = Project.PhppCells(Phpp, Frsi.IsChecked.GetValueOrDefault());
            if (cells.Count == 0)
            {
                Owner.Toast("Nothing to send yet: no reports with ψ (or every frame side is set to leave as is)", true);
                return;
            }

            // Check stays disabled while the plan is built, and it is re-enabled on failure; the
            // earlier result list is left as it was.
            Check.IsEnabled = false;
            try
            {
                Plan = await Task.Run(() => PhppWriter.Plan(Phpp, cells));
            }
            catch (Exception ex)
            {
                Owner.Toast($"Couldn't read the PHPP: {ex.Message}", true);
                Check.IsEnabled = true;
                return;
            }
            Check.IsEnabled = true;

            Result.Children.Clear();
            foreach (var t in Plan)
            {
                string line;
                if (t.Skip is null)
                {
                    // A target is shown as "=" when the current cell is within 5e-05 of the wanted
                    // value, so 0.12344 against 0.12346 counts as equal; an empty cell always
                    // shows "→".
                    var mark = t.Current is { } cur && Math.Abs(cur - t.Want.Value) < 5e-05 ? "=" : "→";
                    line = $"{mark} {t.Want.Label}: {t.Current?.ToString("0.000") ?? "empty"} → {t.Want.Value:0.000}  at {t.Sheet}!{t.Ref}"
                        + (t.Via is { } via ? $"  (via link {via}: rows linked to it change too)" : "");
                }
                else line = $"✗ {t.Want.Label}: {t.Want.Value:0.000} not sent — {t.Skip}";

                Result.Children.Add(new SelectableTextBlock
                {
                    Text = line, TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
                    Foreground = t.Skip is null ? Ui.Ink : new SolidColorBrush(Ui.C("#B42318", "#FF7A6E"), 1)
                });
            }

            var ready = Plan.Count(t => t.Skip is null);
            var skipped = Plan.Count - ready;
            Write.IsEnabled = ready > 0;
            // The toast is flagged as an error only when every target was skipped.
            Owner.Toast($"Checked: {ready} value{(ready == 1 ? "" : "s")} ready to write"
                + (skipped > 0 ? $", {skipped} not sent (reasons in red)" : "")
                + ". Nothing written yet.", skipped > 0 && ready == 0);
        }
    }
}
