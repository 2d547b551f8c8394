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
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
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
    DrawingDoc _doc;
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
    Vec _base, _mirrorA; (Seg s, Vec p)? _fillet1, _cham1;
    double _filletR;
    (Vec a, Vec b)? _stretchBox;
    int _arrRows, _arrCols;
    object _offsetSource;
    bool _solvedOnce;
    bool? _moistOnLocal;
    bool _moistTickSync;
    JunctionMoistureResult _moist;
    CancellationTokenSource _moistCts;
    string _moistProgress;
    OneDMoistureSet _oneD;
    bool _oneDRunning;
    int _modelGen, _flankGen;
    bool _moistStale;
    string _title; bool _opened;
    (List<Seg> segs, Vec origin, List<(Vec at, string text)> labels)? _clip;
    GroundSetup _groundPending;
    (Vec a, Vec b)? _tapeLine;
    Vec _tapeBase, _tapeClick;
    Vec _protBase, _protRef;
    bool _tapeFromPoint;
    SurfaceMouldResult _surface;
    bool _cavityRunning;
    TextBox _measureInto;
    Vec _measureFrom;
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

    /// <summary>The moisture tick in the summary bar: the user's click turns the study on or off; the bar's own
    /// refresh of the tick (UpdateSummary) is not a click.</summary>
    void RefreshInsightBoxes()
    {
        if (_moistTickSync) return;
        TurnMoisture(_moistTick.IsChecked == true);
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


    /// <summary>
    /// Runs the other constructor first to build the controls, then attaches the document; SetDoc
    /// therefore sees a fully built view.
    /// </summary>
    public DrawingView(DrawingDoc doc, string title) : this((string?)null)
    {
        SetDoc(doc, title);
    }
}
