using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThermReport.Core.Moisture;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;
using ThermReport.Core.Thm;

namespace ThermReport.App;

/// <summary>
/// LANVITOR Junction, a Phpp-O-Therm alternative. Start from the PHPP, or from the Therm folders
/// alone (without a PHPP the fRsi limit comes from the zone table, or is calculated as the
/// PHPP does from an hourly weather file). A project is ONE .junct file: the simulation
/// results go back inside it and it is the only file to return.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The item stays in the menu but is hidden when THERM is not found. SolveAllInThermAsync
    /// checks the same flag again.
    /// </summary>
    static private Control ThermAllItem(MenuItem mi)
    {
        mi.IsVisible = ThermRunner.Available;
        return mi;
    }

    private async Task LoadPhppAsync(string path)
    {
        Toast("Reading " + Path.GetFileName(path) + "…", false);
        try
        {
            // The PHPP is read on a worker thread so the window stays responsive. Everything after
            // the await runs back on the UI thread.
            _phpp = await Task.Run(() => PhppReader.Read(path));

            _project = ReportProject.LoadOrNew(path);
            // Closed and reopened: the drawing windows must not keep the
            // previous project's results.
            AbandonRuns();
            // Best guess for the THERM folder: a sibling of the PHPP folder whose
            // name holds "therm", else nothing (the button to choose one is then shown)
            if (string.IsNullOrEmpty(_project.ThermRoot))
            {
                string dir = Path.GetDirectoryName(path)!;
                // Subfolders of the PHPP folder are searched before those of its parent, and the
                // first name match wins. At a drive root the parent is null, so the same folder is
                // searched twice, which only repeats candidates.
                string? guess = Directory.GetDirectories(dir).Concat(Directory.GetDirectories(Path.GetDirectoryName(dir) ?? dir))
                    .FirstOrDefault(d => Path.GetFileName(d).Contains("therm", StringComparison.OrdinalIgnoreCase));
                if (guess != null) _project.ThermRoot = guess;
            }
            _tbs = ReportProject.Group(_phpp);
            _folders = ReportProject.Folders(_project.ThermRoot);

            _leftHead.Text = "Thermal bridges (PHPP Areas)"; _newDetailBtn.IsVisible = false;
            RefreshList();
            UpdateLabel();
            UserPrefs.Remember(path);
            // A sibling project from the report tool is the same model; if there is
            // none, look for one in the usual places and ask before using it
            _previous = ReportProject.ExistingFor(path) is not null ? new() : ReportProject.FindPrevious(path);
            string note = $"Opened {Path.GetFileName(path)}: {_tbs.Count} thermal bridges, {_phpp.Assemblies.Count} assemblies";
            string? existing = ReportProject.ExistingFor(path);
            // A project found as .json is loaded but saved under the PathFor name from now on, and
            // the toast says so.
            Toast(note + (existing != null ? " · project " + Path.GetFileName(existing) + " loaded" + (existing.EndsWith(".json") ? " (saved as " + Path.GetFileName(ReportProject.PathFor(path)) + " from now on)" : "") : ""), false);
            ShowMatch();
        }
        catch (Exception ex)
        {
            Toast("Couldn't read the PHPP: " + ex.Message, true);
        }
    }

    private void UpdateLabel()
    {
        // The label is only written once a PHPP has been read.
        if (_phpp == null) return;
        var own = _project?.Own;
        if (own != null)
        {
            _projectLabel.Text = $"{(own.Building.Length > 0 ? own.Building : ProjectName)} · {own.City} · no PHPP · fRsi limit {Fmt(OwnLimit(own), 2)} ({(own.FrsiMode == "calc" ? "PHPP method, weather file" : $"zone {own.Zone} table")})"
                + (own.HasGround ? " · B′ " + Fmt(own.BDash, 2) + " m" : " · no ground contact")
                + " · weather: " + (_project?.Moisture.WeatherFile is { } ow ? Path.GetFileNameWithoutExtension(ow) : "none");
            return;
        }
        _projectLabel.Text = $"{_phpp.Building} · {_phpp.City} · {_phpp.Climate.ZoneText} · fRsi limit {Fmt(_phpp.Climate.FrsiLimit, 2)} · THERM: "
            + (_folders.Count > 0 ? $"{_folders.Count} detail folders" : "choose the THERM folder")
            + " · weather: " + (_project?.Moisture.WeatherFile is { } wf
                ? Path.GetFileNameWithoutExtension(wf)
                : (_phpp.MonthlyClimate is { } mc ? "PHPP climate (" + mc.Name + ")" : "none"));
    }

    private async Task ChooseThermRootAsync()
    {
        if (_project == null) { Toast("Open the PHPP first", true); return; }
        var folder = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Folder holding the THERM detail folders" })).FirstOrDefault()?.TryGetLocalPath();
        if (folder == null) return;
        _project.ThermRoot = folder;
        _folders = ReportProject.Folders(folder);
        UpdateLabel();
        Save();
        Toast($"THERM folder set: {_folders.Count} detail folders in {Path.GetFileName(folder)}", false);
        if (_current != null) SelectTb(_tbList.SelectedItem as TbItem);
    }

    private async Task ChooseWeatherAsync()
    {
        if (_project == null) { Toast("Open the PHPP first", true); return; }
        var f = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Hourly weather file for the moisture check (EPW with rainfall, e.g. TMYx from climate.onebuilding.org)", AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Weather (EPW, or the .zip from climate.onebuilding.org)")
                { Patterns = WeatherFiles.Patterns }
            }
        })).FirstOrDefault()?.TryGetLocalPath();
        if (f == null) return;
        // What we need is the EPW: if a .zip was picked, pull the .epw out.
        try { f = WeatherFiles.EpwFrom(f, Path.Combine(_project.Folder, "Climate")); }
        catch (Exception ex) { Toast(ex.Message, true); return; }
        SetWeather(f);
    }

    private async Task DownloadWeatherAsync()
    {
        if (_project == null) { Toast("Open a PHPP or a project first", true); return; }
        // The nearest station to where we are: the current file already says where.
        double? lat = null, lon = null;
        try
        {
            string? cur = _project.Moisture.WeatherFile;
            if (cur != null && File.Exists(cur))
            {
                // A missing or unreadable current file is ignored, and the dialog then opens with
                // no location.
                var e = Epw.Read(cur); lat = e.Lat; lon = e.Lon;
            }
        }
        catch { }
        string? f = await WeatherDownloadDialog.ShowAsync(this,
            Path.Combine(_project.Folder, "Climate"), lat, lon);
        if (f != null) SetWeather(f);
    }

    private async Task LibraryWeatherAsync()
    {
        if (_project == null) { Toast("Open a PHPP or a project first", true); return; }
        double? lat = null, lon = null;
        try
        {
            string? cur = _project.Moisture.WeatherFile;
            if (cur != null && File.Exists(cur))
            {
                var e = Epw.Read(cur); lat = e.Lat; lon = e.Lon;
            }
        }
        catch { }
        string? f = await WeatherLibraryDialog.ShowAsync(this, lat, lon);
        if (f != null) SetWeather(f);
    }

    private void SetWeather(string f)
    {
        if (_project == null) return;
        try
        {
            var epw = Epw.Read(f);
            // 8760 is 365 × 24 hours. A leap-year file of 8784 hours passes, and any shorter file
            // is refused before anything is copied or saved.
            if (epw.Hours.Count < 8760)
            {
                Toast($"{Path.GetFileName(f)} has {epw.Hours.Count} hours, not a full year", true);
                return;
            }
            // Wherever the project lives, this file travels with it: same model, same folder.
            string climate = Path.Combine(_project.Folder, "Climate");
            string target = Path.Combine(climate, Path.GetFileName(f));
            string note = "";
            // The paths are compared as full paths, ignoring case. A file picked from the
            // project's own Climate folder is therefore not copied onto itself.
            if (!string.Equals(Path.GetFullPath(f), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                try { Directory.CreateDirectory(climate); File.Copy(f, target, true); note = " · copied into the project's Climate folder"; }
                catch (Exception ex) { target = f; note = " · couldn't copy it into the project (" + ex.Message + "): using it where it is"; }
            _project.Moisture.WeatherFile = target;
            var own = _project.Own;
            // Only the "calc" fRsi mode depends on the weather file, so only that mode is
            // recalculated. A failure here is added to the note and the weather file stays set.
            if (own?.FrsiMode == "calc")
            {
                try { own.CalculateFrsi(target); note += $" · fRsi limit recalculated (PHPP method): {own.FrsiCalculated:0.00}"; RefreshOwn(); }
                catch (Exception ex) { note += " · couldn't recalculate the fRsi limit: " + ex.Message; }
            }
            Save();
            UpdateLabel();
            // The toast is shown as an error when the file has no rainfall, even though the file
            // is still accepted.
            Toast("Weather file set: " + epw.Place + (epw.HasRain ? $" · {epw.Hours.Sum(h => h.Rain):0} mm rain a year" : " · NO rainfall in this file: driving rain will be zero") + note, !epw.HasRain);
            // Selecting the current item again redraws it with the new weather or THERM folder.
            if (_current != null) SelectTb(_tbList.SelectedItem as TbItem);
        }
        catch (Exception ex)
        {
            Toast("Couldn't read the weather file: " + ex.Message, true);
        }
    }

    private void OpenUrl(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            Toast("Opened " + url + " in your browser: download the station's zip, then Project → Weather file… (the zip is fine)", false);
        }
        catch (Exception ex) { Toast("Couldn't open the browser: " + ex.Message, true); }
    }

    /// <summary>
    /// Run THERM itself over every Junction drawing of the project: each one is
    /// solved and the results saved back INTO THE .junct file, which is then the
    /// only file that travels back.
    /// </summary>
    private async Task SolveAllInThermAsync()
    {
        if (_project == null) { Toast("Open a project (.junct) first", true); return; }
        if (!ThermRunner.Available) { Toast("THERM 7.8 isn't installed on this PC", true); return; }
        // The count covers the drawings at project level plus those inside every detail.
        int n = _project!.Drawings.Count + _project!.Details.Sum(d => d.Drawings.Count);
        if (n == 0) { Toast("This project has no Junction drawings to solve", true); return; }
        Toast($"Solving {n} drawing(s) in THERM 7.8 — about a minute each; THERM windows may flash up", false);
        try
        {
            var lines = await ThermPackage.SolveProjectAsync(_project!,
                m => Avalonia.Threading.Dispatcher.UIThread.Invoke(() => Toast(m, false)),
                default);
            Save();
            RefreshList();
            // Every drawing that just ran, project or detail
            int solved = _project!.Drawings.Concat(_project!.Details.SelectMany(d => d.Drawings))
                .Count(d => d.ThermSolvedAt is { } at && (DateTime.Now - at).TotalHours < 1 && d.ThermOfText == d.Text);
            // Failures are recognised only by these text fragments in the returned lines. If the
            // wording of those lines changes, this filter must change with it.
            var bad = lines.Where(l => l.Contains(": not sent") || l.Contains("couldn't solve") || l.EndsWith(": nothing drawn")).ToList();
            Toast($"THERM solved {solved} of {n} drawing(s), saved in {Path.GetFileName(_project!.FileOnDisk)}: send that file back"
                + (bad.Count > 0 ? " · " + string.Join(" · ", bad) : ""),
                bad.Count > 0);
        }
        catch (Exception ex)
        {
            Toast("THERM run stopped: " + ex.Message, true);
        }
    }

    private void Save()
    {
        // A failed save is reported in a toast and not thrown, so callers go on with the in-memory
        // project.
        try { _project?.Save(); }
        catch (Exception ex) { Toast("Couldn't save the project file: " + ex.Message, true); }
    }
}
