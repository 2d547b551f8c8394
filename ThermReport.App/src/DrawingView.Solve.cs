using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using ThermReport.Core.Drawing;
using static ThermReport.Core.Drawing.Edit;
using ThermReport.Core.Engine;
using ThermReport.Core.Licensing;
using ThermReport.Core.Moisture;
using ThermReport.Core.Phpp;

namespace ThermReport.App;

/// <summary>View and edit one section's drawing (.dxf): draw, paint materials and boundary
/// conditions, then solve the heat flow and read off L2D.</summary>
public sealed partial class DrawingView : UserControl
{
    /// <summary>Delete what's selected: the selected lines, plus the lines that belong only to the
    /// selected regions; a region whose whole outline is swept up with them is left out of the
    /// section. Undo brings them back.</summary>
    private void DeleteSelected()
    {
        var doc = _doc;
        if (doc is null || _canvas.Selected.Count == 0 && _canvas.SelectedSegs.Count == 0)
        {
            Toast("Select what to delete first: click a line or a region (Shift+click for more, Ctrl+drag for a box)", true);
            return;
        }

        // The lines that belong ONLY to the selected regions go with them (a line they share with
        // any kept region stays, so the rest of the drawing stays whole); regions whose own
        // outline that wipes entirely are left out of the section.
        var remove = new HashSet<Seg>(_canvas.SelectedSegs);
        // Regions already left out are skipped, so selecting a dashed region and deleting again
        // neither counts it nor sweeps its lines.
        var dying = _canvas.Selected.Where(i => !doc.Deleted[i]).ToHashSet();
        var gone = new List<int>();
        if (dying.Count > 0)
        {
            // Per undirected edge (keyed by TriMesh.Key, so a→b and b→a meet on one key): In
            // counts live selected regions whose outline uses it, Out counts live unselected ones.
            // A and B keep the endpoints from the first outline seen.
            var uses = new Dictionary<long, (int A, int B, int In, int Out)>();
            for (int i = 0; i < doc.Count; i++)
                if (!doc.Deleted[i])
                {
                    var loop = doc.Net.Regions[i].Outer;
                    for (int s = 0; s < loop.Count; s++)
                    {
                        int a = loop[s], b = loop[(s + 1) % loop.Count];
                        long key = TriMesh.Key(a, b);
                        var cur = uses.TryGetValue(key, out var u) ? u : (A: a, B: b, In: 0, Out: 0);
                        uses[key] = dying.Contains(i) ? (cur.A, cur.B, cur.In + 1, cur.Out) : (cur.A, cur.B, cur.In, cur.Out + 1);
                    }
                }
            // An edge used by selected regions and by no kept region belongs only to the
            // selection; these are the stretches whose drawn lines may go.
            var free = uses.Values.Where(u => u.In > 0 && u.Out == 0).Select(u => (doc.Net.V[u.A], doc.Net.V[u.B])).ToList();
            foreach (var s in doc.GeometrySegments())
            {
                // A drawn line goes only if every sample point and every midpoint between
                // neighbouring samples lies within 0.1 of some free edge. A line that runs partly
                // along a shared edge therefore stays whole.
                var pts = s.Points(0.05);
                if (pts.Concat(pts.Zip(pts.Skip(1), (a, b) => new Vec((a.X + b.X) / 2, (a.Y + b.Y) / 2))).All(m =>
                        free.Any(f => Geom.Dist(new Seg(f.Item1, f.Item2, 0, "", ""), m) < 0.1)))
                    remove.Add(s);
            }
            foreach (int i in dying)
            {
                var loop = doc.Net.Regions[i].Outer;
                // A region is left out only when every edge of its outline has In == 1 and Out ==
                // 1, i.e. each edge is shared with exactly one kept region. An edge it alone owns,
                // or one used by two selected regions, counts as a line left standing, and then
                // the region is not added to gone.
                bool ownLineLeft = Enumerable.Range(0, loop.Count).Any(s =>
                    { var key = TriMesh.Key(loop[s], loop[(s + 1) % loop.Count]); return uses.TryGetValue(key, out var u) && (u.In != 1 || u.Out != 1); });
                if (!ownLineLeft) gone.Add(i);   // its outline was swept up in full: let it go
            }
        }
        // The selection holds region indices and segments of the current net; it is cleared before
        // Rebuild renumbers the regions, so no stale index survives.
        _canvas.Selected.Clear();
        _canvas.SelectedSegs.Clear();
        // With no lines to remove the net is unchanged, so only the Deleted flags move; the
        // checkpoint before they change lets Undo bring the regions back. If gone is also empty,
        // no checkpoint is taken and this still reports 0 regions.
        if (remove.Count == 0)
        {
            // No lines to remove: just mark the regions as left out.
            if (gone.Count > 0) Checkpoint();
            foreach (int i in gone) doc.Deleted[i] = true;
            SaveAndRefresh($"Left {gone.Count} region{(gone.Count == 1 ? "" : "s")} out of the section (its lines are shared with its neighbours; select it and Restore to bring it back)");
            return;
        }
        // The checkpoint is taken before Apply so Undo restores the lines, and the regions rebuilt
        // from them.
        Checkpoint();
        doc.Apply(new Change(remove.ToList(), new List<Seg>(), ""));
        // If the rebuild throws, the lines are already applied but nothing is saved or refreshed.
        // Undo from the checkpoint is the way back.
        try { doc.Rebuild(); }
        catch (Exception ex) { Toast($"Couldn't rebuild the regions: {ex.Message}", true); return; }
        string msg = $"Deleted {remove.Count} line{(remove.Count == 1 ? "" : "s")}" +
                     (dying.Count > 0 ? $" (the selected region{(dying.Count == 1 ? "" : "s")}' own outline; shared lines kept)" : "") +
                     $" · {doc.Count} regions · Undo brings them back";
        SaveAndRefresh(msg);
    }

