/*
 * Builds the editor's whole visual tree in one pass: a four-row grid holding a wrapping toolbar, a
 * row with layer buttons, material controls and point/script entry, the canvas with its context
 * menu, and a status bar. Buttons and menu items only route clicks to other DrawingView methods
 * such as StartTool, the save and export actions, SolveAsync and ReportAsync. The fields _fillNew,
 * _materialPicker, _scriptBox, _coords, _status and _summary are assigned here and read by those
 * methods. Theme changes reach the controls through a handler subscribed to Ui.Changed while the
 * view sits in the visual tree.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using ThermReport.Core.Drawing;

namespace ThermReport.App;

/// <summary>The drawing editor: tools, layer toggles, colour-by-material,
/// numeric/scripted point entry, and the save, export and solve actions.</summary>
public sealed partial class DrawingView : UserControl
{
    // ---------------------------------------------------------------- layout

    private Control Layout(string? dxf)
    {
        // Rows are, in order, toolbar (Auto), palette row (Auto), canvas (star, takes the
        // remaining height) and status bar (Auto); the children are placed into them at the end of
        // the method.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Background = Ui.BrushOf(Window.Palette.BG)
        };

        // --- top toolbar ---------------------------------------------------
        var bar = new WrapPanel { Margin = new Thickness(12, 10), ItemWidth = double.NaN };
        // Each ToolDefs entry supplies its label as Item1 and the value handed to StartTool as
        // Item3; the same list is repeated in the Tools menu and the canvas context menu. A
        // foreach variable is fresh per iteration, so each lambda starts its own tool.
        foreach (var t in ToolDefs)
            bar.Children.Add(OnBar(t.Item1, false, () => StartTool(t.Item3)));

        bar.Children.Add(OnBar("Import…", true, Import));
        bar.Children.Add(OnBar("Clear", true, Clear));
        bar.Children.Add(OnBar("Zoom fit", true, ZoomFit));
        // Async work is wrapped in a lambda so OnBar receives a plain callback; the click returns
        // before the export finishes.
        bar.Children.Add(OnBar("Export to THERM", true, async () => await ExportThermAsync()));
        // The toolbar passes true to ExportPackageAsync, while the "Export package" menu item
        // passes false.
        bar.Children.Add(OnBar("Export package as…", true, async () => await ExportPackageAsync(true)));
        bar.Children.Add(OnBar("Open THERM results", true, async () => await OpenThermResultsAsync()));
        bar.Children.Add(OnBar("Process package", true, async () => await ProcessPackageAsync()));
        bar.Children.Add(OnBar("Solve", true, async () => await SolveAsync()));
        bar.Children.Add(OnBar("Report", true, async () => await ReportAsync()));

        // --- palette row (setup / define / entry) --------------------------
        var palette = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8)
        };

        // _fillNew is never shown; it only holds the fill-new-shapes setting. It starts checked,
        // so filling is the default, and the menu item below toggles it.
        _fillNew = new ToggleButton { IsVisible = false, IsChecked = true };

        // --- layout menu (theme, fill, save, export) -----------------------
        var menu = new Menu
        {
            Margin = new Thickness(0, 0, 10, 0), Background = Ui.Panel,
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = WrapItemsPanel()
        };
        var themeItem = new MenuItem
        {
            Header = Ui.Dark ? "Light interface" : "Dark interface",
            Command = new ActionCommand(ToggleTheme)
        };
        menu.Items.Add(themeItem);
        var fillItem = new MenuItem();
        // The header is plain text, not bound to the toggle, so it has to be rebuilt after every
        // change to _fillNew.
        void refreshFill() => fillItem.Header =
            (_fillNew.IsChecked == true ? "✓ " : "    ") + "Fill new shapes with the selected material";
        fillItem.Click += (_, _) =>
        {
            // Comparing with != true treats an unset (null) state as unchecked, so the first
            // toggle from null gives true.
            _fillNew.IsChecked = _fillNew.IsChecked != true;
            refreshFill();
            Toast(_fillNew.IsChecked == true
                ? "New closed shapes take the selected material and cut out what's under them"
                : "New closed shapes stay undefined (purple/grey) until painted", false);
        };
        // Sets the header once so the item shows its check mark before the first click.
        refreshFill();
        menu.Items.Add(fillItem);

        // Controls built earlier keep the brushes they were given, so a theme change has to
        // reassign them here and then redraw the summary and canvas.
        void applyTheme()
        {
            themeItem.Header = Ui.Dark ? "Light interface" : "Dark interface";
            menu.Background = Ui.Panel;
            _status.Foreground = Ui.Muted;
            _coords.Foreground = Ui.Muted;
            UpdateSummary();
            _canvas.InvalidateVisual();
        }
        Action refreshTheme = () => applyTheme();
        // Besides applyTheme, recolours the Border children of the toolbar and the TextBlock
        // children of palette; only direct children are touched, so controls inside entry keep
        // their colours.
        Action rebuildControlColors = () =>
        {
            refreshTheme();
            foreach (var b in bar.Children.OfType<Border>())
                b.Background = Ui.Line;
            foreach (var label in palette.Children.OfType<TextBlock>())
                label.Foreground = Ui.Muted;
        };
        // Removing the handler before adding it keeps a single subscription even if the view is
        // attached more than once, and detaching removes it so a view out of the tree no longer
        // reacts to theme changes.
        AttachedToVisualTree += (_, _) => { Ui.Changed -= rebuildControlColors; Ui.Changed += rebuildControlColors; };
        DetachedFromVisualTree += (_, _) => Ui.Changed -= rebuildControlColors;

        menu.Items.Add(new MenuItem
        {
            Header = "Save", Command = new ActionCommand(async () => await SaveAsync(false))
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Save as…", Command = new ActionCommand(async () => await SaveAsync(true))
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Report", Command = new ActionCommand(async () => await ReportAsync())
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Export THERM", Command = new ActionCommand(async () => await ExportThermAsync())
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Export package", Command = new ActionCommand(async () => await ExportPackageAsync(false))
        });
        var toolsItem = new MenuItem { Header = "Tools" };
        foreach (var t in ToolDefs)
            toolsItem.Items.Add(new MenuItem { Header = t.Item1, Command = new ActionCommand(() => StartTool(t.Item3)) });
        menu.Items.Add(toolsItem);
        menu.Items.Add(new MenuItem
        {
            Header = "Suggest cavity", Command = new ActionCommand(async () => await SuggestCavityAsync())
        });
        menu.Items.Add(new MenuItem
        {
            Header = "Import THERM library", Command = new ActionCommand(async () => await ImportThermLibraryAsync())
        });
        // The menu is the toolbar's last child, so it wraps along with the buttons.
        bar.Children.Add(menu);
        root.Children.Add(bar);

        palette.Children.Add(Ui.Label("Layer", 12, pad: new Thickness(12, 6, 10, 6)));
        // Pairs each layer with the button at the same index, so _layerButtons needs at least
        // DrawingModel.Layers.Count entries.
        for (var i = 0; i < DrawingModel.Layers.Count; i++)
        {
            // Copying into a local gives each click handler its own layer; capturing i would make
            // every handler see the final loop value.
            var layer = DrawingModel.Layers[i];
            var button = _layerButtons[i];
            ToolTip.SetTip(button, YzDescription(layer));
            button.Click += (_, _) =>
            {
                // With filling on, a click adds a shape on that layer; a closed result is filled,
                // an open one is selected. With filling off, the click only makes the layer
                // active.
                if (_fillNew.IsChecked == true)
                {
                    var shape = _model.AddShape(layer);
                    if (shape.Closed)
                        _model.FillShape(shape);
                    else
                        _model.SelectShape(shape);
                }
                else
                {
                    _model.ActiveLayer = layer;
                }
                // Runs after either branch so the button states match the model.
                RefreshMaterialStates();
            };
            palette.Children.Add(button);
        }

        // Show and hide change layer visibility in the model, so button states are refreshed
        // afterwards.
        palette.Children.Add(OnBar("All", true, () => { _model.ShowAll(); RefreshMaterialStates(); }));
        palette.Children.Add(OnBar("None", true, () => { _model.HideAll(); RefreshMaterialStates(); }));

        _materialPicker = new ComboBox
        {
            Width = 210,
            ItemsSource = DrawingModel.MaterialLayers
        };
        // Items are DrawingLayer values shown through LayerLabel, so the list shows labels rather
        // than the type's default text.
        _materialPicker.ItemTemplate = new FuncDataTemplate<DrawingLayer>((layer, _) =>
            new TextBlock { Text = LayerLabel(layer) });
        palette.Children.Add(_materialPicker);
        palette.Children.Add(OnBar("Apply material", true, ApplyMaterialToSelection));
        palette.Children.Add(OnBar("Set selected", true, SetSelectedMaterial));
        palette.Children.Add(OnBar("Copy", true, CopySelection));
        palette.Children.Add(OnBar("Paste", true, PasteClipboard));
        palette.Children.Add(OnBar("Delete selected", true, DeleteSelection));

        // --- point entry ----------------------------------------------------
        var entry = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0)
        };
        entry.Children.Add(Ui.Label("Add point", 12, pad: new Thickness(12, 0, 12, 0)));
        var xBox = Ui.TextBox("X (m)", width: 110);
        xBox.Name = "xBox";
        var yBox = Ui.TextBox("Y (m)", width: 110);
        yBox.Name = "yBox";
        entry.Children.Add(Ui.Label("X =", 12));
        entry.Children.Add(xBox);
        entry.Children.Add(Ui.Label("Y =", 12));
        entry.Children.Add(yBox);
        var addPoint = Ui.OfficeButton("Add point");
        addPoint.Click += (_, _) => AddPointFromEntry();
        entry.Children.Add(addPoint);

        var scriptBox = Ui.TextBox("List of (X, Y) points, one pair per line or comma-separated", width: 480);
        scriptBox.Name = "scriptBox";
        // The script box is kept in a field; the X and Y boxes are referenced only by the closures
        // and their Name values.
        _scriptBox = scriptBox;
        var runScript = Ui.OfficeButton("Draw");
        runScript.Click += (_, _) => RunScript();
        entry.Children.Add(scriptBox);
        entry.Children.Add(runScript);

        // Places palette and entry side by side with a one-pixel, 22-high vertical divider between
        // them.
        var paletteRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 0, 12, 0),
            Children =
            {
                palette,
                new Border
                {
                    Width = 1, VerticalAlignment = VerticalAlignment.Center,
                    Background = Ui.Line, Margin = new Thickness(10, 0),
                    Height = 22
                },
                entry
            }
        };
        root.Children.Add(paletteRow);

        // --- canvas context menu --------------------------------------------
        var canvasMenu = new ContextMenu();
        foreach (var t in ToolDefs)
        {
            var toolItem = new MenuItem { Header = t.Item1 };
            toolItem.Click += (_, _) => StartTool(t.Item3);
            canvasMenu.Items.Add(toolItem);
        }
        // Besides the tools, the canvas menu repeats Solve and Report from the toolbar.
        canvasMenu.Items.Add(new MenuItem
        {
            Header = "Solve", Command = new ActionCommand(async () => await SolveAsync())
        });
        canvasMenu.Items.Add(new MenuItem
        {
            Header = "Report", Command = new ActionCommand(async () => await ReportAsync())
        });

        // --- canvas ---------------------------------------------------------
        var canvasHost = new Border
        {
            Background = Ui.CanvasBrush,
            Margin = new Thickness(12),
            ContextMenu = canvasMenu,
            Child = SizeChangedCanvas()
        };
        root.Children.Add(canvasHost);

        // --- status ---------------------------------------------------------
        var statusBar = new Border
        {
            Background = Ui.Panel,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    (_coords = Ui.Label("X: -  Y: -", 12, pad: new Thickness(12, 6))),
                    (_status = Ui.Label(
                        "Pick a material and draw a closed shape — it fills the new material and cuts away whatever was under it, leaving a one-unit gap between shapes",
                        11,
                        Ui.Muted,
                        new Thickness(16, 6)))
                }
            }
        };
        // _coords and _status are assigned inside the initializer; applyTheme recolours them,
        // which is only safe once this point has run.
        root.Children.Add(statusBar);

        // _summary starts empty and is not added to root here.
        _summary = new TextBlock
        {
            Text = "",
            Foreground = Ui.Muted,
            FontSize = 12,
            Margin = new Thickness(12, 6, 12, 6)
        };

        // Posting defers LoadAsync until after this method returns the tree, so loading starts
        // once the caller can place the view; without a DXF path nothing is loaded.
        if (dxf != null)
            Avalonia.Threading.Dispatcher.UIThread.Post(async () => await LoadAsync(dxf));

        // Row indices match the order of the row definitions above.
        Grid.SetRow(bar, 0); Grid.SetRow(paletteRow, 1);
        Grid.SetRow(canvasHost, 2); Grid.SetRow(statusBar, 3);
        return root;
    }
}
