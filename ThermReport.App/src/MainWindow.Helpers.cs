/*
 * Helpers for the main window: licence upkeep on a timer and at close, small predicates over
 * arguments and list rows, the getting-started header and the details summary built into the
 * editor panel, a batch runner for full moisture runs, and the form model for adding or editing
 * one of the project's own details. A full-run batch shares one semaphore across jobs. Each job
 * parses and solves its drawing on a worker thread, then returns to the UI thread to keep the
 * result only if the project and the drawing's model have not changed since it started. The detail
 * form's fields are declared `null!`, so its builder must assign them before any handler runs;
 * OnOk fills Made and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThermReport.Core.Drawing;
using ThermReport.Core.Licensing;
using ThermReport.Core.Moisture;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    /// <summary>Periodic licence check: a roaming licence, or one that is due, is
    /// checked again. Always asks to keep running.</summary>
    static bool CheckLicence()
    {
        // Check is called only for a roaming or due licence, and its return value is ignored.
        if (Licence.Status().Roaming || Licence.CheckDue()) Licence.Check();
        return true;
    }

    /// <summary>A roaming licence goes back when the window closes.</summary>
    static void ReleaseLicence(object? sender, WindowClosingEventArgs e)
    {
        // Wait gives up after three seconds, so a slow release cannot hold up the close; any
        // exception from the release is swallowed and the window still closes.
        if (Licence.Status().Roaming)
            try { Licence.Release(false).Wait(TimeSpan.FromSeconds(3)); } catch { }
    }

    /// <summary>A command-line argument that is an existing workbook.</summary>
    static bool IsWorkbookArg(string a) =>
        (a.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase))
        && File.Exists(a);

    /// <summary>A command-line argument that is an existing .junct drawing.</summary>
    static bool IsDrawingArg(string a) =>
        a.EndsWith(".junct", StringComparison.OrdinalIgnoreCase) && File.Exists(a);

    /// <summary>
    /// Passes a fixed web address to OpenFile instead of a local path.
    /// </summary>
    static void OpenEpwSite()
    {
        OpenFile("https://climate.onebuilding.org/WMO_Region_5_Southwest_Pacific/AUS_Australia/");
    }

    /// <summary>A PHPP cell that is still to be written.</summary>
    static bool IsPending(PhppWriter.Target t) => t.Skip is null;

    /// <summary>
    /// Reduces a target to its location, so two targets on the same sheet and cell give equal
    /// tuples.
    /// </summary>
    static (string Sheet, string Ref) CellOf(PhppWriter.Target t) => (t.Sheet, t.Ref);

    /// <summary>One line of the list of PHPP changes: what the cell holds now and
    /// what it is about to get.</summary>
    static string DescribeTarget(PhppWriter.Target t) =>
        $"- {t.Want.Label}: {t.Current?.ToString("0.000") ?? "empty"} → {t.Want.Value:0.000} at {t.Sheet}!{t.Ref}";

    /// <summary>
    /// A row counts as picked only when its box is ticked and its combo is past index 0; an unset
    /// (null) IsChecked counts as unticked.
    /// </summary>
    static bool IsPicked((DetailSetup Setup, CheckBox Use, ComboBox Choice) r) =>
        r.Use.IsChecked.GetValueOrDefault() && r.Choice.SelectedIndex > 0;

    /// <summary>
    /// Index 1 is the first entry after index 0, which IsPicked treats as no choice.
    /// </summary>
    static bool IsFirstChoice((DetailSetup Setup, CheckBox Use, ComboBox Choice) r) => r.Choice.SelectedIndex == 1;

    /// <summary>
    /// True for a key shared by more than one (setup, group) pair.
    /// </summary>
    static bool IsShared(IGrouping<string, (DetailSetup, TbGroup)> g) => g.Count() > 1;

    /// <summary>
    /// Null when the storage item has no local file-system path.
    /// </summary>
    static string? LocalPath(IStorageFile f) => f.TryGetLocalPath();

    /// <summary>
    /// For example, an assembly with Id "W1" and Framed true gives "W1 stud/rafter path".
    /// </summary>
    static string AssemblyLabel((PhppAssembly Assembly, bool Framed) r) =>
        r.Assembly.Id + " " + (r.Framed ? "stud/rafter path" : "insulated bay");

    /// <summary>
    /// The `!` throws on a drawing with no Frsi, so callers filter those out first, as
    /// DetailsAtAGlance does.
    /// </summary>
    static double FrsiOf(DetailDrawing x) => x.Frsi!.Value;

    static bool IsRunning(MoistState m) => m.Quick || m.Full;

    /// <summary>
    /// Work means at least one drawing or a non-empty folder path; an empty folder string counts as
    /// none.
    /// </summary>
    static bool HasWork(DetailSetup d) => d.Drawings.Count > 0 || d.Folder.Length > 0;

    static bool HasPdf(DetailSetup d) => d.LastPdf is not null;

    /// <summary>Put a control into a cell of a grid.</summary>
    static void Place(Grid grid, int row, Control c, int col)
    {
        // Row and column are attached properties stored on the control; the grid reads them when
        // it lays out its children.
        Grid.SetRow(c, row);
        Grid.SetColumn(c, col);
        grid.Children.Add(c);
    }

    /// <summary>
    /// Declared async void so it can be called from a Click lambda; an exception from
    /// ReportForAsync is not caught here.
    /// </summary>
    async void OnReport(DetailSetup detail, TbGroup tb)
    {
        await ReportForAsync(detail, tb);
    }

    /// <summary>One line of the getting-started checklist.</summary>
    static void AddStep(StackPanel steps, bool done, string text)
    {
        // Done steps get a tick and are greyed with Ui.Muted; open steps get a hollow circle in
        // Ui.Ink.
        steps.Children.Add(new TextBlock
        {
            Text = (done ? "✓  " : "○  ") + text,
            Foreground = done ? Ui.Muted : Ui.Ink,
            TextWrapping = TextWrapping.Wrap,
        });
    }

    /// <summary>
    /// These three wrappers return Task so they fit ActionButton; the wizard opens synchronously
    /// and reports completion at once.
    /// </summary>
    Task StepNewDetail() => NewDetailAsync(null);

    Task StepWizard()
    {
        ShowWizard(_project);
        return Task.CompletedTask;
    }

    Task StepImport() => ImportDetailsAsync(null);

    void OnMatchClick(object? sender, RoutedEventArgs e)
    {
        // With no PHPP open, the match view is not shown and a toast says why.
        if (_phpp is null)
        {
            Toast("Open the PHPP first", true);
            return;
        }
        ShowMatch();
    }

    /// <summary>A project without a PHPP: its name and the getting-started checklist.</summary>
    void OwnHeader()
    {
        // Only valid for a project with its own setup; a null _project or Own throws at the member
        // access.
        var own = _project!.Own!;
        // The building name is appended with " · " only when one is set.
        _editor.Children.Add(H(ProjectName + (own.Building.Length > 0 ? " · " + own.Building : "")));
        var steps = new StackPanel { Spacing = 2 };
        AddStep(steps, OwnLimit(own) is not null, $"Climate and fRsi limit: {Fmt(OwnLimit(own), 2)} (Project settings)");
        AddStep(steps, own.Details.Count > 0, $"Details: {own.Details.Count} (New detail…, or import them from another project)");
        // These two steps read _project.Details rather than own.Details, and each is marked done
        // as soon as any single detail qualifies.
        AddStep(steps, _project.Details.Any(HasWork), "Each detail drawn, or linked to its THERM files (click it on the left)");
        AddStep(steps, _project.Details.Any(HasPdf), "Reports generated");
        _editor.Children.Add(steps);
        _editor.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Avalonia.Thickness(0, 4),
            Children = { ActionButton("Project settings…", StepWizard), ActionButton("+ New detail…", StepNewDetail), ActionButton("Import details…", StepImport) },
        });
    }

    /// <summary>Every detail with work on it: its ψ, fRsi and mould index as they stand, and its report.</summary>
    void DetailsAtAGlance()
    {
        // Each group in _tbs is paired with the first setup whose TbKey matches. Groups with no
        // setup, or whose setup has no drawings and no folder, are dropped, and the order of _tbs
        // is kept.
        var rows = _tbs.Select(tb => (Tb: tb, Setup: _project!.Details.FirstOrDefault(d => d.TbKey == tb.Key)))
            .Where(x => x.Setup is not null && HasWork(x.Setup)).ToList();
        // When no detail has work, nothing is added, not even the heading.
        if (rows.Count == 0) return;
        _editor.Children.Add(H("Details at a glance"));
        // A fixed 320 for the name, the remaining width for the figures, and Auto for the button.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("320,*,Auto") };
        for (int r = 0; r < rows.Count; r++)
        {
            var (tb, setup) = (rows[r].Tb, rows[r].Setup!);
            grid.RowDefinitions.Add(new RowDefinition(Avalonia.Controls.GridLength.Auto));
            // A frame is sized against its weakest solved side.
            var lowest = setup.Drawings.Where(x => x.Frsi is not null).Select(FrsiOf).DefaultIfEmpty(double.NaN).Min();
            // Stored results win: external ψ before internal, and LastFrsi before the drawings'
            // lowest value; a NaN lowest is passed on as null.
            var text = $"ψ {Fmt(setup.LastPsiExternal ?? setup.LastPsiInternal, 3)} · fRsi {Fmt(setup.LastFrsi ?? (double.IsNaN(lowest) ? null : lowest), 3)}"
                + (setup.LastMould is { } m ? $" · mould {m:0.00}" : "") + (HasPdf(setup) ? " · report " + Path.GetFileName(setup.LastPdf) : "");
            Place(grid, r, new TextBlock { Text = tb.Name, TextWrapping = TextWrapping.Wrap, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, 0);
            Place(grid, r, new TextBlock { Text = text, Foreground = Muted, TextWrapping = TextWrapping.Wrap, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, 1);
            var report = new Button { Content = new TextBlock { Text = HasPdf(setup) ? "Report again" : "Report" }, Margin = new Avalonia.Thickness(0, 2) };
            // setup and tb are declared inside the loop, so each button's lambda reports its own
            // row's detail.
            report.Click += (_, _) => OnReport(setup, tb);
            Place(grid, r, report, 2);
        }
        _editor.Children.Add(grid);
    }

    /// <summary>One batch of full moisture runs: a gate on how many run at once,
    /// a way to stop them, and the tally shown in the list's status line.</summary>
    sealed class FullBatch(MainWindow owner, SemaphoreSlim gate, CancellationTokenSource cts,
        ReportProject project, List<MoistState> jobs)
    {
        /// <summary>
        /// Per-batch tallies: Keep changes them on the UI thread, and Run's catch changes _failed.
        /// </summary>
        int _failed, _done;
        internal int Done => _done;
        internal int Failed => _failed;

        /// <summary>
        /// Posted to the UI thread: it stores the text and refreshes the list, and it re-shows the
        /// match view only when no detail or drawing is open, so an open editor is not replaced.
        /// </summary>
        internal void Status(string s) => Dispatcher.UIThread.Post(() =>
        {
            owner._batchStatus = s;
            owner.RefreshList();
            if (owner._current is null && owner._shownDrawing is null && owner._project is not null)
                owner.ShowMatch();
        });

        public async Task Run(MoistState job)
        {
            // ContinueWith absorbs a cancelled wait, so a job stopped while queued does not throw
            // here; the next line returns instead.
            await gate.WaitAsync(cts.Token).ContinueWith(_ => { });
            if (cts.IsCancellationRequested) return;
            try
            {
                var text = job.Dr.Text;
                string? model0 = null;
                var res = await Task.Run(() =>
                {
                    DrawingDoc doc;
                    // Parsing and the model snapshot run under OpenLock, one job at a time; the
                    // solve and the moisture run happen outside the lock and run in parallel, as
                    // many as the gate allows.
                    lock (OpenLock)
                    {
                        doc = DrawingDoc.FromText(text, _ => { }, 0.5);
                        // model0 records the drawing's model as it stood when this run started;
                        // Keep compares the current model against it.
                        model0 = doc.ModelState();
                    }
                    doc.Solve(1d, null);
                    return Junction2D.Run(doc, doc.MoistureSettings, null, cts.Token);
                }, cts.Token);
                // Keep runs on the UI thread and is awaited, so its counters and toast are updated
                // before finally posts the status.
                await Dispatcher.UIThread.InvokeAsync(() => Keep(job, res, model0));
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Any other error counts as a failure and is toasted; a cancellation falls into
                // the empty catch above and is not counted.
                _failed++;
                Dispatcher.UIThread.Post(() => owner.Toast("Full run failed: " + job.Label + ": " + e.Message, true));
            }
            finally
            {
                // Frees the slot for the next queued job. The status then reads, for example,
                // "Full runs: 3 of 8 done, 1 failed…", with " (stopped)" in place of the ellipsis
                // after a stop.
                gate.Release();
                Status($"Full runs: {_done} of {jobs.Count} done"
                    + (_failed > 0 ? $", {_failed} failed" : "")
                    + (cts.IsCancellationRequested ? " (stopped)" : "…"));
            }
        }

        /// <summary>Store a finished run with its drawing, unless the project was
        /// switched or the drawing's model changed while it ran.</summary>
        void Keep(MoistState job, JunctionMoistureResult res, string? model0)
        {
            // A result that arrives after the project was switched is dropped without being
            // counted.
            if (owner._project != project) return;
            // The current model comes from the open view's document if the drawing is shown,
            // otherwise from its stored text.
            var now = owner._views.TryGetValue(job.Dr, out var shown) && shown.Doc is { } open
                ? open.ModelState()
                : DrawingDoc.ModelStateOf(job.Dr.Text);
            // Any model change since model0 makes the result stale, and it counts as failed.
            if (now != model0)
            {
                _failed++;
                owner.Toast("Full run of " + job.Label + " not kept: the drawing changed while it ran — run it again", true);
                return;
            }
            // The result is serialised once; the same text goes either into the open document or
            // into a fresh copy.
            var saved = ResultStore.Save(res);
            if (owner._views.TryGetValue(job.Dr, out var view) && view.Doc is { } doc)
            {
                doc.MoistureResultText = saved;
                // A save error on the open document is swallowed, and the view still takes the
                // result.
                try { doc.Save(); } catch { }
                view.TakeFullResult(res);
            }
            else
            {
                // With no open view, a copy is parsed whose save callback writes the text back to
                // the drawing and saves the project, so copy.Save persists both.
                var copy = DrawingDoc.FromText(job.Dr.Text, t => { job.Dr.Text = t; owner.Save(); }, 0.5);
                copy.MoistureResultText = saved;
                copy.Save();
            }
            _done++;
            // The toast is flagged when the highest mould index is 3 or more; e.g. 5400 seconds
            // shows as "90 min".
            owner.Toast($"Full run done: {job.Label} — highest mould index {res.Summary.HighestMould:0.00} ({res.Summary.SecondsTaken / 60d:0} min)",
                res.Summary.HighestMould >= 3d);
        }
    }

    /// <summary>The form that adds or edits one of the project's own details.</summary>
    sealed class OwnDetailForm
    {
        /// <summary>
        /// Filled in by the code that builds the dialog; null! means each must be set before a
        /// handler runs.
        /// </summary>
        public StackPanel TbRows = null!, WinRows = null!;
        public ComboBox Kind = null!, Group = null!;
        public Window Dialog = null!;
        public TextBox Name = null!, Length = null!, Sides = null!, Top = null!, Bottom = null!, Frame = null!;
        public TextBlock Error = null!;
        public OwnSetup Own = null!;
        /// <summary>
        /// Existing is the detail being edited, or null when adding one; Made is set only after a
        /// successful OK.
        /// </summary>
        public OwnDetail? Existing;
        public OwnDetail? Made;

        public void ShowRows()
        {
            // Index 0 shows the thermal-bridge rows; any other kind shows the window rows.
            TbRows.IsVisible = Kind.SelectedIndex == 0;
            WinRows.IsVisible = Kind.SelectedIndex > 0;
        }

        public void OnKindChanged(object? sender, SelectionChangedEventArgs e) => ShowRows();

        public void OnCancel(object? sender, RoutedEventArgs e) => Dialog.Close();

        public void OnOk(object? sender, RoutedEventArgs e)
        {
            var n = (Name.Text ?? "").Trim();
            if (n.Length == 0)
            {
                Error.Text = "Give the detail a name";
                return;
            }
            // Names must be unique, ignoring case; the detail being edited is skipped, so keeping
            // its own name passes.
            if (Own.Details.Any(d => d != Existing && string.Equals(d.Name, n, StringComparison.OrdinalIgnoreCase)))
            {
                Error.Text = "There's already a detail called " + n;
                return;
            }
            // Index 1 maps to "window" and 2 to "door"; anything else, including -1 when nothing
            // is selected, maps to "tb".
            var kind = Kind.SelectedIndex switch { 1 => "window", 2 => "door", _ => "tb" };
            // An edit changes Existing in place. A new detail gets its key from OwnSetup.NewKey,
            // which is given the "window" prefix for doors as well.
            var detail = Existing ?? new OwnDetail
            {
                Key = OwnSetup.NewKey(Own, kind == "tb" ? "tb" : "window"),
                Kind = kind,
            };
            detail.Name = n;
            if (kind == "tb")
            {
                // Group index 1 maps to 16, 2 to 17, and 0 or no selection to 15.
                detail.Group = Group.SelectedIndex switch { 1 => 16, 2 => 17, _ => 15 };
                detail.Length = ParseD(Length.Text).GetValueOrDefault();
            }
            else
            {
                detail.Group = kind == "door" ? ThermReport.Core.Calc.FrsiLimits.FsBcGroup : null;
                // A blank or unparsable length becomes 0 through GetValueOrDefault; the frame
                // width stays null instead.
                detail.SidesLength = ParseD(Sides.Text).GetValueOrDefault();
                detail.TopLength = ParseD(Top.Text).GetValueOrDefault();
                detail.BottomLength = ParseD(Bottom.Text).GetValueOrDefault();
                detail.FrameWidthMm = ParseD(Frame.Text);
            }
            // Only a new detail is added, because an edited one is already in the list.
            if (Existing is null) Own.Details.Add(detail);
            Made = detail;
            Dialog.Close();
        }

        /// <summary>
        /// Both overloads match the row for the detail just made, and they throw if called before
        /// OK has set Made.
        /// </summary>
        public bool IsMade(DetailSetup x) => x.TbKey == Made!.Key;

        public bool IsMade(TbItem i) => i.Tb.Key == Made!.Key;
    }
}
