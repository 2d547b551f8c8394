/*
 * Builds the main Avalonia window and wires every menu item and toolbar button to its handler. The
 * window has a menu and a button row, a left list of thermal-bridge groups beside a scrolling
 * editor, a hidden drawing host over that layout, and a toast banner on top. After the layout is
 * built, the launch arguments decide what happens once the window opens: a screenshot self-test, a
 * workbook, or a saved project. Loaded state lives in _project, _phpp and _current, which all
 * handlers share. When licensing is enforced, it is checked on Opened, every five minutes, and on
 * Closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Linq;
using ThermReport.Core.Moisture;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Starts as null! only to satisfy the nullable checker; the Project menu reads it with ?. for
    /// that reason, and RunShotsAsync relies on LoadPhppAsync having set it.
    /// </summary>
    private ReportProject _project = null!;
    private PhppProject? _phpp;
    /// <summary>
    /// Kept as a field so the PHPP menu can be shown later; it is hidden at construction.
    /// </summary>
    private MenuItem? _phppMenu;
    private LicenceWindow? _licenceWindow;

    /// <summary>
    /// A property, not a stored brush, so each read picks up the current theme; Ui.Changed
    /// reassigns the label's foreground through it.
    /// </summary>
    private static IBrush Muted => Ui.Muted;

    private readonly TextBlock _projectLabel = new() { VerticalAlignment = VerticalAlignment.Center, Foreground = Muted, Margin = new Thickness(12, 0) };
    private readonly ListBox _tbList = new();
    private List<TbGroup> _tbs = new();
    private List<string> _folders = new();
    private readonly TextBlock _leftHead = new() { Text = "Thermal bridges (PHPP Areas)", FontWeight = FontWeight.SemiBold, Margin = new Thickness(12, 6) };
    /// <summary>
    /// Hidden at start; only its click handler is attached here.
    /// </summary>
    private readonly Button _newDetailBtn = new() { Content = new TextBlock { Text = "+ New detail…" }, Margin = new Thickness(12, 6), IsVisible = false, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly StackPanel _editor = new() { Spacing = 8, Margin = new Thickness(16) };
    /// <summary>
    /// Bottom-centred and added last to the host grid, so it draws over both the split layout and
    /// the drawing host.
    /// </summary>
    private readonly Border _toast = new()
    {
        IsVisible = false, CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 8),
        Margin = new Thickness(16), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom
    };
    private readonly TextBlock _toastText = new() { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 700 };

    private DetailSetup? _current;
    private bool _loading;
    private readonly Dictionary<DetailDrawing, DrawingView> _views = new();
    private Control? _body;
    /// <summary>
    /// Shares the host grid cell with the split layout and stays hidden until a drawing is shown.
    /// </summary>
    private readonly DockPanel _drawHost = new() { IsVisible = false };
    /// <summary>
    /// When non-null, a drawing has taken over the window, and the Closing handler asks it before
    /// letting the window close.
    /// </summary>
    private DrawingView? _shownDrawing;
    private List<string> _previous = new();
    private CancellationTokenSource? _batchCts;
    private string _batchStatus = "";

    /// <summary>The main window with no command-line arguments (the self-test switches).</summary>
    public MainWindow() : this(Array.Empty<string>()) { }

    public MainWindow(string[] args)
    {
        // ToString(3) gives major.minor.build, e.g. 1.4.2; a missing version leaves the title
        // ending in a space.
        Title = "LANVITOR Junction " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        // Any failure to load the icon asset is swallowed so the window still opens.
        try { Icon = new Avalonia.Controls.WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://DorteDor/Assets/icon.png"))); } catch { }
        Width = 1280;
        Height = 820;
        _toast.Child = _toastText;

        var openPhpp = new Button { Content = "Open PHPP…" };
        openPhpp.Click += async (_, _) => await OpenPhppAsync();
        var chooseRoot = new Button { Content = "THERM folder…" };
        chooseRoot.Click += async (_, _) => await ChooseThermRootAsync();
        var copy = new Button { Content = "Copy ψ for PHPP" };
        copy.Click += async (_, _) => await CopyPsiAsync();
        var copyInstall = new Button { Content = "Copy install ψ" };
        copyInstall.Click += async (_, _) => await CopyFramePsiAsync();
        var weather = new Button { Content = "Weather file…" };
        weather.Click += async (_, _) => await ChooseWeatherAsync();
        var match = new Button { Content = "Match details" };
        match.Click += (_, _) =>
        {
            // Matching needs a loaded PHPP; the same guard is repeated in the Project menu.
            if (_phpp == null) { Toast("Open the PHPP first", true); return; }
            ShowMatch();
        };
        var send = new Button { Content = new TextBlock { Text = "Send to PHPP…" } };
        send.Click += (_, _) => ShowSendToPhpp();
        var importDetails = new Button { Content = new TextBlock { Text = "Import details…" } };
        importDetails.Click += async (_, _) => await ImportDetailsAsync();

        var drawing = new Button { Content = new TextBlock { Text = "Drawing (DXF)…" } };
        drawing.Click += (_, _) =>
        {
            // PhppSource and ProjectMoisture are lambdas, so the view reads the workbook and
            // moisture settings current when it asks, not those present at the click.
            var v = new DrawingView(null)
            {
                PhppSource = () => _phpp,
                ProjectMoisture = () => _project?.Moisture
            };
            v.SaveIntoProject = doc => SaveDrawingIntoProjectAsync(doc, v);
            ShowDrawingAsync(v, "Drawing");
        };

        // The label is chosen from the theme at construction; Ui.Changed flips it afterwards.
        var themeItem = M(Ui.Dark ? "Light interface" : "Dark interface", () =>
        {
            Ui.Set(!Ui.Dark, save: true);
            Toast(Ui.Dark ? "Dark interface on (remembered; reports stay light)" : "Light interface on (remembered)");
        });
        var menu = new Menu { Background = Ui.Panel };
        menu.Items.Add(SubMenu("_File",
            M("Open PHPP…", async () => await OpenPhppAsync()),
            M("New project without a PHPP…", () => ShowWizard(null)),
            M("Open project (.junct)…", async () => await OpenProjectAsync()),
            new Separator(),
            M("Import details from another project…", async () => await ImportDetailsAsync()),
            new Separator(),
            M("Exit", Close)));
        menu.Items.Add(SubMenu("_Project",
            M("Match details", () => { if (_phpp == null) { Toast("Open the PHPP first", true); return; } ShowMatch(); }),
            M("New detail…", async () => await NewDetailAsync()),
            M("Project settings (climate, fRsi, ground)…", () => { if (_project?.Own == null) { Toast("Project settings are for projects without a PHPP: a PHPP project takes them from the PHPP", true); return; } ShowWizard(_project); }),
            M("Link to a PHPP…", async () => await LinkToPhppAsync()),
            new Separator(),
            ThermAllItem(M("Solve all drawings in THERM (this PC)", async () => await SolveAllInThermAsync())),
            M("THERM folder…", async () => await ChooseThermRootAsync()),
            M("Weather file…", async () => await ChooseWeatherAsync()),
            M("Weather from my weather files…", async () => await LibraryWeatherAsync()),
            M("Weather from NASA POWER (anywhere)…", async () => await DownloadWeatherAsync()),
            M("Open climate.onebuilding.org (download a TMYx, then Weather file…)", () => OpenUrl(WeatherFiles.OneBuilding))));
        _phppMenu = SubMenu("P_HPP",
            M("Send to PHPP…", ShowSendToPhpp),
            new Separator(),
            M("Copy ψ for the PHPP (clipboard)", async () => await CopyPsiAsync()),
            M("Copy installation ψ (clipboard)", async () => await CopyFramePsiAsync()));
        _phppMenu.IsVisible = false;
        menu.Items.Add(_phppMenu);
        menu.Items.Add(SubMenu("_Drawing",
            M("New drawing", () => drawing.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)))));
        menu.Items.Add(SubMenu("_View", themeItem));
        menu.Items.Add(SubMenu("_Help",
            M("Licence…", ShowLicence)));
        Ui.Changed += () =>
        {
            themeItem.Header = Ui.Dark ? "Light interface" : "Dark interface";
            menu.Background = Ui.Panel;
            _projectLabel.Foreground = Muted;
        };
        // Replaces the label set when the button was created, so the toolbar shows "New drawing".
        drawing.Content = new TextBlock { Text = "New drawing" };
        var newProject = new Button { Content = new TextBlock { Text = "New project…" } };
        newProject.Click += (_, _) => ShowWizard(null);
        var barRow = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(12, 8, 12, 4), ItemSpacing = 8, LineSpacing = 6 };
        barRow.Children.AddRange(new Control[] { openPhpp, newProject, match, send, drawing, _projectLabel });
        var header = new StackPanel();
        header.Children.Add(menu);
        header.Children.Add(barRow);
        // Selection is cast with as, so a cleared selection or a non-TbItem passes null to
        // SelectTb.
        _tbList.SelectionChanged += (_, _) => SelectTb(_tbList.SelectedItem as TbItem);

        var leftPanel = new DockPanel { Width = 380 };
        DockPanel.SetDock(_leftHead, Dock.Top);
        leftPanel.Children.Add(_leftHead);
        _newDetailBtn.Click += async (_, _) => await NewDetailAsync();
        DockPanel.SetDock(_newDetailBtn, Dock.Bottom);
        leftPanel.Children.Add(_newDetailBtn);
        leftPanel.Children.Add(_tbList);
        var scroll = new ScrollViewer { Content = _editor };

        var split = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(leftPanel, Dock.Left);
        var divider = new Border { Width = 1, Background = Ui.Line };
        Ui.Changed += () => divider.Background = Ui.Line;
        // DockPanel fills the remaining space with its last child, so the order matters: header on
        // top, list then divider on the left, and the editor scroll fills the rest.
        split.Children.AddRange(new Control[] { header, leftPanel, divider, scroll });
        DockPanel.SetDock(divider, Dock.Left);

        // One window, not two: the drawing takes over this one while open.
        bool closeOk = false;
        // Cancel must be set before the first await, because the event returns to the closer at
        // that point; after CanLeaveAsync agrees, closeOk lets the second Close pass straight
        // through.
        Closing += async (_, e) =>
        {
            if (closeOk || _shownDrawing == null) return;
            e.Cancel = true;
            if (await _shownDrawing.CanLeaveAsync()) { closeOk = true; Close(); }
        };
        // All three children sit in the same single cell; later children draw on top of earlier
        // ones.
        var host = new Grid();
        host.Children.Add(split);
        host.Children.Add(_drawHost);
        host.Children.Add(_toast);
        _body = split;
        Content = host;
        ShowStart();

        // Licence check on every start (never blocks startup) and one every
        // 5 minutes while running; the roaming seat is freed on a clean exit.
        if (Core.Licensing.Licence.Enforced)
        {
            Opened += async (_, _) =>
            {
                if (Core.Licensing.Licence.CheckDue()) await Core.Licensing.Licence.Check();
                if (!Core.Licensing.Licence.Status().Ok) ShowLicence();
            };
            // Returning true keeps the timer repeating. A roaming seat is checked every tick;
            // otherwise only when a check is due.
            Avalonia.Threading.DispatcherTimer.Run(() =>
            {
                if (Core.Licensing.Licence.Status().Roaming || Core.Licensing.Licence.CheckDue())
                    Core.Licensing.Licence.Check();
                return true;
            }, TimeSpan.FromMinutes(5));
            Closing += (_, _) =>
            {
                // The release waits at most three seconds so closing cannot hang, and any error is
                // ignored.
                if (Core.Licensing.Licence.Status().Roaming)
                    try { Core.Licensing.Licence.Release(false).Wait(TimeSpan.FromSeconds(3)); } catch { }
            };
        }

        // A PHPP or a saved project passed at launch (double-clicked, or "open
        // with") opens straight away.
        var phppArg = args.FirstOrDefault(a =>
            (a.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase)) && File.Exists(a));
        // The first workbook argument that exists wins; extension matching ignores case.
        if (phppArg != null) phppArg = Path.GetFullPath(phppArg);        // a name relative to the working folder
        if (phppArg == null)
        {
            // A saved project is considered only when no workbook was passed.
            var junct = args.FirstOrDefault(a => a.EndsWith(".junct", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
            if (junct != null)
            {
                junct = Path.GetFullPath(junct);
                // A project without a PHPP.
                ReportProject? own = null;
                // If OpenOwn throws, the file is treated as a PHPP project's companion rather than
                // a project without a PHPP.
                try { own = ReportProject.OpenOwn(junct); } catch { }
                if (own != null)
                {
                    // Returning here skips both the self-test check and the workbook load below.
                    Opened += async (_, _) => await LoadOwnAsync(junct);
                    return;
                }
                // A PHPP project's companion carries no sheet: the sibling PHPP (same name) and the recorded path.
                var baseName = Path.Combine(Path.GetDirectoryName(junct)!, Path.GetFileNameWithoutExtension(junct));
                // For example, House.junct looks for House.xlsx, then House.xlsm, in its own
                // folder.
                phppArg = new[] { baseName + ".xlsx", baseName + ".xlsm" }.FirstOrDefault(File.Exists);
                if (phppArg == null)
                    try { var recorded = ReportProject.Read(junct).PhppFile; if (File.Exists(recorded)) phppArg = recorded; } catch { }
                if (phppArg == null)
                    Opened += (_, _) => Toast($"Couldn't find the PHPP for {Path.GetFileName(junct)}: it should sit beside it with the same name. Open it with Open PHPP…", true);
            }
        }
        // Self-test arguments: workbook, THERM root, output folder, then optional detail names and
        // weather file. The self-test takes precedence over any workbook found above.
        if (args != null && args.Length >= 4 && args[0] == "--shots")
        {
            var shPhpp = args[1]; var shRoot = args[2]; var shOut = args[3];
            Opened += async (_, _) =>
            {
                // Any error is written into the output folder, and the window closes either way.
                try { await RunShotsAsync(shPhpp, shRoot, shOut, args.Length > 4 ? args[4] : null, args.Length > 5 ? args[5] : null); }
                catch (Exception ex) { File.WriteAllText(Path.Combine(shOut, "shots-error.txt"), ex.ToString()); }
                Close();
            };
        }
        else if (phppArg != null)
            Opened += async (_, _) => await LoadPhppAsync(phppArg);
    }

    /// <summary>
    /// Builds a menu item that runs the given action on click.
    /// </summary>
    private MenuItem M(string header, Action click)
    {
        var m = new MenuItem { Header = header };
        m.Click += (_, _) => click();
        return m;
    }

    /// <summary>
    /// Loads the workbook, overrides its THERM root and weather, then saves screenshots of the
    /// opened, selected and generated states in that order.
    /// </summary>
    private async Task RunShotsAsync(string phpp, string thermRoot, string outDir, string? tbName, string? weather = null)
    {
        Directory.CreateDirectory(outDir);
        await LoadPhppAsync(phpp);
        _project.ThermRoot = thermRoot;
        if (weather != null) _project.Moisture.WeatherFile = weather;
        // Re-reads the folder list for the new root before the label update and first screenshot.
        _folders = ReportProject.Folders(thermRoot);
        UpdateLabel();
        await Shot(outDir, "1-opened.png");
        // Snapshot of the list items; items[0] below needs at least one.
        var items = (_tbList.ItemsSource as IEnumerable<TbItem>)!.ToList();
        // Several detail names, separated by '|', to pre-build more than one setup.
        foreach (var name in (tbName ?? "").Split('|'))
        {
            // An empty name matches nothing and falls back to the first item; the delay gives the
            // selection handler time to build the editor.
            _tbList.SelectedItem = items.FirstOrDefault(i => name.Length > 0 && i.Tb.Name.Contains(name, StringComparison.OrdinalIgnoreCase)) ?? items[0];
            await Task.Delay(300);
        }
        await Shot(outDir, "2-detail.png");
        // Generation runs only when the selected detail has at least one side.
        if (_current is { } s && s.Detail.Sides.Count > 0)
        {
            await GenerateAsync(s, false);
            await Shot(outDir, "3-generated.png");
        }
    }

    private async Task Shot(string dir, string name)
    {
        // Waiting at Background priority lets pending layout and render work finish before
        // capture.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        await Task.Delay(200);
        // Bounds are in device-independent units, truncated to whole pixels.
        using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize((int)Bounds.Width, (int)Bounds.Height));
        bmp.Render(this);
        bmp.Save(Path.Combine(dir, name));
    }

    private void Toast(string text, bool error = false)
    {
        _toastText.Text = text;
        // Error toasts are red and stay 8 seconds; others are dark blue and stay 4.
        _toast.Background = new SolidColorBrush(Color.Parse(error ? "#B3261E" : "#12324A"));
        _toast.IsVisible = true;
        // A later toast with different text keeps this timer from hiding it; a repeat of the same
        // text is hidden by the earlier timer.
        var stamp = text;
        DispatcherTimer.RunOnce(() => { if (_toastText.Text == stamp) _toast.IsVisible = false; },
            TimeSpan.FromSeconds(error ? 8 : 4));
    }

    private async Task OpenPhppAsync()
    {
        var f = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open the project PHPP",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("PHPP (Excel)") { Patterns = new[] { "*.xlsx", "*.xlsm" } } }
        });
        // A cancelled picker returns no file, and a non-local file gives no path; both do nothing.
        if (f.FirstOrDefault()?.TryGetLocalPath() is string path)
            await LoadPhppAsync(path);
    }
}
