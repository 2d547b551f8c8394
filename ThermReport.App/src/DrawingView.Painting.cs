using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThermReport.Core;
using ThermReport.Core.Drawing;
using static ThermReport.Core.Drawing.Edit;
using ThermReport.Core.Moisture;

namespace ThermReport.App;

/// <summary>
/// Draws a cross-section, or brings one in from a DXF.
/// </summary>
public sealed partial class DrawingView : UserControl
{
    /// <summary>The status line, refreshed. Recomputed from the current state rather than appended to, so
    /// going back and flipping a choice can't leave the old line behind it.</summary>
    private void UpdateStatus()
    {
        UpdateSummary();
        if (_doc == null)
        {
            _status.Text = "No drawing yet: New drawing…, Open drawing… or Import DXF…";
            Prompt();
            return;
        }

        var removed = _doc.Deleted.Count(x => x);
        var edges = _doc.BoundaryEdges();
        var outdoor = edges.Count(e => !DrawingDoc.BcNamed(_doc.BcOf.GetValueOrDefault(e.Item1)).Adiabatic);
        _status.Text = $"{_doc.Count - removed} regions · {_doc.Undefined} undefined · {removed} deleted · "
                       + $"{edges.Count} outside edges ({outdoor} with a surface condition, the rest adiabatic) · "
                       + (_canvas.BoundaryMode
                           ? $"{_canvas.SelectedEdges.Count} edges selected"
                           : $"{_canvas.Selected.Count} regions selected");
    }

    /// <summary>The drawing changed or was regenerated, so a previous solve no longer belongs to it.
    /// Without this the canvas keeps painting a temperature overlay from a section that no longer exists,
    /// which is exactly worse than painting nothing.</summary>
    private void Stale()
    {
        if (_doc != null)
        {
            _doc.WasSolved = false;
            _doc.MoistureResultText = null;
            _doc.SurfaceResultText = null;
            _doc.QuickResultText = null;
            _doc.OneDResultText = null;
        }

        _surface = null;
        _oneD = null;
        _modelGen++;
        _flankGen++;
        // Ends the moisture run rather than merely stopping the caller watching it.
        _moistCts?.Cancel();
        if (_moistCts != null)
        {
            Toast("The drawing changed, so the moisture run was stopped: solve again, then rerun it", true);
        }
        if (_moist != null)
        {
            _moist = null;
            _moistStale = true;
            _canvas.MouldMap = null;
            _mould.IsChecked = false;
            _mould.IsEnabled = false;
        }
        if (_canvas.Result == null)
        {
            return;
        }

        _canvas.Result = null;
        _temps.IsChecked = false;
        _temps.IsEnabled = false;
        _results.Text = "Changed since the last solve: Solve again.";
        UpdateSummary();
    }

    /// <summary>Paints the clicked region, and every region grouped with it, with the chosen material
    /// while the Bucket tool is on. Deleted regions are refused.</summary>
    private void OnRegionClicked(int i)
    {
        if (_doc == null || !_canvas.Bucket)
        {
            return;
        }

        if (_doc.Deleted[i])
        {
            Toast("That region is deleted: select it and Restore first", true);
            return;
        }

        var mat = Chosen;
        Checkpoint();
        foreach (var c in _doc.Group(i))
        {
            _doc.Material[c] = mat.Name;
        }

        SaveAndRefresh($"Painted region {i + 1} {mat.Name}");
    }

    /// <summary>Paint the selection, counting what was actually changed. The undo point is taken first so
    /// one step takes the whole selection back, not just the last region.</summary>
    private void PaintSelected()
    {
        if (_doc == null || _canvas.Selected.Count == 0)
        {
            Toast("Select regions first (click, Shift+click or Ctrl+drag)", true);
            return;
        }

        var mat = Chosen;
        var n = 0;
        Checkpoint();
        foreach (var c in _canvas.Selected)
        {
            if (!_doc.Deleted[c])
            {
                _doc.Material[c] = mat.Name;
                n++;
            }
        }

        SaveAndRefresh($"Painted {n} region{(n == 1 ? "" : "s")} {mat.Name}");
    }

