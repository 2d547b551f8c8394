using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using ThermReport.Core.Drawing;
using ThermReport.Core.Moisture;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    /// <summary>The moisture settings card.</summary>
    private sealed partial class MoistureSettingsCard
    {
        /// <summary>Check what was entered; on success, save the settings and run the
        /// computation the card was opened for (<paramref name="how"/>).</summary>
        internal async Task RunMoistureFromSettingsAsync(string how)
        {
            var epwPath = epw.Text?.Trim() ?? "";
            var usePhppClimate = usePhpp.IsChecked == true && pclim != null;
            if (!usePhppClimate && !File.Exists(epwPath)) { view.Toast("Choose the site's weather file (.epw) first, or tick the PHPP's climate", true); return; }
            var yearCount = Num(years);
            var bedCount = Num(beds);
            // The non-short-circuit | still works here: when yearCount is null, the lifted comparisons
            // give false, so the test turns on !yearCount.HasValue.
            if (!yearCount.HasValue | yearCount < 1 || yearCount > 20) { view.Toast("Years: a whole number from 1 to 20", true); return; }
            if (!bedCount.HasValue || bedCount < 1) { view.Toast("Bedrooms: 1 or more", true); return; }
            if (indoor.SelectedIndex == 2)
            {
                var tMin = Num(this.tMin); var tMax = Num(this.tMax);
                if (tMin == null || tMax == null || tMax < tMin) { view.Toast("Own band: a minimum and a maximum °C (max ≥ min)", true); return; }
            }
            if (indoor.SelectedIndex == 1 && phpp == null) { view.Toast("The PHPP comfort band needs the PHPP open in the main window", true); return; }
            // A JSON round trip gives a deep copy of the settings, used both to detect changes and
            // to restore them.
            var before = JsonSerializer.Serialize(s);
            var snapshot = JsonSerializer.Deserialize<MoistureSettings>(before)!;
            // The weather file and the PHPP monthly climate rule each other out: exactly one of
            // the two is set.
            s.WeatherFile = usePhppClimate ? null : epwPath; s.Monthly = usePhppClimate ? pclim : null; s.Years = (int)yearCount.Value; s.Bedrooms = (int)bedCount.Value;
            s.AirM3h = Num(air);
            // Math.Max guards against SelectedIndex -1 when nothing is chosen.
            s.StepHours = stepItems[Math.Max(0, step.SelectedIndex)];
            s.IndoorTemp = indoor.SelectedIndex switch { 1 => "phpp", 2 => "custom", _ => "ncc" };
            if (indoor.SelectedIndex == 2) { s.IndoorMinC = Num(this.tMin)!.Value; s.IndoorMaxC = Num(this.tMax)!.Value; }
            // PHPP indoor = the PHPP's comfort band.
            if (indoor.SelectedIndex == 1) { s.IndoorMinC = phppLo; s.IndoorMaxC = phppHi; }
            s.Azimuth = Num(az); s.Exposure = expo.SelectedItem as string ?? "medium"; s.HeightM = Num(height) ?? 6;
            // Blank or out-of-range entries fall back to 20 air changes and a 10 mm slot; zero is
            // allowed for air changes but not for the slot width.
            s.VentAch = Num(ventAch) is { } ach && ach >= 0 ? ach : 20; s.VentSlotMm = Num(ventSlot) is { } slotMm && slotMm > 0 ? slotMm : 10;
            s.Fd = fdItems[Math.Max(0, fd.SelectedIndex)].Item1;
            // Initial condition: the third choice is an existing construction.
            s.Existing = init.SelectedIndex == 2;
            // For an existing construction InitialFactor is left untouched.
            if (!s.Existing) s.InitialFactor = init.SelectedIndex == 0 ? 2 : 1; // fresh construction: double
            foreach (var (key, box) in classBoxes)
                s.Classes[key] = ClassKeys[Math.Max(0, box.SelectedIndex)];
            // Change is judged on the serialized form, so any property change, including the class
            // picks, counts.
            bool changed = JsonSerializer.Serialize(s) != before;
            // A run in flight must not have its settings swapped under it: put back what was
            // there and close the card.
            if (changed && (view._moistCts != null || view._oneDRunning))
            {
                // Values are copied back into the same object rather than replacing s, since other
                // holders may share the reference.
                foreach (var pi in typeof(MoistureSettings).GetProperties()) if (pi.CanWrite) pi.SetValue(s, pi.GetValue(snapshot));
                w.Close();
                view.Toast("A moisture run is going: change the settings once it has finished (or stop it first)", true);
                return;
            }
            // Earlier results came from the old settings, so they are all cleared and the mould
            // overlay is disabled until a new run.
            if (changed && (view._moist != null || view._oneD != null || view._surface != null))
            {
                view._moist = null; view._moistStale = true; view._surface = null; view.FlanksChanged();
                view._canvas.MouldMap = null; view._mould.IsChecked = false; view._mould.IsEnabled = false;
                doc.MoistureResultText = null; doc.QuickResultText = null; doc.SurfaceResultText = null;
                view.Toast("Moisture settings changed: the earlier moisture results were cleared");
            }
            // A failed save only warns: the run still goes ahead with the settings held in memory.
            try { doc.Save(); }
            catch (Exception ex) { view.Toast($"Couldn't save the moisture settings: {ex.Message}", true); }
            w.Close();
            if (how is "surface") await view.RunSurfaceAsync(true);
            else if (how is "1d") await view.RunOneDAsync();
            else if (how is "standard") { await view.RunSurfaceAsync(false); await view.RunOneDAsync(); await view.RunMoistureAsync(true); }
            else await view.RunMoistureAsync(false);
        }
    }

    /// <summary>Matches a material to its class pick on the settings card.</summary>
    private sealed class MaterialMatch
    {
        public HygroMaterial mat;

        internal bool HasBox((string, ComboBox) c)
        {
            return c.Item1 == mat.Key;
        }
    }

    /// <summary>What a quick / detailed 2D junction run shares with its progress reports.</summary>
    private sealed class MoistureRunScope
    {
        public DrawingView view;
        public CancellationTokenSource cts;
        public bool quick;
        public DrawingDoc doc;
        public MoistureSettings settings;
        public string stepTag;

        internal void Progress(string msg)
        {
            var post = new MoistureProgressPost { scope = this, msg = msg };
            Dispatcher.UIThread.Post(post.Apply);
        }

        internal JunctionMoistureResult Run()
        {
            return quick
                ? Junction2D.RunQuick(doc, settings, Progress, cts.Token)
                : Junction2D.Run(doc, settings, Progress, cts.Token);
        }
    }

    /// <summary>One progress message, shown on the UI thread while its run is still the current one.</summary>
    private sealed class MoistureProgressPost
    {
        public string msg;
        public MoistureRunScope scope;

        internal void Apply()
        {
            // Messages from a run that has been replaced or cancelled are dropped, since _moistCts
            // then points to a different source.
            if (ReferenceEquals(scope.view._moistCts, scope.cts))
            {
                scope.view._moistProgress = $"{(scope.quick ? "Quick: " : "")}{msg}{scope.stepTag}";
                scope.view.UpdateSummary();
            }
        }
    }
}
