/*
 * Holds the main window's shared constants and small static control builders, plus two longer
 * flows. The first is an unattended walkthrough that fills the new-project wizard, edits details,
 * reopens the project and writes screenshots and a text report. The second links a project made
 * without a PHPP to a PHPP file. In the key and name arrays, each entry pairs with the entry at
 * the same index in the other array, so both arrays must keep the same order and length.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Keeps ψ values in the list text written with a dot in any user locale, so 0.123 never
    /// becomes "0,123".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private static readonly IBrush Navy = new SolidColorBrush(Color.Parse("#12324A"));
    private static readonly string[] Sides = { "Sill", "Head", "Jambs" };
    /// <summary>
    /// Index i here matches index i in ClassNames, so reordering one array without the other
    /// mismatches keys and labels.
    /// </summary>
    private static readonly string[] ClassKeys = { "very_sensitive", "sensitive", "medium_resistant", "resistant" };
    private static readonly string[] ClassNames = { "very sensitive", "sensitive", "medium resistant", "resistant" };
    /// <summary>
    /// The empty first key pairs with "no membrane".
    /// </summary>
    private static readonly string[] MembraneKeys = { "", "wall_wrap", "pe_barrier", "smart_retarder" };
    private static readonly string[] MembraneNames = { "no membrane", "wall wrap / sarking (sd 0.01 m)", "PE vapour barrier (sd 100 m)", "smart vapour retarder (sd 0.3–34 m)" };
    /// <summary>
    /// Pairs with JointNames by index, in the same way as the class and membrane arrays.
    /// </summary>
    private static readonly string[] JointKeys = { "bonded", "glued", "layered", "layered_air", "ventilated" };
    private static readonly string[] JointNames = { "bonded (perfect contact)", "glued: adhesive sd", "layered: no liquid across", "layered with an air gap", "ventilated cavity (open to outside)" };
    private static readonly object OpenLock = new();

    // Walks unattended through every state the user sees: a new own project via the wizard,
    // the project overview, a detail, and the whole file reopened. On screen throughout.
    private async Task OwnTestSteps(string outDir, string junct, string epw, Func<Window, string, Task> Snap)
    {
        // Passing null opens the wizard for a brand-new project rather than the settings of an
        // existing one.
        var w = ShowWizard(null);
        w.Title += " — AUTOMATED TEST";
        await Snap(w, "o1-wizard-project.png");
        w.Name_.Text = "Own test"; w.Folder.Text = outDir; w.Building.Text = "Test house";
        // Each NextAsync leaves the current page, so that page's fields must be filled before the
        // call.
        await w.NextAsync();
        w.LoadWeather(epw, quiet: false);
        await Snap(w, "o2-wizard-climate.png");
        await w.NextAsync();
        w.Area.Text = "120"; w.Perimeter.Text = "46"; w.SlabU.Text = "0.21";
        await Snap(w, "o3-wizard-ground.png");
        await w.NextAsync();
        await Snap(w, "o4-wizard-details.png");
        await w.NextAsync();
        // Gives the main window time to show the project the wizard just created before it is
        // snapped.
        await Task.Delay(600);
        await Snap(this, "o5-project.png");  // the newly created project, on this main window
        var report = new List<string>
        {
            $"project {_project?.FilePath} own={_project?.Own is not null} details={_tbs.Count} fRsi={OwnLimit(_project!.Own):0.00} ({_project.Own!.FrsiNote})",
            $"stand-in PHPP: limit {_phpp!.Climate.FrsiLimit} B' {_phpp.Ground.BDash:0.000} slabU {_phpp.Ground.SlabU} groundT {_phpp.Ground.DesignGroundTemp:0.0} frames {_phpp.Frames.Count} tbs {_phpp.ThermalBridges.Count}",
            "weather kept: " + _project.Moisture.WeatherFile
        };

        // detail editing: add a parapet and a one-dimensional wall, save, select the parapet, reopen.
        _project.Own.Details.Add(new OwnDetail { Key = OwnSetup.NewKey(_project.Own, "tb"), Name = "Parapet", Kind = "tb", Group = 15, Length = 12.5 });
        // This one-dimensional element is checked later through the assemblies listed in the
        // Parapet line of the report.
        _project.Own.Elements.Add(new OneDElement { Id = "J90", Name = "Test wall", U = 0.18, ThicknessMm = 300 });
        // Saving first and then refreshing rebuilds _tbs and the list, so the new Parapet item
        // exists before it is selected.
        Save();
        RefreshOwn();
        // First throws if no list item is named Parapet, which ends the walkthrough before the
        // report is written.
        _tbList.SelectedItem = (_tbList.ItemsSource as IEnumerable<TbItem>)!.First(i => i.Tb.Name == "Parapet");
        await Snap(this, "o6-detail.png");
        // Finds the project detail whose TbKey equals the key of the thermal bridge named Parapet.
        var d = _project.Details.First(d => d.TbKey == _tbs.First(t => t.Name == "Parapet").Key);
        report.Add($"Parapet: limit {d.Detail.Climate.PhppLimit} source {d.Detail.Climate.PhppLimitSource} length {d.Detail.BridgeLength} assemblies {string.Join(", ", _phpp!.Assemblies.Select(a => a.Id + " " + a.Name + " " + a.U))}");
        // Reopens the project from disk, so the next report line shows whether the added details
        // survived saving.
        await LoadOwnAsync(junct);
        report.Add($"reopened: details {_tbs.Count}: {string.Join(", ", _tbs.Select(t => t.Name + " [" + t.Key + "]"))}");

        var sw = ShowWizard(_project);
        sw.Title += " — AUTOMATED TEST";
        await Snap(sw, "o7-settings.png");
        sw.Close();
        // The report is written only at the very end, so any earlier exception leaves no text
        // file.
        File.WriteAllLines(Path.Combine(outDir, "own-test.txt"), report);
    }

    // A project made without a PHPP can have one added later. The user then chooses, for each
    // detail, the thermal bridge of the linked file; the original project file stays as it is.
    private async Task LinkToPhppAsync()
    {
        // Only projects with an Own setup, meaning those made without a PHPP, can be linked.
        if (_project?.Own is null)
        {
            Toast("Open a project without a PHPP first (this one already has its PHPP)", error: true);
            return;
        }
        var from = _project.FilePath;
        // Saves before the picker so the file later imported from holds the latest edits.
        Save();
        var storage = StorageProvider;
        var pick = await storage.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "The PHPP for " + Path.GetFileName(from), AllowMultiple = false,
            FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("PHPP (Excel)") { Patterns = new[] { "*.xlsx", "*.xlsm" } } }
        });
        // A cancelled picker or a file without a local path ends the flow silently.
        if (pick.FirstOrDefault()?.TryGetLocalPath() is not { } path) return;
        await LoadPhppAsync(path);
        // Continues only if, after loading, _project no longer has an Own setup and a PHPP is
        // loaded.
        if (_project?.Own is not null || _phpp is null) return;
        Toast($"Choose the thermal bridge for each detail of {Path.GetFileName(from)} ({Path.GetFileName(from)} itself stays as it is)", error: false);
        // Imports from the saved path of the earlier project, which LoadPhppAsync does not
        // overwrite.
        await ImportDetailsAsync(from);
    }

    internal static string ThmCountText(string folder)
    {
        var f = ReportProject.ThmFiles(folder).Select(Path.GetFileName).ToList();
        // Counts file names containing "mould" or "ground", ignoring case; the remaining files are
        // counted as 2D. For example, a.thm, b-mould.thm and c.thm give "2 2D · 1 Mould", and the
        // Ground part appears only when g > 0.
        int m = f.Count(x => x!.Contains("mould", StringComparison.OrdinalIgnoreCase)), g = f.Count(x => x!.Contains("ground", StringComparison.OrdinalIgnoreCase));
        return $"{f.Count - m - g} 2D · {m} Mould" + (g > 0 ? $" · {g} Ground" : "");
    }
    internal static string StatusMark(bool ok) => ok ? "✓" : "○";
    /// <summary>
    /// Returns green for ok and the shared muted brush otherwise; a new green brush is made on
    /// every call.
    /// </summary>
    internal static IBrush StatusBrush(bool ok) => ok ? new SolidColorBrush(Color.Parse("#1F9D55")) : Ui.Muted;
    internal static MenuItem Item(string header, Action click) { var m = new MenuItem { Header = header }; m.Click += (_, _) => click(); return m; }
    /// <summary>
    /// Casts to ItemsControl so that arbitrary controls can be added as menu entries.
    /// </summary>
    internal static MenuItem SubMenu(string header, params Control[] items)
    { var m = new MenuItem { Header = header }; foreach (var i in items) ((ItemsControl)m).Items.Add(i); return m; }
    /// <summary>
    /// Strips the "Install: " prefix before KeyOf, so "Install: X" and "X" normalise to the same
    /// lower-case, trimmed key.
    /// </summary>
    internal static string NormKey(string n) => ReportProject.KeyOf(n.Replace("Install: ", "")).ToLowerInvariant().Trim();
    /// <summary>
    /// Each click awaits the given task inside the event handler.
    /// </summary>
    internal static Button ActionButton(string t, Func<Task> a)
    { var b = new Button { Content = new TextBlock { Text = t } }; b.Click += async (_, _) => await a(); return b; }
    /// <summary>
    /// The label column is 200 wide here, against 150 in Field, so rows built by the two helpers do
    /// not line up.
    /// </summary>
    internal static StackPanel Row(string label, params Control[] c)
    { var r = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; r.Children.Add(new TextBlock { Text = label, Width = 200, VerticalAlignment = VerticalAlignment.Center }); r.Children.AddRange(c); return r; }
    internal static StackPanel Field(string label, Control c)
    { var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }; row.Children.Add(new TextBlock { Text = label, Width = 150, VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(c); return row; }
    private sealed record TbItem(TbGroup Tb, string Status)
    {
        // Own details carry no PHPP line; a frame shows its installation Ψ instead of the PHPP value.
        public override string ToString()
        {
            // Keys not starting with "own:" or "frame:own" come from the PHPP and show the use
            // state, group, length and then either the frame's installation Ψ for each side or the
            // PHPP ψ, with "–" when ψ is null.
            if (!Tb.Key.StartsWith("own:") && !Tb.Key.StartsWith("frame:own"))
                return $"{Tb.Name}\n   {(Tb.InUse ? "" : "not used · ")}{(Tb.Group is { } grp ? grp + " " : "")}{Tb.GroupName} · {Tb.Length:0.00} m"
                    + (Tb.Frame is { } instr ? $" · Ψinst sides {instr.PsiSides:0.000} / top {instr.PsiTop:0.000} / bottom {instr.PsiBottom:0.000}" : $" · ψ PHPP {Tb.Psi?.ToString("0.000", Inv) ?? "–"}") + Status;
            // Own entries show no ψ, and their length appears only when it is positive.
            return $"{Tb.Name}\n   {(Tb.Group is { } own ? own + " " : "")}{Tb.GroupName}" + (Tb.Length > 0 ? $" · {Tb.Length:0.00} m" : "") + Status;
        }
    }

    // One fingerprint of a moisture check's inputs. The label changes with the analysis
    // (estimate / full), and whether a check is current depends on it.
    private sealed record MoistState(DetailSetup? Setup, DetailDrawing? Dr, string Label, bool Full, bool Quick, double? EstimateMin, double? Mould);
}
