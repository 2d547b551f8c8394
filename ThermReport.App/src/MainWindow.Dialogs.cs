/*
 * Gathers the code behind the thermal-bridge list rows and three dialogs: sending a checked plan
 * of values into the PHPP workbook, importing details from another report project, and setting up
 * bridges from suggested THERM folders. Each dialog class carries public fields that must be
 * filled before its handlers run. The handlers work on the owner window's project, then save,
 * refresh the list and show a toast. Writing to PHPP needs a plan from an earlier check. The
 * import checks for clashing targets before it changes anything.
 */
namespace ThermReport.App;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// One list row: the thermal bridge with the ticks of its detail,
    /// if the project already has one.
    /// </summary>
    private TbItem ListItem(TbGroup t, List<MoistState> states)
    {
        // A null project gives no setup, so the row shows no ticks; only the first detail with the
        // bridge's key is used.
        var setup = _project?.Details.FirstOrDefault(x => x.TbKey == t.Key);
        // The newline and three-space indent put the ticks on a second line under the bridge.
        var ticks = setup is null ? "" : "\n   " + Ticks(setup, states);
        return new TbItem(t, ticks);
    }

    /// <summary>What a detail has so far: THERM files or drawings, a ψ, a report, and its
    /// drawings' moisture runs when it has any.</summary>
    private static string Ticks(DetailSetup setup, List<MoistState> states)
    {
        // Only the moisture runs belonging to this setup count.
        var runs = states.Where(m => m.Setup == setup).ToList();
        // The moisture mark appears only when runs exist, and is ticked only when every one of
        // them is full.
        return $"{StatusMark(HasWork(setup))} set up  {StatusMark(setup.LastPsiInternal is not null)} ψ  {StatusMark(HasPdf(setup))} report"
            + (runs.Count > 0 ? $"  {StatusMark(runs.All(m => m.Full))} moisture" : "");
    }

    /// <summary>
    /// The "Send to PHPP" dialog: resolve the cells, pick a frame
    /// install for every side, then write the plan into the workbook.
    /// </summary>
    private sealed partial class PhppWriteDialog
    {
        /// <summary>
        /// Filled by the caller before any handler runs; the null! values only silence the nullable
        /// checks.
        /// </summary>
        public MainWindow owner = null!;
        public ReportProject proj = null!;
        /// <summary>The check this dialog writes from.</summary>
        public PhppSend send = null!;
        /// <summary>
        /// Indexed by the "use for all" combo's selected index.
        /// </summary>
        public List<DetailSetup> installs = null!;
        /// <summary>
        /// Each combo's items line up with its keys list, so a key's position in keys is the combo
        /// index to select.
        /// </summary>
        public List<(PhppFrame frame, string side, ComboBox cb, List<string> keys)> frameRows = null!;
        /// <summary>
        /// The button and the plan live on the check, so clearing the plan here clears it there
        /// too.
        /// </summary>
        Button write => send.Write;
        /// <summary>The plan the last check made; null until checked, and again once written.</summary>
        List<PhppWriter.Target>? plan { get => send.Plan; set => send.Plan = value; }
        string InstallLabel(DetailSetup d) => send.NameOf(d);

        internal List<PhppWriter.Target> Resolve(List<PhppWriter.Cell> cells)
        {
            return PhppWriter.Resolve(proj.PhppFile, cells);
        }

        internal void UseForAllFrames(ComboBox pickAll)
        {
            // Math.Max turns an empty selection (-1) into the first install.
            var install = installs[Math.Max(0, pickAll.SelectedIndex)];
            foreach (var (_, _, box, keys) in frameRows)
            {
                // Rows whose keys lack this install keep their current choice.
                var index = keys.IndexOf(install.TbKey);
                if (index >= 0)
                {
                    box.SelectedIndex = index;
                }
            }
            // The plan is left untouched, so the new choices only take effect after another Check.
            owner.Toast("Every frame side now uses " + InstallLabel(install)
                + " (where it has that side) — Check, then Write", false);
        }

        internal async void OnWriteClick(object? sender, RoutedEventArgs e)
        {
            // Without a plan from a check, or after a successful write, the click does nothing.
            if (plan == null)
            {
                return;
            }
            // Counts distinct cells among the targets not skipped, so two targets on the same
            // sheet and reference count once.
            var count = plan
                .Where(t => t.Skip == null)
                .Select(t => (t.Sheet, t.Ref))
                .Distinct()
                .Count();
            if (!await owner.Confirm(
                "Send to PHPP",
                $"Write {count} value{(count == 1 ? "" : "s")} into {Path.GetFileName(proj.PhppFile)}? A backup copy is saved beside it first.",
                "Send"))
            {
                return;
            }
            // Stops a second send while this one runs; the button is turned back on only after a
            // failure.
            write.IsEnabled = false;
            try
            {
                // Captures the plan for the background task and the log, because the plan property
                // is cleared below.
                var p = plan;
                // The workbook is written off the UI thread; Apply's result is the backup file's
                // path.
                var backup = await Task.Run(() => PhppWriter.Apply(proj.PhppFile, p, null));
                // The log goes in a "THERM reports" folder next to the workbook.
                var log = Path.Combine(
                    Path.GetDirectoryName(proj.PhppFile)!, "THERM reports", "report_log.md");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(log)!);
                    // Each non-skipped target is logged with its old value ("empty" when none) and
                    // new value to three decimals, and its sheet and cell.
                    File.AppendAllText(log,
                        $"\n## {DateTime.Now:dd/MM/yyyy HH:mm} Sent to PHPP\nBackup: {Path.GetFileName(backup)}\n"
                        + string.Join("\n", p
                            .Where(t => t.Skip == null)
                            .Select(t => $"- {t.Want.Label}: {t.Current?.ToString("0.000") ?? "empty"} → {t.Want.Value:0.000} at {t.Sheet}!{t.Ref}"))
                        + "\n");
                }
                catch
                {
                    // The log is a convenience: the workbook is already written.
                }
                owner.Toast(
                    $"Wrote {count} values into {Path.GetFileName(proj.PhppFile)} (backup: {Path.GetFileName(backup)}). Excel recalculates when you open it.",
                    false);
                // Clearing the plan forces a fresh check before the next write.
                plan = null;
            }
            catch (Exception x)
            {
                owner.Toast("Nothing written: " + x.Message, true);
                write.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Importing details from another report project: each ticked row
    /// goes onto the thermal bridge chosen in its combo box, or becomes
    /// a new own detail.
    /// </summary>
    private sealed class ImportDetailsDialog
    {
        public ReportProject from = null!;
        /// <summary>
        /// Each row holds the source detail, its tick box and the combo choosing its target bridge.
        /// </summary>
        public List<(DetailSetup, CheckBox, ComboBox)> rows = null!;
        /// <summary>
        /// True when the combos offer the "new own detail" choice.
        /// </summary>
        public bool own;
        public MainWindow owner = null!;
        /// <summary>
        /// Offset from a combo index to an index in the owner's bridge list: with an offset of 2,
        /// index 5 means the bridge at index 3.
        /// </summary>
        public int off;
        public Window dialog = null!;
        public string? fromPath;
        public string path = null!;

        internal string DetailName(DetailSetup d)
        {
            // Prefers the source project's own detail name with the same key, then the detail's
            // title when non-empty, then the key itself.
            var name = from.Own?.Details.FirstOrDefault(x => x.Key == d.TbKey)?.Name;
            if (name == null)
            {
                if (d.Detail.Title.Length <= 0)
                {
                    return d.TbKey;
                }
                name = d.Detail.Title;
            }
            return name;
        }

        internal bool SameKey(TbGroup t, DetailSetup src)
        {
            return t.Key == src.TbKey;
        }

        internal bool SameName(TbGroup t, DetailSetup src)
        {
            // Names are compared after NormKey, so spellings that normalise alike match.
            return NormKey(t.Name) == NormKey(DetailName(src));
        }

        internal void OnImport(object? sender, RoutedEventArgs e)
        {
            var ticked = rows
                .Where(IsPicked)
                .ToList();
            var added = 0;
            var newKeys = new Dictionary<DetailSetup, string>();
            // Two details on one bridge would overwrite each other, so the import stops before
            // anything is changed, a new own detail included. New own details each get a bridge
            // of their own, so only the rows going onto an existing bridge can clash.
            var early = ticked
                .Where(r => !own || !IsFirstChoice(r))
                .GroupBy(r => r.Item3.SelectedIndex)
                .FirstOrDefault(g => g.Count() > 1);
            if (early != null)
            {
                // The group key is the shared combo index, so subtracting the offset finds the
                // bridge both rows chose.
                owner.Toast("Two details are going onto " + owner._tbs[early.Key - off].Name
                    + ": choose a different thermal bridge for one", true);
                return;
            }
            if (own)
            {
                // With own details shown, combo index 1 means "new own detail" rather than an
                // existing thermal bridge.
                foreach (var r in ticked.Where(IsFirstChoice))
                {
                    // The kind comes from the source's own detail; without one, keys starting
                    // "frame:" become windows and all others thermal bridges.
                    var source = from.Own?.Details.FirstOrDefault(x => x.Key == r.Item1.TbKey);
                    var kind = source?.Kind
                        ?? (r.Item1.TbKey.StartsWith("frame:") ? "window" : "tb");
                    // With no source own detail, lengths fall back to the detail's bridge length
                    // (0 if unset) and zeros, and the group is 15 only for thermal bridges.
                    var detail = new OwnDetail
                    {
                        Key = OwnSetup.NewKey(owner._project.Own, kind),
                        Name = DetailName(r.Item1),
                        Kind = kind,
                        Group = source?.Group ?? (kind == "tb" ? 15 : default(int?)),
                        Length = source is null
                            ? r.Item1.Detail.BridgeLength.GetValueOrDefault()
                            : source.Length,
                        SidesLength = source?.SidesLength ?? 0d,
                        TopLength = source?.TopLength ?? 0d,
                        BottomLength = source?.BottomLength ?? 0d,
                        FrameWidthMm = source?.FrameWidthMm,
                    };
                    owner._project.Own.Details.Add(detail);
                    // Recorded so the pick below targets the newly made bridge instead of the
                    // combo's index.
                    newKeys[r.Item1] = detail.Key;
                    added++;
                }
            }
            if (added > 0)
            {
                // Runs before the picks are built, since those look the new keys up in the owner's
                // bridge list.
                owner.RefreshOwn();
            }
            var picks = ticked
                .Select(r => (r.Item1, newKeys.TryGetValue(r.Item1, out var k)
                    ? owner._tbs.First(t => t.Key == k)
                    : owner._tbs[r.Item3.SelectedIndex - off]))
                .ToList();
            // No ticked rows means nothing is added or imported.
            if (picks.Count == 0)
            {
                owner.Toast("Tick at least one detail and choose its thermal bridge", true);
                return;
            }
            // Counted before importing, because afterwards every chosen bridge would have a
            // detail.
            var replaced = picks.Count(ReplacesExisting);
            var imported = owner._project.ImportDetails(picks, owner._phpp);
            // The project is saved before the list is rebuilt and the dialog closed.
            owner.Save();
            owner.RefreshList();
            dialog.Close();
            if (own)
            {
                owner.RefreshOwn();
            }
            // The match view is shown again when own details were involved or the source came from
            // a path.
            if (own || fromPath != null)
            {
                owner.ShowMatch();
            }
            owner.Toast(
                $"Imported {imported} detail{(imported == 1 ? "" : "s")} from {ReportProject.NameOf(path)}"
                + (added > 0 ? $" ({added} as new details)" : "")
                + (replaced > 0 ? $" ({replaced} replaced an existing detail)" : ""),
                false);
        }

        internal bool ReplacesExisting((DetailSetup, TbGroup) p)
        {
            // True when the current project already has a detail on the chosen bridge.
            return owner._project.Details.Any(d => d.TbKey == p.Item2.Key);
        }
    }

    /// <summary>
    /// Setting up thermal bridges from their suggested THERM folders.
    /// </summary>
    private sealed partial class SuggestionsDialog
    {
        public MainWindow owner = null!;
        public int row;
        public Grid grid = null!;
        public Button accept = null!;
        public List<(TbGroup, string)> suggestions = null!;
        /// <summary>
        /// THERM folders already taken by a suggestion.
        /// </summary>
        public HashSet<string> used = null!;

        /// <summary>
        /// Adds the control to the grid at the current row and the given column.
        /// </summary>
        internal void Place(Control c, int col)
        {
            Grid.SetRow(c, row);
            Grid.SetColumn(c, col);
            grid.Children.Add(c);
        }

        internal async void OnAccept(object? sender, RoutedEventArgs e)
        {
            // The button stays off afterwards, so the suggestions cannot be accepted twice.
            accept.IsEnabled = false;
            owner.Toast(
                $"Setting up {suggestions.Count} thermal bridges from their suggested THERM folders…",
                false);
            // Every suggested setup is built off the UI thread, using the project's author and
            // organisation.
            var setups = await Task.Run(() => suggestions
                .Select(x => ReportProject.NewSetup(
                    x.Item1,
                    owner._phpp,
                    owner._folders,
                    owner._project.Author,
                    owner._project.Organisation))
                .ToList());
            // Bridges that already have a detail keep it; a new setup is added only where none
            // exists.
            foreach (var setup in setups.Where(m => owner._project.Details.All(d => d.TbKey != m.TbKey)))
            {
                owner._project.Details.Add(setup);
            }
            owner.Save();
            owner.RefreshList();
            owner.Toast(
                $"{setups.Count} thermal bridges set up: check each one's 1D elements before generating",
                false);
            owner.ShowMatch();
        }

        /// <summary>
        /// A folder is free when no suggestion uses it yet.
        /// </summary>
        internal bool IsFree(string folder)
        {
            return !used.Contains(folder);
        }
    }
}
