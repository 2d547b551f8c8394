/*
 * Builds the drawing screen's whole interface and wires it to a DrawingCanvas. The fields create
 * the long-lived controls. The constructor assembles them into a menu bar, a toolbar, a tool
 * palette, a command line, a materials panel and a row of summary boxes, all nested in dock panels
 * around the canvas. Toggle buttons are the single source of each mode: their IsCheckedChanged
 * handlers copy the state to the canvas and refresh the status line, and menu entries only flip
 * the toggles. The constructor also subscribes to the canvas's events, to key input at the host
 * level and to theme changes, attaching and detaching them with the view.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThermReport.Core.Drawing;

namespace ThermReport.App;

/// <summary>The LANVITOR's drawing tool: import a DXF, draw boundary lines, paint regions with
/// materials, pick boundary conditions (boundary mode), solve with THERM, isotherms and the
/// safety metrics — the junction app's whole job.</summary>
public sealed partial class DrawingView : UserControl
{
    /// <summary>
    /// The drawing surface. Every mode toggle, menu entry and palette button below ends up setting
    /// a property or calling a method on it, and its events (clicks, picks, cursor moves) come back
    /// into this view.
    /// </summary>
    readonly DrawingCanvas _canvas = new();
    /// <summary>
    /// Status line at the bottom. It fills the command-line row's space left of the snap toggles
    /// and the coordinate readout.
    /// </summary>
    readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Muted };
    /// <summary>
    /// Materials list in the side panel. The paint bucket needs a selection here, so turning the
    /// bucket on selects row 0 if nothing is selected.
    /// </summary>
    readonly ListBox _materials = new() { SelectionMode = SelectionMode.Single };
    /// <summary>
    /// Bucket, Boundaries and Membranes are mutually exclusive modes: switching one on switches the
    /// other two off in the constructor's handlers.
    /// </summary>
    readonly ToggleButton _bucket = new() { Content = new TextBlock { Text = "Paint bucket" } };
    readonly ToggleButton _bounds = new() { Content = new TextBlock { Text = "Boundaries" } };
    readonly ToggleButton _membranes = new() { Content = new TextBlock { Text = "Membranes" } };
    /// <summary>
    /// Membrane choices: one row per library membrane, then a final "No membrane (remove)" entry,
    /// so the last index means removal.
    /// </summary>
    readonly ComboBox _memPick = new() { MinWidth = 180, MaxWidth = 230 };
    /// <summary>
    /// Starts disabled; nothing in this constructor enables it.
    /// </summary>
    readonly ToggleButton _temps = new() { Content = new TextBlock { Text = "Temperatures" }, IsEnabled = false };
    readonly ComboBox _bcPick = new() { MinWidth = 200, MaxWidth = 230 };
    readonly TextBlock _results = new()
        { Margin = new Thickness(12, 8), FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Message overlay. It shares the root grid cell with the page and is added after it, so it
    /// draws on top, centred at the bottom, hidden until shown.
    /// </summary>
    readonly Border _toast = new() { IsVisible = false,
        CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 8), Margin = new Thickness(16),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
    readonly TextBlock _toastText = new() { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 700 };

    /// <summary>The command box's tips while no command runs.</summary>
    const string DefaultTips = "Command: L line · REC rectangle · C circle · A arc · CL construction · E erase · U undo · then click or type x,y  @dx,dy  @length<angle  or a length";
    /// <summary>
    /// Command input. Its watermark shows DefaultTips while no command runs and the current prompt
    /// otherwise, kept in step by the prompt's PropertyChanged handler.
    /// </summary>
    readonly TextBox _cmd = new()
    {
        Watermark = DefaultTips,
        MinWidth = 200,
    };
    /// <summary>
    /// Current command prompt, docked left of the command box. Long prompts are cut with an
    /// ellipsis at 560 px.
    /// </summary>
    readonly TextBlock _prompt = new()
    {
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0),
        FontWeight = FontWeight.SemiBold, MaxWidth = 560, TextTrimming = TextTrimming.CharacterEllipsis,
    };
    /// <summary>
    /// Cursor position readout, filled from the canvas's CursorMoved event.
    /// </summary>
    readonly TextBlock _coords = new()
    {
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0),
        Foreground = Ui.Muted,
    };
    readonly ToggleButton _ortho = new() { Content = new TextBlock { Text = "Ortho F8" } };

    /// <summary>
    /// Undo and redo history. Each entry pairs a kind string with a Before string.
    /// </summary>
    readonly Stack<(string Kind, string Before)> _undo = new();
    readonly Stack<(string Kind, string Before)> _redo = new();
    /// <summary>
    /// Shared by the Draw menu's fill entry, which toggles this box and rewrites its own header to
    /// show the tick.
    /// </summary>
    readonly CheckBox _fillNew = new()
        { Content = new TextBlock { Text = "Fill new shapes with the selected material" }, IsChecked = true };
    /// <summary>Draw-command progress.</summary>
    string _stage = "";
    double _chamD1 = 10, _chamD2 = 10;          // chamfer distances
    readonly ToggleButton _osnap = new() { Content = new TextBlock { Text = "Snap F3" }, IsChecked = true };
    readonly ToggleButton _grid = new() { Content = new TextBlock { Text = "Grid F7" }, IsChecked = true };
    readonly ToggleButton _constr = new()
    {
        Content = new TextBlock { Text = "CON", FontSize = 12 }, Width = 46,
        HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(2, 4),
    };
    readonly ToggleButton _rulers = new() { Content = new TextBlock { Text = "Rulers" }, IsChecked = true };
    readonly ToggleButton _gridSnap = new() { Content = new TextBlock { Text = "Grid snap F9" } };
    /// <summary>
    /// Row of summary boxes above the canvas. It also holds the moisture tick box and the report
    /// button.
    /// </summary>
    readonly WrapPanel _summary = new()
        { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 2) };
    // the summary boxes' (border, heading, value)
    readonly List<(Border Border, TextBlock Head, TextBlock Val)> _boxes = [];
    readonly Button _reportBtn = new()
        { Content = new TextBlock { Text = "Report (PDF)…", FontWeight = FontWeight.SemiBold },
          IsEnabled = false, VerticalAlignment = VerticalAlignment.Top,
          Margin = new Thickness(0, 0, 0, 6) };
    readonly CheckBox _moistTick = new()
    {
        Content = new TextBlock { Text = "Moisture study", FontWeight = FontWeight.SemiBold },
        VerticalAlignment = VerticalAlignment.Center,
    };
    readonly ToggleButton _mould = new()
        { Content = new TextBlock { Text = "Mould map" }, IsEnabled = false };
    /// <summary>
    /// Set in the constructor to re-apply the theme-dependent menu background and the theme item's
    /// label. It runs on every theme change while the view is attached.
    /// </summary>
    Action? _restyle;
    readonly List<(EventHandler<KeyEventArgs> Handler, bool BubblePhase)> _keys = [];
    /// <summary>
    /// Only gets entries when the key-logging handler is registered at the end of the constructor.
    /// </summary>
    public readonly List<string> KeyLog = [];
    readonly Dictionary<string, int> _stepsCache = new();
    string _measureFor = "";

    /// <param name="dxf">Import this DXF straight away.</param>
    public DrawingView(string? dxf = null)
    {
        // Makes a text button that runs the action on click; used for the toolbar's plain buttons.
        Button B(string text, Action click)
        {
            var b = new Button { Content = new TextBlock { Text = text } };
            b.Click += (_, _) => click();
            return b;
        }
        Separator Sep() => new();
        // A thin vertical rule used as a toolbar divider. The toolbar loop keeps its own margin
        // because it is a Border.
        Control Gap() => new Border { Width = 1, Height = 24, Background = Ui.Line,
                                          Margin = new Thickness(4, 0, 12, 6),
                                          VerticalAlignment = VerticalAlignment.Center };
        TextBlock PHead(string text) => new TextBlock { Text = text, FontSize = 10, Foreground = Ui.Muted,
                                          HorizontalAlignment = HorizontalAlignment.Center,
                                          Margin = new Thickness(0, 4, 0, 0) };
        // Palette button showing only the short key, e.g. "REC". The tooltip gives the full name,
        // and a click starts the same command string the Draw and Modify menus use.
        Control PaletteTool((string Name, string Key, string Cmd) tool)
        {
            var button = new Button
            {
                Content = new TextBlock { Text = tool.Key, FontSize = 12 }, Width = 46,
                HorizontalContentAlignment = HorizontalAlignment.Center, Padding = new Thickness(2, 4),
            };
            button.Click += (_, _) => StartTool(tool.Cmd);
            ToolTip.SetTip(button, $"{tool.Name} ({tool.Key})");
            return button;
        }
        HostTitle = "LANVITOR Junction — drawing";
        _toast.Child = _toastText;
        // Toolbar import button. It opens a single-file picker and, only when the chosen file has
        // a local path, calls StartUntitled and then loads the DXF. A cancelled picker returns an
        // empty list and does nothing.
        var import = new Button { Content = new TextBlock { Text = "Import DXF…" } };
        import.Click += async (_, _) =>
        {
            // With no top level there is no storage provider to open a picker from.
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;
            var file = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Open a DXF drawing", AllowMultiple = false,
            });
            if (file.Count > 0 && file[0].TryGetLocalPath() is { } path)
            { StartUntitled(); await LoadAsync(path); }
        };
        var solveButton = new Button
        {
            Content = new TextBlock { Text = "Solve", FontWeight = FontWeight.SemiBold },
            Background = new SolidColorBrush(Color.Parse("#12324A")), Foreground = Brushes.White,
        };
        solveButton.Click += (_, _) => SolveAsync();
        // Each mode handler runs again when another handler unchecks it, so unchecking the other
        // two modes also clears their canvas flags and refreshes the status.
        _bucket.IsCheckedChanged += (_, _) =>
        {
            if (_bucket.IsChecked == true) { _bounds.IsChecked = false; _membranes.IsChecked = false; }  // always allow turning it back off
            // The bucket paints with the selected material, so a selection is forced here, e.g.
            // index 0 when the list had none.
            if (_bucket.IsChecked == true && _materials.SelectedIndex < 0)
                _materials.SelectedIndex = 0;
            _canvas.Bucket = _bucket.IsChecked == true;
            UpdateStatus();
        };
        _bounds.IsCheckedChanged += (_, _) =>
        {
            if (_bounds.IsChecked == true) { _bucket.IsChecked = false; _membranes.IsChecked = false; }
            _canvas.BoundaryMode = _bounds.IsChecked == true;
            UpdateStatus();
        };
        _membranes.IsCheckedChanged += (_, _) =>
        {
            if (_membranes.IsChecked == true) { _bucket.IsChecked = false; _bounds.IsChecked = false; }
            _canvas.MembraneMode = _membranes.IsChecked == true;
            UpdateStatus();
        };
        // the library's membranes plus "none"
        foreach (var m in Membranes.All)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(new Border { Width = 14, Height = 4, Background =
                new SolidColorBrush(Color.Parse(m.Colour)), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = m.Name });
            _memPick.Items.Add(row);
        }
        _memPick.Items.Add(new TextBlock { Text = "No membrane (remove)" });
        // Preselects the first library membrane.
        _memPick.SelectedIndex = 0;
        ToolTip.SetTip(_memPick, "Membrane for the selected joints (Membranes mode): a vapour resistance in the 2D "
            + "moisture check; no effect on heat");
        // Temperatures and mould each have two handlers, run in subscription order: the first sets
        // the canvas flag and the second redraws. Turning mould on unchecks temperatures, which
        // runs the temperatures handlers in turn.
        _temps.IsCheckedChanged += (_, _) => _canvas.ShowTemps = _temps.IsChecked == true;
        _mould.IsCheckedChanged += (_, _) => _canvas.ShowMould = _mould.IsChecked == true;
        // The mould map is drawn over the materials, not over the temperatures: showing it takes
        // the temperatures off, and either switch redraws the canvas.
        _mould.IsCheckedChanged += (_, _) => { if (_mould.IsChecked == true) _temps.IsChecked = false; _canvas.InvalidateVisual(); };
        _temps.IsCheckedChanged += (_, _) => _canvas.InvalidateVisual();
        FillBcPick();
        // Preselects the second entry that FillBcPick added.
        _bcPick.SelectedIndex = 1;
        _ortho.IsCheckedChanged += (_, _) => _canvas.Ortho = _ortho.IsChecked == true;
        _osnap.IsCheckedChanged += (_, _) => _canvas.Osnap = _osnap.IsChecked == true;
        ToolTip.SetTip(_constr, "Construction mode (CON): lines, rectangles, circles, arcs and "
            + "offsets drawn now are set-out geometry — dashed blue, they snap and edit like any "
            + "line but never become part of the section");
        // Construction mode is separate from the three exclusive modes: it only sets the canvas
        // flag and refreshes the status.
        _constr.IsCheckedChanged += (_, _) =>
        {
            _canvas.ConstructionMode = _constr.IsChecked == true;
            UpdateStatus();
        };
        _rulers.IsCheckedChanged += (_, _) => _canvas.ShowRulers = _rulers.IsChecked == true;
        _grid.IsCheckedChanged += (_, _) => _canvas.ShowGrid = _grid.IsChecked == true;
        _gridSnap.IsCheckedChanged += (_, _) => _canvas.GridSnap = _gridSnap.IsChecked == true;
        // Name, palette key and command string for each draw tool. One array feeds both the Draw
        // menu and the palette, so the two stay identical.
        var drawTools = new (string Name, string Key, string Cmd)[]
        {
            ("Line / polyline", "L", "line"),
            ("Rectangle", "REC", "rect"),
            ("Circle", "C", "circle"),
            ("Arc, 3 points", "A", "arc"),
            ("Construction line (guides: parallel, through points, angles)", "CL", "tape"),
            ("Offset", "O", "offset"),
        };
        // Modify tools, shared the same way by the Modify menu and the palette.
        var modifyTools = new (string Name, string Key, string Cmd)[]
        {
            ("Trim", "TR", "trim"), ("Extend", "EX", "extend"), ("Fillet", "F", "fillet"),
            ("Chamfer", "CHA", "chamfer"), ("Move", "M", "move"), ("Copy", "CO", "copy"),
            ("Rotate", "RO", "rotate"), ("Mirror", "MI", "mirror"), ("Scale", "SC", "scale"),
            ("Stretch", "S", "stretch"), ("Array", "AR", "array"), ("Erase", "E", "erase"),
        };
        // the Draw menu's switch for filling new shapes
        var fillItem = new MenuItem();
        // Header gets a "✓ " prefix while new shapes are filled. It is called once now and after
        // each toggle.
        void SyncFillItem() => fillItem.Header = (_fillNew.IsChecked == true ? "✓ " : "")
            + "Fill new shapes with the selected material";
        SyncFillItem();
        fillItem.Click += (_, _) =>
        {
            // Null or false becomes true, true becomes false.
            _fillNew.IsChecked = _fillNew.IsChecked != true;
            SyncFillItem();
        };
        var menu = new Menu { Background = Ui.Panel };
        // Menu entries mostly call the async file actions without awaiting them, so the handlers
        // return at once.
        menu.Items.Add(SubMenu("_File",
        [
            MenuEntry("New drawing", () => NewDrawingAsync()),
            MenuEntry("Open drawing…", () => OpenDrawingAsync()),
            MenuEntry("Import DXF…", () => ImportAsync()),
            MenuEntry("Import PDF or picture…", () => ImportPdfAsync()),
            MenuEntry("Import THERM file…", () => ImportThmAsync()),
            Sep(),
            MenuEntry("Save (Ctrl+S)", () => SaveAsync()),
            MenuEntry("Save as…", () => SaveAsync(true)),
            Sep(),
            MenuEntry("Report (PDF)…", () => ReportAsync()),
            MenuEntry("Export for THERM (DXF R12)…", () => ExportThermAsync()),
            Sep(),
            MenuEntry("THERM package (ZIP)…", () => ExportPackageAsync(false)),
            MenuEntry("Email THERM package to LANVITOR…", () => ExportPackageAsync(true)),
            MenuEntry("Open THERM results (ZIP)…", () => OpenThermResultsAsync()),
            MenuEntry("Process a THERM package (Windows with THERM 7.8)…", () => ProcessPackageAsync()),
            Sep(),
            MenuEntry("Close", () => CloseRequested?.Invoke()),
        ]));
        menu.Items.Add(SubMenu("_Edit",
        [
            MenuEntry("Undo (U, Ctrl+Z)", Undo),
            MenuEntry("Redo (Ctrl+Y, Ctrl+Shift+Z)", Redo),
            Sep(),
            MenuEntry("Copy (Ctrl+C)", CopySelection),
            MenuEntry("Paste (Ctrl+V)", StartPaste),
            Sep(),
            MenuEntry("Select undefined regions", SelectUndefined),
            MenuEntry("Select whole part (DXF block)", SelectWholePart),
            Sep(),
            MenuEntry("Delete selected lines and regions (Delete)", DeleteSelected),
            MenuEntry("Restore selected regions", RestoreSelected),
            Sep(),
            MenuEntry("Clear construction (all guides and construction lines)", ClearConstruction),
        ]));
        // Draw menu: every draw tool, then a separator, the ground model dialog, the gravity
        // submenu, another separator and the fill switch.
        menu.Items.Add(SubMenu("_Draw", drawTools
            .Select(t => (Control)MenuEntry($"{t.Name} ({t.Key})", () => StartTool(t.Cmd)))
            .Append(Sep())
            .Append(MenuEntry("Ground model (B′, wall, top outer corner)…", ShowGroundDialog))
            .Append(SubMenu("Gravity (which way is down)",
            [
                MenuEntry("Down the page (a section drawn upright)", () => SetGravity("down")),
                MenuEntry("Up the page", () => SetGravity("up")),
                MenuEntry("To the left", () => SetGravity("left")),
                MenuEntry("To the right", () => SetGravity("right")),
                MenuEntry("Into the page (a plan section, e.g. a window jamb)", () => SetGravity("into")),
            ]))
            .Append(Sep())
            .Append(fillItem)
            .ToArray()));
        menu.Items.Add(SubMenu("_Modify", modifyTools
            .Select(t => (Control)MenuEntry($"{t.Name} ({t.Key})", () => StartTool(t.Cmd)))
            .ToArray()));
        menu.Items.Add(SubMenu("_Materials",
        [
            MenuEntry("Materials from hatches…", () => ShowHatchMaterials()),
            MenuEntry("Paint bucket on/off", () => _bucket.IsChecked = _bucket.IsChecked != true),
            MenuEntry("Paint selected regions", PaintSelected),
            MenuEntry("Select undefined regions", SelectUndefined),
        ]));
        menu.Items.Add(SubMenu("_Boundaries",
        [
            MenuEntry("Boundaries mode on/off", () => _bounds.IsChecked = _bounds.IsChecked != true),
            MenuEntry("Set selected boundaries", SetBoundaries),
            Sep(),
            MenuEntry("Membranes mode on/off", () => _membranes.IsChecked = _membranes.IsChecked != true),
            MenuEntry("Set membrane on selected joints", SetMembranes),
        ]));
        menu.Items.Add(SubMenu("_Analyse",
        [
            MenuEntry("Solve", () => SolveAsync()),
            MenuEntry("Temperatures on/off", () => _temps.IsChecked = _temps.IsChecked != true),
            MenuEntry("Isotherms on/off", () => _canvas.ShowIsotherms = !_canvas.ShowIsotherms),
            MenuEntry("1D elements (for ψ)…", Show1DDialog),
            MenuEntry("How it's calculated…", () => ShowExplanation()),
            Sep(),
            MenuEntry("Moisture (2D, whole junction)…", ShowMoistureDialog),
            MenuEntry("Stop the moisture run", () => _moistCts?.Cancel()),
            MenuEntry("Moisture results…", ShowMoistureResults),
            MenuEntry("Suggest a cavity (by façade, from the wind)…", () => SuggestCavityAsync()),
            MenuEntry("Mould map on/off", () => _mould.IsChecked = _mould.IsChecked != true),
            Sep(),
            MenuEntry("Report (PDF)…", () => ReportAsync()),
        ]));
        menu.Items.Add(SubMenu("_View",
        [
            MenuEntry("Zoom to fit", () => _canvas.Fit()),
            Sep(),
            MenuEntry("Grid on/off (F7)", () => _grid.IsChecked = _grid.IsChecked != true),
            MenuEntry("Grid snap on/off (F9)", () => _gridSnap.IsChecked = _gridSnap.IsChecked != true),
            MenuEntry("Rulers on/off", () => _rulers.IsChecked = _rulers.IsChecked != true),
            MenuEntry("Crosshair: always / only while drawing", () =>
            {
                // Flips the canvas crosshair setting and stores the same value in the user
                // preferences before saving them.
                var prefs = UserPrefs();
                prefs.CrosshairAlways = _canvas.CrosshairAlways = !_canvas.CrosshairAlways;
                prefs.Save();
            }),
            MenuEntry("PDF underlay on/off", () => _canvas.ShowUnderlay = !_canvas.ShowUnderlay),
            Sep(),
            MenuEntry("Ortho on/off (F8)", () => _ortho.IsChecked = _ortho.IsChecked != true),
            MenuEntry("Object snap on/off (F3)", () => _osnap.IsChecked = _osnap.IsChecked != true),
        ]));
        // The theme entry goes into the last menu added so far, which is View, because Help is
        // added only after it.
        var themeItem = MenuEntry(Ui.Dark ? "Light interface" : "Dark interface", () => Ui.Set(!Ui.Dark));
        ((MenuItem)menu.Items[^1]!).Items.Add(new Separator());
        ((MenuItem)menu.Items[^1]!).Items.Add(themeItem);
        menu.Items.Add(SubMenu("_Help", [MenuEntry("Commands and keys…", ShowHelp)]));
        // Captures the menu and theme item so a theme change can restyle them without rebuilding
        // the menu.
        _restyle = () =>
        {
            menu.Background = Ui.Panel;
            themeItem.Header = Ui.Dark ? "Light interface" : "Dark interface";
        };
        var oneDLine = B("1D line", () => StartTool("line1d"));
        ToolTip.SetTip(oneDLine, "Draw a 1D element as a dimension line (1D): click its two ends, then pick the "
            + "PHPP assembly, one from your library, or Custom");
        var bar = new WrapPanel { Orientation = Orientation.Horizontal,
                                          Margin = new Thickness(10, 8, 10, 2) };
        // Toolbar order: import, fit, then the bucket, boundary and membrane groups each followed
        // by their picker and Set button, then solving and 1D elements.
        foreach (var control in new Control[] { import, B("Zoom to fit", () => _canvas.Fit()), Gap(),
                     _bucket, Gap(), _bounds, _bcPick, B("Set", SetBoundaries), Gap(),
                     _membranes, _memPick, B("Set", SetMembranes), Gap(), solveButton, oneDLine,
                     B("1D elements…", Show1DDialog), _temps, _mould })
        {
            // Gap borders keep their own margins; every other control gets the same right and
            // bottom spacing.
            if (control is not Border) control.Margin = new Thickness(0, 0, 6, 6);
            bar.Children.Add(control);
        }
        ToolTip.SetTip(_bcPick, "Condition for the selected outside faces (Boundaries mode)");
        // Vertical palette: a "Draw" heading and its tools, a "Modify" heading and its tools, then
        // an undo button. It sits in a scroll viewer so it still fits in short windows.
        var palette = new StackPanel { Spacing = 3, Margin = new Thickness(6, 6, 4, 6) };
        palette.Children.Add(PHead("Draw"));
        foreach (var tool in drawTools)
            palette.Children.Add(PaletteTool(tool));
        palette.Children.Add(PHead("Modify"));
        foreach (var tool in modifyTools)
            palette.Children.Add(PaletteTool(tool));
        var undoBtn = new Button { Content = new TextBlock { Text = "U", FontSize = 12 },
                                          Width = 46,
                                          HorizontalContentAlignment = HorizontalAlignment.Center,
                                          Padding = new Thickness(2, 4), Margin = new Thickness(0, 8, 0, 0) };
        undoBtn.Click += (_, _) => Undo();
        ToolTip.SetTip(undoBtn, "Undo (U, Ctrl+Z)");
        palette.Children.Add(undoBtn);
        var leftScroll = new ScrollViewer { Content = palette,
                                              VerticalScrollBarVisibility = Avalonia.Controls.Primitives
                                                  .ScrollBarVisibility.Auto };
        // the prompt and the input sit at the bottom, the command line
        var input = new DockPanel { Margin = new Thickness(8, 4, 8, 6) };
        DockPanel.SetDock(_prompt, Avalonia.Controls.Dock.Left);
        var coordRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
                                           VerticalAlignment = VerticalAlignment.Center };
        // The snap, ortho, grid, grid-snap and ruler toggles are shrunk and grouped to sit beside
        // the coordinate readout.
        foreach (var toggle in new[] { _osnap, _ortho, _grid, _gridSnap, _rulers })
        {
            toggle.FontSize = 11.5;
            toggle.Padding = new Thickness(7, 3);
            coordRow.Children.Add(toggle);
        }
        // The prompt is docked left, so the command box, as the last child, fills the rest of the
        // row.
        input.Children.AddRange([_prompt, _cmd]);
        var cmdLine = new DockPanel { Margin = new Thickness(14, 0, 8, 4) };
        _coords.MinWidth = 230;
        DockPanel.SetDock(_coords, Avalonia.Controls.Dock.Right);
        DockPanel.SetDock(coordRow, Avalonia.Controls.Dock.Right);
        _status.TextTrimming = TextTrimming.CharacterEllipsis;
        // Dock panels lay children out in order: coordinates go furthest right, the toggles just
        // left of them, and the status, added last, takes the remaining width.
        cmdLine.Children.AddRange([_coords, coordRow, _status]);
        _prompt.PropertyChanged += (_, e) =>
        {
            // An empty prompt, e.g. after Escape, restores DefaultTips as the watermark; otherwise
            // the watermark repeats the prompt.
            if (e.Property == TextBlock.TextProperty)
                _cmd.Watermark = string.IsNullOrEmpty(_prompt.Text) ? DefaultTips
                    : _prompt.Text;
        };
        _cmd.KeyDown += (_, e) =>
        {
            // Escape abandons the running command: it clears the prompt, the stage and the typed
            // text. Marking the key handled keeps normal bubble-phase handlers further up from
            // acting on it again.
            if (e.Key != Avalonia.Input.Key.Escape) return;
            _prompt.Text = "";
            _stage = "";
            _cmd.Clear();
            e.Handled = true;
        };
        FillMaterials();
        // Materials side panel, 330 px wide and docked to the left of the divider. Its header sits
        // on top, the results text at the bottom, and the list fills the middle.
        var right = new DockPanel { Width = 330 };
        var addMat = new Button { Content = new TextBlock { Text = "+ Material…", FontSize = 12 },
                                          Padding = new Thickness(6, 2) };
        addMat.Click += (_, _) => ShowMaterialDialog(null);
        var editMat = new Button { Content = new TextBlock { Text = "Edit…", FontSize = 12 },
                                          Padding = new Thickness(6, 2) };
        // Opens the material dialog on the currently chosen material; the "+ Material…" button
        // passes null instead.
        editMat.Click += (_, _) => ShowMaterialDialog(Chosen);
        var matHeader = new DockPanel { Margin = new Thickness(12, 6, 8, 6) };
        var matLabel = new TextBlock { Text = "Materials", FontWeight = FontWeight.SemiBold,
                                           VerticalAlignment = VerticalAlignment.Center };
        var fromTherm = new Button { Content = new TextBlock { Text = "From THERM…", FontSize = 12 },
                                          Padding = new Thickness(6, 2) };
        fromTherm.Click += (_, _) => ImportThermLibraryAsync();
        var fromPhpp = new Button { Content = new TextBlock { Text = "From PHPP…", FontSize = 12 },
                                          Padding = new Thickness(6, 2) };
        fromPhpp.Click += (_, _) => ImportPhppMaterials();
        var matButtons = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 4, LineSpacing = 4 };
        matButtons.Children.Add(addMat);
        matButtons.Children.Add(editMat);
        matButtons.Children.Add(fromTherm);
        matButtons.Children.Add(fromPhpp);
        DockPanel.SetDock(matButtons, Avalonia.Controls.Dock.Right);
        matHeader.Children.AddRange([matButtons, matLabel]);
        DockPanel.SetDock(matHeader, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(_results, Avalonia.Controls.Dock.Bottom);
        right.Children.AddRange([matHeader, _results, _materials]);

        // Outer layout: menu and toolbar on top, command-line status row at the bottom, then the
        // side panel and a 1 px divider on the left. The editor is added last, so it fills what
        // remains.
        var page = new DockPanel();
        DockPanel.SetDock(menu, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(bar, Avalonia.Controls.Dock.Top);
        _status.Margin = new Thickness(14, 0, 14, 4);
        _status.FontSize = 12;
        DockPanel.SetDock(cmdLine, Avalonia.Controls.Dock.Bottom);
        DockPanel.SetDock(right, Avalonia.Controls.Dock.Left);
        var divider = new Avalonia.Controls.Border { Width = 1, Background = Ui.Line };
        DockPanel.SetDock(divider, Avalonia.Controls.Dock.Left);
        DockPanel.SetDock(leftScroll, Avalonia.Controls.Dock.Left);
        // Editor column: command input at the bottom, summary row on top, palette on the left, and
        // the canvas filling the rest.
        var editor = new DockPanel();
        DockPanel.SetDock(input, Avalonia.Controls.Dock.Bottom);

        // the analysis column: the checks summarised always
        foreach (var head in new[] { "1 · Materials", "2 · Boundaries", "3 · Solve", "L2D / ψ",
                           "Surface (θsi,min / fRsi)", "4 · Moisture (2D)" })
        {
            var h = new TextBlock { Text = head, FontSize = 11, Foreground = Ui.Muted };
            var value = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
            var box = new Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 5), Margin = new Thickness(0, 0, 8, 6),
                MinWidth = 150, Child = new StackPanel { Spacing = 1, Children = { h, value } } };
            // the moisture box doubles as the run's on/off: its tick row sits on its edge
            if (head.StartsWith("4 · "))
                _summary.Children.Add(new Border { CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(1), BorderBrush = Ui.Line,
                    Padding = new Thickness(10, 5), Margin = new Thickness(0, 0, 8, 6),
                    Child = _moistTick });
            _boxes.Add((box, h, value));
            _summary.Children.Add(box);
        }
        ToolTip.SetTip(_moistTick, "Run a heat-and-moisture (mould) study on this detail. "
            + "Most junctions don't need one; off by default.");
        // Ticking or unticking the moisture study re-renders the summary boxes.
        _moistTick.IsCheckedChanged += (_, _) => RefreshInsightBoxes();
        _reportBtn.Click += (_, _) => ReportAsync();
        _summary.Children.Add(_reportBtn);
        // Index 3 is the "L2D / ψ" box, which opens the 1D elements dialog on click.
        _boxes[3].Border.Cursor = new Cursor(StandardCursorType.Hand);
        _boxes[3].Border.PointerPressed += (_, _) => Show1DDialog();
        ToolTip.SetTip(_boxes[3].Border, "Click: the 1D elements (U × length) taken off L2D for ψ");
        // Index 5 is the moisture box, which opens the moisture dialog on click.
        _boxes[5].Border.Cursor = new Cursor(StandardCursorType.Hand);
        _boxes[5].Border.PointerPressed += (_, _) => ShowMoistureDialog();
        ToolTip.SetTip(_boxes[5].Border, "Heat and moisture over years on the whole junction (click for settings or results)");
        DockPanel.SetDock(_summary, Avalonia.Controls.Dock.Top);
        editor.Children.AddRange([input, _summary, leftScroll, _canvas]);
        page.Children.AddRange([menu, bar, cmdLine, right, divider, editor]);
        // Root grid cell holding the page and the toast overlay on top of it.
        var root = new Grid();
        root.Children.Add(page);
        root.Children.Add(_toast);
        Content = root;
        // Copies the delegate into a local so the handlers below capture this action.
        var restyle = _restyle;
        // The theme handler is subscribed once now. On each attach it is first removed and then
        // added again, so at most one subscription exists, and the menu is restyled at once.
        // Detaching removes it.
        if (restyle != null)
        {
            void OnThemeChanged() => restyle();
            Ui.Changed += OnThemeChanged;
            AttachedToVisualTree += (_, _) =>
            {
                Ui.Changed -= OnThemeChanged;
                Ui.Changed += OnThemeChanged;
                restyle();
            };
            DetachedFromVisualTree += (_, _) => Ui.Changed -= OnThemeChanged;
        }
        _canvas.RegionClicked += OnRegionClicked;
        _canvas.SelectionChanged += UpdateStatus;
        _canvas.PointPicked += OnPointPicked;
        _canvas.FinishRequested += () => Finish();
        // A gravity picked on the canvas is applied to the view and the canvas. Membranes mode is
        // then turned off both through its toggle and directly on the canvas, and the status is
        // refreshed.
        _canvas.GravityPicked += (down) =>
        {
            SetGravity(down);
            _canvas.Gravity = down;
            _membranes.IsChecked = false;   // the gravity reading only acts in Membranes mode
            _canvas.MembraneMode = false;
            UpdateStatus();
        };
        _canvas.SegBox += OnSegBox;
        _canvas.GripMoved += MovePoint;
        // the coordinate readout
        _canvas.CursorMoved += (p) =>
            _coords.Text = p is { X: var x, Y: var y }
                ? $"{x.ToString("0.#", CultureInfo.InvariantCulture)}, {y.ToString("0.#", CultureInfo.InvariantCulture)}"
                : "";
        // Two host-level key handlers are registered through HostKey with false. The optional key
        // logger below is registered with true.
        HostKey((s, e) => OnHostKey(s, e), false);
        HostKey((s, e) => OnHostKeyBubble(s, e), false);
        // Key logging is only turned on when LANVITOR_KEYLOG is exactly "1". Alt is the only
        // modifier it records.
        if (Environment.GetEnvironmentVariable("LANVITOR_KEYLOG") == "1") HostKey(
            (_, e) => KeyLog.Add($"{e.Key}{(e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? "+Alt" : "")}"), true);
        // Every time the view opens, Membranes mode is switched off.
        OnOpen += (_, _) => _membranes.IsChecked = false;
        // With a DXF path, each open starts an untitled drawing and loads that file without
        // awaiting it. Without one, an untitled drawing is started now and again on every open.
        if (dxf != null)
            OnOpen += (_, _) => { StartUntitled(); LoadAsync(dxf); };
        else
        {
            StartUntitled();
            OnOpen += (_, _) => { StartUntitled(); };
        }
        // On attach the view becomes focusable, and OnKey is registered for the tunnel phase, so
        // it sees key presses before the focused child, such as the command box, handles them.
        AttachedToVisualTree += (_, _) => { Focusable = true; Host?.AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel); };
        // On detach the key handler is removed from the top-level window and the live guides are
        // stopped.
        DetachedFromVisualTree += (_, e) => { (TopLevel.GetTopLevel(e.Parent) as Window)?.RemoveHandler(KeyDownEvent, OnKey); StopLiveGuides(); };
        // Sets the status line once for the starting state.
        UpdateStatus();
    }
}
