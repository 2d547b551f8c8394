/*
 * Handles projects that have no PHPP behind them. It opens a project file and decides whether it
 * is such a project or one that belongs to a PHPP, and in the second case it looks for that PHPP.
 * It rebuilds the detail list from the project's own details and groups, and it runs the dialogs
 * that add or edit details and 1D elements. It also drives a batch of full moisture runs and a
 * self-test that captures windows. The methods share the window's _project, _phpp, _tbs and
 * _batchCts fields, and each change to the project is followed by Save and then RefreshOwn, so the
 * list shows the saved state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThermReport.Core.Calc;
using ThermReport.Core.Licensing;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    /// <summary>"Run everything": launch every listed run, up to <paramref name="k"/> at a time.
    /// A stopped batch keeps the runs that finished.</summary>
    async Task RunAllFullAsync(List<MoistState> jobs, int k)
    {
        // A non-null _batchCts marks a running batch, so a second call returns without a message.
        if (_batchCts != null) return;                      // one batch at a time
        if (!Licence.Allowed)
        {
            Toast("The moisture runs need LANVITOR Junction's free licence", true);
            ShowLicence();
            return;
        }
        // Stored in the field as well as locally, so the running state is visible to the rest of
        // the window while the local copy is still there for the cancellation checks below.
        var cts = _batchCts = new CancellationTokenSource();
        // The batch is handed the project as it stands at start, not the field, which later code
        // may replace.
        var project = _project;
        int done = 0, failed = 0;
        // A semaphore with k slots, handed to every run through FullBatch; with k = 2 and five
        // jobs, at most two hold a slot together.
        var gate = new SemaphoreSlim(k);
        var batch = new FullBatch(this, gate, cts, project, jobs);
        batch.Status($"Full runs: 0 of {jobs.Count} done…");
        Toast($"Started {jobs.Count} full run{(jobs.Count == 1 ? "" : "s")} in the background, {k} at a time", false);
        try
        {
            // Every job's task is created at once and awaited together; the counts are read from
            // the batch only after all of them end, whether they finished, failed or were stopped.
            await Task.WhenAll(jobs.Select(batch.Run).ToList());
            (done, failed) = (batch.Done, batch.Failed);
            BatchDone?.Invoke();
            _batchCts = null;
            // A cancelled batch reports only what was done and kept; otherwise any failures are
            // added, e.g. 5 jobs with 4 done and 1 failed gives "4 of 5 done, 1 failed".
            batch.Status(cts.IsCancellationRequested
                ? $"Full runs stopped: {done} of {jobs.Count} done (kept)."
                : $"Full runs finished: {done} of {jobs.Count} done" +
                  (failed > 0 ? $", {failed} failed" : "") + ".");
            // The second argument marks the toast as an error whenever at least one run failed,
            // even for a stopped batch.
            Toast(cts.IsCancellationRequested
                ? $"Full runs stopped: {done} done and kept"
                : $"All full runs finished: {done} of {jobs.Count}",
                failed > 0);
        }
        finally
        {
            // Disposed only after every run has ended, because the runs share it.
            gate.Dispose();
        }
    }

    /// <summary>
    /// An own project is named after its project file and a PHPP project after its PHPP, e.g.
    /// "D:\jobs\House.junct" gives "House"; with no project at all the name is empty.
    /// </summary>
    string ProjectName => _project?.Own != null
        ? Path.GetFileNameWithoutExtension(_project.FilePath)
        : Path.GetFileNameWithoutExtension(_project?.PhppFile ?? "");

    /// <summary>The fRsi limit in force for an own-project's details: the calculated one, or the
    /// zone's default.</summary>
    static double? OwnLimit(OwnSetup o) =>
        o.FrsiMode == "calc" ? o.FrsiCalculated
        : o.Zone is int z && FrsiLimits.Zones.TryGetValue(z, out var zv) ? zv.Phpp
        : null;

    /// <summary>True when there's no PHPP: the PHPP-side actions say so.</summary>
    bool NoPhpp()
    {
        // Returns false both for a PHPP project and when no project is open, so only an own
        // project triggers the message.
        if (_project?.Own == null) return false;
        Toast("This project has no PHPP: Project → Link to a PHPP… moves its details onto the " +
              "PHPP's thermal bridges, then Send to PHPP works", true);
        return true;
    }

    /// <summary>
    /// With no existing project the wizard creates one; with one it edits that project's settings.
    /// The handler runs when the wizard reports it has finished.
    /// </summary>
    NewProjectWizard ShowWizard(ReportProject? existing)
    {
        var wizard = new NewProjectWizard(existing);
        wizard.Finished += async (proj, note) =>
        {
            if (existing == null)
            {
                // The new project is opened from its file path through the normal load, which
                // resets the window's state for it.
                await LoadOwnAsync(proj.FilePath);
                Toast($"Project {Path.GetFileName(proj.FilePath)} created: {proj.Own!.Details.Count} detail(s), fRsi limit {Fmt(OwnLimit(proj.Own!), 2)}" + note);
            }
            else
            {
                // When editing, the project object is kept and its list and match view are rebuilt
                // so the new settings show.
                RefreshOwn();
                ShowMatch();
                // B′ is reported only when the project has ground contact.
                Toast("Project settings saved: fRsi limit " + Fmt(OwnLimit(proj.Own!), 2) +
                      (proj.Own!.HasGround ? ", B′ " + Fmt(proj.Own!.BDash, 2) + " m" : ", no ground contact") + note);
            }
        };
        // Shown without blocking; the wizard is returned so the caller can keep hold of it.
        wizard.Show(this);
        return wizard;
    }

    async Task OpenProjectAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a LANVITOR Junction project",
            AllowMultiple = false,
            FileTypeFilter = new FilePickerFileType[]
            {
                new("LANVITOR Junction project (*.junct)") { Patterns = new[] { "*.junct" } },
            },
        });
        // A cancelled picker or a file with no local path ends here.
        if (files.FirstOrDefault()?.TryGetLocalPath() is not { } path) return;
        ReportProject? own;
        // OpenOwn gives null for a PHPP project's file and throws for one it can't read.
        try { own = ReportProject.OpenOwn(path); }
        catch (Exception ex) { Toast("Couldn't read " + Path.GetFileName(path) + ": " + ex.Message, true); return; }
        if (own != null) { await LoadOwnAsync(path); return; }     // a project of its own
        // A PHPP project: open the PHPP beside it; the details are on its thermal-bridges sheet.
        var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
        // A PHPP with the same stem is searched for beside the file, .xlsx before .xlsm;
        // "D:\a\House.junct" is checked against "D:\a\House.xlsx" first.
        var phpp = new[] { stem + ".xlsx", stem + ".xlsm" }.FirstOrDefault(File.Exists);
        if (phpp == null)
        {
            try
            {
                // Otherwise the PHPP path stored in the project is used if that file exists; a
                // read error is swallowed so the toast below is shown instead.
                var linked = ReportProject.Read(path).PhppFile;
                if (File.Exists(linked)) phpp = linked;
            }
            catch { }
        }
        if (phpp != null) await LoadPhppAsync(phpp);
        else Toast(Path.GetFileName(path) + " belongs to a PHPP that isn't beside it: open the PHPP with Open PHPP…", true);
    }

    async Task LoadOwnAsync(string path)
    {
        // Leaving an open drawing can be refused, in which case nothing is loaded.
        if (_shownDrawing != null && !await LeaveDrawingAsync()) return;
        try
        {
            // The file is read again here, so the method also works when called on its own, e.g.
            // from the wizard.
            var proj = ReportProject.OpenOwn(path);
            if (proj == null)
            {
                Toast(Path.GetFileName(path) + " is a PHPP project: open its PHPP", true);
                return;
            }
            _project = proj;
            // Runs of the previous project are abandoned before its state is replaced.
            AbandonRuns();
            _folders = ReportProject.Folders(_project.ThermRoot);
            _previous = new();
            // A project of its own: no PHPP in the header.
            _leftHead.Text = "Details (no PHPP)";
            _newDetailBtn.IsVisible = true;
            RefreshOwn();
            // The path joins the recent-projects list only after a successful load.
            UserPrefs.Remember(path);
            ShowMatch();
            // _tbs has been rebuilt by RefreshOwn, so the count is that of the new project.
            Toast($"Opened {Path.GetFileName(path)}: {_tbs.Count} detail(s), no PHPP · fRsi limit {Fmt(OwnLimit(_project.Own!), 2)}");
        }
        catch (Exception ex)
        {
            Toast("Couldn't open " + Path.GetFileName(path) + ": " + ex.Message, true);
        }
    }

    /// <summary>A project of its own: rebuild the detail list from its own details and its own
    /// PHPP groups.</summary>
    void RefreshOwn()
    {
        // Does nothing for PHPP projects or when no project is open.
        var own = _project?.Own;
        if (own == null) return;
        // The project's own groups act as its PHPP: _phpp and _tbs are rebuilt from them before
        // the details are matched.
        _phpp = _project!.OwnPhpp();
        _tbs = own.Groups(_phpp);
        // Each detail takes its group's PHPP values and length.
        foreach (var s in _project.Details)
        {
            // Details whose key matches no group keep their values unchanged.
            var sel = _tbs.FirstOrDefault(t => t.Key == s.TbKey);
            if (sel == null) continue;
            ReportProject.ApplyPhpp(s.Detail, sel, _phpp);
            // A positive group length replaces the detail's length, rounded to millimetres, e.g.
            // 12.34567 becomes 12.346; a zero length leaves it as it was.
            if (sel.Length > 0) s.Detail.BridgeLength = Math.Round(sel.Length, 3);
        }
        RefreshList();
        UpdateLabel();
    }

    // ---- new / edit own detail --------------------------------------------------------------------
    async Task NewDetailAsync(OwnDetail? existing = null)
    {
        var own = _project?.Own;
        if (own == null)
        {
            // With no project the user is told to start one; in a PHPP project, details come from
            // the PHPP's rows instead.
            Toast(_project == null
                ? "Start a project first: File → New project without a PHPP"
                : "A PHPP project's details are its PHPP thermal bridges: add the row in the PHPP (Areas), then open it again", true);
            return;
        }

        var name = new TextBox { Width = 360, Text = existing?.Name ?? "", PlaceholderText = "e.g. Slab edge, 170 mm wall" };
        // Kind maps to an index: "window" is 1, "door" is 2, and anything else, including a new
        // detail, is 0 (thermal bridge).
        var kind = new ComboBox { Width = 360, ItemsSource = new[]
            { "Thermal bridge", "Window installation (sill, head, jambs)", "Door installation (threshold, head, jambs)" },
            SelectedIndex = existing?.Kind switch { "window" => 1, "door" => 2, _ => 0 },
            IsEnabled = existing == null };      // editing can't change the kind
        // The group maps the same way: 16 is 1, 17 is 2, and anything else is 0 (group 15).
        var group = new ComboBox { Width = 360, ItemsSource = new[]
            { "15 Ambient (to outside air)", "16 Perimeter (slab edge, ground)", "17 FS/BC (door sills: fRsi limit × ft)" },
            SelectedIndex = existing?.Group switch { 16 => 1, 17 => 2, _ => 0 } };
        // A thermal bridge fills only the single length, and windows and doors fill only the three
        // side lengths, so the boxes of the other kind start empty.
        var length = new TextBox { Width = 90, Text = existing is { Kind: "tb" } ? Fmt(existing.Length, 3) : "", PlaceholderText = "optional" };
        var sides = new TextBox { Width = 80, Text = existing is { Kind: not "tb" } ? Fmt(existing.SidesLength, 3) : "", PlaceholderText = "jambs" };
        var top = new TextBox { Width = 80, Text = existing is { Kind: not "tb" } ? Fmt(existing.TopLength, 3) : "", PlaceholderText = "head" };
        var bottom = new TextBox { Width = 80, Text = existing is { Kind: not "tb" } ? Fmt(existing.BottomLength, 3) : "", PlaceholderText = "sill" };
        var frame = new TextBox { Width = 80, Text = Fmt(existing?.FrameWidthMm, 0), PlaceholderText = "mm" };
        var tbRows = new StackPanel { Spacing = 8 };
        var winRows = new StackPanel { Spacing = 8 };
        // Only the rows for the chosen kind show.
        tbRows.Children.Add(Row("PHPP group", group));
        tbRows.Children.Add(Row("Length in building (m)", length));
        winRows.Children.Add(Row("Lengths in building (m)", sides, top, bottom));
        winRows.Children.Add(Row("Frame width (mm)", frame));
        // Both window and door (indices 1 and 2) use the side-lengths rows; only the frame hint
        // differs for doors.
        void seg()
        {
            bool win = kind.SelectedIndex > 0, door = kind.SelectedIndex == 2;
            tbRows.IsVisible = !win;
            winRows.IsVisible = win;
            frame.PlaceholderText = door ? "mm (unframed door: 0)" : "mm";
        }
        kind.SelectionChanged += (_, _) => seg();
        // Called once so the rows match the first selection before the dialog opens.
        seg();
        var add = new Button { Content = new TextBlock { Text = existing == null ? "Add detail" : "Save" }, Background = Navy, Foreground = Brushes.White };
        var cancel = new Button { Content = new TextBlock { Text = "Cancel" } };
        var err = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#B3261E")), TextWrapping = TextWrapping.Wrap };

        var dlg = new Window { Title = existing == null ? "New detail" : "Edit detail", Width = 640, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Ui.Panel };
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 10,
            Children =
            {
                Note("A detail is one junction: a thermal bridge (ψ for the PHPP's Areas sheet) or a window/door " +
                     "installation (ψ for its sill, head and jambs). Lengths are optional: they only matter once the " +
                     "detail goes into a PHPP."),
                Row("Name", name),
                Row("Kind", kind),
                tbRows,
                winRows,
                err,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, add } },
            },
        };

        OwnDetail? made = null;
        // The old name is kept so the matching shown detail can be found after a rename.
        var oldName = existing?.Name;
        // The form object checks the input and builds the detail; Made stays null if the dialog is
        // cancelled.
        var form = new OwnDetailForm { TbRows = tbRows, WinRows = winRows, Kind = kind, Group = group, Dialog = dlg, Name = name, Length = length,
            Sides = sides, Top = top, Bottom = bottom, Frame = frame, Error = err, Own = own, Existing = existing };
        cancel.Click += form.OnCancel;
        add.Click += form.OnOk;
        await dlg.ShowDialog(this);
        made = form.Made;
        if (made == null) return;
        // The change is saved before RefreshOwn rebuilds the list from the project.
        Save();
        RefreshOwn();
        if (existing != null)
        {
            // The shown detail still carries the old title, so it is found by that title and
            // renamed to match.
            var shown = _project!.Details.FirstOrDefault(s => form.IsMade(s) && s.Detail.Title == oldName);
            if (shown != null) shown.Detail.Title = made.Name;
        }
        // The new or edited detail is selected in the rebuilt list if it is there.
        var sel1 = (_tbList.ItemsSource as IEnumerable<TbItem>)?.FirstOrDefault(t => form.IsMade(t));
        if (sel1 != null) _tbList.SelectedItem = sel1;
        // The editor was rebuilt by RefreshOwn before the title followed the rename: show it again.
        if (existing != null) SelectTb(sel1);
        // Saved a second time so the title change made after the refresh is stored too.
        Save();
        Toast((existing == null ? "Detail added: " + made.Name + " · now draw it (New drawing) or link its THERM files" : "Detail saved: " + made.Name));
    }

    // ---- own 1D elements ---------------------------------------------------------------------------
    async Task<OneDElement?> NewOneDAsync()
    {
        var own = _project?.Own;
        if (own == null) return null;
        var name = new TextBox { Width = 320, PlaceholderText = "e.g. External wall, 140 stud + 50 PIR" };
        var u = new TextBox { Width = 90, PlaceholderText = "W/(m²K)" };
        var thick = new TextBox { Width = 90, PlaceholderText = "mm, optional" };
        var keep = new CheckBox { IsChecked = true, Content = new TextBlock { Text = "Also keep it in my library (offered in every project)" } };
        var err = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#B3261E")) };
        var add = new Button { Content = new TextBlock { Text = "Add" }, Background = Navy, Foreground = Brushes.White };
        var cancel = new Button { Content = new TextBlock { Text = "Cancel" } };
        var dlg = new Window { Title = "New 1D element", Width = 560, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Ui.Panel };
        dlg.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 10,
            Children =
            {
                Note("A 1D element is a plain build-up (wall, roof, floor) whose U·length is taken off the " +
                     "junction's L2D to give ψ. Use the U your energy model uses (incl. surface resistances), so the ψ " +
                     "lines up with it."),
                Row("Name", name),
                Row("U (W/(m²K))", u),
                Row("Thickness (mm)", thick),
                keep,
                err,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, add } },
            },
        };
        OneDElement? el = null;
        cancel.Click += (_, _) => dlg.Close();
        add.Click += (_, _) =>
        {
            // A blank name is refused; U must lie above 0 and at most 10, or the dialog stays open
            // with an error.
            if (((name.Text ?? "").Trim()).Length == 0) { err.Text = "Give it a name"; return; }
            if (ParseD(u.Text) is not double uValue || uValue <= 0 || uValue > 10) { err.Text = "Enter its U-value (W/(m²K))"; return; }
            var prefs = UserPrefs.Load();
            // Ids must be unique across the project and the user's library, so both sets are
            // checked.
            var taken = own.Elements.Select(x => x.Id).Concat(prefs.OneD.Select(x => x.Id)).ToHashSet();
            // The lowest free number is taken: with J1, J2 and J4 taken, the new element is J3.
            int n = 1;
            while (taken.Contains("J" + n)) n++;
            // A blank or unreadable thickness is left empty.
            el = new OneDElement { Id = "J" + n, Name = name.Text!.Trim(), U = uValue, ThicknessMm = ParseD(thick.Text) };
            own.Elements.Add(el);
            // The library is written at once, independently of the project's Save below.
            if (keep.IsChecked == true) { prefs.OneD.Add(el); prefs.Save(); }
            dlg.Close();
        };
        await dlg.ShowDialog(this);
        // Closing with Cancel or the window's close button leaves el null and changes nothing.
        if (el == null) return null;
        Save();
        RefreshOwn();
        Toast($"1D element {el.Label} (U {el.U:0.000}) added" + (keep.IsChecked == true ? " · kept in your library" : ""));
        return el;
    }

    /// <summary>The own-project self-test: runs its steps in <paramref name="outDir"/>, saving a capture
    /// of each window it shows there.</summary>
    public async Task RunOwnTestAsync(string outDir, string epw)
    {
        // Any earlier test project in the folder is deleted, so each run starts from an empty
        // project.
        Directory.CreateDirectory(outDir);
        var projFile = Path.Combine(outDir, "Own test.junct");
        if (File.Exists(projFile)) File.Delete(projFile);
        try
        {
            await OwnTestSteps(outDir, projFile, epw, async (win, name) =>
            {
                // let the layout settle before the capture
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                await Task.Delay(400);
                // The bitmap takes the window's bounds, truncated to whole pixels.
                using var bmp = new RenderTargetBitmap(new PixelSize((int)win.Bounds.Width, (int)win.Bounds.Height));
                bmp.Render(win);
                bmp.Save(Path.Combine(outDir, name));
            });
        }
        finally
        {
            // Keep the test project out of the recent list.
            var prefs = UserPrefs.Load();
            // Every recent entry under the output folder is removed, ignoring case, and the
            // preferences are saved only if something was removed.
            if (prefs.Recent.RemoveAll(x => x.StartsWith(outDir, StringComparison.OrdinalIgnoreCase)) > 0) prefs.Save();
        }
    }

}