    /// <summary>Restore the selected deleted regions (they're shown dashed) to the model.</summary>
    private void RestoreSelected()
    {
        if (_doc is null) return;
        // Only regions that are actually deleted are counted, so the message reports real
        // restores. Clearing the flag on already-live selections below changes nothing.
        int n = _canvas.Selected.Count(i => _doc.Deleted[i]);
        if (n == 0) { Toast("Select deleted regions (shown as dashed outlines) to restore", true); return; }
        Checkpoint();
        foreach (int i in _canvas.Selected) _doc.Deleted[i] = false;
        SaveAndRefresh($"Restored {n} region{(n == 1 ? "" : "s")}");
    }

    /// <summary>With Boundaries on, set the boundary condition of the outside edges that are
    /// selected (click edges, Shift+click more) to the chosen condition; Adiabatic clears the edge.</summary>
    private void SetBoundaries()
    {
        if (_doc is null) return;
        if (!_canvas.BoundaryMode || _canvas.SelectedEdges.Count == 0)
        {
            Toast("Turn on Boundaries, then click the outside faces to set (Shift+click adds)", true);
            return;
        }
        var bc = ChosenBc;
        Checkpoint();
        foreach (var k in _canvas.SelectedEdges)
        {
            // Adiabatic is stored as the absence of an entry, so the edge map only ever names
            // heat-carrying conditions.
            if (bc.Adiabatic) _doc.BcOf.Remove(k);
            else _doc.BcOf[k] = bc.Name;
        }
        int n = _canvas.SelectedEdges.Count;
        _canvas.SelectedEdges.Clear();
        SaveAndRefresh($"Set {n} outside edge{(n == 1 ? "" : "s")} to {bc.Name}");
    }

