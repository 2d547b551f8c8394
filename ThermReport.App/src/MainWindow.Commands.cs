/*
 * Adds a set of window commands to the main window: importing details from another project,
 * refreshing the thermal-bridge list, a yes/cancel modal, licence gating, copying ψ values for
 * pasting into a PHPP, and the start page. The import builds one row of checkbox and target combo
 * per source detail and hands the rows and the window to an ImportDetailsDialog, whose OnImport
 * does the copying. The two copy commands share one order of checks: project and PHPP open, then
 * NoPhpp, then Licensed, then whether any report exists. All of these read the shared _phpp,
 * _project and _tbs fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ThermReport.Core.Licensing;
using ThermReport.Core.Project;
using ThermReport.Core.Phpp;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Imports the details of another .junct project onto the open one, matched by thermal-bridge name where it
    /// can be. Each ticked detail is copied onto the thermal bridge chosen for it, or added as a new detail.
    /// </summary>
    private async Task ImportDetailsAsync(string? fromPath = null)
    {
        // Both fields are required because the target list is built from _tbs and the dialog
        // writes onto the open project.
        if (_phpp == null || _project == null)
        {
            Toast("Open a PHPP or a project first: imported details go onto its thermal bridges or details", error: true);
            return;
        }
        // A caller that passes fromPath skips the picker, and the dialog heading then starts with
        // "Link: ".
        var path = fromPath;
        if (path == null)
        {
            var pick = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import details from another project",
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("LANVITOR Junction project") { Patterns = ["*.junct", "*.thermreport.json"] }]
            });
            // A cancelled picker yields an empty list and so a null path, which ends the command
            // on the next line.
            path = pick.FirstOrDefault()?.TryGetLocalPath();
        }
        if (path == null) return;
        ReportProject from;
        // A file that fails to parse is reported by name in a toast instead of throwing out of the
        // command.
        try { from = ReportProject.Read(path); }
        catch (Exception ex) { Toast($"Couldn't read {Path.GetFileName(path)}: {ex.Message}", error: true); return; }
        if (from.Details.Count == 0) { Toast($"{Path.GetFileName(path)} has no details to import", error: true); return; }

        bool own = _project.Own != null;
        // The offset maps a _tbs index to a combo index. With an own project, bridge 3 appears at
        // index 5, after "(don't import)" and "+ as a new detail". Without one, it appears at
        // index 4.
        int off = own ? 2 : 1;                                   // target list: 0 = don't import, 1 = new detail, 2+ = setup
        var import = new ImportDetailsDialog { from = from, own = own, owner = this, off = off, fromPath = fromPath, path = path };
        var targets = new List<string> { "(don't import)" };
        if (own) targets.Add("+ as a new detail");
        targets.AddRange(_tbs!.Select(t => t.Name));

        var rows = new List<(DetailSetup src, CheckBox cb, ComboBox target)>();
        var list = new StackPanel { Spacing = 6 };
        foreach (var src in from.Details)
        {
            // A detail-name match takes priority. The bridge-key lookup below runs only when no
            // name matched, and a miss on both leaves match at -1.
            int match = _tbs!.FindIndex(t => import.SameName(t, src));   // match by detail name first
            if (match < 0) match = _tbs.FindIndex(t => import.SameKey(t, src));  // then by the bridge it sits on
            string bridge = import.DetailName(src);
            string files = src.Folder.Length > 0
                ? "THERM: " + Path.GetFileName(src.Folder) + (Directory.Exists(src.Folder) ? "" : " (folder not found here)")
                : "no THERM files";
            // Unmatched details start ticked only when the project is its own, because they can
            // then be added as new details.
            var cb = new CheckBox { IsChecked = match >= 0 || own, Width = 470, Content = new TextBlock { Text = bridge + "  ·  " + files, TextWrapping = TextWrapping.Wrap } };
            // Example: with an own project and no match, index 1 is chosen (new detail). Without
            // an own project and no match, index 0 is chosen (don't import).
            var target = new ComboBox { ItemsSource = targets, SelectedIndex = match >= 0 ? match + off : (own ? 1 : 0), Width = 340 };
            // Any target other than index 0 ticks the row; choosing "(don't import)" unticks it.
            target.SelectionChanged += (_, _) => cb.IsChecked = target.SelectedIndex > 0;   // choosing a target ticks it; un-tick to skip
            rows.Add((src, cb, target));
            list.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { cb, target } });
        }
        var go = new Button { Content = "Import ticked details", Background = Navy, Foreground = Brushes.White };
        var content = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = $"{(fromPath != null ? "Link: " : "")}From {Path.GetFileName(path)} ({from.Details.Count} details)", FontWeight = FontWeight.SemiBold, FontSize = 15 },
                Note("Each ticked detail is copied onto the thermal bridge chosen for it (matched by name where it can be), replacing a detail already there. Its THERM files, 1D elements, images and moisture settings come across; the PHPP values are re-read from this PHPP and the last report is left behind."),
                list,
                go
            }
        };
        // The window is shown modelessly, so this method returns before anything is imported; the
        // work happens later in import.OnImport.
        var dlg = new Window { Title = "Import details", Width = 900, Height = 620, Content = new ScrollViewer { Content = content } };
        import.rows = rows;
        import.dialog = dlg;
        // The rows and dialog are assigned to import before the handler is attached, so OnImport
        // always sees them.
        go.Click += import.OnImport;
        dlg.Show(this);
    }

    /// <summary>Fills the thermal-bridge list, keeping the selection.</summary>
    private void RefreshList()
    {
        // The PHPP menu only makes sense while a PHPP is the document.
        if (_phppMenu != null) _phppMenu.IsVisible = _phpp != null && _project?.Own == null;
        // Only the bridge key is remembered, because replacing ItemsSource creates new items and
        // the old selection object is no longer in the list.
        var sel = (_tbList.SelectedItem as TbItem)?.Tb.Key;
        // The folder states are computed once here and shared by every ListItem call, instead of
        // being checked again for each row.
        var states = MoistureStates();   // one glance at each folder, before the rows draw it
        var items = _tbs!.Select(t => ListItem(t, states)).ToList();
        _tbList.ItemsSource = items;
        // If the previously selected key is gone, FirstOrDefault returns null and the selection is
        // cleared.
        if (sel != null) _tbList.SelectedItem = items.FirstOrDefault(i => i.Tb.Key == sel);
    }

    /// <summary>Asks a yes/cancel question in a small modal window; true when the yes button was pressed.</summary>
    private async Task<bool> Confirm(string title, string text, string yesText = "Send")
    {
        // The result stays false unless yes is pressed, so Cancel and the window's own close
        // button both count as no.
        bool result = false;
        var w = new Window
        {
            Title = title,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var yes = new Button { Content = new TextBlock { Text = yesText }, Background = Navy, Foreground = Brushes.White };
        var cancel = new Button { Content = new TextBlock { Text = "Cancel" } };
        yes.Click += (_, _) => { result = true; w.Close(); };
        cancel.Click += (_, _) => w.Close();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.AddRange(new Control[] { cancel, yes });
        var body = new StackPanel { Spacing = 14, Margin = new Thickness(20) };
        body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(buttons);
        w.Content = body;
        // Awaiting ShowDialog blocks further use of the owner until the modal closes; result is
        // read only after that.
        await w.ShowDialog(this);
        return result;
    }

    /// <summary>Shows the licence window (single instance: activate rather than open twice).</summary>
    public void ShowLicence()
    {
        // A window that has been closed reports IsVisible false, so a fresh LicenceWindow is
        // created instead of reusing it.
        if (_licenceWindow is { IsVisible: true })
        {
            _licenceWindow.Activate();
            return;
        }
        _licenceWindow = new LicenceWindow();
        // After a licence change, the status is re-read for the message and again to choose the
        // error styling.
        _licenceWindow.Changed += () => Toast(Licence.Status().Describe(), error: !Licence.Status().Ok);
        _licenceWindow.Show(this);
    }

    /// <summary>True when licensed; otherwise says so and opens the licence window.</summary>
    private bool Licensed()
    {
        // This is used as a gate: false means the user has already been told and the licence
        // window is open.
        if (Licence.Allowed) return true;
        Toast("LANVITOR Junction needs its free licence for this: register (the key is emailed) and activate it in Licence…", error: true);
        ShowLicence();
        return false;
    }

    /// <summary>Copies the ψ column for the PHPP Areas thermal bridges to the clipboard.</summary>
    private async Task CopyPsiAsync()
    {
        if (_project == null || _phpp == null)
        {
            Toast("Open the PHPP first", error: true);
            return;
        }
        // NoPhpp runs before Licensed, so an unusable PHPP is reported without opening the licence
        // window.
        if (NoPhpp()) return;
        if (!Licensed()) return;
        // HasPdf counts only details that have a generated report; the copy is refused when none
        // do.
        if (_project.Details.Count(HasPdf) == 0)
        {
            Toast("No reports generated yet", error: true);
            return;
        }
        string column = _project.PsiColumnForPhpp(_phpp, true);
        var clipboard = Clipboard;
        if (clipboard != null) await clipboard.SetTextAsync(column);
        // The smallest Areas row among the thermal bridges tells the user which cell to paste the
        // column at.
        int firstRow = _phpp.ThermalBridges.Min(b => b.Row);
        // The frame hint is appended only when FrameRowsForPhpp reports a first row above 0,
        // meaning frame reports exist to copy next.
        Toast($"Copied ψ for the Areas thermal bridges · paste at PHPP Areas!V{firstRow}; rows without a report stay blank"
            + (_project.FrameRowsForPhpp(_phpp).FirstRow > 0 ? " · then use “Copy install ψ” for the window/door frames" : ""), error: false);
    }

    /// <summary>Copies the window/door installation ψ values (sides, top, bottom) to the clipboard.</summary>
    private async Task CopyFramePsiAsync()
    {
        if (_project == null || _phpp == null)
        {
            Toast("Open the PHPP first", error: true);
            return;
        }
        if (NoPhpp()) return;
        if (!Licensed()) return;
        var (text, row) = _project.FrameRowsForPhpp(_phpp);
        // A row of 0 from FrameRowsForPhpp means there is no installation report to paste.
        if (row == 0)
        {
            Toast("No window/door installation reports yet", error: true);
            return;
        }
        var clipboard = Clipboard;
        if (clipboard != null) await clipboard.SetTextAsync(text);
        Toast($"Copied installation ψ (sides, top, bottom) · paste at PHPP Components!JZ{row}; frames without a report stay blank", error: false);
    }

    /// <summary>The start page: open a PHPP or a project, start one without a PHPP, or pick a recent one.</summary>
    private void ShowStart()
    {
        // The editor pane is emptied so that the start page replaces whatever was shown there.
        _editor.Children.Clear();
        _editor.Children.Add(H("LANVITOR Junction"));
        _editor.Children.Add(Note("Open the project PHPP. Everything you set up is saved beside it in the project file <PHPP name>.junct, automatically on every change: open the same PHPP again to carry on where you left off."));
        var openPhpp = new Button { Content = "Open PHPP…" };
        openPhpp.Click += async (_, _) => await OpenPhppAsync();
        var newProject = new Button { Content = "New project without a PHPP…" };
        newProject.Click += (_, _) => ShowWizard(null);
        var openProject = new Button { Content = "Open project (.junct)…" };
        openProject.Click += async (_, _) => await OpenProjectAsync();
        _editor.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8),
            Children = { openPhpp, newProject, openProject }
        });
        _editor.Children.Add(Note("No PHPP yet, or details for your library? Start a project without a PHPP: a few steps set the climate (the PHPP's own fRsi method), the ground and the details; link a PHPP later and the details move onto its thermal bridges."));

        // Recent entries whose files no longer exist are dropped, and the recent section is
        // skipped entirely when none remain.
        var recent = UserPrefs.Load().Recent.Where(File.Exists).ToList();
        if (recent.Count == 0) return;
        _editor.Children.Add(H("Recent projects"));
        foreach (string r in recent)
        {
            // A .junct path is a project without a PHPP. Any other path is treated as a PHPP, and
            // its saved setup is located through ExistingFor.
            bool isOwn = r.EndsWith(".junct", StringComparison.OrdinalIgnoreCase);
            string saved;
            if (!isOwn)
            {
                string? setup = ReportProject.ExistingFor(r);
                // For a PHPP, the time shown is that of its setup file, not the PHPP itself.
                saved = setup != null ? File.GetLastWriteTime(setup).ToString("dd/MM/yyyy HH:mm") : "no setup yet";
            }
            else
            {
                saved = File.GetLastWriteTime(r).ToString("dd/MM/yyyy HH:mm") + " · no PHPP";
            }
            var item = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2),
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = Path.GetFileNameWithoutExtension(r), FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = Path.GetDirectoryName(r) + " · setup saved " + saved, Foreground = Muted, FontSize = 12 }
                    }
                }
            };
            // Each button captures its own r and isOwn and reopens the entry through the loader
            // that matches its kind.
            item.Click += async (_, _) =>
            {
                if (isOwn) await LoadOwnAsync(r);
                else await LoadPhppAsync(r);
            };
            _editor.Children.Add(item);
        }
    }
}
