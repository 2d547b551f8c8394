using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ThermReport.Core.Checks;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Geometry;
using ThermReport.Core.Materials;
using ThermReport.Core.Membranes;
using ThermReport.Core.Mesh;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using System.Threading;
using ThermReport.Core.Moisture;
using ThermReport.Core.Phpp;

namespace ThermReport.App;

/// <summary>Draw-your-own section: a layer-manager drawing model on a square-grid paper (layers, colour per layer,
/// right-drag pan, zoom to mouse, fit / 1:1 / grid / hatch toggles, zoom buttons). The mesh and the solver are solved
/// straight from that drawing, so ψ / RSI / θsi / the isotherm recompute the moment the drawing changes.</summary>
public sealed partial class DrawingView : UserControl
{
    readonly DrawingCanvas _canvas = new();
    readonly TextBlock _status = new() { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap };
    readonly ListBox _materials = new() { SelectionMode = SelectionMode.Single, Width = 150, Background = SynthSwatch.PanelGrey, BorderBrush = SynthSwatch.Hairline, BorderThickness = new Thickness(1), Foreground = SynthSwatch.Ink };
    readonly ToggleButton _bucket = new() { Content = "● Fill", FontWeight = FontWeight.SemiBold, FontSize = 12, Padding = new Thickness(8, 4), Height = 26, BorderBrush = SynthSwatch.Hairline, BorderThickness = new Thickness(1) };
    readonly ToggleButton _bounds = new() { Content = "Bounds", FontSize = 12, Padding = new Thickness(8, 4), Height = 26, BorderBrush = SynthSwatch.Hairline, BorderThickness = new Thickness(1) };
    readonly ToggleButton _membranes = new() { Content = "Membranes", FontSize = 12, Padding = new Thickness(8, 4), Height = 26, BorderBrush = SynthSwatch.Hairline, BorderThickness = new Thickness(1), IsVisible = ProductFamilies.MembraneFamily.ShowsMembranes };
    readonly ComboBox _memPick = new() { FontSize = 11.5, Background = SynthSwatch.PanelGrey, BorderBrush = SynthSwatch.Hairline, BorderThickness = new Thickness(1), Foreground = SynthSwatch.Ink, MinWidth = 150, IsVisible = ProductFamilies.MembraneFamily.ShowsMembranes };
    readonly ToggleButton _temps = new() { Content = "Temps", FontSize = 12, Padding = new Thickness(8, 4), Height = 26, BorderBrush = SynthSwatch.Hairline, BorderThickness = new Thickness(1), IsChecked = true };
    readonly ComboBox _bcPick = new() { FontSize = 11.5, Background = SynthSwatch.PanelGrey, BorderBrush = SynthSwatch.Hairline, BorderThickness = new Thickness(1), Foreground = SynthSwatch.Ink, MinWidth = 150 };
    readonly TextBlock _results = new() { Foreground = Muted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
    readonly Border _toast = new() { IsVisible = false, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Margin = new Thickness(0, 14, 0, 0), Padding = new Thickness(14, 8), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), BoxShadow = new BoxShadows(new BoxShadow { Blur = 10, OffsetY = 3, Color = new Color(90, 0, 0, 0) }) };
    readonly TextBlock _toastText = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
    DrawingDoc _doc;
    readonly TextBox _cmd = new() { FontSize = 13, MinWidth = 140 };
    readonly TextBlock _prompt = new() { Foreground = Muted, FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    readonly TextBlock _coords = new() { Foreground = SynthSwatch.Ink, FontSize = 12, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
    readonly ToggleButton _ortho = new() { Content = "Ortho", FontSize = 12.5, Padding = new Thickness(10, 5), Height = 26, ToolTip = "Constrain new picks to horizontal / vertical (or set an angle in the command line)" };
    readonly Stack<(string step, string pick)> _undo = new();
    readonly Stack<(string step, string pick)> _redo = new();
    readonly CheckBox _fillNew = new() { Content = "Auto-hatch new closed shapes", FontSize = 11.5, ToolTip = "When you finish a closed contour, give it the current layer's hatch (concrete / EPS / membrane / …) — off leaves new shapes unfilled until you pick a fill." };
    /// <summary>
    /// Stores the whole document state as text before an edit. Any new edit clears the redo stack,
    /// because redo states taken from the old branch no longer follow on from the current drawing.
    /// </summary>
    void Checkpoint()
    {
        // Before a document is attached there is nothing to capture, so no undo entry is pushed
        // and the redo stack is left as it is.
        if (_doc is null) return;
        // The second item of the pair is always empty here.
        _undo.Push((_doc.State(), ""));
        // Keeps the undo history to the newest 200 states. Take(200) enumerates a stack from the
        // top, so it yields newest first; reversing before re-pushing restores that order, leaving
        // the newest state on top again. Without the Reverse, the next undo would jump to the
        // oldest kept state.
        if (_undo.Count > 200) { var keep = _undo.Take(200).Reverse().ToList(); _undo.Clear(); foreach (var s in keep) _undo.Push(s); }
        _redo.Clear();
    }
    double? _offsetDist;
    string _stage = "";
    Vec _base, _mirrorA; (Seg s, Vec p)? _fillet1, _cham1;
    double _filletR, _chamD1, _chamD2;
    (Vec a, Vec b)? _stretchBox;
    int _arrRows, _arrCols;
    readonly ToggleButton _osnap = new() { Content = "OSnap", FontSize = 12.5, Padding = new Thickness(10, 5), Height = 26, ToolTip = "Object snap: endpoints / midpoints / intersections (F3). Classic AutoCAD keeps it on — additive with the grid & nudge helpers." };
    readonly ToggleButton _grid = new() { Content = "Grid", FontSize = 12.5, Padding = new Thickness(10, 5), Height = 26, ToolTip = "Faint drawing grid at the GridStep spacing (F7)" };
    readonly ToggleButton _constr = new() { Content = "Constr ⌗", FontSize = 12.5, Padding = new Thickness(10, 5), Height = 26, ToolTip = "Set the grid snap increment — type a length or a fraction like ½ 1/4 0.125 ft (same as pressing GRID)" };
    readonly ToggleButton _rulers = new() { Content = "Rulers", FontSize = 12.5, Padding = new Thickness(10, 5), Height = 26, ToolTip = "Metric rulers along the paper's top and left edges (world coordinates)" };
    readonly ToggleButton _gridSnap = new() { Content = "Snap", FontSize = 12.5, Padding = new Thickness(10, 5), Height = 26, ToolTip = "Snap picked points to the grid (F9)" };
    object _offsetSource;
    readonly WrapPanel _summary = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(10, 8) };
    readonly List<(Border box, TextBlock title, TextBlock body)> _boxes = new();
    readonly Button _reportBtn = new() { Content = "Build report", FontWeight = FontWeight.SemiBold, FontSize = 12, Padding = new Thickness(10, 4), Height = 26, BorderBrush = SynthSwatch.Hairline, BorderThickness = new Thickness(1), Background = SynthSwatch.Tool };
    bool _solvedOnce;
    bool? _moistOnLocal;
    readonly CheckBox _moistTick = new() { Content = "moisture study", FontSize = 11.5, Foreground = Muted,
        Background = SynthSwatch.Tool, BorderBrush = SynthSwatch.Hairline,
        ToolTip = "Include step 4 in this detail's report (also in Project overview)" };
    bool _moistTickSync;
    JunctionMoistureResult _moist;
    CancellationTokenSource _moistCts;
    string _moistProgress;
    OneDMoistureSet _oneD;
    bool _oneDRunning;
    int _modelGen, _flankGen;
    bool _moistStale;
    readonly ToggleButton _mould = new() { Content = "■ Mould friendly", FontWeight = FontWeight.SemiBold, FontSize = 12, Padding = new Thickness(8, 4), Height = 26 };
    Action? _restyle;
    /// <summary>
    /// Each entry keeps a key handler together with whether it was attached in the tunnel phase, so
    /// the same handler can later be removed with the matching routing.
    /// </summary>
    string _title; bool _opened; readonly List<(EventHandler<KeyEventArgs> h, bool tunnel)> _keys = new();
    (List<Seg> segs, Vec origin, List<(Vec at, string text)> labels)? _clip;
    GroundSetup _groundPending;
    (Vec a, Vec b)? _tapeLine;
    Vec _tapeBase, _tapeClick;
    Vec _protBase, _protRef;
    bool _tapeFromPoint;
    readonly Dictionary<string, int> _stepsCache = new();
    SurfaceMouldResult _surface;
    bool _cavityRunning;
    TextBox _measureInto;
    Vec _measureFrom;
    string _measureFor;
    Func<double, (string, double, string, string)?>? _pickOneDForTest;
    /// <summary>Optional live source of the PHPP project this detail belongs to.</summary>
    public Func<PhppProject?>? PhppSource { get; set; }
    /// <summary>Optional live source of the project-wide moisture inputs (Project tab choices). The per-detail study's own
    /// MoistureSettings — type pressure, mould criterion, criteria colouring — always wins; this only supplies defaults.</summary>
    public Func<MoistureSettings>? ProjectMoisture { get; set; }

    /// <summary>Project-level moisture master switch — the documentation scope: on, each detail gets its own report and the
    /// step-4 tick is offered here and in the project record; off, the whole selection ships as grouped one-page reports and
    /// the tick disappears. Wired to the Project tab's moisture radio by MainWindow; defaults to the detail's own
    /// "moisture result present" state when nothing is wired (tests and standalone). Each run's criteria colouring still
    /// read off the project inputs at the moment it runs.</summary>
    public Func<bool>? MoistureOn { get; set; }

    public Action<bool>? SetMoistureOn { get; set; }

    /// <summary>
    /// A wired MoistureOn always wins and is asked afresh on every read, so the project switch can
    /// change between reads; the local flag is used only when nothing is wired.
    /// </summary>
    bool MoistOn
    {
        get
        {
            if (MoistureOn is { } wired) return wired();
            // With nothing wired, the first read decides the local switch from whether a junction
            // result or at least one one-dimensional run already exists, and the ??= then fixes
            // that answer. Results that arrive later do not turn it on; only TurnMoisture changes
            // it.
            return _moistOnLocal ??= (_moist is not null || _oneD?.Runs is { Count: > 0 });
        }
    }

    void TurnMoisture(bool on, bool quiet = false)
    {
        // When a project setter is wired, the local flag is left untouched, so MoistOn keeps
        // reading from the wired getter rather than a stale local value.
        if (SetMoistureOn is { } s) s(on); else _moistOnLocal = on;
        if (!quiet) Toast(on
            ? "Moisture study on for this detail: step 4 (moisture) is back and the report includes it"
            : "Moisture study off for this detail: step 4 hidden, the report leaves moisture out (results already run are kept)", false);
        // Runs on every call, quiet or not, so the summary boxes reflect the new switch state even
        // when no toast is shown.
        UpdateSummary();
    }

    /// <summary>Close this tab's work as if the question had been answered no: any still-running moisture pass wins (stops, its
    /// result is discarded), and any pass that starts AFTER the settle fires is refused. App exit calls this per tab before the
    /// remaining dialogs, so quitting never queues a second question from a junction that was already mid-run.</summary>
    public void Abandon()
    {
        // Cancelling alone cannot stop a pass whose result is already on its way back; the
        // generation bumps below are what make that result be treated as stale.
        _moistCts?.Cancel();
        // Raising both generation counters means a result tagged with an older generation no
        // longer matches, which is how a pass finishing after this call gets discarded.
        _modelGen++;
        _flankGen++;
    }

    /// <summary>
    /// A flank change makes the one-dimensional results and their stored text out of date, so both
    /// are cleared. Bumping _flankGen stops a run already in flight from writing its result back.
    /// </summary>
    void FlanksChanged() { _flankGen++; _oneD = null; if (_doc is not null) _doc.OneDResultText = null; }
    public event Action<HeatResult, DrawingDoc>? ResultsChanged;

    public readonly List<string> KeyLog = [];

    /// <summary>
    /// Runs the other constructor first to build the controls, then attaches the document; SetDoc
    /// therefore sees a fully built view.
    /// </summary>
    public DrawingView(DrawingDoc doc, string title) : this((string?)null)
    {
        SetDoc(doc, title);
    }
}
