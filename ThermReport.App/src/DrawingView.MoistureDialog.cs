/*
 * Builds and shows the moisture study dialog for the current detail, and refuses with a toast when
 * there is no section, no solve, or a run already going. Each control starts from the detail's
 * MoistureSettings, then falls back to the project's moisture settings, then to the open PHPP's
 * climate and ventilation. Every control is also handed to a MoistureSettingsCard, which reads the
 * values back and owns the handlers for the four run buttons and the live estimate and vent texts.
 * Card fields are assigned before the handlers that read them are hooked, and the window is shown
 * last. Two static helpers give the 1D cache folder (made only by Create for the base folder) and
 * a run's display name, "stud path" for a "stud" path and "bay" for any other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThermReport.Core.Drawing;
using ThermReport.Core.Moisture;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    /// <summary>The hygrothermal dialog: the weather file whose outdoor air is the exterior boundary condition, how many years of it, where,
    /// the indoor temperatures, the rain exposure and deposition, the run's time step, the starting moisture and the mould sensitivity per material.</summary>
    void ShowMoistureDialog()
    {
        // The guards run before any control is built, and each one returns after its toast, so a
        // failed check leaves no half-made window.
        if (_doc == null) { Toast("Draw or import a section first", true); return; }
        if (_canvas.Result == null) { Toast("Solve first: the moisture run uses the solved regions and cavity values", true); return; }
        // A non-null token source means a moisture run is still going; only one is allowed at a
        // time.
        if (_moistCts != null) { Toast("A moisture run is already going (Analyse → Stop the moisture run)", true); return; }
        // A study that is off is turned on here rather than refused, so opening the dialog is
        // enough to start using it.
        if (!MoistOn) { TurnMoisture(true, true); Toast("Moisture study turned on for this detail"); }
        var doc = _doc; var s = doc.MoistureSettings;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The dialog's checks, estimate and runs (the settings card) share its fields.
        var card = new MoistureSettingsCard { view = this, doc = doc, s = s, inv = inv };
        // ProjectMoisture may be unset; proj is then null and every project fallback below is
        // skipped.
        var proj = ProjectMoisture?.Invoke();

        // weather + PHPP climate source
        var phpp = PhppSource?.Invoke();
        // The detail's own weather file wins over the project's; with neither, the box starts
        // empty.
        var epw = new TextBox { Text = (s.WeatherFile ?? proj?.WeatherFile) ?? "", Width = 430,
            Watermark = "Weather file (.epw) for the site — or set it once for the project (main window, Weather file…)" };
        var browse = new Button { Content = new TextBlock { Text = "Browse…" } };
        var pclim = phpp?.MonthlyClimate;   // monthly means from the open PHPP, no download needed
        // Enabled only when the PHPP gives a monthly climate. It starts checked when the detail
        // has monthly data and no weather file of its own, or when neither the detail nor the
        // project names a file. For example, a detail with no file and no monthly data, under a
        // project that has a file, starts unchecked.
        var usePhpp = new CheckBox { IsEnabled = pclim != null,
            IsChecked = pclim != null && ((s.Monthly != null && s.WeatherFile == null) || (s.WeatherFile == null && proj?.WeatherFile == null)),
            Content = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 560,
                Text = pclim == null ? "The PHPP's climate (open the PHPP in the main window: no download needed)"
                : "Use the PHPP's climate instead (" + pclim.Name + "): no download, a quick screen" } };   // blank weather + open PHPP = its climate

        // The caveat always forms the text, with the climate's band appended only when there is a
        // PHPP climate; the whole note is shown only while the checkbox is ticked.
        var phppNote = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 640,
            Foreground = new Avalonia.Media.SolidColorBrush(Ui.C("#B35900", "#F0A64A")), FontSize = 12,
            Text = MonthlyClimate.Caveat +
                (pclim == null ? "" : Environment.NewLine + pclim.BandText) };
        usePhpp.IsCheckedChanged += (_, __) => phppNote.IsVisible = usePhpp.IsChecked == true;
        // The handler fires only on a change, so the starting visibility is set once by hand.
        phppNote.IsVisible = usePhpp.IsChecked == true;

        var years = card.Num(s.Years, "years"); var beds = card.Num(s.Bedrooms, "bedrooms");
        // Without a PHPP these fall back to 20 and 25 °C, and they only fill the option text
        // below.
        double phppLo = phpp?.Ventilation?.InteriorWinter ?? 20.0, phppHi = phpp?.Ventilation?.InteriorSummer ?? 25.0;   // the PHPP's comfort band, read once for the default's text
        // The PHPP gives air in m³/s, turned into m³/h and rounded. For example, 0.0275 m³/s ×
        // 3600 gives 99 m³/h. With no value at any level the box is left blank.
        var air = card.Num(s.AirM3h ?? proj?.AirM3h ?? (phpp?.Ventilation?.TotalAirM3s is double ta
            ? Math.Round(ta * 3600) : (double?)null), "60 assumed");

        // "phpp" picks the second option and "custom" the third; any other stored value, null
        // included, falls to DA07.
        var indoor = new ComboBox { ItemsSource = new[] { "DA07 intermediate (NCC): 24 h mean outdoor + 2.8 °C, 21.1–23.9 °C (more conservative)",
            phpp == null ? "PHPP comfort band (open the PHPP in the main window)" : $"PHPP comfort band: 24 h mean outdoor, held to {phppLo:0.#}–{phppHi:0.#} °C",
            "Own band (e.g. an under-heated house)" },
            SelectedIndex = s.IndoorTemp == "phpp" ? 1 : s.IndoorTemp == "custom" ? 2 : 0, Width = 560 };
        var tMin = card.Num(s.IndoorMinC, "min °C"); var tMax = card.Num(s.IndoorMaxC, "max °C");
        var az = card.Num(s.Azimuth, "worst for rain");
        // A stored exposure that is not one of the three names leaves nothing selected.
        var expo = new ComboBox { ItemsSource = new[] { "sheltered", "medium", "severe" }, SelectedItem = s.Exposure, Width = 140 };
        var height = card.Num(s.HeightM, "m");
        var ventAch = card.Num(s.VentAch, "20");   // ventilated cavities without wind
        var ventSlot = card.Num(s.VentSlotMm, "10");  // each slot, both ends
        var ventSpeed = new TextBlock { Foreground = Ui.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
        // The card reads these two fields in UpdateVentSpeed, so they are set before the handler
        // is hooked and the text is first filled.
        card.ventAch = ventAch; card.ventSpeed = ventSpeed;
        ventAch.TextChanged += card.OnVentAch;
        card.UpdateVentSpeed();
        // rain deposition factor on the wall
        var fdItems = new[] { (0.35, "0.35 below a steep roof"), (0.5, "0.5 below a low-slope roof"), (1.0, "1.0 wall with run-off from above") };
        // A stored factor is matched within 0.01. With no match, FindIndex gives −1 and Math.Max
        // turns it into 0. For example, Fd = 0.7 shows "0.35 below a steep roof".
        var fd = new ComboBox { ItemsSource = fdItems.Select(x => x.Item2).ToArray(),
            SelectedIndex = Math.Max(0, Array.FindIndex(fdItems, x => Math.Abs(x.Item1 - s.Fd) < 0.01)), Width = 260 };
        // time-step choices for the 2D run
        var stepItems = new[] { 1, 3, 6, 12 };
        // The stored hours must equal a choice exactly. For example, 6 selects the third option,
        // while 2 gives −1 and so falls to "1 h".
        var step = new ComboBox { ItemsSource = new[] { "1 h (slowest)", "3 h, 1 h when humid", "6 h, 1 h when humid (standard: tested against 1-hour steps)", "12 h, 1 h when humid (fastest)" },
            SelectedIndex = Math.Max(0, Array.IndexOf(stepItems, s.StepHours)), Width = 330 };
        var meshPts = 0;
        // Any failure of the mesh count leaves 0 so the dialog still opens; the card uses meshPts
        // for its estimate.
        try { meshPts = Junction2D.MeshPointCount(doc, s); } catch { }
        // The estimate text is filled later by the card. Below it, the starting moisture shows
        // "existing" when Existing is set, otherwise 2× when InitialFactor ≥ 1.5 (for example 1.8)
        // and 1× below that.
        var estimate = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        // starting moisture of the materials
        var init = new ComboBox { ItemsSource = new[] { "New: 2 × the water at 80 % RH (not protected from rain while building)",
            "New: 1 × (protected while building)", "Existing, dry materials (renovation): a settling year first, not counted" },
            SelectedIndex = s.Existing ? 2 : (s.InitialFactor >= 1.5 ? 0 : 1), Width = 520 };

        // one mould class per hygro material in this section
        var hygroLib = HygroMaterial.LoadLibrary();
        var classBoxes = new List<(string Key, ComboBox Box)>();
        var classPanel = new StackPanel { Spacing = 4 };
        // Codes come from the last solved regions, taken once each, and are mapped through the
        // hygro library.
        foreach (var code in doc.LastRegions.Select(card.MaterialAt).Distinct())
        { var (mat, known, _) = Junction2D.Hygro(Materials.Find(code), hygroLib);
          // Unknown materials get no class. Two codes can map to the same hygro material, so a
          // repeated Key is skipped to keep one box per material.
          if (!known || classBoxes.Any(c => c.Key == mat.Key)) continue;
          // A stored class wins; otherwise the NCC default for the material is used. A class
          // missing from ClassKeys falls to the first entry.
          var cur = s.Classes.TryGetValue(mat.Key, out var v) ? v : Ncc.SensitivityClass(mat.Key);
          var box = new ComboBox { ItemsSource = ClassNames, SelectedIndex = Math.Max(0, Array.IndexOf(ClassKeys, cur)), Width = 300 };
          classBoxes.Add((mat.Key, box));
          classPanel.Children.Add(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
              Children = { new TextBlock { Text = code + " (" + mat.Name + ")", Width = 230, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, box } });
        }
        // With no known hygro material there are no class boxes, and this note replaces them.
        if (classBoxes.Count == 0) classPanel.Children.Add(new TextBlock { Text = "No timber or insulation in this section: the run reports water contents only.", Foreground = Ui.Muted });

        var run = new Button { Content = new TextBlock { Text = "Run (surface + 1D + quick 2D)", FontWeight = FontWeight.SemiBold },
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#12324A")), Foreground = Avalonia.Media.Brushes.White };
        // The main run does the surface check, the 1D runs and a shortened 2D run, and that run's
        // timing feeds the full run's estimate.
        ToolTip.SetTip(run, "Seconds for the surface check; a minute or two for the 1D runs of the 1D elements' build-ups; minutes for a quick 2D run of the junction (1 year, coarser mesh), which then estimates the full run's time so you can start it and let it run");
        var run1d = new Button { Content = new TextBlock { Text = "1D build-ups only" } };
        ToolTip.SetTip(run1d, "Each 1D element's build-up on its own (a PHPP assembly, or \"From this drawing\"), as most hygrothermal tools run a wall: a minute or two each, several at once");
        var quick2dText = new TextBlock { Text = "Full run now" };    // its label follows the years chosen and the cache that run left
        var quick2d = new Button { Content = quick2dText };
        // These fields are set before years and step get their handlers, because OnYearsChanged
        // and OnStepChanged read them.
        card.epw = epw; card.usePhpp = usePhpp; card.pclim = pclim; card.years = years; card.step = step;
        card.stepItems = stepItems; card.meshPts = meshPts; card.estimate = estimate; card.quick2dText = quick2dText;
        years.TextChanged += card.OnYearsChanged;
        step.SelectionChanged += card.OnStepChanged;
        // Called once by hand so the estimate and the full-run label are right before the user
        // changes anything.
        card.StepsChanged();
        ToolTip.SetTip(quick2d, "The full 2D run (all the years set, full mesh) — what the report rests on; it can take a while: it runs in the background");
        var surface = new Button { Content = new TextBlock { Text = "Surface check (seconds)" } };
        ToolTip.SetTip(surface, "Mould and RH on the interior surfaces only, hour by hour: one heat solve gives each surface point its temperature factor, so it takes seconds. Mould inside the build-up needs the full run.");

        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(20),
            Children =
            {
                new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold,
                    Text = "Every moisture calculation runs in the background: keep working on other details while it goes. Progress shows in the summary bar, and a message says when each one is done." },
                new TextBlock { TextWrapping = TextWrapping.Wrap,
                    Text = "Heat and moisture over years on the whole junction, as the NCC 1D runs (ASHRAE 160 / AIRAH DA07 set-up): the weather file outside, DA07 indoor air, driving rain on the exterior surfaces, mould index (VTT) at every point of timber or insulation. Metals, glass, plastics and seals are taken as vapour-tight. The 2D run steps through the weather in steps of the time step below (the mould index still hour by hour); the 1D runs step hourly." },
                WideRow("Weather file", epw, browse), WideRow("", usePhpp), phppNote, WideRow("Years", years), WideRow("Time step (2D)", step), WideRow("Bedrooms", beds), WideRow("Outdoor air (m³/h)", air, new TextBlock { Text = "ventilation + infiltration; blank = 0.2/h × 300 m³", Foreground = Ui.Muted, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }),
                WideRow("Indoor temperature", indoor), WideRow("   own band", tMin, tMax),
                WideRow("Wall faces (° from N)", az, new TextBlock { Text = "blank = the direction with the most driving rain", Foreground = Ui.Muted, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }),
                WideRow("Rain exposure", expo, new TextBlock { Text = "height", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, height),
                WideRow("Rain deposition", fd),
                WideRow("Ventilated cavities",
                    new TextBlock { Text = "vents top and bottom:", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, ventSlot,
                    new TextBlock { Text = "mm slots. The air changes follow the weather file's wind on this wall, hour by hour (regions painted \"Air cavity, ventilated (to outside)\")",
                        Foreground = Ui.Muted, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 300 }),
                WideRow("   no wind in the weather",
                    ventAch, new TextBlock { Text = "air changes per hour, fixed (the PHPP climate has no wind)", Foreground = Ui.Muted,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }),
                WideRow("", ventSpeed),
                WideRow("Starting moisture", init),
                new TextBlock { Text = "Mould sensitivity", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) }, classPanel,
                new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12,
                    Text = "Two methods, the same set-up: 1D runs each build-up on its own (the 1D elements with a PHPP assembly or \"From this drawing\"); 2D runs the whole junction. The report sets them side by side: the difference is what the junction adds." },
                estimate,
                new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { run, run1d, quick2d, surface } }
            }};
        // The browse handler needs this window's StorageProvider, so it is hooked only after the
        // window exists.
        var w = new Window { Title = "Moisture (2D, whole junction)", Width = 760, Height = 720, Content = new ScrollViewer { Content = panel } };
        browse.Click += async (_, __) => { try
        {
            var dlg = new Avalonia.Platform.Storage.FilePickerOpenOptions { Title = "Weather file (.epw)",
                 FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Weather file (.epw)") { Patterns = new[] { "*.epw" } } } };
            // A cancelled picker returns no files and leaves the text as it was; any exception
            // from the picker is swallowed.
            var r = await w.StorageProvider.OpenFilePickerAsync(dlg);
            // When the file has no local path, the URI's LocalPath is used instead.
            if (r.Count > 0) epw.Text = r[0].TryGetLocalPath() ?? r[0].Path.LocalPath; } catch { } };
        // All the remaining controls go to the card before its click handlers are hooked, since
        // each run reads the whole set-up from these fields.
        card.w = w; card.browse = browse; card.phppNote = phppNote; card.beds = beds; card.tMin = tMin; card.tMax = tMax;
        card.az = az; card.height = height; card.ventSlot = ventSlot; card.expo = expo; card.indoor = indoor; card.fd = fd;
        card.init = init; card.phpp = phpp; card.air = air; card.phppLo = phppLo; card.phppHi = phppHi;
        card.classBoxes = classBoxes; card.fdItems = fdItems;
        run.Click += card.OnQuick2D;
        quick2d.Click += card.OnFull2D;
        surface.Click += card.OnSurface;
        run1d.Click += card.On1D;
        // The window is shown non-modally, owned by Host, so work on other details can go on while
        // it is open.
        w.Show(Host);
    }

    /// <summary>Where the 1D runs are cached.</summary>
    static string OneDCacheDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "LANVITOR Junction", "moisture_cache");

    /// <summary>A run's display name: the drawing's own build-up name, or the assembly with its stud path or bay.</summary>
    static string RunName(MoistureResult r) => r.AssemblyId == "drawing" ? r.AssemblyName : $"{r.AssemblyId} {(r.Path == "stud" ? "stud path" : "bay")}";
}
