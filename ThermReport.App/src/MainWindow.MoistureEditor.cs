/*
 * Builds the moisture-check part of a detail's editor: a heading, an include checkbox, the list of
 * runs, climate notes, the input controls and one build-up panel for each distinct assembly. Every
 * control starts from the project's moisture settings and sends its change events to a
 * MoistureScope that holds the settings, the setup and, once assigned, the controls themselves.
 * BuildUpPanel works the same way for each assembly through an AssemblyScope, with one ClassScope
 * for each mould-class dropdown. Each selection is set before its handler is attached, so building
 * the section runs no handler.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ThermReport.Core.Project;
using ThermReport.Core.Phpp;
using ThermReport.Core.Moisture;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    private void BuildMoistureSection(DetailSetup setup)
    {
        _editor.Children.Add(H("Moisture (NCC F8V1 / H4V5 mould index)"));
        var ms = _project.Moisture;
        // Each run pairs an assembly (Item1) with more data; the runs are labelled by
        // AssemblyLabel, and an empty list gets the note below instead.
        var runs = ReportProject.MoistureRuns(setup.Detail, _phpp);
        var m = new MoistureScope { owner = this, setup = setup, ms = ms };
        var include = new CheckBox
        {
            Content = "Include the moisture check in the report",
            IsChecked = setup.IncludeMoisture,
        };
        include.IsCheckedChanged += m.IncludeChanged;
        _editor.Children.Add(include);
        _editor.Children.Add(Note(runs.Count == 0
            ? "No wall or roof PHPP assemblies in this detail's 1D elements (ground contact isn't part of this check)."
            : $"Runs: {string.Join(" · ", runs.Select(AssemblyLabel))}" +
              $" ({ms.Years} years each; about 2–4 minutes per run the first time, then kept, so a wall shared by details runs once)."));
        var climate = _phpp?.MonthlyClimate;
        // A weather path counts only if the file still exists, so a stale path falls back to the
        // PHPP climate or to the prompt.
        var climateIsSet = ms.WeatherFile != null && File.Exists(ms.WeatherFile);
        // Three cases: a usable weather file adds no note; no file but a PHPP climate adds the
        // fallback note; neither adds the prompt and a download button.
        if (!climateIsSet && climate != null)
            _editor.Children.Add(Note($"No weather file set: the runs use the PHPP's climate ({climate.Name}), rebuilt into hours from its monthly means. Expect a higher mould index with an hourly weather file — set one (top bar) for the result you rely on. TMYx files from climate.onebuilding.org have hourly rainfall; the CSIRO NatHERS TMY files don't."));
        else if (!climateIsSet)
        {
            _editor.Children.Add(Note("Set a weather file (top bar). It needs hourly rainfall: TMYx files from climate.onebuilding.org have it; the CSIRO NatHERS TMY files don't."));
            var open = new Button { Content = "Open climate.onebuilding.org (Australia)" };
            open.Click += (_, _) => OpenFile("https://climate.onebuilding.org/WMO_Region_5_Southwest_Pacific/AUS_Australia/");
            _editor.Children.Add(open);
        }
        var bedrooms = new TextBox { Text = ms.Bedrooms.ToString(CultureInfo.InvariantCulture), Width = 60 };
        bedrooms.LostFocus += m.BedroomsLostFocus;
        var indoor = new ComboBox { Width = 330,
            ItemsSource = new[] { "NCC: DA07 (24 h mean + 2.8 °C, 21.1–23.9 °C)", "PHPP interior temperatures",
                "Under-heated house (24 h mean + 2.8 °C, held to a band you set)" } };
        // A stored value other than "phpp" or "custom", null included, shows the NCC option.
        indoor.SelectedIndex = ms.IndoorTemp switch { "phpp" => 1, "custom" => 2, _ => 0 };
        // Under-heated: the indoor temperature floats at the 24 h mean + 2.8,
        // limited to a band.
        var bandMin = new TextBox { Width = 50, Text = ms.IndoorMinC.ToString(CultureInfo.InvariantCulture) };
        var bandMax = new TextBox { Width = 50, Text = ms.IndoorMaxC.ToString(CultureInfo.InvariantCulture) };
        var band = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            IsVisible = ms.IndoorTemp == "custom" };
        band.Children.AddRange(new Control[] { new TextBlock { Text = "held between", VerticalAlignment = VerticalAlignment.Center },
            bandMin, new TextBlock { Text = "and", VerticalAlignment = VerticalAlignment.Center },
            bandMax, new TextBlock { Text = "°C", VerticalAlignment = VerticalAlignment.Center } });
        bandMin.LostFocus += m.BandMinLostFocus;
        bandMax.LostFocus += m.BandMaxLostFocus;
        indoor.SelectionChanged += m.IndoorChanged;
        string[] dirs = { "most driving rain", "north", "north-east", "east", "south-east",
            "south", "south-west", "west", "north-west" };
        var orient = new ComboBox { Width = 180, ItemsSource = dirs,
            SelectedIndex = ms.Azimuth is { } a ? 1 + (int)Math.Round(a / 45) % 8 : 0 };
        orient.SelectionChanged += m.OrientationChanged;
        var exposure = new ComboBox { Width = 120, ItemsSource = new[] { "sheltered", "medium", "severe" }, SelectedItem = ms.Exposure };
        exposure.SelectionChanged += m.ExposureChanged;
        double[] fdVal = { 0.35, 0.5, 1.0 };
        // Matching is by exact double equality; any other stored factor shows the 0.5 option,
        // while the stored value is left as it is here.
        var fdIdx = Array.IndexOf(fdVal, ms.Fd);
        var fd = new ComboBox { Width = 200, ItemsSource = new[] { "0.35 below a steep roof", "0.5 below a low-slope roof", "1.0 rain run-off" },
            SelectedIndex = fdIdx >= 0 ? fdIdx : 1 };
        fd.SelectionChanged += m.FdChanged;
        var height = new TextBox { Text = ms.HeightM.ToString(CultureInfo.InvariantCulture), Width = 60 };
        height.LostFocus += m.HeightLostFocus;

        // Distinct gives an assembly used by several runs a single build-up panel.
        foreach (var asm in runs.Select(r => r.Item1).Distinct())
            _editor.Children.Add(BuildUpPanel(asm, ms));

        var init = new ComboBox { Width = 430, ItemsSource = new[] {
            "New: 2 × EMC80, not protected from rain (NCC as applied by SBRC 2023)",
            "New: 1 × EMC80, protected from rain during construction",
            "Existing, dry materials (renovation): settling year first, not counted" },
            SelectedIndex = ms.Existing ? 2 : (ms.InitialFactor < 1.5 ? 1 : 0) };
        init.SelectionChanged += m.InitialChanged;
        (m.include, m.bedrooms, m.bandMin, m.bandMax, m.indoor, m.band, m.orient, m.dirs, m.exposure, m.fd, m.fdVal, m.height, m.init) =
            (include, bedrooms, bandMin, bandMax, indoor, band, orient, dirs, exposure, fd, fdVal, height, init);

        // The field rows go in after the build-up panels, so on screen the assembly panels sit
        // above these settings.
        _editor.Children.Add(Field("Bedrooms (DA07)", bedrooms, 180));
        _editor.Children.Add(Field("Start moisture", init, 180));
        _editor.Children.Add(Field("Indoor temperature", indoor, 180));
        // The empty label keeps the band row aligned under the indoor temperature dropdown.
        _editor.Children.Add(Field("", band, 180));
        _editor.Children.Add(Field("Wall faces", orient, 180));
        _editor.Children.Add(Field("Rain exposure", exposure, 180));
        _editor.Children.Add(Field("Rain deposition", fd, 180));
        _editor.Children.Add(Field("Building height (m)", height, 180));
        // Shown only when a PHPP with ventilation data is loaded. TotalAirM3s is in m³/s and is
        // multiplied by 3600 for m³/h; for example, 0.05 gives 180, and a missing total shows a
        // dash.
        if (_phpp?.Ventilation is { } vent)
            _editor.Children.Add(Note($"From the PHPP: airflow {Fmt(vent.AirflowM3h, 0)} m³/h + infiltration {Fmt(vent.InfiltrationAch, 3)}/h × {Fmt(vent.VolumeM3, 0)} m³ " +
                $"= {(vent.TotalAirM3s is { } ta ? (ta * 3600).ToString("0", CultureInfo.InvariantCulture) : "–")} m³/h of outdoor air; " +
                $"interior {Fmt(vent.InteriorWinter, 0)} / {Fmt(vent.InteriorSummer, 0)} °C."));
    }

    /// <summary>One assembly's build-up for the moisture run, with the mould
    /// class dropdowns, the joint settings and the wall-wrap note.</summary>
    private Control BuildUpPanel(PhppAssembly asm, MoistureSettings ms)
    {
        // An assembly with no stored spec gets a fresh AssemblySpec, which is not added to
        // ms.Assemblies here.
        if (!ms.Assemblies.TryGetValue(asm.Id, out var spec))
            spec = new AssemblySpec();
        var a = new AssemblyScope { ms = ms, owner = this, asm = asm, spec = spec };
        var stack = new StackPanel { Spacing = 4 };
        var panel = new Border
        {
            BorderBrush = Ui.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(10),
            Margin = new Thickness(0, 4), Child = stack,
        };
        stack.Children.Add(new TextBlock { Text = $"Build-up of {asm.Id} {asm.Name} for the moisture run (outside → inside)", FontWeight = FontWeight.SemiBold });
        // Layers with no thickness or zero thickness are dropped, so membrane and joint positions
        // count only the kept layers.
        var layers = asm.Layers.Where(l => l.ThicknessMm.GetValueOrDefault() > 0).ToList();
        int nl = layers.Count;
        // Membrane positions run from 0 (outside) to nl (inside), and position i+1 lies between
        // kept layers i and i+1. With three layers that gives positions 0 to 3 and joints 1 and 2.
        stack.Children.Add(a.MembraneRow(0, "outside"));
        for (int i = 0; i < nl; i++)
        {
            var layer = layers[i];
            var srow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(18, 2, 0, 2) };
            srow.Children.Add(new TextBlock
            {
                Text = $"{layer.Material}{(string.IsNullOrEmpty(layer.Material2) ? "" : " + " + layer.Material2)} — {layer.ThicknessMm:0} mm",
                FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 300,
            });
            // Both the main material and the second (stud) material can each get their own class
            // dropdown in the same row.
            foreach (var m in new[] { layer.Material, layer.Material2 })
            {
                string? key = Ncc.MatchMaterial(m);
                // Materials with no match, and those matched as "tight", get no mould class
                // dropdown.
                if (key != null && key != "tight")
                {
                    // A class chosen earlier for this material anywhere in the project wins over
                    // the NCC default for the key.
                    var suggested = ms.Classes.TryGetValue(key, out var c) ? c : Ncc.SensitivityClass(key);
                    // IndexOf gives -1 for a class not in ClassKeys, and Math.Max turns that into
                    // the first entry.
                    var cls = new ComboBox { Width = 170, ItemsSource = ClassNames, SelectedIndex = Math.Max(0, Array.IndexOf(ClassKeys, suggested)) };
                    ToolTip.SetTip(cls, "Mould sensitivity of " + key.Replace('_', ' ') + " (ASHRAE 160 Table 6.1.1). Applies to every layer of this material in the project.");
                    cls.SelectionChanged += new ClassScope { cls = cls, key = key, assembly = a }.ClassChanged;
                    srow.Children.Add(new TextBlock { Text = !string.IsNullOrEmpty(layer.Material2) && m == layer.Material2 ? "stud: " : "mould class:", VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray });
                    srow.Children.Add(cls);
                }
            }
            stack.Children.Add(srow);
            // Joint rows appear only between two kept layers, never after the last one.
            if (i < nl - 1)
            {
                stack.Children.Add(a.MembraneRow(i + 1, $"joint {i + 1}"));
                stack.Children.Add(a.JointRow(i + 1));
            }
        }
        stack.Children.Add(a.MembraneRow(nl, "inside"));
        // With no Rse from the PHPP, 0.04 is used, which stays below the 0.1 limit for ventilated
        // cladding, so the wall-wrap note is left out.
        var rse = asm.Rse ?? 0.04;
        if (rse >= 0.1)
            stack.Children.Add(Note(
                "Ventilated cladding/roof (PHPP Rse ≥ 0.1): with no membrane set outside, a wall wrap is assumed " +
                "as the water control layer."));
        stack.Children.Add(Note("Joints are bonded unless set. A membrane at a joint replaces the joint setting. Published sd values for SIP adhesives weren't found: enter the product's."));
        return panel;
    }
}