    /// <summary>With Membranes on, set or clear the membrane on the joints that are selected.
    /// It is used by the 2D moisture check only (no effect on heat), so a moisture result goes stale.</summary>
    private void SetMembranes()
    {
        if (_doc is null) return;
        if (!_canvas.MembraneMode || _canvas.SelectedJoints.Count == 0)
        {
            Toast("Turn on Membranes, then click the joints between layers to set (Shift+click adds)", true);
            return;
        }
        int i = _memPick.SelectedIndex;
        // A pick outside the catalogue, including no pick (-1), is taken as "no membrane" and
        // clears the selected joints.
        var mem = i >= 0 && i < Membranes.All.Count ? Membranes.All[i] : null;   // index into the catalogue
        Checkpoint();
        foreach (var k in _canvas.SelectedJoints)
        {
            if (mem is null) _doc.MembraneOf.Remove(k);
            else _doc.MembraneOf[k] = mem.Name;
        }
        // Summed before the selection is cleared below. The total is the length of the selected
        // joints in drawing units, which the message reports as mm.
        double mm = _doc.InternalEdges().Where(e => _canvas.SelectedJoints.Contains(e.Key))
                        .Sum(e => Vec.Dist(_doc.Net.V[e.A], _doc.Net.V[e.B]));
        _canvas.SelectedJoints.Clear();
        // Membranes touch only the moisture check, so the heat solve is not marked stale here.
        // Only a held moisture result is dropped and flagged stale.
        if (_moist is not null) { _moist = null; _moistStale = true; }
        string msg = mem is null ? $"Membrane removed from {mm:0} mm of joint"
                                 : $"{mem.Name} on {mm:0} mm of joint · used by the 2D moisture check (no effect on heat)";
        // SaveKeepSolve is not used because the moisture result was invalidated above. The save
        // and refresh are written out here, without Stale().
        try
        {
            _doc.Save();
            Toast(msg, false);
        }
        catch (Exception ex)
        {
            Toast(msg + ", but couldn't save: " + ex.Message, true);
        }
        _canvas.InvalidateVisual();
        UpdateStatus();
    }

    /// <summary>Save an edit the solve result still covers (the overlay but not the net changes),
    /// so the stored results stay valid and the solve-map icon doesn't go back to a cog.</summary>
    private void SaveKeepSolve(string message)
    {
        try { _doc!.Save(); Toast(message, false); }
        catch (Exception ex) { Toast(message + ", but couldn't save: " + ex.Message, true); }
        _canvas.InvalidateVisual();
        UpdateStatus();
    }

    /// <summary>The note that accompanies any non-hourly timestep assumption (body copy, without a
    /// "Note:" prefix: the section's warning line shows plain, other views add one).</summary>
    private static string StepWarning(int sh) =>
        $"{sh}-hour steps, 1 h when humid. Tested against 1-hour steps: a timber-clad wall (1D) in Perth, Melbourne and Launceston within 3 %; a timber eave (2D) in Perth over 4 years within 0.1 %.";

    /// <summary>Which way is up for the air inside this section's air layers: the whole section
    /// takes ONE way, and its air layers take their heat-flow direction from it.</summary>
    private void SetGravity(string g)
    {
        if (_doc is null) { Toast("Draw or import a section first", true); return; }
        if (_doc.Gravity == g) { Toast("Gravity is already " + DrawingDoc.GravityText(g), false); return; }
        Checkpoint();
        _doc.Gravity = g;
        SaveAndRefresh("Gravity " + DrawingDoc.GravityText(g) + ": air layers take their heat-flow direction (up, down, horizontal) from it — solve again");
    }

    /// <summary>After any change to the drawing: mark it stale (the solve map's cog), redraw, save.</summary>
    private void SaveAndRefresh(string message)
    {
        // Stale() runs before the save, so the saved state is not marked as solved.
        Stale();
        try { _doc!.Save(); Toast(message, false); }
        catch (Exception ex) { Toast(message + ", but couldn't save beside the DXF: " + ex.Message, true); }
        _canvas.InvalidateVisual();
        UpdateStatus();
    }

