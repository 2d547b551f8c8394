/*
 * Shows a modal form that collects a latitude, longitude and year, passes them with the target
 * folder to Core.Moisture.WeatherDownload.NasaPowerAsync, and returns that call's result, or null
 * if the window closes without a finished download. The Download handler validates the input and
 * disables itself while the request runs. Cancel cancels the shared token source and closes the
 * window, so a request still in flight ends quietly. Row and Num are the layout and parsing
 * helpers the form uses.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ThermReport.App;

/// <summary>
/// Ask NASA POWER for this place's weather (cited in the reports).
/// </summary>
public static class WeatherDownloadDialog
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static async Task<string?> ShowAsync(Window owner, string folder,
        double? lat = null, double? lon = null)
    {
        var lat_ = new TextBox { Width = 120, Text = lat?.ToString("0.####", Inv) ?? "", PlaceholderText = "e.g. -37.81" };
        var lon_ = new TextBox { Width = 120, Text = lon?.ToString("0.####", Inv) ?? "", PlaceholderText = "e.g. 144.96" };
        int lastYear = DateTime.Today.Year - 1;       // POWER is a year behind
        // Range(2001, lastYear - 2000) yields exactly 2001 through lastYear. Reverse puts lastYear
        // at index 0, so SelectedIndex = 0 defaults to the most recent year.
        var years = Enumerable.Range(2001, lastYear - 2000).Reverse()
            .Select(y => y.ToString(Inv)).ToList();
        var year = new ComboBox { ItemsSource = years, SelectedIndex = 0, Width = 120 };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        var get = new Button { Content = new TextBlock { Text = "Download" }, Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#12324A")), Foreground = Brushes.White };
        var cancel = new Button { Content = new TextBlock { Text = "Cancel" } };

        var w = new Window { Title = "Weather from NASA POWER", Width = 620, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Ui.Panel };
        w.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 10,
            Children =
            {
                new TextBlock { TextWrapping = TextWrapping.Wrap, Text =
                    "Hourly weather for any place in the world, one whole year, from NASA's POWER project " +
                    "(power.larc.nasa.gov; free, cited in the reports). It is a real year on a coarse grid " +
                    "(about 50 km), not a typical year: a local TMY can differ, and so can the fRsi limit it " +
                    "gives. Find the latitude and longitude by right-clicking the site in Google Maps (first " +
                    "number latitude, south negative)." },
                ThermReport.App.WeatherDownloadDialog.Row("Latitude", lat_, "decimal degrees"),
                ThermReport.App.WeatherDownloadDialog.Row("Longitude", lon_, "decimal degrees, east positive"),
                ThermReport.App.WeatherDownloadDialog.Row("Year", year, "a recent whole year"),
                status,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, get } }
            }
        };

        // Stays null unless the download completes; it is returned only after ShowDialog finishes.
        string? result = null;
        var cts = new System.Threading.CancellationTokenSource();
        // Cancelling the token aborts a running NasaPowerAsync call, which surfaces as the
        // OperationCanceledException swallowed below.
        cancel.Click += (_, _) => { cts.Cancel(); w.Close(); };
        get.Click += async (_, _) =>
        {
            // A field that is empty or won't parse makes Num return null, so the request never
            // starts with a missing coordinate.
            double? la = ThermReport.App.WeatherDownloadDialog.Num(lat_.Text), lo = ThermReport.App.WeatherDownloadDialog.Num(lon_.Text);
            if (la == null || lo == null) { status.Text = "Enter the latitude and longitude as decimal degrees."; return; }
            get.IsEnabled = false;
            status.Text = "Downloading from NASA POWER (about half a minute)…";
            // An OperationCanceledException is ignored, since the window is already closing. Any
            // other error leaves the window open, shows the message and re-enables Download for a
            // retry.
            try
            {
                string ua = "LANVITOR-Junction/" + typeof(WeatherDownloadDialog).Assembly.GetName().Version?.ToString(3)
                            + " (+https://software-vendor.example)";
                // Math.Max turns a SelectedIndex of -1 (nothing selected) into 0, the newest year.
                result = await Core.Moisture.WeatherDownload.NasaPowerAsync(la.Value, lo.Value,
                    int.Parse(years[Math.Max(0, year.SelectedIndex)], Inv), folder, ua, cts.Token);
                // Closing the window lets the awaited ShowDialog below complete, so the method
                // returns the freshly set result.
                w.Close();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { status.Text = "Couldn't download: " + ex.Message; get.IsEnabled = true; }
        };
        await w.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// The 120-wide label lines up every row's control in one column, and the muted note follows
    /// it.
    /// </summary>
    internal static StackPanel Row(string l, Control c, string note = "")
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new TextBlock { Text = l, Width = 120, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(c);
        row.Children.Add(new TextBlock { Text = note, Foreground = Ui.Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Commas become dots, so "-37,81" parses as -37.81 under the invariant culture. A null text is
    /// treated as empty and gives null.
    /// </summary>
    internal static double? Num(string? t) =>
        double.TryParse((t ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float, Inv, out var v) ? v : null;
}
