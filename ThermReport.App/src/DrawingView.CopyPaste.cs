/*
 * Copies, pastes and commits drawing segments, and sets up a ground model from a dialog and a
 * corner click. CopySelection gathers the selected segments and the outlines of the selected
 * regions into _clip, together with a base point and each region's interior point and material,
 * then starts the "copybase" tool so CopyBaseAt can replace that base. StartPaste and PasteAt move
 * the bundle by the cursor's offset from the base, hand the lines to Commit, and then repaint the
 * regions the pasted lines form. ShowGroundDialog stores a pending GroundSetup and starts the
 * "ground" tool, and GroundClick applies it. Each change is preceded by Checkpoint so that Ctrl+Z
 * can undo it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ThermReport.Core.Drawing;
using ThermReport.Core.Phpp;

namespace ThermReport.App
{
    public sealed partial class DrawingView : UserControl
    {
        // ---- map between tools: copy section lines from the open plan section ----

        private void CopySelection()
        {
            // Copying needs an open document and at least one selected region or segment.
            if (_doc == null || (_canvas.Selected.Count == 0 && _canvas.SelectedSegs.Count == 0)) { Toast("Select what to copy first: click a line or a region (Shift+click for more, Ctrl+drag for a box)", true); return; }
            var doc = _doc;
            // Selected segments are copied with their Part cleared.
            var segs = _canvas.SelectedSegs.Select(x => x with { Part = "" }).ToList();
            var regions = new List<(Vec, string)>();
            // Keys of segments already collected, so a region edge that matches a selected
            // segment, or an edge shared by two copied regions, is added only once.
            var seen = new HashSet<string>(segs.Select(DrawingDoc.SegKey));
            // Deleted regions are skipped. Each selected region expands to its group, and Distinct
            // copies a region only once when two selected regions belong to the same group.
            foreach (var i in _canvas.Selected.Where(i => !doc.Deleted[i]).SelectMany(i => doc.Group(i)).Distinct())
            {            // the whole applied part
                var outer = doc.Net.Regions[i].Outer;
                for (int j = 0; j < outer.Count; j++)
                {
                    // Edges run from vertex j to j+1, and the modulo closes the loop. For a
                    // four-vertex outline this gives 0-1, 1-2, 2-3 and 3-0.
                    var e = new Seg(doc.Net.V[outer[j]], doc.Net.V[outer[(j + 1) % outer.Count]], 0, "DRAWN", "");
                    // Zero-length edges, which come from a repeated vertex, are dropped.
                    if (Vec.Dist(e.A, e.B) > 1e-9 && seen.Add(DrawingDoc.SegKey(e))) segs.Add(e);
                }
                // An interior point and a material are kept for each region, so that PasteAt can
                // find the region rebuilt at the shifted point.
                regions.Add((doc.InsidePoint(i), doc.Material[i]));
            }
            if (segs.Count == 0) { Toast("Nothing to copy in the selection", true); return; }
            var xs = segs.SelectMany(x => new[] { x.A, x.B });
            // The default base point is the minimum X and minimum Y over all endpoints, and it
            // need not be an endpoint. For example, (0,5)-(3,5) and (2,0)-(2,4) give (0,0).
            _clip = (segs, new Vec(xs.Min(q => q.X), xs.Min(q => q.Y)), regions);   // pick it up at the bottom-left corner
            StartTool("copybase");
            Toast($"Copied {segs.Count} line{(segs.Count == 1 ? "" : "s")}" + (regions.Count > 0 ? $" ({regions.Count} region{(regions.Count == 1 ? "" : "s")} with their materials)" : "") + " · now click its reference point", false);
        }

        private void CopyBaseAt(Vec p)
        {
            // Only the base point changes. The segments and regions stay as they were copied.
            if (_clip is not var (segs, _, regs)) return;
            _clip = (segs, p, regs);
            CancelTool();
            Toast($"Reference point ({p.X:0.##}, {p.Y:0.##}) · Ctrl+V, then click the new point", false);
        }

        private void StartPaste()
        {
            if (_doc == null) { Toast("Nothing here yet: draw the section (L line, REC rectangle) or import a DXF", true); return; }
            if (_clip is not var (segs, from, _)) { Toast("Nothing copied yet: select lines or regions and press Ctrl+C", true); return; }
            StartTool("paste");      // the bundle rides the drawing cursor, relative to its base point
            // The preview moves each segment by the cursor minus the base point.
            _canvas.Preview = p => segs.Select(x => x with { A = x.A + (p - from), B = x.B + (p - from) });
            _canvas.InvalidateVisual();
        }

        private void PasteAt(Vec at)
        {
            if (_doc == null || _clip is not var (segs, from, regs)) return;
            // Offset applied to the whole bundle. With base (0,0) and a click at (100,50), every
            // point moves by (100,50).
            var d = at - from;
            var copy = segs.Select(x => x with { A = x.A + d, B = x.B + d }).ToList();
            // Commit stores the lines as construction lines when the checkbox is on. In that case
            // no regions are rebuilt, so no region gets painted.
            Commit(copy, $"pasted copy ({copy.Count} lines) at ({at.X:0.##}, {at.Y:0.##})");    // one undoable step per copy, like any drawing action
            int done = 0;
            foreach (var (at2, mat) in regs)                     // the bundle's regions go down with their materials…
            {
                var cen = at2 + d;
                // The hit test runs after Commit has rebuilt the regions, so it finds the region
                // made by the pasted lines. A null material paints nothing, and neither does a paste
                // as construction lines, which makes no regions.
                int? i = mat == null || _constr.IsChecked == true ? null : _doc.HitTest(cen);
                // The hit region takes the copied material and is marked as not deleted.
                if (i is not null) { _doc.Material[i.Value] = mat!; _doc.Deleted[i.Value] = false; done++; }
            }
            // The second save happens only when a region was painted. Otherwise the save and
            // message from Commit stand.
            if (done > 0) SaveAndRefresh($"Pasted {copy.Count} lines at ({at.X:0.##}, {at.Y:0.##}), {done} region{(done == 1 ? "" : "s")} painted as copied · click again for another, Esc to stop");
            // The tool stays active, so each further click pastes another copy from the same base.
            _canvas.Preview = p => segs.Select(x => x with { A = x.A + (p - from), B = x.B + (p - from) });   // ready for the next
            Prompt();
        }

        private void ShowGroundDialog()
        {
            if (_doc == null) { Toast("Draw the wall and slab first (or import them), then add the ground model at the wall's outer face", true); return; }
            // A B′ value from the project takes precedence over the one stored with the document's
            // ground.
            var ph = PhppSource?.Invoke()?.Ground;
            var bd = new TextBox { Width = 90, Text = (ph?.BDash ?? _doc.Ground?.BDashM)?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "" };
            var wall = new TextBox { Width = 90, Text = _doc.Ground?.WallMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture) ?? "" };
            var grounds = Materials.All.Where(m => m.Name.StartsWith("Ground", StringComparison.Ordinal)).Select(m => m.Name).ToList();
            // IndexOf gives -1 when the stored material is not among the "Ground" materials, and
            // Math.Max then falls back to the first entry.
            var mat = new ComboBox { ItemsSource = grounds, SelectedIndex = Math.Max(0, grounds.IndexOf(_doc.Ground?.Material ?? "Ground, sand or gravel")), Width = 260 };
            // Index 1 is chosen only when an existing ground has BuildingLeft false. With no
            // ground, the default is the building on the left.
            var side = new ComboBox { ItemsSource = new[] { "Building to the left of the corner", "Building to the right of the corner" }, SelectedIndex = _doc.Ground is { BuildingLeft: false } ? 1 : 0, Width = 260 };
            var live = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Ui.Muted, FontSize = 12 };
            void upd()
            {
                // The hint reads only B′. A value within 0.01 of 8 is called the default, and a
                // value below 1 is probably centimetres.
                if (double.TryParse(bd.Text, System.Globalization.CultureInfo.InvariantCulture, out var v))
                    live.Text = Math.Abs(v - 8) < 0.01 ? "Standard for a 10 m × 10 m footprint, the PHPP's default" : v < 1 ? "Very often A/P is in centimetres (e.g. 12 m², 14.4 m → 16.667 cm): enter metres" : "The ground runs out 5 × (B′/2 + wall) and then below the slab, at least 20 m";
            }
            bd.TextChanged += (_, _) => upd(); wall.TextChanged += (_, _) => upd(); upd();
            var pick = new Button { Content = new TextBlock { Text = "Click the corner…" } };
            var cancel = new Button { Content = new TextBlock { Text = "Cancel" } };
            var w = new Window { Title = "Ground model", Width = 600, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            w.Content = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 10, Children =
            {
                new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Ground rules (EN ISO 10211 / 13370, as the PHANZ guide applies them): the building's half width on external dimensions, 0.5·B′ + wall, runs in from the top outer corner of the ground to the centre line (adiabatic); the ground runs out 5 × (0.5·B′ + wall) and down the same, at least 20 m; far side and bottom adiabatic; the ground surface outside is exterior (Rse 0.04). B′ = A / (0.5·P) on internal dimensions, as the PHPP's Ground sheet. Draw the wall and slab first; regions already painted keep their material." },
                LabelledRow("B′ (m)", bd, ph?.BDash != null ? "from the project" : "A / (0.5·P), internal"),
                LabelledRow("Wall thickness (mm)", wall, "overall, at ground level"),
                LabelledRow("Ground", mat, "λ 1.5 / 2.0 / 3.5 (EN ISO 13370)"),
                LabelledRow("Building side", side, null),
                live,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, pick } },
            } };
            cancel.Click += (_, _) => { _groundPending = null; w.Close(); };
            pick.Click += (_, _) =>
            {
                // Both numbers must parse with the invariant culture, the wall must be above zero,
                // a material must be chosen and the side must be 0 or 1. B′ itself has no range
                // check here.
                if (!(double.TryParse(bd.Text, System.Globalization.CultureInfo.InvariantCulture, out var b) && double.TryParse(wall.Text, System.Globalization.CultureInfo.InvariantCulture, out var wm) && wm > 0
                        && mat.SelectedItem is string m && !string.IsNullOrWhiteSpace(m) && side.SelectedIndex is 0 or 1)) { Toast("Check the ground inputs", true); return; }
                // The corner coordinates are left at 0. GroundClick fills them from the clicked
                // point.
                _groundPending = new GroundSetup(b, wm, 0, 0, side.SelectedIndex == 0, m);
                // Snapping is turned on with a grid of 10 so that the corner click lands on the
                // grid.
                _canvas.GridSnap = true; _canvas.Grid = 10;   // whole-mm hand picks, like every build-from
                Ui.FitOwner(w, Host);
                StartTool("ground");
                Toast("Click the top outer corner of the ground: where the section's external wall face meets the slab's outer face · whole mm (10 mm grid)");
            };
            w.Show(Host);
        }

        private void GroundClick(Vec corner)
        {
            if (_doc == null || _groundPending == null) return;
            var g = _groundPending with { CornerX = corner.X, CornerY = corner.Y };
            // The checkpoint comes before Apply. If Apply throws, the checkpoint stays, and the
            // pending setup and the tool also stay, so the user can click again.
            Checkpoint();                                     // Ctrl+Z removes it
            int n; try { n = GroundModel.Apply(_doc, g); } catch (Exception ex) { Toast("Couldn't add the ground model: " + ex.Message, true); return; }
            _groundPending = null;
            CancelTool();
            SaveAndRefresh($"Ground model added: {g.Material}, {g.HalfM:0.000} m in to the centre line, {g.OutM:0.00} m out and down; ground surface exterior, sides and bottom adiabatic ({n} region{(n == 1 ? "" : "s")} filled) · Z or Zoom to fit shows all of it");
        }

        /// <summary>
        /// The label spans both rows, the input sits top right, and the hint sits below it. Without
        /// a hint, an empty Border fills that cell.
        /// </summary>
        private static Grid LabelledRow(string label, Control input, string? hint) => new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("180,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children = { new TextBlock { Text = label, [Grid.ColumnProperty] = 0, [Grid.RowSpanProperty] = 2, VerticalAlignment = VerticalAlignment.Center }, input.WithGridCell(1, 0), (hint != null ? new TextBlock { Text = hint, Foreground = Ui.Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap }.WithGridCell(1, 1) : (Control)new Border()) },
        };

        /// <summary>
        /// Adds drawn segments to the document as one undoable step. When closedShape is set and
        /// the fill box is checked, it also fills the regions inside the new shape with the chosen
        /// material.
        /// </summary>
        private void Commit(List<Seg> segs, string what, bool closedShape = false)
        {
            if (_doc == null || segs.Count == 0) return;
            // Construction lines (checkbox or layer CONSTRUCTION): snaps only, not part of the section
            if (_constr.IsChecked == true || segs.All(s => s.Layer == "CONSTRUCTION"))
            {
                Checkpoint();        // construction is a drawing act: Ctrl+Z covers it
                _doc.UserSegs.AddRange(segs.Select(x => x with { Layer = "CONSTRUCTION", Part = "" }));
                try { _doc.Save(); Toast("Drew " + what + " as construction (snaps only, not part of the section)"); }
                catch (Exception ex) { Toast("Drew " + what + " as construction, but couldn't save beside the drawing: " + ex.Message, true); }
                _canvas.InvalidateVisual(); UpdateStatus();
                return;
            }
            Checkpoint();
            _doc.UserSegs.AddRange(segs);
            // If Rebuild fails, the segments have already been added after the checkpoint. The
            // method returns without filling or saving.
            try { _doc.Rebuild(); } catch (Exception ex) { Toast("Couldn't rebuild the regions: " + ex.Message, true); return; }   // no fill, no save: the bad shape is Ctrl+Z away
            int n = 0;
            if (closedShape && _fillNew.IsChecked == true)        // fill the regions inside the new shape
            {
                // The outline is built from each segment's point list at 0.05, dropping each
                // list's last point. Where segments join end to start, that point repeats the next
                // segment's first point.
                var poly = segs.SelectMany(x => x.Points(0.05).Take(x.Points(0.05).Count - 1)).ToList();
                var mat = Chosen;
                // Each region is tested by its interior point. A region inside the outline takes
                // the chosen material and is marked as not deleted.
                for (int i = 0; i < _doc.Count; i++)
                    if (InPolygon(poly, _doc.InsidePoint(i))) { _doc.Material[i] = mat.Name; _doc.Deleted[i] = false; n++; }
            }
            _canvas.Selected.Clear(); _canvas.SelectedEdges.Clear();
            SaveAndRefresh($"Drew {what}" + (n > 0 ? ", filled " + Chosen.Name : "") + $" · {_doc.Count} regions");
        }

        private static bool InPolygon(List<Vec> poly, Vec p)                 // ray casting
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var pi = poly[i]; var pj = poly[j];
                // Flips the result each time a ray to the right of p crosses an edge that
                // straddles p.Y. Because the straddle test excludes horizontal edges, the division
                // never has a zero denominator. For the square (0,0),(1,0),(1,1),(0,1) and p
                // (0.5,0.5), only the edge x=1 lies to the right, so there is one flip and p is
                // inside.
                if (pi.Y > p.Y != pj.Y > p.Y && p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X) inside = !inside;
            }
            return inside;
        }
    }
}