    private bool Licensed()
    {
        if (Licence.Allowed) return true;
        Toast("Solving and exporting need LANVITOR Junction's free licence: register and activate it in Licence… (main window)", true);
        // The licence dialog opens from the main window, whether this view is hosted in it
        // directly or in a window it owns. Otherwise a standalone licence window opens.
        if (((Host as MainWindow) ?? (Host?.Owner as MainWindow)) is { } mw) mw.ShowLicence(); else new LicenceWindow().Show(Host);
        return false;
    }

    /// <summary>Build the section, solve, draw the results: the heat flow through the interior and
    /// exterior surfaces, L2D, the lowest interior surface temperature and fRsi.</summary>
    private async Task SolveAsync()
    {
        if (_doc is null || _doc.Count == 0)
        {
            Toast("Nothing to solve yet: draw the section (L line, REC rectangle) or import a DXF, paint the materials and set the boundaries", true);
            return;
        }
        if (!Licensed()) return;
        Toast("Meshing and solving…");
        try
        {
            var doc = _doc;
            // The solve runs off the UI thread on a captured doc, so a later change to _doc cannot
            // swap the model mid-solve. The 1.0 is the cell size, 1 mm.
            var res = await System.Threading.Tasks.Task.Run(() => doc.Solve(1.0, null));   // 1 mm cells
            _canvas.Result = res;
            _temps.IsEnabled = true;
            _temps.IsChecked = true;
            _bounds.IsChecked = false;

            // Result readout.
            double inside = res.FlowByBc.Where(kv => DrawingDoc.BcNamed(kv.Key).TempC > 10).Sum(kv => kv.Value);
            double outside = res.FlowByBc.Where(kv => DrawingDoc.BcNamed(kv.Key).TempC <= 10).Sum(kv => kv.Value);
            // ΔT uses the warmest interior and coldest exterior. For example, with 20 °C inside
            // and −10 °C outside, ΔT = 30. Then 6 W/m gives L2D = 0.2 W/(m·K), and a lowest
            // surface of 14 °C gives fRsi = 24/30 = 0.800.
            double thi = res.FlowByBc.Keys.Select(DrawingDoc.BcNamed).Where(b => b.TempC > 10).Max(b => b.TempC);
            double te = res.FlowByBc.Keys.Select(DrawingDoc.BcNamed).Where(b => b.TempC <= 10).Min(b => b.TempC);
            double dT = thi - te;
            double fRsi = (res.MinInteriorT - te) / dT;

            var lines = new List<string>
            {
                "Results (Junction solver; check against THERM before relying on them)",
                $"Heat flow through the interior surfaces: {inside:0.000} W/m",
                $"Heat flow through the exterior surfaces: {-outside:0.000} W/m",
                $"L2D = Φ / ΔT = {inside / dT:0.0000} W/(m·K)   (ΔT {dT:0} K)",
                $"Lowest interior surface temperature: {res.MinInteriorT:0.00} °C",
                $"fRsi = (θsi,min − θe) / (θi − θe) = {fRsi:0.000}",
                "Mesh: " + res.Summary
            };
            if (!res.Converged)
                lines.Insert(1, $"NOT SETTLED: the heat flow still changed by {res.LastChange:P1} on the last mesh refinement. Treat these values as approximate.");
            lines.AddRange(doc.SolveNotes);
            _results.Text = string.Join("\n", lines);
            _solvedOnce = true;
            SyncCuts();
            UpdateSummary();
            // A solve is saved work: mark the drawing solved and save it the first time.
            if (!doc.WasSolved) { doc.WasSolved = true; try { doc.Save(); } catch { } }
            ResultsChanged?.Invoke(res, doc);
            _canvas.InvalidateVisual();

            // Model checks (against the project's B'): failures tint the solve message and show in
            // the left readout.
            Explain.BDashM = PhppSource?.Invoke()?.Ground.BDash;
            var issues = DrawingChecks.Run(doc, Explain.BDashM, 0).Where(c => !c.ok).ToList();
            if (issues.Count > 0)
                _results.Text += "\nModel checks:\n" + string.Join("\n", issues.Select(c => "✗ " + c.msg));

            Toast($"Solved{(res.Converged ? "" : " (not settled — approximate)")}: {inside:0.000} W/m in, " +
                  $"L2D {inside / dT:0.0000} W/(m·K), lowest interior surface {res.MinInteriorT:0.00} °C, fRsi {fRsi:0.000} · " +
                  $"{res.Mesh.Tri.Count:N0} triangles in {res.Ms / 1000.0:0.0} s" +
                  (issues.Count > 0 ? $" — model check: {issues[0].msg}" + (issues.Count > 1 ? $" (+{issues.Count - 1} more, see the left panel)" : "") : ""),
                  !res.Converged || issues.Count > 0);
        }
        catch (Exception ex)
        {
            Toast("Couldn't solve: " + ex.Message, true);
        }
    }

