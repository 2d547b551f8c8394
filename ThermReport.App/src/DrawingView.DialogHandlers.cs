/*
 * Backs two nested helpers of the drawing view. MaterialDialog checks a user-defined material
 * form, builds the material with one of three moisture modes, registers it, repoints drawing cells
 * on rename, syncs the saved library and closes. MoistureSettingsCard holds the moisture-run
 * controls and rebuilds the run-time estimate whenever years or step size change, caching steps
 * per year by weather source and step. It also handles the weather-file picker, the PHPP toggle
 * and the ventilation speed text, and starts the four kinds of run. The fields are public and are
 * filled by the code that builds each dialog; the handlers read most of them without null checks.
 */
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;

using ThermReport.Core;
using ThermReport.Core.Calc;
using ThermReport.Core.Drawing;
using ThermReport.Core.Moisture;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;

using SkiaSharp;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    private sealed partial class MaterialDialog
    {
        public DrawingView view;
        /// <summary>
        /// Null when adding a material; when editing, its name drives the same-name allowance and
        /// the rename handling.
        /// </summary>
        public JMaterial? existing;
        public TextBox name, lam, eps, colour, source;
        public ComboBox mode, likeBox, cls;
        /// <summary>
        /// Item1 is the hygro key stored on the material and Item2 the label used in the toast;
        /// indexes line up with likeBox.
        /// </summary>
        public (string, string)[] like;
        public TextBlock check;
        public TextBox rho, cap, por, mu, w80, wf, aval, moistSource;
        public CheckBox estimated, libBox;
        public Window w;
        /// <summary>
        /// Returns null for unreadable text; OnSave calls .Value on several results in
        /// own-properties mode and relies on the check having accepted them.
        /// </summary>
        public System.Func<TextBox, double?> readNum;
        public System.Action updateCheck;

        internal void OnSave(object sender, RoutedEventArgs args)
        {
            string n = (name.Text ?? "").Trim();
            if (n.Length == 0) { view.Toast("Give the material a name", true); return; }
            if (Materials.Builtin.Any(b => b.Name == n))
            {
                view.Toast("“" + n + "” is a built-in material: choose another name", true);
                return;
            }
            // When editing without changing the name, existing?.Name equals n and the clash check
            // is skipped, so a material can be saved over itself; when adding, existing?.Name is
            // null and any custom match blocks.
            if (existing?.Name != n && Materials.Custom.Any(c => c.Name == n))
            {
                view.Toast("You already have a material called “" + n + "”", true);
                return;
            }
            // Accepts 0 < λ ≤ 500, so 0.040 passes while 0 or 600 are rejected.
            if (readNum(lam) is not double cond || cond <= 0 || cond > 500)
            {
                view.Toast("λ: a positive number in W/(m·K), e.g. 0.040", true);
                return;
            }
            if (readNum(eps) is not double em || em < 0.01 || em > 1)
            {
                view.Toast("Surface emissivity: from 0.01 to 1 (0.9 ordinary, 0.05 foil)", true);
                return;
            }
            // Parsing only validates; the trimmed text, not the parsed colour, is what gets
            // stored.
            try { Color.Parse(colour.Text ?? ""); }
            catch
            {
                view.Toast("Colour: a hex colour such as #C9B18A, or pick a swatch", true);
                return;
            }
            string hygro;
            HygroProps props = null;
            // Index 1 copies the moisture behaviour of a listed material, 2 uses own properties,
            // and anything else, including -1 for no selection, means vapour-tight.
            switch (mode.SelectedIndex)
            {
                case 1:
                    // Math.Max turns an empty selection (-1) into the first entry.
                    hygro = like[Math.Max(0, likeBox.SelectedIndex)].Item1;
                    break;
                case 2:
                    // Refreshes the check text first; saving goes on only when it begins with the
                    // accepted prefix, otherwise the message is shown without its "Check: " lead.
                    updateCheck();
                    if (!check.Text.StartsWith("Check: water held"))
                    {
                        view.Toast("The moisture properties need fixing first: " + check.Text.Replace("Check: ", ""), true);
                        return;
                    }
                    hygro = "own";
                    int classIndex = cls.SelectedIndex;
                    // A blank value in aval becomes 0, and a class index outside ClassKeys gives
                    // "none".
                    props = new HygroProps(readNum(rho).Value, readNum(cap).Value, readNum(por).Value, readNum(mu).Value, readNum(w80).Value, readNum(wf).Value,
                        readNum(aval) ?? 0, classIndex >= 0 && classIndex < ClassKeys.Length ? ClassKeys[classIndex] : "none", "",
                        (moistSource.Text ?? "").Trim(), estimated.IsChecked == true);
                    break;
                default:
                    hygro = "tight";
                    break;
            }
            // em fills both emissivity positions, and a blank source falls back to "User
            // material".
            var mat = new JMaterial(n, cond, colour.Text.Trim(),
                (source.Text ?? "").Trim().Length > 0 ? source.Text.Trim() : "User material", "", em, em, hygro, true, props);
            // On rename the old custom entry is dropped and every drawing cell using the old name
            // is repointed, so painted regions keep their material.
            if (existing != null && existing.Name != n)
            {
                Materials.Custom.RemoveAll(m => m.Name == existing.Name);
                if (view._doc != null)
                    for (int r = 0; r < view._doc.Count; r++)
                        if (view._doc.Material[r] == existing.Name) view._doc.Material[r] = n;
            }
            Materials.Register(new[] { mat });
            var prefs = UserPrefs();
            // Removes entries under both the new and the old name, so the library keeps at most
            // one copy, and an unticked box takes the material out.
            prefs.Materials.RemoveAll(x => x.Name == n || x.Name == existing?.Name);
            if (libBox.IsChecked == true) prefs.Materials.Add(mat);
            // A failed save only warns; the material stays registered and the dialog still closes.
            try { prefs.Save(); }
            catch (Exception ex) { view.Toast("Couldn't save your library: " + ex.Message, true); }
            view.FillMaterials();
            // FindIndex gives -1 if the name is absent, which clears the selection.
            view._materials.SelectedIndex = Materials.All.ToList().FindIndex(x => x.Name == n);
            string moist = hygro == "own" ? "own moisture properties" : hygro == "tight" ? "vapour-tight"
                : "moisture like " + like.First(l => l.Item1 == hygro).Item2;
            // Editing with an open drawing saves and refreshes with a prompt to solve again;
            // adding only shows a toast.
            if (view._doc != null && existing != null)
                view.SaveAndRefresh($"Updated {n} (λ {cond:0.####}, ε {em:0.##}, {moist}) — solve again for its effect");
            else
                view.Toast($"Added {n} (λ {cond:0.####}, ε {em:0.##}, {moist})" +
                    (libBox.IsChecked == true ? ", also in your library" : "") + " — it's selected for painting", false);
            // Closing comes last so every early return above leaves the form open for correction.
            w.Close();
        }
    }

    private sealed partial class MoistureSettingsCard
    {
        /// <summary>
        /// The culture used both to format values in Num(double?) and to parse them in
        /// Num(TextBox).
        /// </summary>
        public System.Globalization.CultureInfo inv;
        public CheckBox usePhpp;
        public TextBox epw;
        public Button browse;
        public TextBlock phppNote;
        public TextBlock ventSpeed;
        public TextBox ventAch;
        /// <summary>
        /// Shows up to three decimals in inv and is blank for null; for example 0.5 shows as "0.5".
        /// </summary>
        internal TextBox Num(double? v, string hint) => new()
        {
            Text = v?.ToString("0.###", inv) ?? "",
            Watermark = hint,
            Width = 110,
        };
        public ThermReport.Core.Moisture.MoistureSettings s;
        public ThermReport.Core.Drawing.DrawingDoc doc;
        public TextBox years;
        public int[] stepItems;
        public ComboBox step;
        public int meshPts;
        public DrawingView view;
        internal void StepsChanged()
        {
            // the run's real size once a weather file is chosen; the rough per-node rate before that
            int a = int.TryParse((years.Text ?? "").Trim(), out var y) && y >= 1 ? y : s.Years;
            int st = stepItems[Math.Max(0, step.SelectedIndex)];
            // With no mesh points there is nothing to estimate, so the text is cleared.
            if (meshPts == 0) { estimate.Text = ""; return; }
            double? spy = null;
            try
            {
                string epath = epw.Text?.Trim();
                // The key joins the source and step, e.g. "phpp|3", or "site.epw|3" for a file;
                // PHPP climate is keyed the same whatever project it comes from.
                string key = (usePhpp.IsChecked == true ? "phpp" : epath) + "|" + st;
                if (!view._stepsCache.TryGetValue(key, out int n))
                {
                    // With no usable weather n is 0 and nothing is cached, so choosing a file
                    // later computes it.
                    var w = usePhpp.IsChecked == true && pclim != null ? pclim.ToEpw()
                        : (!string.IsNullOrEmpty(epath) && File.Exists(epath) ? ThermReport.Core.Moisture.Epw.Read(epath) : null);
                    if (w != null) view._stepsCache[key] = n = Junction2D.StepsPerYear(w, st, true);
                    else n = 0;
                }
                if (n > 0) spy = n;
            }
            catch { }
            double minutes = Junction2D.EstimateMinutes(meshPts, a, st, spy);
            // The quick-run figure caps the mesh at 1100 points and uses one year.
            double quick = Junction2D.EstimateMinutes(Math.Min(meshPts, 1100), 1, st, spy);
            estimate.Text = "Time: the full 2D run (" + a + " years, " +
                (st != 1 ? $"{st}-hour steps, 1 h when humid{(spy is double d ? $": {d:N0} steps a year" : "")}" : "1-hour steps") +
                ", " + $"{meshPts:#,0}" + " points) takes " + Minutes(minutes) + "; the quick 2D run " + Minutes(quick) + ". " +
                "A rough figure until the quick run has measured this computer. Both run in the background: keep working " +
                "on other details (editing this drawing's section, materials or boundaries stops a run, since its result would " +
                "no longer match)." + (st > 1 ? "\n" + StepWarning(st) : "");
            quick2dText.Text = "Full run now (" + Minutes(minutes) + ")";
        }
        internal void OnYearsChanged(object sender, Avalonia.Controls.TextChangedEventArgs e) => StepsChanged();
        internal void OnStepChanged(object sender, SelectionChangedEventArgs e) => StepsChanged();
        public TextBox tMin, tMax, beds;
        public TextBox az, height;
        public TextBox ventSlot;
        public ComboBox expo, indoor, fd;
        public ComboBox init;
        public ThermReport.Core.Phpp.PhppProject phpp;
        public TextBox air;
        public double phppLo, phppHi;
        public ThermReport.Core.Moisture.MonthlyClimate pclim;
        public List<(string key, ComboBox box)> classBoxes;
        public TextBlock estimate, quick2dText;
        public (double, string)[] fdItems;
        public System.Func<int, string> materialName;
        /// <summary>
        /// Compares with a 1e-9 tolerance so a double read back from settings still matches its
        /// list entry.
        /// </summary>
        private bool IsCurrentFd((double, string) x) => Math.Abs(x.Item1 - s.Fd) < 1e-9;
        internal string MaterialAt(int i) => doc.Material[i];
        private async void Epw_Browse(object sender, RoutedEventArgs e)
        {
            var files = await w.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Weather file for the site (EPW)",
                AllowMultiple = false,
                FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Weather (EPW, or the .zip from climate.onebuilding.org)")
                    { Patterns = ThermReport.Core.Moisture.WeatherFiles.Patterns } },
            });
            // Only a local path is used; converting a .zip or reading the file can throw, and the
            // message is shown as a toast.
            if (files.Count > 0 && files[0].TryGetLocalPath() is { } p)
                try { epw.Text = ThermReport.Core.Moisture.WeatherFiles.EpwFrom(p); } catch (Exception ex) { view.Toast(ex.Message, true); }
        }
        /// <summary>
        /// Each button passes its run kind as a string: "full", "standard", "surface" or "1d".
        /// </summary>
        internal async void OnFull2D(object s, RoutedEventArgs e) => await RunMoistureFromSettingsAsync("full");
        internal async void OnQuick2D(object s, RoutedEventArgs e) => await RunMoistureFromSettingsAsync("standard");
        internal async void OnSurface(object s, RoutedEventArgs e) => await RunMoistureFromSettingsAsync("surface");
        internal async void On1D(object s, RoutedEventArgs e) => await RunMoistureFromSettingsAsync("1d");
        private double? Num(TextBox t)
        {
            // Commas become points so "0,5" reads as 0.5 under inv.
            string s = (t.Text ?? "").Trim().Replace(',', '.');
            return double.TryParse(s, System.Globalization.NumberStyles.Float, inv, out double v) ? v : null;
        }
        private void UpdatePhppState()
        {
            bool p = usePhpp.IsChecked == true;
            // While PHPP climate is ticked, the weather path and its browse button are disabled
            // and the note is shown.
            epw.IsEnabled = browse.IsEnabled = !p;
            phppNote.IsVisible = p;
        }
        private void OnUsePhpp(object s, RoutedEventArgs e) => UpdatePhppState();
        internal void UpdateVentSpeed()
        {
            // Parses with the invariant culture directly and without the comma swap, so "0,5"
            // gives no text; negative or unreadable values also clear it.
            ventSpeed.Text = double.TryParse(ventAch.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double ach) && ach >= 0
                ? ThermReport.Core.Moisture.MoistureSettings.VentSpeedText(ach, s.HeightM) : "";
        }
        internal void OnVentAch(object s, Avalonia.Controls.TextChangedEventArgs e) => UpdateVentSpeed();
        /// <summary>
        /// Supplies the StorageProvider for the weather-file picker.
        /// </summary>
        public Window w;
    }
}