    /// <summary>Selects every region belonging to the same inserted part as whatever's already selected.
    /// Point at the handle, then this: you get the whole handle, latch and arm in one go, ready to delete
    /// or repaint, instead of ctrl-clicking each piece. Regions that didn't come from a DXF block have no
    /// part, so they're left alone.</summary>
    private void SelectWholePart()
    {
        if (_doc == null || _canvas.Selected.Count == 0)
        {
            Toast("Click a region of the part first (e.g. the handle), then Select whole part", true);
            return;
        }

        var parts = _canvas.Selected.Select(i => _doc.HintFor(i).Part).Where(p => p != null).ToHashSet();
        if (parts.Count == 0)
        {
            Toast("Those regions aren't part of a DXF block, so there's no part to select", true);
            return;
        }

        var before = _canvas.Selected.Count;
        for (var i = 0; i < _doc.Count; i++)
        {
            if (parts.Contains(_doc.HintFor(i).Part))
            {
                _canvas.Selected.Add(i);
            }
        }

        _canvas.InvalidateVisual();
        UpdateStatus();
        Toast($"Selected the whole part ({string.Join(", ", parts)}): {_canvas.Selected.Count} regions (was {before}). Delete selected leaves it out of the section.", false);
    }

    /// <summary>One row per hatch layer, or per outline layer and side for unhatched regions, each with a
    /// suggested material to pick from the library. With <paramref name="applyDefaultsNow"/> the
    /// suggestions are applied straight away and no window is shown.</summary>
    public Window? ShowHatchMaterials(bool applyDefaultsNow = false)
    {
        if (_doc == null)
        {
            Toast("Nothing here yet: draw the section (L line, REC rectangle) or import a DXF", true);
            return null;
        }

        var doc = _doc;
        var hasHatches = doc.Import.Hatches.Count > 0;
        var rows = new Dictionary<string, (string Label, List<int> Regions, string? Guess)>();
        for (var i = 0; i < doc.Count; i++)
        {
            if (doc.Deleted[i])
            {
                continue;
            }

            var hint = doc.HintFor(i);
            string key, label;
            string? guess;
            if (hint.HatchLayer is { } hatch)
            {
                key = "H:" + hatch;
                label = "Hatched " + hatch;
                guess = DrawingDoc.GuessMaterial(hatch);
            }
            else
            {
                var layer = hint.EdgeLayer ?? "(no layer)";
                var byLayer = DrawingDoc.GuessMaterial(layer);
                key = "U:" + layer + ":" + (hint.Outside ? "out" : "in");
                label = "Not hatched, outline " + layer + ", " + (hint.Outside ? "touching the outside" : "enclosed");
                // With hatches present, an unhatched enclosed area is a cavity; without them, only the layer can say.
                guess = byLayer == "Glass (soda-lime)" ? byLayer : hasHatches ? (hint.Outside ? null : "Air cavity") : byLayer;
            }

            if (!rows.TryGetValue(key, out var row))
            {
                row = (label, new List<int>(), guess);
                rows[key] = row;
            }

            row.Regions.Add(i);
        }

        var names = new List<string> { "(leave as it is)" };
        names.AddRange(Materials.All.Select(m => m.Name));
        var choice = new Dictionary<string, ComboBox>();

        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = hasHatches
                ? "Suggested from the drawing's hatches and outline layers. Hatched areas are solid; unhatched enclosed areas are taken as air cavities. Check each row, then Apply."
                : "This DXF has no hatches left (R12 breaks them into loose lines), so the suggestions come from the outline layers only and can't tell an aluminium wall from the hollow chamber it surrounds. Check each row; a DXF saved as 2013 or later keeps its hatches.",
        });
        var onlyUndefined = new CheckBox
        {
            Content = new TextBlock { Text = "Only regions without a material yet" },
            IsChecked = true,
        };
        panel.Children.Add(onlyUndefined);

        foreach (var (key, (label, regions, guess)) in rows.OrderByDescending(r => r.Value.Regions.Count))
        {
            var pick = new ComboBox
            {
                Width = 290,
                ItemsSource = names,
                SelectedIndex = guess == null ? 0 : Math.Max(0, names.IndexOf(guess)),
            };
            choice[key] = pick;
            var line = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(pick, Dock.Right);
            line.Children.Add(pick);
            line.Children.Add(new TextBlock
            {
                Text = $"{label} — {regions.Count} region{(regions.Count == 1 ? "" : "s")}",
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            });
            panel.Children.Add(line);
        }

        var apply = new Button
        {
            Content = new TextBlock { Text = "Apply" },
            Background = new SolidColorBrush(Color.Parse("#12324A")),
            Foreground = Brushes.White,
        };
        panel.Children.Add(apply);

        var w = new Window
        {
            Title = "Materials from hatches",
            Width = 760,
            Height = 620,
            Content = new ScrollViewer { Content = panel },
        };
        void Apply() => ApplyHatchMaterials(doc, rows, choice, names, onlyUndefined);
        void ApplyClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { Apply(); w.Close(); }
        apply.Click += ApplyClicked;
        if (applyDefaultsNow)
        {
            Apply();
            return null;
        }

        w.Show(Host!);
        return w;
    }

    /// <summary>Selects every region that is neither deleted nor given a material yet.</summary>
    private void SelectUndefined()
    {
        if (_doc == null)
        {
            return;
        }

        _bounds.IsChecked = false;
        _canvas.Selected.Clear();
        for (var i = 0; i < _doc.Count; i++)
        {
            if (!_doc.Deleted[i] && _doc.Material[i] == null)
            {
                _canvas.Selected.Add(i);
            }
        }

        _canvas.InvalidateVisual();
        UpdateStatus();
    }

    /// <summary>Keyboard test: draws four rectangles, selects one line, then logs the state after every key
    /// pressed from outside, moving the focus to a different place after each one. Runs until done.txt
    /// appears in <paramref name="outDir"/> or about thirty seconds pass, then writes keys.txt.</summary>
    public async Task RunKeyTestAsync(string outDir)
    {
        Directory.CreateDirectory(outDir);
        StartUntitled();
        var d = _doc!;
        RunCommand("REC");
        RunCommand("0,0");
        RunCommand("100,100");

        RunCommand("REC");
        RunCommand("100,0");
        RunCommand("200,100");

        RunCommand("REC");
        RunCommand("0,200");
        RunCommand("100,300");

        RunCommand("REC");
        RunCommand("200,200");
        RunCommand("300,300");
        CancelTool();
        _canvas.Fit();
        // A line along y = 100. Select through the canvas' own set so the status tracks it like a
        // click would.
        var m = d.UserSegs.First(s => Math.Abs(s.A.Y - 100) < 1e-6 && Math.Abs(s.B.Y - 100) < 1e-6);
        _canvas.SelectedSegs.Add(m);
        _canvas.InvalidateVisual();
        ((global::Avalonia.Controls.WindowBase?)Host!)?.Activate();
        _cmd.Focus(); // input like a real person's first move: click the command box
        var state = new List<string>();
        File.WriteAllText(Path.Combine(outDir, "ready.txt"), "ready");
        state.Add("start: " + StatusLine(d));
        var seen = 0;
        var focusTargets = new List<(string where, Action to)>
        {
            ("material list", FocusMaterials),
            ("status-bar toggle", () => _bounds.Focus()),
            ("toolbar button", FocusBucket),
            ("nothing (canvas clicked)", () => { _canvas.Focus(); FocusSelf(); }),
            ("command box", () => _cmd.Focus()),
            ("command box holding 'e', Line tool running", StartLineFromSelection),
            ("Erase tool running", EraseSelection),
        };
        var fi = 0;
        for (var i = 0; i < 300 && !File.Exists(Path.Combine(outDir, "done.txt")); i++)
        {
            await Task.Delay(100);
            if (KeyLog.Count != seen)
            {
                await Task.Delay(150);
                seen = KeyLog.Count;
                state.Add($"after {KeyLog[^1].Split(' ')[0]}: " + StatusLine(d));
                // Keep a line selected before each key, so every key is tested against the same state.
                if (d.UserSegs.Count > 0 && _canvas.SelectedSegs.Count == 0)
                {
                    _canvas.SelectedSegs.Add(d.UserSegs[0]);
                }

                // Move the focus to the next place in turn and record where it ended up.
                var (where, to) = focusTargets[fi++ % focusTargets.Count];
                to();
                state.Add($"   focus now on the {where}: " + (((global::Avalonia.Controls.TopLevel?)Host)?.FocusManager?.GetFocusedElement()?.GetType().Name ?? "none"));
            }
        }

        File.WriteAllLines(Path.Combine(outDir, "keys.txt"), KeyLog.Concat(new[] { "" }).Concat(state));
    }

    /// <summary>Keyboard test for the circle command: draws a rectangle, starts CL with a centre at
    /// (150, 50), then logs the command box, stage, guide count and focus after every key pressed from
    /// outside, until done.txt appears in <paramref name="outDir"/>. Writes keys.txt.</summary>
    public async Task RunClKeyTestAsync(string outDir)
    {
        Directory.CreateDirectory(outDir);
        StartUntitled();
        var d = _doc!;
        RunCommand("REC");
        RunCommand("0,0");
        RunCommand("100,100");
        CancelTool();
        _canvas.Fit();
        RunCommand("CL");
        OnPointPicked(new Vec(150, 50));
        ((global::Avalonia.Controls.WindowBase?)Host!)?.Activate();
        var state = new List<string> { $"start: stage '{_stage}', tool '{_canvas.Tool}', prompt '{_prompt.Text}', guides {d.XLines.Count}, focus {(((global::Avalonia.Controls.TopLevel?)Host)?.FocusManager?.GetFocusedElement()?.GetType().Name ?? "none")}" };
        File.WriteAllText(Path.Combine(outDir, "ready.txt"), "ready");
        var seen = 0;
        for (var i = 0; i < 300 && !File.Exists(Path.Combine(outDir, "done.txt")); i++)
        {
            await Task.Delay(100);
            if (KeyLog.Count != seen)
            {
                await Task.Delay(150);
                seen = KeyLog.Count;
                state.Add($"after {KeyLog[^1].Split(' ')[0]}: command box '{_cmd.Text}', stage '{_stage}', guides {d.XLines.Count}, focus {(((global::Avalonia.Controls.TopLevel?)Host)?.FocusManager?.GetFocusedElement()?.GetType().Name ?? "none")}");
            }
        }

        state.Add($"end: guides {d.XLines.Count}{(d.XLines.Count > 0 ? $", last at {Math.Atan2(d.XLines[^1].Item2.Y, d.XLines[^1].Item2.X) * 180 / Math.PI:0.#}°" : "")}");
        File.WriteAllLines(Path.Combine(outDir, "keys.txt"), KeyLog.Concat(new[] { "" }).Concat(state));
    }

    /// <summary>Moves every line that ends at <paramref name="from"/> so that it ends at
    /// <paramref name="to"/>; lines that shrink to nothing are dropped, and the moved lines are left
    /// selected.</summary>
    public void MovePoint(Vec from, Vec to)
    {
        if (_doc == null) return;
        var touching = _doc.SourceSegments().Where(s => Vec.Dist(s.A, from) < 1e-6 || Vec.Dist(s.B, from) < 1e-6).ToList();
        if (touching.Count == 0) return;
        var after = touching.Select(s => s with
        {
            A = Vec.Dist(s.A, from) < 1e-6 ? to : s.A,
            B = Vec.Dist(s.B, from) < 1e-6 ? to : s.B,
            Layer = s.Layer == "CONSTRUCTION" ? "CONSTRUCTION" : "DRAWN",
            Part = "",
        }).Where(s => Vec.Dist(s.A, s.B) > 1e-9).ToList();
        ApplyChange(new Change(touching, after, $"Moved a point to ({to.X:0.##}, {to.Y:0.##}): {touching.Count} line{(touching.Count == 1 ? "" : "s")} follow"));
        foreach (var n in after)
        {
            _canvas.SelectedSegs.Add(n);
        }

        _canvas.InvalidateVisual();
    }
}
