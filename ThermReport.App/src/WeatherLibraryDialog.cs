/*
 * Builds a modal picker over EPW weather files found under a remembered folder. ShowAsync takes
 * the folder from UserPrefs, and when the window opens it either asks for a folder (none saved) or
 * scans the saved one. Scan reads each file's header on a worker thread through Read, which also
 * works out the Haversine distance to the given site, then orders the stations nearest first and
 * hands them to Apply, which filters by the search text. Picking a folder saves it to UserPrefs
 * and rescans. The dialog returns the chosen file's path, or null if it is closed without a pick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThermReport.Core.Moisture;
using ThermReport.Core.Project;

namespace ThermReport.App;

/// <summary>
/// The user's own library of weather files: they point it at a folder (CSIRO's free 83-climate
/// TMY set, climate.onebuilding.org, or their own EPWs) and pick one - nearest their site first
/// when a location is known. The path is remembered, so the second project does not ask again.
/// </summary>
public static class WeatherLibraryDialog
{
    /// <summary>
    /// Coordinates in the header are parsed with a dot decimal whatever the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Km is null when no site location was passed in; ToString is also the text the search filter
    /// matches against.
    /// </summary>
    private sealed record Station(string File, string Place, string Source, double Lat, double Lon,
                                  bool Rain, double? Km)
    {
        public override string ToString() =>
            $"{Place}   ·   {Lat:0.00}, {Lon:0.00}" +
            (Km is double km ? $"   ·   {km:0} km away" : "") +
            $"   ·   {(Rain ? "rainfall" : "no rainfall")}   ·   {Path.GetFileName(File)}";
    }

    /// <summary>Metadata from the EPW header: LOCATION,city,state,country,source,wmo,lat,lon.</summary>
    private static Station? Read(string f, double? lat, double? lon)
    {
        // Any unreadable, short or malformed file, including non-numeric coordinates, gives null,
        // so Scan's OfType drops it rather than failing the whole scan.
        try
        {
            using var r = new StreamReader(f, System.Text.Encoding.Latin1);  // the header names cities with accents; UTF-8 chokes on them
            var h = (r.ReadLine() ?? "").Split(',');
            if (h.Length < 8 || h[0] != "LOCATION") return null;
            // After these seven lines the next read is the ninth line, the first hourly data row.
            for (int i = 0; i < 7; i++) _ = r.ReadLine();                       // rest of the header: design conditions through data periods
            var row = (r.ReadLine() ?? "").Split(',');
            // Rain is judged from that first row only; a row with fewer than 34 fields also counts
            // as no rainfall.
            bool rain = row.Length >= 34 && row[33] is not ("" or "999");       // field 33 is precipitation depth
            double a = double.Parse(h[6], Inv), o = double.Parse(h[7], Inv);
            // A distance is computed only when both site coordinates are known.
            double? km = lat is { } x && lon is { } y ? Haversine(x, y, a, o) : null;
            // Empty and "-" parts are dropped, so city "Perth", state "-", country "AUS" becomes
            // "Perth, AUS".
            string area = string.Join(", ", new[] { h[1], h[2], h[3] }.Where(s => s.Length > 0 && s != "-"));
            return new Station(f, area, h[4], a, o, rain, km);
        }
        catch { return null; }
    }

    /// <summary>
    /// Great-circle distance in km between two points given in degrees, on a sphere of radius 6371
    /// km; one degree of latitude apart gives about 111 km.
    /// </summary>
    private static double Haversine(double la1, double lo1, double la2, double lo2)
    {
        const double R = 6371;
        double dLa = (la2 - la1) * Math.PI / 180, dLo = (lo2 - lo1) * Math.PI / 180;
        double x = Math.Sin(dLa / 2) * Math.Sin(dLa / 2)
                 + Math.Cos(la1 * Math.PI / 180) * Math.Cos(la2 * Math.PI / 180)
                 * Math.Sin(dLo / 2) * Math.Sin(dLo / 2);
        // Math.Min keeps rounding error from pushing the value above 1, where Asin would return
        // NaN.
        return 2 * R * Math.Asin(Math.Min(1, Math.Sqrt(x)));
    }

    public static async Task<string?> ShowAsync(Window owner, double? lat = null, double? lon = null)
    {
        // The saved folder is used only if it still exists; a null folder makes the dialog ask for
        // one on opening.
        var prefs = UserPrefs.Load();
        string? folder = !string.IsNullOrEmpty(prefs.WeatherFolder) && Directory.Exists(prefs.WeatherFolder)
            ? prefs.WeatherFolder : null;

        var list = new ListBox { Height = 380 };
        var search = new TextBox { PlaceholderText = "Filter: place, state, zone (e.g. Melbourne, CZ06, WA)", Width = 420 };
        var folderText = new TextBlock { Foreground = Ui.Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                                          TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 520 };
        var change = new Button { Content = new TextBlock { Text = "Folder…" } };

        var csiro = LinkButton("Get CSIRO's Australian TMY set (free) ↗",
            WeatherFiles.Csiro);
        ToolTip.SetTip(csiro, "CSIRO Data Shop: 83 Australian typical-year EPW files in one zip. Unzip it, then choose that folder here with Folder…");
        var onebuilding = LinkButton("climate.onebuilding.org ↗", WeatherFiles.OneBuilding);

        var use = new Button { Content = new TextBlock { Text = "Use this weather file" },
                                Background = new SolidColorBrush(Color.Parse("#12324A")), Foreground = Brushes.White };
        var cancel = new Button { Content = new TextBlock { Text = "Cancel" } };
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Ui.Muted };
        // Replaced by each Scan and read by Apply.
        List<Station> all = new();

        var w = new Window { Title = "My weather files", Width = 900, SizeToContent = SizeToContent.Height,
                              WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Ui.Panel };

        // Rebuilds the shown list from all, keeping stations whose display text or source contains
        // the query, and selects the first so Use works without a click.
        void Apply()
        {
            string q = (search.Text ?? "").Trim();
            list.ItemsSource = all.Where(s => q.Length == 0 ||
                s.ToString().Contains(q, StringComparison.OrdinalIgnoreCase) ||
                s.Source.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            if (list.ItemCount > 0) list.SelectedIndex = 0;
        }

        async Task Scan()
        {
            folderText.Text = folder ?? "No folder chosen yet";
            // With no folder the list is emptied rather than left showing old entries.
            if (folder is null) { all = new(); Apply(); return; }
            List<string> files;
            // Subfolders are searched too; I/O or access errors, even midway through enumeration,
            // leave an empty list.
            try { files = Directory.EnumerateFiles(folder, "*.epw", SearchOption.AllDirectories).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { files = new(); }
            // Header reading runs off the UI thread; files Read rejects are filtered out.
            var loaded = await Task.Run(() => files.Select(f => Read(f, lat, lon)).OfType<Station>().ToList());
            // Without a site location every Km is null and counts as 0, so the order falls back to
            // place name alone.
            all = loaded.OrderBy(s => s.Km ?? 0).ThenBy(s => s.Place).ToList();
            note.Text = $"{all.Count} weather files in this folder" + (lat is not null ? ", nearest first" : "")
                + ". Files without rainfall (e.g. CSIRO NatHERS TMY) give no driving rain in the moisture check.";
            Apply();
        }

        change.Click += async (_, _) =>
        {
            var picked = await w.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            { Title = "Folder holding your weather files (EPW)" });
            // A cancelled picker or a folder with no local path leaves the current folder
            // unchanged.
            if (picked.FirstOrDefault()?.TryGetLocalPath() is not { } p) return;
            folder = p;
            // Prefs are loaded again here rather than reusing the copy from the start, so other
            // settings are saved as currently stored.
            var job = UserPrefs.Load();
            job.WeatherFolder = p;
            job.Save();
            await Scan();
        };
        search.TextChanged += (_, _) => Apply();

        // Stays null unless Use or a double-tap picks a station, so closing any other way returns
        // null.
        string? result = null;
        use.Click += (_, _) =>
        {
            if (list.SelectedItem is Station s) { result = s.File; w.Close(); }
        };
        list.DoubleTapped += (_, _) =>
        {
            if (list.SelectedItem is Station s) { result = s.File; w.Close(); }
        };
        cancel.Click += (_, _) => w.Close();

        w.Content = new StackPanel { Margin = new Thickness(18), Spacing = 8,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { change, folderText } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { csiro, onebuilding } },
                search, list, note,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, use } },
            } };
        w.Opened += async (_, _) =>
        {
            // Raising Click runs the folder handler, which scans only if a folder is actually
            // picked.
            if (folder is null) change.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));  // first look: offer the folder straight away
            else await Scan();
        };
        // ShowDialog completes only once the window closes, so result is final here.
        await w.ShowDialog(owner);
        return result;
    }

    internal static Button LinkButton(string text, string url)
    {
        var b = new Button { Content = new TextBlock { Text = text } };
        // Opens the address with the system's default handler; any failure is swallowed so the
        // dialog keeps working.
        b.Click += (_, _) => { try { System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
        return b;
    }
}
