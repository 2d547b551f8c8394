/*
 * Builds the main window's menu, divider and drawing button, and decides startup from command-line
 * arguments and environment variables: open a project JSON, load an .xlsx workbook, or run a
 * screenshot batch and quit. It also makes closing wait until an open drawing agrees to be left,
 * and checks the licence after the window is up. DrawingRows builds one group's drawing controls;
 * each change it makes is saved and the group's editor is rebuilt.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ThermReport.Core.Licensing;
using ThermReport.Core.Project;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    // One of THERM's two editing modes: PointCoord suits rectangles and part
    // alignment, Mouse suits polylines. Set before construction to open straight
    // into a drawing.
    static readonly bool StartInPointCoord =
        string.Equals(Environment.GetEnvironmentVariable("THERM_MODE"), "pointcoord",
            StringComparison.OrdinalIgnoreCase);

    public MainWindow()
    {
        Title = "LANVITOR Junction";
        Width = 1400; Height = 900;
        Background = Ui.Window;
        // Skip(1) drops the executable path. The first argument ending in .ThermReport.json, and
        // the first ending in .xlsx, are picked out, with "" when there is none.
        string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();
        string junct = args.FirstOrDefault(a => a.EndsWith(".ThermReport.json", StringComparison.OrdinalIgnoreCase)) ?? "";
        string phppArg = args.FirstOrDefault(a => a.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) ?? "";   // CLI: a PHPP to load on open
        var shPhpp = Environment.GetEnvironmentVariable("BPAJ_SHOT_PHPP");
        var shRoot = Environment.GetEnvironmentVariable("BPAJ_SHOT_ROOT");
        var shOut = Environment.GetEnvironmentVariable("BPAJ_SHOT_OUT");
        // Captured by the Closing handler so that the second Close, issued after the drawing
        // agrees, passes straight through.
        bool closeOk = false;

        static MenuItem Item(string header, Action act)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => act();
            return item;
        }

        Menu menu = BuildMenu();
        // The header names the theme the item would switch to, not the current one.
        MenuItem themeItem = new() { Header = Ui.Dark ? "Light interface" : "Dark interface" };
        menu.Items.Add(new MenuItem { Header = "Project", Items = {
            Item("New detail…", async () => await NewDetailAsync(null)),
            Item("Import details from PHPP…", async () => await ImportDetailsAsync(null)),
            Item("Copy PSI", async () => await CopyPsiAsync()),
            Item("Copy frame PSI", async () => await CopyFramePsiAsync()),
            Item("Weather…", async () => await ChooseWeatherAsync()),
            themeItem } });
        Border divider = new() { Height = 1, Background = Ui.Line };
        Button drawing = new() { Content = "Drawing" };
        Content = new StackPanel { Children = { menu, divider, drawing } };

        // Posted rather than raised at once, so the simulated click runs only after the
        // constructor has returned.
        if (StartInPointCoord)
            Dispatcher.UIThread.Post(() => drawing.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
        Ui.ThemeChanged += () =>
        {
            themeItem.Header = Ui.Dark ? "Light interface" : "Dark interface";
            menu.Background = Ui.Panel;
            _projectLabel.Foreground = Muted;
        };
        Ui.ThemeChanged += () => divider.Background = Ui.Line;

        // An open drawing may hold unsaved edits: ask it before the window goes.
        Closing += async (_, e) =>
        {
            if (closeOk || _shownDrawing is null) return;
            // Closing is cancelled before the await, because the handler cannot hold the close
            // open while it waits. Once the drawing agrees, closeOk lets the re-entered Close
            // return early.
            e.Cancel = true;
            if (await _shownDrawing.CanLeaveAsync())
            {
                closeOk = true;
                Close();
            }
        };

        if (junct != "")
        {
            Opened += async (_, _) => await LoadOwnAsync(junct);
            // Strips the project suffix and adds .xlsx, so "a/b.ThermReport.json" gives
            // "a/b.xlsx". The warning is shown only when no .xlsx argument was given either.
            string besidePhpp = junct[..^".ThermReport.json".Length] + ".xlsx";
            if (phppArg == "" && !File.Exists(besidePhpp))
                Opened += (_, _) => Toast("Couldn't find the PHPP for " + Path.GetFileName(junct) + ": it should sit beside it with the same name. Open it with Open PHPP…", true);
        }
        else if (shRoot is not null && shOut is not null)
        {
            // Screenshot mode runs only when no project file was passed and both folder variables
            // are set. Arguments 4 and 5 are optional. Any exception is written to shots-error.txt
            // in the output folder, and the window closes either way.
            Opened += async (_, _) =>
            {
                try { await RunShotsAsync(shPhpp!, shRoot, shOut, args.Length > 4 ? args[4] : null, args.Length > 5 ? args[5] : null); }
                catch (Exception ex) { File.WriteAllText(Path.Combine(shOut, "shots-error.txt"), ex.ToString()); }
                Close();
            };
        }
        // Independent of the branches above, so a project and a workbook given together are both
        // loaded on open.
        if (phppArg != "")
            Opened += async (_, _) => await LoadPhppAsync(phppArg);

        // The licence is checked in the background; an invalid one shows the licence screen.
        Dispatcher.UIThread.Post(async () =>
        {
            // A fresh check runs only when one is due; otherwise the stored status decides whether
            // the licence screen appears.
            if (Licence.CheckDue()) await Licence.Check();
            if (!Licence.Status().Ok) ShowLicence();
        });
    }

    /// <summary>One group's drawings: add a blank one, pick a DXF or a THERM model,
    /// open each or unlink it back into the project.</summary>
    Control DrawingRows(DetailSetup setup, TbGroup tb)
    {
        // A blank drawing passes a null path. The DXF and model pickers pass the chosen file's
        // local path, and nothing happens when the picker is cancelled or gives no local path.
        var add = new Button { Content = "New drawing" };
        add.Click += (_, _) => AddDetailDrawing(setup, tb, null);
        var dxf = new Button { Content = "From DXF…" };
        dxf.Click += async (_, _) =>
        {
            var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "DXF for " + tb.Name,
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("DXF drawing") { Patterns = ["*.dxf"] }]
            });
            string? path = picked.FirstOrDefault()?.TryGetLocalPath();
            if (path != null) AddDetailDrawing(setup, tb, path);
        };
        var thm = new Button { Content = "From THERM…" };
        thm.Click += async (_, _) =>
        {
            var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "THERM file for " + tb.Name,
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType("THERM 7 model") { Patterns = ["*.thm", "*.THM"] }]
            });
            string? path = picked.FirstOrDefault()?.TryGetLocalPath();
            if (path != null) AddDetailDrawing(setup, tb, path);
        };
        var rows = new StackPanel { Spacing = 4, Children = {
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { add, dxf, thm } } } };
        // Iterates a copy of the list, so the loop does not read the live list that Unlink edits.
        foreach (DetailDrawing dr in setup.Drawings.ToList())
        {
            var open = new Button { Content = dr.Name };
            open.Click += (_, _) => OpenDetailDrawing(setup, tb, dr, null);
            var unlink = new Button { Content = "Unlink" };
            unlink.Click += (_, _) =>
            {
                // Moves the drawing from this group to the project's unmatched drawings, saves,
                // then rebuilds the editor so these rows no longer show it.
                setup.Drawings.Remove(dr);
                _project!.Drawings.Add(dr);
                Save();
                Toast($"Unlinked {dr.Name} from {tb.Name}: it stays in the project, ready to match elsewhere (Match details)", false);
                BuildEditor(setup, tb);
            };
            rows.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { open, unlink } });
        }
        return rows;
    }
}
