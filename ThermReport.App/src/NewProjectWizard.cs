/*
 * A multi-step settings window that either creates a new .junct project or edits the climate and
 * ground settings of an open one. The step numbers to show are held in _steps. The position within
 * them is _step. ShowStep rebuilds the page each time from long-lived controls, so entered values
 * survive moving back and forth. NextAsync checks the current step before advancing, and on the
 * last step hands over to FinishAsync. FinishAsync copies the control values into _own, keeps a
 * copy of the weather file beside the project, adds the ticked starter details, saves, raises
 * Finished and closes. LoadWeather fills _monthly, which ShowFrsi uses to recompute the fRsi
 * preview as inputs change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThermReport.Core.Calc;
using ThermReport.Core.Moisture;
using ThermReport.Core.Project;

namespace ThermReport.App;

/// <summary>
/// Own detail library setup (PHANZ 2.1.2): project name, fRsi limit by method 2 from a weather
/// file, and the PHANZ ground rules with B' a live computed value. Creates a .junct project.
/// </summary>
public sealed class NewProjectWizard : Window
{
    /// <summary>
    /// Numbers are formatted and parsed with the invariant culture, so "0.35" reads the same
    /// whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly IBrush Navy = new SolidColorBrush(Color.Parse("#12324A"));

    /// <summary>
    /// Null when creating a new project. When set, the window shows only steps 2 and 3 and saves
    /// into this project instead of creating a file.
    /// </summary>
    readonly ReportProject? _existing;
    /// <summary>
    /// Taken from the existing project when there is one, else a fresh OwnSetup. FinishAsync writes
    /// every control value into it before saving.
    /// </summary>
    readonly OwnSetup _own;
    /// <summary>
    /// An index into _steps (0 to _steps.Length - 1), not a step number.
    /// </summary>
    int _step;
    /// <summary>
    /// The step numbers shown, in order: [1, 2, 3, 4] for a new project, [2, 3] when editing.
    /// </summary>
    readonly int[] _steps;
    /// <summary>
    /// Receives a freshly built StackPanel on every ShowStep.
    /// </summary>
    readonly ContentControl _page = new();
    /// <summary>
    /// Index 0 is empty so the step numbers 1–4 index this array directly.
    /// </summary>
    static readonly string[] StepNames =
        ["", "1 Project", "2 Climate and fRsi limit", "3 Ground", "4 Details"];
    readonly TextBlock _crumbs = new() { FontSize = 13, Margin = new Thickness(0, 0, 0, 6), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly Button _back = new() { Content = new TextBlock { Text = "← Back" } };
    readonly Button _next = new() { Content = new TextBlock { Text = "Next →" }, Background = Navy, Foreground = Brushes.White };
    readonly TextBlock _error = new()
    { Foreground = new SolidColorBrush(Color.Parse("#B3261E")), TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    /// <summary>
    /// The project name. PathOf trims it and appends .junct to form the file name.
    /// </summary>
    public readonly TextBox Name_ = new() { Width = 360, PlaceholderText = "e.g. Smith St house, or Standard details" };
    public readonly TextBox Folder = new() { Width = 360 };
    public readonly TextBox Building = new() { Width = 360, PlaceholderText = "optional: shown on reports" };
    public readonly TextBox City = new() { Width = 360, PlaceholderText = "optional: e.g. Melbourne" };

    /// <summary>
    /// Set only after LoadWeather reads a full year, or from the existing project's moisture
    /// settings.
    /// </summary>
    public string? Weather;                          // the chosen EPW path
    readonly TextBlock _weatherName = new()
    { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 380 };

    public readonly RadioButton Calc = new() { GroupName = "frsi", Content = new TextBlock { Text = "Calculate it the PHPP's way from the weather file (recommended)", TextWrapping = Avalonia.Media.TextWrapping.Wrap } };
    public readonly RadioButton ZoneTable = new() { GroupName = "frsi", Content = new TextBlock { Text = "Use the PHPP climate-zone table" } };
    /// <summary>
    /// Items follow the key order of FrsiLimits.Zones. SelectedIndex is mapped back to a key by
    /// position in the constructor, ShowFrsi and FinishAsync, so those orders must agree. A zone
    /// with no limit is listed as "none".
    /// </summary>
    public readonly ComboBox Zone = new()
    {
        Width = 260,
        ItemsSource = FrsiLimits.Zones.Select(z => $"{z.Key}: {z.Value.Name} (fRsi {(z.Value.Phpp is { } f ? f.ToString("0.00", Inv) : "none")})").ToList()
    };
    public readonly TextBox AirChange = new() { Width = 80 };      // design ventilation (PHPP 1/h)
    public readonly TextBox MoistureLoad = new() { Width = 80 };   // g/m²/h per floor m² (PHPP)
    public readonly TextBox Recovery = new() { Width = 80 };       // ventilator enthalpy recovery 0..1
    readonly TextBlock _frsiResult = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = Avalonia.Media.FontWeight.SemiBold };
    (double[] tdb, double[] hr)? _monthly;           // tdbAvg, hrAvg of the chosen weather file

    /// <summary>
    /// Toggling this rebuilds the page: step 3 shows its fields only when ticked, and step 4 hides
    /// the group 16 starter when it is not.
    /// </summary>
    public readonly CheckBox HasGround = new()
    { Content = new TextBlock { Text = "Part of the building is on or in the ground (slab on ground, basement)" } };
    public readonly TextBox Area = new() { Width = 90 };
    public readonly TextBox Perimeter = new() { Width = 90 };
    public readonly TextBox SlabU = new() { Width = 90 };
    public readonly TextBox GroundTemp = new() { Width = 90 };
    /// <summary>
    /// Blank parses to null and is stored as null in FtFsBc.
    /// </summary>
    public readonly TextBox Ft = new() { Width = 90, PlaceholderText = "blank = 1" };
    readonly TextBlock _bdash = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };

    /// <summary>
    /// Each checkbox is paired with the seed detail it adds. Only ticked pairs reach the project in
    /// FinishAsync.
    /// </summary>
    public readonly List<(CheckBox Box, OwnDetail Seed)> Starters = []; // ticked = added to the project

    public ReportProject? Result { get; private set; }
    /// <summary>
    /// Raised with the saved project and a note about the weather copy. The note is empty or begins
    /// with " · ".
    /// </summary>
    public event Action<ReportProject, string>? Finished;

    public NewProjectWizard(ReportProject? existing)
    {
        _existing = existing;
        // Fields are pre-filled from this setup, so editing an existing project starts from its
        // stored values.
        _own = existing?.Own ?? new OwnSetup();
        // from a project: the climate and ground only (project header edits in the Details form)
        _steps = existing == null ? [1, 2, 3, 4] : [2, 3];
        Title = existing == null ? "New project without a PHPP" : "Project settings";
        Width = 820; Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Ui.Panel;

        Folder.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        Building.Text = _own.Building;
        City.Text = _own.City;
        Weather = existing?.Moisture.WeatherFile;
        // Any FrsiMode other than "calc" selects the zone table.
        Calc.IsChecked = _own.FrsiMode == "calc";
        ZoneTable.IsChecked = _own.FrsiMode != "calc";
        // With no stored zone, the fourth entry (index 3) is selected. A stored zone missing from
        // the keys gives IndexOf -1, and later lookups use Math.Max(0, …), which falls back to the
        // first zone.
        Zone.SelectedIndex = _own.Zone is { } z ? new List<int>(FrsiLimits.Zones.Keys).IndexOf(z) : 3;
        AirChange.Text = _own.AirChange.ToString("0.###", Inv);
        MoistureLoad.Text = _own.MoistureLoad.ToString("0.###", Inv);
        Recovery.Text = _own.MoistureRecovery.ToString("0.###", Inv);
        // New projects start with ground contact ticked.
        HasGround.IsChecked = _own.HasGround || existing == null;
        Area.Text = F(_own.GroundArea); Perimeter.Text = F(_own.GroundPerimeter);
        SlabU.Text = F(_own.SlabU); GroundTemp.Text = F(_own.DesignGroundTemp);
        Ft.Text = F(_own.FtFsBc);

        // the ready-made details (PHANZ standard library)
        (string Name, string Kind, int? Group)[] starters =
        {
            ("Slab edge (perimeter)", "tb", 16), ("External wall corner", "tb", 15), ("Wall to roof (eaves)", "tb", 15),
            ("Intermediate floor", "tb", 15), ("Window installation", "window", null), ("Door installation (threshold)", "door", 17)
        };
        // The default tick is on for non-"tb" kinds, group 16, or a name containing "corner". That
        // ticks the slab edge, wall corner, window and door, and leaves the eaves and intermediate
        // floor unticked.
        foreach (var (name, kind, group) in starters)
            Starters.Add((new CheckBox { Content = new TextBlock { Text = name }, IsChecked = kind != "tb" || group == 16 || name.Contains("corner") }, new OwnDetail { Name = name, Kind = kind, Group = group }));

        // The fRsi line and the B′ line update live as their inputs change.
        foreach (var t in new[] { AirChange, MoistureLoad, Recovery }) t.TextChanged += (_, _) => ShowFrsi();
        Calc.IsCheckedChanged += (_, _) => ShowFrsi();
        Zone.SelectionChanged += (_, _) => ShowFrsi();
        foreach (var t in new[] { Area, Perimeter }) t.TextChanged += (_, _) => ShowBDash();
        HasGround.IsCheckedChanged += (_, _) => ShowStep();

        // Back only moves the index down and redraws. Values stay in the controls.
        _back.Click += (_, _) => { if (_step > 0) { _step--; ShowStep(); } };
        // NextAsync validates first, so a failed check leaves the step unchanged and shows the
        // message.
        _next.Click += async (_, _) => await NextAsync();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(_back);
        buttons.Children.Add(_next);
        var dock = new DockPanel { Margin = new Thickness(22) };
        DockPanel.SetDock(_crumbs, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(_error, Dock.Bottom);
        // Docking follows child order: buttons take the bottom edge first, _error sits just above
        // them, and the undocked ScrollViewer, added last, fills the rest.
        dock.Children.AddRange(new Control[] { _crumbs, buttons, _error, new ScrollViewer { Content = _page } });
        Content = dock;

        // Quiet, so a saved weather path that no longer reads shows no error when the window
        // opens.
        if (Weather != null) LoadWeather(Weather, quiet: true);
        ShowStep();
    }

    /// <summary>
    /// Null formats as an empty field, so unset optional values appear blank.
    /// </summary>
    static string F(double? v) => v?.ToString("0.###", Inv) ?? "";
    /// <summary>
    /// Commas become dots, so "0,35" reads as 0.35. Empty or unreadable text gives null, and
    /// callers substitute their own defaults.
    /// </summary>
    static double? D(TextBox t)
        => double.TryParse((t.Text ?? "").Replace(',', '.'), NumberStyles.Float, Inv, out var d) ? d : null;

    static TextBlock Note(string t) => new() { Text = t, Foreground = Ui.Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12 };
    static TextBlock Head(string t) => new() { Text = t, FontSize = 18, FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
    /// <summary>
    /// The fixed 210-wide label keeps the input column aligned across rows. A missing note becomes
    /// an empty muted text block.
    /// </summary>
    static StackPanel Row(string label, Control c, string? note = null)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        p.Children.Add(new TextBlock { Text = label, Width = 210, VerticalAlignment = VerticalAlignment.Center });
        p.Children.Add(c);
        p.Children.Add(new TextBlock { Text = note ?? "", Foreground = Ui.Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 300 });
        return p;
    }

    /// <summary>
    /// Maps the current index to its step number, for example index 0 while editing gives step 2.
    /// </summary>
    public int StepNumber => _steps[_step];

    public void ShowStep()
    {
        _error.Text = "";
        // For an existing project at index 0, the crumbs read "[ 2 Climate and fRsi limit ]   ›
        // 3 Ground".
        int step = _steps[_step];
        // Any inlines are cleared before setting Text, so the crumb line holds only the new
        // string.
        _crumbs.Inlines?.Clear();
        _crumbs.Text = string.Join("   ›   ", _steps.Select(s => s == step ? $"[ {StepNames[s]} ]" : StepNames[s]));
        // The first step has no Back. The last step's Next button reads "Create the project" or
        // "Save settings", depending on whether a project was passed in.
        _back.IsVisible = _step > 0;
        ((TextBlock)_next.Content!).Text = _step == _steps.Length - 1 ? (_existing == null ? "Create the project" : "Save settings") : "Next →";

        // The page on screen lets go of the lasting controls (name, ticks, ground fields) before
        // the new page places them again: a control has one parent.
        static void Release(Control? c) { if (c is Panel panel) { foreach (var k in panel.Children) Release(k); panel.Children.Clear(); } }
        // The release recurses, because Row and the indented StackPanels hold the lasting controls
        // one level below the page panel.
        Release(_page.Content as Control);
        var p = new StackPanel { Spacing = 10 };
        switch (step)
        {
            case 1:
            {
                p.Children.Add(Head("Project"));
                p.Children.Add(Note("A project file (.junct) holds all its details, drawings and settings, like a folder of details. It can be a job without a PHPP yet, or your library of standard details. Link a PHPP later and the details move onto its thermal bridges."));
                var b = new Button { Content = new TextBlock { Text = "Browse…" } };
                b.Click += async (_, _) =>
                {
                    // TryGetLocalPath yields null for a non-local location. Null, or a cancelled
                    // picker, leaves the folder text unchanged.
                    var f = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Folder for the project" })).FirstOrDefault()?.TryGetLocalPath();
                    if (f != null) Folder.Text = f;
                };
                p.Children.Add(Row("Project name", Name_));
                var folderRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                folderRow.Children.Add(new TextBlock { Text = "Folder", Width = 210, VerticalAlignment = VerticalAlignment.Center });
                folderRow.Children.Add(Folder);
                folderRow.Children.Add(b);
                p.Children.Add(folderRow);
                p.Children.Add(Row("Building", Building));
                p.Children.Add(Row("Location", City));
                break;
            }
            case 2:
            {
                p.Children.Add(Head("Climate and fRsi limit"));
                p.Children.Add(Note("The fRsi limit is the mould criterion each detail's coldest interior surface is compared with. Without a PHPP, LANVITOR Junction works it out exactly as the PHPP does (Climate sheet: coldest-month temperature, indoor humidity from ventilation and moisture load, 80 % surface RH), from an hourly weather file. The same file is used for the moisture (mould) checks."));
                var choose = new Button { Content = new TextBlock { Text = "Choose weather file (EPW)…" } };
                choose.Click += async (_, _) =>
                {
                    var f = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = "Hourly weather file (EPW), e.g. TMYx from climate.onebuilding.org", AllowMultiple = false,
                        FileTypeFilter = [new FilePickerFileType("Weather (EPW, or the .zip from climate.onebuilding.org)") { Patterns = WeatherFiles.Patterns }]
                    })).FirstOrDefault()?.TryGetLocalPath();
                    // The picked file, an EPW or a zip per the filter, goes through
                    // WeatherFiles.EpwFrom with a temp folder, and the path it returns is loaded.
                    // Any exception appears in the error line.
                    if (f != null)
                        try { LoadWeather(WeatherFiles.EpwFrom(f, Path.Combine(Path.GetTempPath(), "LANVITOR Junction weather"))); }
                        catch (Exception x) { _error.Text = x.Message; }
                };
                var web = new Button { Content = new TextBlock { Text = "climate.onebuilding.org ↗" } };
                ToolTip.SetTip(web, "Opens the site: find the nearest station (TMYx), download its zip, then Choose weather file… (the zip is fine)");
                web.Click += (_, _) =>
                { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WeatherFiles.OneBuilding) { UseShellExecute = true }); } catch (Exception x) { _error.Text = x.Message; } };
                var dl = new Button { Content = new TextBlock { Text = "Download (NASA POWER, anywhere)…" } };
                dl.Click += async (_, _) =>
                {
                    var saved = Path.Combine(Path.GetTempPath(), "LANVITOR Junction weather");
                    // Null means cancelled. The same temp folder as the file picker is offered for
                    // saving.
                    var f = await WeatherDownloadDialog.ShowAsync(this, saved);
                    if (f != null)
                        LoadWeather(f);
                };
                var lib = new Button { Content = new TextBlock { Text = "From my weather files…" } };
                lib.Click += async (_, _) =>
                {
                    var f = await WeatherLibraryDialog.ShowAsync(this);
                    if (f != null)
                        LoadWeather(f);
                };
                var sources = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                sources.Children.Add(lib);
                sources.Children.Add(choose);
                sources.Children.Add(web);
                sources.Children.Add(dl);
                p.Children.Add(sources);
                p.Children.Add(_weatherName);
                p.Children.Add(Calc);
                p.Children.Add(new StackPanel { Children = { Row("Ventilation air change (1/h)", AirChange, "design value (PHPP Ventilation!J32); default 0.35"),
                    Row("Internal moisture load (g/(m²h))", MoistureLoad, "per m² of floor (PHPP SummVent!N102); default 2.0, check yours"),
                    Row("Moisture recovery (0–1)", Recovery, "0 unless the ventilation unit recovers moisture (enthalpy)") }, Margin = new Thickness(28, 0, 0, 0), Spacing = 6 });
                p.Children.Add(ZoneTable);
                p.Children.Add(new StackPanel { Margin = new Thickness(28, 0, 0, 0), Children = { Row("Climate zone", Zone, "PHPP 10.6 Verification table") } });
                p.Children.Add(_frsiResult);
                // The page is new, so the result line is filled at once rather than waiting for an
                // input change.
                ShowFrsi();
                break;
            }
            case 3:
            {
                p.Children.Add(Head("Ground"));
                p.Children.Add(HasGround);
                // The B′ inputs and slab fields are placed only when ground contact is ticked.
                // Unticking keeps their text for later.
                if (HasGround.IsChecked == true)
                {
                    p.Children.Add(Note("Ground rules, built in (EN ISO 13370 / 10211, as the PHANZ guide applies them): B′ = A / (0.5·P) on internal dimensions, as the PHPP's Ground sheet. In a drawing, Draw → Ground model sets the block from the top outer corner of the ground: 0.5·B′ + wall in to the centre line, 5 × (0.5·B′ + wall) out and down (at least 20 m). The slab-edge ψ is converted from the model's internal dimensions to the PHPP's external ones with the slab U and Δθ = 20 − design ground temperature."));
                    p.Children.Add(Row("Floor area on ground A (m²)", Area, "internal"));
                    p.Children.Add(Row("Exposed perimeter P (m)", Perimeter, "internal"));
                    p.Children.Add(_bdash);
                    p.Children.Add(Row("Slab U (W/(m²K))", SlabU, "the floor's U incl. ground (PHPP Ground!P18), for the conversion"));
                    p.Children.Add(Row("Design ground temperature (°C)", GroundTemp, "PHPP Ground!J114; filled with the weather file's annual mean as an estimate"));
                    p.Children.Add(Row("Door sills: ft (group 17)", Ft, "PHPP Areas temperature reduction factor; blank = no reduction (stricter)"));
                    // Shows B′ at once from whatever A and P already hold.
                    ShowBDash();
                }
                else p.Children.Add(Note("No ground contact: no ground model or slab conversion. Tick it if any detail sits on or in the ground."));
                break;
            }
            case 4:
            {
                p.Children.Add(Head("Details"));
                p.Children.Add(Note("Tick the details to start with (names can be changed). Add more any time with \"+ New detail\" on the left; each one is drawn in Junction or linked to THERM files, then solved and reported."));
                foreach (var (box, seed) in Starters)
                {
                    // The slab edge (group 16) is hidden without ground contact. FinishAsync
                    // applies the same filter, so a box still ticked but hidden is not added.
                    if (HasGround.IsChecked != true && seed.Group == 16) continue;
                    p.Children.Add(box);
                }
                break;
            }
        }
        _page.Content = p;
    }

    /// <summary>
    /// Reads the file and derives the monthly averages. On success it makes the file current and
    /// fills a few empty fields.
    /// </summary>
    public void LoadWeather(string path, bool quiet = false)
    {
        try
        {
            var epw = Epw.Read(path);
            // Fewer than 8760 hours (one non-leap year) is rejected before anything changes, so
            // the previous weather file stays current.
            if (epw.Hours.Count < 8760) { _error.Text = $"{Path.GetFileName(path)} has {epw.Hours.Count} hours, not a full year"; return; }
            // The monthly averages are taken before Weather is set, so a failure here also leaves
            // the previous file in place.
            _monthly = FrsiPhpp.Monthly(epw);
            Weather = path;
            _weatherName.Text = Path.GetFileName(path) + " · " + epw.Place + (epw.HasRain ? "" : " · no rainfall in it (driving rain will be zero)");
            // Only an empty ground temperature is filled, with the mean of the monthly dry-bulb
            // averages. A typed value is never overwritten.
            if (string.IsNullOrWhiteSpace(GroundTemp.Text)) GroundTemp.Text = _monthly.Value.tdb.Average().ToString("0.0", Inv);
            // The place name from the file fills Location only when it is empty.
            if (string.IsNullOrWhiteSpace(City.Text)) City.Text = epw.Place;
            ShowFrsi();
        }
        catch (Exception x) { if (!quiet) _error.Text = "Couldn't read the weather file: " + x.Message; }
    }

    void ShowFrsi()
    {
        if (Calc.IsChecked == true)
        {
            // Both monthly arrays must be present. Until a weather file loads, only a prompt is
            // shown.
            if (_monthly is not ({ } tdb, { } hr))
            {
                _frsiResult.Text = "Choose the weather file to calculate the limit.";
                return;
            }
            try
            {
                // Blank or unreadable fields fall back to 0.35, 0 and 2.0, the same defaults
                // FinishAsync stores. Recovery is passed unclamped here, while FinishAsync clamps
                // the stored value to 0..1.
                var r = FrsiPhpp.Calculate(new FrsiPhpp.Inputs(tdb, hr, D(AirChange) ?? 0.35, D(Recovery) ?? 0, D(MoistureLoad) ?? 2.0, 20.0, 25.0));
                // Xi is multiplied by 1000 for display in g/kg.
                _frsiResult.Text =
                    $"fRsi limit {r.Limit:0.00}   (θe {r.ThetaE:0.0} °C, indoor {r.Xi * 1000:0.0} g/kg, lowest allowed surface {r.ThetaSi20:0.0} °C at 20 °C inside)";
            }
            catch (Exception x) { _frsiResult.Text = "Couldn't calculate: " + x.Message; }
        }
        else
        {
            // Math.Max turns a -1 selection (nothing chosen) into the first zone.
            var zone = FrsiLimits.Zones.ElementAt(Math.Max(0, Zone.SelectedIndex));
            _frsiResult.Text = zone.Value.Phpp is { } f ? $"fRsi limit {f:0.00} (PHPP zone table, zone {zone.Key} {zone.Value.Name})" : $"Zone {zone.Key} {zone.Value.Name}: the PHPP sets no fRsi limit";
        }
    }

    void ShowBDash()
    {
        // Needs P > 0 to avoid dividing by zero. For example, A = 100 and P = 40 give 100 / (0.5 ×
        // 40) = 5.00 m.
        _bdash.Text = D(Area) is { } a && D(Perimeter) is { } p && p > 0
            ? $"B′ = A / (0.5·P) = {a:0.##} / (0.5 × {p:0.##}) = {a / (0.5 * p):0.00} m"
            : "B′ = A / (0.5·P): enter A and P.";
    }

    /// <summary>
    /// Validates the current step. It advances if that is not the last step, otherwise it finishes.
    /// </summary>
    public async Task NextAsync()
    {
        _error.Text = "";
        switch (_steps[_step])
        {
            case 1:
                // Checked in order: name present, folder exists, no invalid file-name characters,
                // then no file of that name already there. The first failure stops.
                if (string.IsNullOrWhiteSpace(Name_.Text)) { _error.Text = "Give the project a name"; return; }
                if (!Directory.Exists(Folder.Text)) { _error.Text = "Choose a folder that exists"; return; }
                if (Name_.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { _error.Text = "The name can't contain \\ / : * ? \" < > |"; return; }
                // Refuses to overwrite an existing .junct. The user must open it instead or pick
                // another name.
                if (File.Exists(PathOf())) { _error.Text = Path.GetFileName(PathOf()) + " already exists in that folder: open it with File → Open project, or choose another name"; return; }
                break;
            case 2:
                // Calculation mode needs a loaded weather file. Zone-table mode needs none.
                if (Calc.IsChecked == true && _monthly == null) { _error.Text = "Choose the weather file, or use the climate-zone table"; return; }
                break;
            case 3:
                // `is > 0` is false for null, so blank, unreadable, zero or negative area or
                // perimeter all block the step while ground is ticked.
                if (HasGround.IsChecked == true && !(D(Area) is > 0 && D(Perimeter) is > 0)) { _error.Text = "Enter the floor area and exposed perimeter (or untick ground contact)"; return; }
                break;
        }
        // The last step goes to FinishAsync instead of advancing.
        if (_step < _steps.Length - 1) { _step++; ShowStep(); }
        else await FinishAsync();
    }

    /// <summary>
    /// Only the name is trimmed: "Smith St " in folder C:\Jobs gives C:\Jobs\Smith St.junct.
    /// </summary>
    string PathOf() => Path.Combine(Folder.Text ?? "", (Name_.Text ?? "").Trim() + ".junct");

    /// <summary>
    /// Validation has already passed when this runs. Any failure writes to the error line and
    /// returns, leaving the window open.
    /// </summary>
    async Task FinishAsync()
    {
        // pick up the settings/ground inputs from the controls
        _own.Building = (Building.Text ?? "").Trim();
        _own.City = (City.Text ?? "").Trim();
        // The mode is stored as "calc" or "zone". The constructor reads it back by comparing with
        // "calc".
        _own.FrsiMode = Calc.IsChecked == true ? "calc" : "zone";
        // The zone is stored even in calculation mode, so switching back later restores the
        // selection.
        _own.Zone = new List<int>(FrsiLimits.Zones.Keys)[Math.Max(0, Zone.SelectedIndex)];
        _own.AirChange = D(AirChange) ?? 0.35;
        _own.MoistureLoad = D(MoistureLoad) ?? 2.0;
        // Recovery is clamped into 0..1. For example, 1.5 is stored as 1 and -0.2 as 0.
        _own.MoistureRecovery = Math.Clamp(D(Recovery) ?? 0, 0, 1);
        _own.HasGround = HasGround.IsChecked == true;
        _own.GroundArea = D(Area); _own.GroundPerimeter = D(Perimeter);
        _own.SlabU = D(SlabU); _own.DesignGroundTemp = D(GroundTemp); _own.FtFsBc = D(Ft);

        // An existing project keeps its own path. The name and folder fields are used only for a
        // new one.
        var path = _existing?.FilePath ?? PathOf();

        string note = "";
        var weather = Weather;

        // keep a copy of the weather file with the project, in a Climate folder next to the .junct;
        // if the copy fails the file is used where it is
        if (weather != null)
        {
            // The Climate folder sits next to the .junct file.
            var climateDir = Path.Combine(Path.GetDirectoryName(path)!, "Climate");
            var kept = Path.Combine(climateDir, Path.GetFileName(weather));
            // No copy is made when the file is already at its destination. Paths are compared
            // case-insensitively. The copy overwrites a same-named file in Climate.
            if (!string.Equals(Path.GetFullPath(weather), Path.GetFullPath(kept), StringComparison.OrdinalIgnoreCase))
            {
                // On success the project refers to the copy. On failure the original path is kept
                // and the note says why.
                try { Directory.CreateDirectory(climateDir); await Task.Run(() => File.Copy(weather, kept, true)); weather = kept; note = " · weather file copied into its Climate folder"; }
                catch (Exception x) { note = $" · couldn't copy the weather file ({x.Message}): using it where it is"; }
            }
        }

        // The limit is recomputed from the file actually referenced by the project. A failure
        // stops before saving.
        if (_own.FrsiMode == "calc" && weather != null)
            try { _own.CalculateFrsi(weather); }
            catch (Exception x) { _error.Text = "Couldn't calculate the fRsi limit: " + x.Message; return; }

        try
        {
            ReportProject project;
            if (_existing == null)
            {
                // Only ticked starters are added, and the group 16 slab edge only when ground
                // contact is ticked.
                foreach (var (box, seed) in Starters.Where(s => s.Box.IsChecked == true && (HasGround.IsChecked == true || s.Seed.Group != 16)))
                {
                    // NewKey receives _own after each earlier detail has been added. Kinds other
                    // than "tb", the window and door, pass "window" as the kind.
                    var d = seed; d.Key = OwnSetup.NewKey(_own, d.Kind == "tb" ? "tb" : "window");
                    _own.Details.Add(d);
                }
                // The project file is created only for a new project. When editing, the existing
                // project object is reused.
                project = ReportProject.CreateOwn(path, _own);
            }
            else project = _existing;
            // The weather path, possibly the Climate copy, is set on both the new and the existing
            // project before saving.
            project.Moisture.WeatherFile = weather;
            project.Save();
            Result = project;
            // Listeners get the project and the weather note before the window closes. Result is
            // already set by then.
            Finished?.Invoke(project, note);
            Close();
        }
        catch (Exception x) { _error.Text = "Couldn't save " + Path.GetFileName(path) + ": " + x.Message; }
    }
}