    /// <summary>Window showing the L2D calculation for the current drawing, section by section,
    /// with a button to copy it all. Returns the window, or null if there's nothing drawn yet.</summary>
    public Window? ShowExplanation()
    {
        if (_doc is null) { Toast("Nothing here yet: draw the section (L line, REC rectangle) or import a DXF", true); return null; }
        var sections = Explain.Build(_doc, _canvas.Result);
        var panel = new StackPanel { Spacing = 14, Margin = new Thickness(20) };
        var copy = new Button { Content = new TextBlock { Text = "Copy all" }, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(copy);
        foreach (var (heading, text) in sections)
        {
            panel.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeight.SemiBold, FontSize = 15 });
            panel.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 20 });
        }
        var win = new Window
        {
            Title = "How it's calculated — " + System.IO.Path.GetFileName(_doc.DxfPath.Length > 0 ? _doc.DxfPath : _doc.DocPath),
            Width = 900, Height = 780,
            Content = new ScrollViewer { Content = panel }
        };
        copy.Click += async (_, _) =>
        {
            // The clipboard comes from the new window, so the window must be shown, which happens
            // before any click.
            var cb = win.Clipboard;
            if (cb is not null) { await cb.SetTextAsync(Explain.AsText(sections)); Toast("Copied the calculation explanation to the clipboard"); }
            else Toast("Couldn't reach the clipboard", true);
        };
        win.Show(Host);
        return win;
    }

    private void FillMaterials()
    {
        // The choice is kept by name, not index, because the list is rebuilt and custom materials
        // may have moved. If the name has vanished, FindIndex gives −1 and the choice falls back
        // to the first entry.
        string? keep = _materials.SelectedIndex >= 0 && _materials.Items.Count > 0 ? Chosen.Name : null;
        _materials.Items.Clear();
        // Each row: a dot in the material's colour, then its name and λ (sizing-driven entries,
        // such as cavities, take λ from their size).
        foreach (var m in Materials.All)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(3),
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(m.Colour)),
                BorderBrush = Avalonia.Media.Brushes.Gray, BorderThickness = new Thickness(1)
            });
            row.Children.Add(new TextBlock
            {
                Text = (m.Custom ? "★ " : "") + (m.Lambda > 0 ? $"{m.Name}  λ {m.Lambda:0.###}" : m.Name + "  (λ from size)")
            });
            ToolTip.SetTip(row, m.Custom ? "Your material · " + m.Source + (m.Hygro is null ? "" : " · moisture: " + (m.Hygro == "tight" ? "vapour-tight" : "as " + m.Hygro.Replace('_', ' '))) : m.Source);
            _materials.Items.Add(row);
        }
        int i = keep is null ? 0 : Materials.All.ToList().FindIndex(m => m.Name == keep);
        _materials.SelectedIndex = System.Math.Max(0, i);
    }
}
