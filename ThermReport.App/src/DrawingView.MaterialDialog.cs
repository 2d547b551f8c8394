/*
 * Builds and shows the window for adding a material or editing an existing one. Every field is
 * prefilled from the existing material when one is given, and otherwise from defaults. Local
 * handlers keep the colour preview, the emissivity presets, the panels for the moisture mode and
 * the live moisture check in step with what is typed. All controls are then handed to a
 * MaterialDialog instance, whose OnSave runs when the save button is clicked; this method returns
 * as soon as the window is shown.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ThermReport.App;
using ThermReport.Core.Drawing;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    /// <summary>The add-material dialog; with <paramref name="existing"/> set it edits that material instead.</summary>
    private void ShowMaterialDialog(JMaterial? existing)
    {
        // Shared look for the explanatory texts beside fields: muted, 12 pt, wrapping at 470 px.
        TextBlock Hint(string v) => new TextBlock { Text = v, Foreground = Ui.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 470 };
        // Numbers are written and read with the invariant culture, so the decimal separator is
        // always a point, whatever the system locale.
        var inv = CultureInfo.InvariantCulture;
        var name = Field(existing?.Name, "e.g. Cork board, Hempcrete, Composite sill", 360);
        // Shows up to four decimals with no trailing zeros, so 0.0385 gives "0.0385" and 0.04
        // gives "0.04". A new material starts blank.
        var lam = Field(existing == null ? "" : existing.Lambda.ToString("0.####", inv), "λ W/(m·K)", 120);
        var palette = new[] { "#C9B18A", "#8FB3D9", "#D98F8F", "#9FD98F", "#D9C78F", "#B38FD9", "#8FD9C9", "#7A7A7A", "#E8E1D0", "#5B6B7A" };
        // A new material gets the next palette colour in turn: with 12 custom materials, 12 % 10 =
        // 2 picks "#D98F8F".
        var colour = Field(existing?.Colour ?? palette[Materials.Custom.Count % palette.Length], "#RRGGBB", 100);
        var preview = new Border { Width = 28, Height = 22, CornerRadius = new CornerRadius(3), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
        void UpdatePreview()
        {
            // A half-typed or invalid code makes Color.Parse throw, so the preview is cleared
            // instead of the dialog failing.
            try { preview.Background = new SolidColorBrush(Color.Parse(colour.Text!.Trim())); }
            catch { preview.Background = null; }
        }
        colour.TextChanged += (_, e) => UpdatePreview();
        // Runs once so the prefilled colour is shown before any edit.
        UpdatePreview();

        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var c in palette)
        {
            // Clicking a swatch only sets the colour text; its TextChanged handler then updates
            // the preview.
            var sw = new Button { Width = 22, Height = 22, Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.Parse(c), 1) };
            // The foreach variable is fresh on each pass, so each button keeps its own colour.
            sw.Click += (_, _) => { colour.Text = c; };
            swatches.Children.Add(sw);
        }
        var source = Field(existing?.Source, "Where λ comes from (product data sheet, EN ISO 10456, …)", 520);
        // A new material, or one without Eps1, starts at 0.9.
        var eps = Field(((existing?.Eps1 ?? 0.9)).ToString("0.###", inv), "ε", 70);
        var eps09 = new Button { Content = new TextBlock { Text = "0.9 ordinary", FontSize = 12 }, Padding = new Thickness(6, 2) };
        var eps05 = new Button { Content = new TextBlock { Text = "0.05 foil / low-e", FontSize = 12 }, Padding = new Thickness(6, 2) };
        eps09.Click += (_, _) => eps.Text = "0.9";
        eps05.Click += (_, _) => eps.Text = "0.05";

        // moisture & mould properties
        var lib = ThermReport.Core.Moisture.HygroMaterial.LoadLibrary();
        // Pairs of library key and display label, filtered to the keys the loaded library holds.
        // likeBox and startFrom both list these labels in the same order, so a selected index maps
        // straight back into like.
        var like = (new[] { ("softwood", "Softwood timber"), ("plywood", "Plywood"), ("osb", "OSB"),
            ("wood_fibre", "Wood-fibre board"), ("mineral_wool", "Mineral wool"), ("glass_wool", "Glass wool"),
            ("eps", "EPS"), ("xps", "XPS"), ("pir", "PIR"), ("gypsum_board", "Plasterboard"),
            ("concrete", "Concrete"), ("clay_brick", "Clay brick"), ("cement_render", "Cement render"),
            ("fibre_cement", "Fibre cement") }).Where(l => lib.ContainsKey(l.Item1)).ToArray();
        var modes = new[] { "Vapour-tight (metal, glass, plastics, seals)", "Like a library material", "My own properties" };
        // A null or "tight" value, including every new material, selects vapour-tight (0). "own"
        // selects own properties (2). Any other value is treated as a library key (1).
        var modeSel = existing?.Hygro switch { "tight" or null => 0, "own" => 2, _ => 1 };
        var mode = new ComboBox { ItemsSource = modes, SelectedIndex = modeSel, Width = 360 };
        var likeBox = new ComboBox { ItemsSource = like.Select(l => l.Item2).ToList(),
            SelectedIndex = Math.Max(0, System.Array.FindIndex(like, l => IsCurrent(l, existing))), Width = 360 };
        var hp = existing?.Props;
        // Without stored properties all seven moisture fields start empty.
        var rho = Field(hp == null ? "" : hp.Rho.ToString("0.#", inv), "kg/m³", 110);
        var cap = Field(hp == null ? "" : hp.C.ToString("0", inv), "J/(kg·K)", 110);
        var por = Field(hp == null ? "" : hp.Porosity.ToString("0.###", inv), "m³/m³", 110);
        var mu = Field(hp == null ? "" : hp.Mu.ToString("0.##", inv), "μ", 110);
        var w80 = Field(hp == null ? "" : hp.W80.ToString("0.##", inv), "kg/m³", 110);
        var wf = Field(hp == null ? "" : hp.Wf.ToString("0.#", inv), "kg/m³", 110);
        var aval = Field(hp == null ? "" : hp.A.ToString("0.#####", inv), "kg/(m²·s½)", 110);
        var cls = new ComboBox { ItemsSource = ClassNames.Append("Not assessed (no mould growth on it)").ToList(), Width = 360,
            SelectedIndex = hp == null ? 2 : (hp.Class == "none" ? ClassKeys.Length : Math.Max(0, System.Array.IndexOf(ClassKeys, hp.Class))) };
        var moistSource = Field(hp?.Source, "Where these come from (data sheet, EN ISO 10456, MASEA, test report…)", 520);
        var estimated = new CheckBox { Content = new TextBlock { Text = "Some of these are estimated (the report says so)" },
            IsChecked = hp?.Estimated ?? false };
        // "Start from": fill the ownPanel with a library material's full property set
        var startFrom = new ComboBox { ItemsSource = like.Select(l => l.Item2).ToList(), SelectedIndex = 0, Width = 220 };
        var fillBtn = new Button { Content = new TextBlock { Text = "Fill from it" } };
        // Copies the chosen library material's properties into the own-property fields and
        // controls.
        fillBtn.Click += (_, _) => FillFromLibrary(inv, lib, like, startFrom, rho, cap, por, mu, w80, wf, aval, cls, estimated, moistSource);
        // the reachability check, live
        var check = new TextBlock { FontSize = 12, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 620 };
        // Declared before the loop so the handler can be created once and then reused.
        EventHandler<Avalonia.Controls.TextChangedEventArgs>? upd = null;
        void UpdateCheck()
        {
            // The check only applies to own properties; in the other modes its text is cleared.
            if (mode.SelectedIndex != 2) { check.Text = ""; return; }
            CheckHygro(inv, check, rho, cap, por, mu, w80, wf, aval);
        }
        // On the first pass `upd` is null, so the handler is created and stored. The other six
        // boxes get that same delegate.
        foreach (var tb in new TextBox[] { rho, cap, por, mu, w80, wf, aval }) tb.TextChanged += upd ?? (upd = (_, _) => UpdateCheck());
        // Runs once so prefilled values are checked straight away.
        UpdateCheck();
        var ownPanel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 0), Children = {
            Row("Start from", startFrom, fillBtn, Hint("a similar library material, then change what you know")),
            Row("Density ρ", rho, Hint("kg/m³ — data sheet; EN ISO 10456 tables give typical values")),
            Row("Specific heat c", cap, Hint("J/(kg·K) — EN ISO 10456 (timber ≈ 1600, mineral ≈ 840–1000, plastics ≈ 1300–1500)")),
            Row("Porosity", por, Hint("m³/m³, 0–1 — open pore volume; insulation ≈ 0.9+, timber ≈ 0.6, concrete ≈ 0.15")),
            Row("μ (vapour)", mu, Hint("vapour resistance factor — data sheet or EN ISO 10456; from an sd value: μ = sd ÷ thickness (m). 1 = air, mineral wool ≈ 1, timber ≈ 20–50, XPS ≈ 100+")),
            Row("w80", w80, Hint("kg/m³ of water held at 80 % RH — the 'practical moisture content'; from mass %: w80 = mass % × ρ ÷ 100")),
            Row("wf", wf, Hint("kg/m³ at free water saturation (soaked) — test report or database; never above porosity × 1000")),
            Row("A (water absorption)", aval, Hint("kg/(m²·s½), EN ISO 15148 — 0 for non-absorbent; timber ≈ 0.005, plasters/brick ≈ 0.05–0.4")),
            Row("Mould sensitivity", cls),
            Row("Moisture data from", moistSource),
            estimated,
            check,
            new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Foreground = Ui.Muted, MaxWidth = 640, Text =
                "Where to find them: the product's data sheet or EPD (λ, ρ, μ or sd, sometimes w80); EN ISO 10456 tables (ρ, c, μ for generic materials); hygrothermal databases with full sets (w80, wf, A), e.g. the Fraunhofer IBP / WUFI database or MASEA; test reports to EN ISO 12571 (sorption), 12572 (μ) and 15148 (A). If you only know some: start from a similar material, change ρ and μ first (they matter most), and tick 'estimated'." },
        } };
        // Shown only in "Like a library material" mode.
        var likePanel = new StackPanel { Children = { Row("Behaves like", likeBox) } };
        void Update()
        {
            // Own-properties mode (index 2) shows the own panel, the estimated box and the check;
            // index 1 shows only the library choice; index 0 shows neither.
            var ownProps = mode.SelectedIndex == 2;
            check.IsVisible = ownProps;
            likePanel.IsVisible = mode.SelectedIndex == 1;
            ownPanel.IsVisible = ownProps;
            estimated.IsVisible = ownProps;
            // Clears the check text when another mode is chosen.
            UpdateCheck();
        }
        mode.SelectionChanged += (_, _) => { Update(); };
        // Sets the starting visibility for the prefilled mode.
        Update();
        // Ticked for a new material. When editing, it is ticked only if the saved library already
        // holds a material of that name, ignoring case.
        var libBox = new CheckBox { Content = new TextBlock { Text = "Also keep it in my materials library (every drawing on this computer)" }, IsChecked = existing == null || UserPrefs().Materials.Any(mPrev => mPrev.Name.Equals(existing.Name, StringComparison.OrdinalIgnoreCase)) };
        var save = new Button { Content = new TextBlock { Text = existing == null ? "Add material" : "Save changes" },
            Background = new SolidColorBrush(Color.Parse("#12324A")), Foreground = Brushes.White };
        var content = new StackPanel
        {
            Spacing = 10, Margin = new Thickness(20),
            Children =
            {
                Row("Name", name),
                Row("λ W/(m·K)", lam),
                Row("Colour", colour, preview),
                Row("", swatches),
                Row("Source", source),
                Row("Surface emissivity", eps, eps09, eps05),
                Hint("Long-wave emissivity of its surface: what a neighbouring air cavity radiates with. 0.9 for ordinary surfaces (timber, paint, plaster, anodised or painted metal); about 0.05 for bright foil or a low-e coating."),
                new TextBlock { Text = "Moisture (for the 2D moisture check)", FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) },
                Row("Behaviour", mode),
                likePanel, ownPanel, libBox,
                save,
                new TextBlock { Text = "Your materials travel with each drawing that uses them, so a project opens the same on another computer.", Foreground = Ui.Muted, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            },
        };
        // The title names the material when editing.
        var w = new Window
        {
            Title = existing == null ? "Add a material" : $"Edit {existing.Name}",
            Width = 820, Height = 760,
            Content = new ScrollViewer { Content = content },
        };
        // The save: checks what was entered, registers the material and keeps it in the library.
        var saver = new MaterialDialog { view = this, existing = existing, name = name, lam = lam, eps = eps, colour = colour, source = source,
            mode = mode, like = like, likeBox = likeBox, check = check, cls = cls, rho = rho, cap = cap, por = por, mu = mu,
            w80 = w80, wf = wf, aval = aval, moistSource = moistSource, estimated = estimated, libBox = libBox, w = w,
            readNum = t => ReadNum(inv, t), updateCheck = UpdateCheck };
        // saver holds a reference to each input, the window and the library checkbox, plus readNum
        // bound to the invariant culture and updateCheck. OnSave can therefore read and re-check
        // the same controls the user edited.
        save.Click += saver.OnSave;
        // Shown with Host as owner and without waiting, so nothing after this depends on the
        // result. Saving happens only in the click handler.
        w.Show(Host);
    }
    /// <summary>
    /// Calls UserPrefs.Load on every use, rather than keeping a copy.
    /// </summary>
    private static ThermReport.Core.Project.UserPrefs UserPrefs() => ThermReport.Core.Project.UserPrefs.Load();
}
