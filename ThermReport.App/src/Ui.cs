using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ThermReport.App;

/// <summary>
/// The app's colour scheme, with a light and a dark set. Changed fires
/// on a theme switch, so pages can repaint in place. The application's
/// theme variant and the drawing canvases read the same set.
/// </summary>
public static class Ui
{
    public static bool Dark { get; private set; }
    public static event Action? Changed;

    /// <summary>
    /// An environment value of exactly "dark" or "light" overrides the saved preference; any other
    /// value, or none, falls back to the saved theme. The choice is not saved back.
    /// </summary>
    public static void Init()
    {
        string? env = Environment.GetEnvironmentVariable("LANVITOR_JUNCTION_THEME");
        bool dark = env is "dark" or "light"
            ? env == "dark"
            : Core.Project.UserPrefs.Load().Theme == "dark";
        Set(dark, save: false);
    }

    /// <summary>
    /// Order matters: Dark is set before Changed fires so handlers read the new colours. With no
    /// current Application only the flag changes.
    /// </summary>
    public static void Set(bool dark, bool save = true)
    {
        Dark = dark;
        if (Application.Current is { } app)
            app.RequestedThemeVariant = dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light;
        if (save)
        {
            // Any failure to load or save the preference is swallowed, so a theme switch still
            // applies and Changed still fires.
            try
            {
                var prefs = Core.Project.UserPrefs.Load();
                prefs.Theme = dark ? "dark" : "light";
                prefs.Save();
            }
            catch { }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Each call builds a new brush from the current Dark flag, so a brush read before a theme
    /// switch keeps the old colour; pages repaint by reading again on Changed.
    /// </summary>
    static IBrush B(string light, string dark) =>
        new SolidColorBrush(Avalonia.Media.Color.Parse(Dark ? dark : light));

    public static Avalonia.Media.Color C(string light, string dark) =>
        Avalonia.Media.Color.Parse(Dark ? dark : light);

    // light, then dark
    public static IBrush Ink => B("#1D2530", "#E6E9ED");
    public static IBrush Muted => B("#6B7078", "#A0A8B2");
    public static IBrush Line => B("#E2E3E6", "#3A3F46");
    public static IBrush Panel => B("#F5F6F7", "#25292E");
    public static IBrush WarnBg => B("#FFF8E8", "#3A2F1A");
    public static IBrush WarnBorder => B("#E0B060", "#8A6A2A");
    public static IBrush SuggestText => B("#B26A00", "#F0A64A");

    // drawing surfaces
    public static IBrush CanvasBg => B("#FFFFFF", "#1E2227");
    public static Avalonia.Media.Color SourceLine => C("#55595F", "#C8CDD3");
    public static Avalonia.Media.Color DrawnLine => C("#12324A", "#7FB2E5");
    public static Avalonia.Media.Color GridMinor => C("#E3E7EC", "#2A3037");
    public static Avalonia.Media.Color GridMajor => C("#C9D0D9", "#3A424C");
    public static Avalonia.Media.Color GridAxis => C("#8FA0B5", "#5F6D7C");
    public static Avalonia.Media.Color RulerBg => C("#F6F7F9", "#262A30");
    public static Avalonia.Media.Color RulerLine => C("#969CA5", "#4E555D");
    public static Avalonia.Media.Color RulerInk => C("#5A6672", "#A0A8B2");

    /// <summary>Moves a dialog that stays open while its owner is worked on into the owner's top-right
    /// corner, so the middle of the owner (the drawing) can be clicked.</summary>
    public static void FitOwner(Window w, Window? owner)
    {
        if (owner is null) return;
        double scale = owner.RenderScaling;
        w.Position = new PixelPoint(owner.Position.X + (int)Math.Max(0, (owner.Bounds.Width - w.Bounds.Width - 16) * scale),
            owner.Position.Y + (int)(48 * scale));
    }

    /// <summary>Puts a control in a grid cell, for building a grid in one expression.</summary>
    public static T WithGridCell<T>(this T control, int column, int row) where T : Control
    {
        Grid.SetColumn(control, column);
        Grid.SetRow(control, row);
        return control;
    }

    /// <summary>Mould metric to threshold state.</summary>
    public static string MouldState(double m) =>
        m <= 1 ? "ok" : m <= 2 ? "yellow" : m <= 3 ? "orange" : "bad";

    /// <summary>State to (text, background, border), themed.</summary>
    public static (string fg, string bg, string bdr) State(string state) => (state, Dark) switch
    {
        ("ok", false) => ("#1A7F37", "#EAF6ED", "#B7DFC1"),
        ("ok", true) => ("#5CC27A", "#1E3326", "#2F5A3B"),
        ("warn", false) => ("#B35900", "#FFF4E5", "#F2CF9E"),
        ("warn", true) => ("#F0A64A", "#3A2A16", "#6B4A20"),
        ("yellow", false) => ("#7A6000", "#FFF8D6", "#EBD58A"),
        ("yellow", true) => ("#F2D35C", "#36301A", "#5E5226"),
        ("orange", false) => ("#B35900", "#FFEBD6", "#F2BE8A"),
        ("orange", true) => ("#F0A64A", "#3A2A16", "#6B4A20"),
        ("bad", false) => ("#B42318", "#FDECEC", "#F3B7B2"),
        ("bad", true) => ("#FF7A6E", "#3A1D1B", "#6B2F2A"),
        ("go", false) => ("#12324A", "#EEF2F6", "#9FB3C8"),
        ("go", true) => ("#9FC3E6", "#1E2A36", "#3A5470"),
        (_, false) => ("#6B7078", "#F5F6F7", "#E2E3E6"),
        _ => ("#8A929C", "#24282D", "#33383E")
    };
}
