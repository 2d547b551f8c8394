/*
 * Builds and reads back the rows of the 1D flank elements editor. FlankRowsDialog.AddRow makes one
 * horizontal line of controls per element, stores its cells as a tuple in the shared rows list and
 * wires a FlankRow to their events. Collect later walks that list and either returns every filled
 * row as a FlankElement or rejects them all. Each FlankRow holds its own cells and its dialog, so
 * picking, measuring, summing faces and opening the element's drawing all act on that row's cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ThermReport.Core.Phpp;
using ThermReport.Core.Report;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    /// <summary>The rows of the 1D flank elements editor: each row picks a PHPP assembly or a
    /// custom U, and takes a name and a length (typed, measured or summed from faces).</summary>
    private sealed class FlankRowsDialog
    {
        /// <summary>
        /// Assemblies in combo order: the code reads combo index 0 as Custom and index i as asms[i
        /// - 1].
        /// </summary>
        public List<PhppAssembly> asms;
        public PhppProject phpp;
        public DrawingView view;
        public List<string> picks;
        /// <summary>
        /// Per row: pick, name, U and length boxes, plus a kept array [source, drawing, phppId]
        /// carried over from the loaded element.
        /// </summary>
        public List<(ComboBox, TextBox, TextBox, TextBox, string[])> rows;
        public CultureInfo inv0;
        public StackPanel grid;

        internal void AddRow(FlankElement? e)
        {
            var row = new FlankRow { dialog = this, pid = e?.PhppId };
            // The assembly is found only when its id is still in asms; otherwise the row falls
            // back to Custom.
            var asm = row.pid != null ? asms.FirstOrDefault(row.IsPicked) : null;
            // The toast appears only when a project is open; with none open, Collect keeps the
            // stored id instead.
            if (e?.PhppId != null && asm == null && phpp != null)
                view.Toast($"1D element \"{e.Name}\": assembly {e.PhppId} is no longer available — kept as Custom with U {e.U:0.###}", true);
            // An assembly at asms[2] selects index 3.
            var pick = new ComboBox { ItemsSource = picks, SelectedIndex = asm == null ? 0 : asms.IndexOf(asm) + 1, Width = 250 };
            var name = new TextBox
            {
                Text = asm != null ? asm.Id + " " + asm.Name : e?.Name ?? "",
                PlaceholderText = $"Element {rows.Count + 1} (e.g. external wall)",
                Width = 220
            };
            // A picked assembly's U takes precedence over the element's U and is made read-only.
            var u = new TextBox
            {
                Text = asm?.U is { } au ? au.ToString("0.####", inv0) : e != null ? e.U.ToString("0.####", inv0) : "",
                PlaceholderText = "U W/(m²·K)",
                Width = 100,
                IsReadOnly = asm != null
            };
            // Tag holds the measured segments so that Collect can check them against the final
            // length.
            var length = new TextBox
            {
                Text = e == null ? "" : e.LengthMm.ToString("0.#", inv0),
                PlaceholderText = "length mm",
                Width = 100,
                Tag = e?.Segs
            };
            var cells = (pick, name, u, length, new[] { e?.Source, e?.Drawing, e?.PhppId });
            row.r = cells;
            // The handler is attached after SelectedIndex is set, so building the row does not run
            // OnPick.
            row.r.Item1.SelectionChanged += row.OnPick;
            rows.Add(cells);

            var measure = new Button { Content = new TextBlock { Text = "Measure", FontSize = 12 }, Padding = new Thickness(6, 2) };
            ToolTip.SetTip(measure, "Click two points on the drawing (snaps apply): the distance becomes this element's length");
            measure.Click += row.OnMeasure;
            var faces = new Button { Content = new TextBlock { Text = "= selected faces", FontSize = 12 }, Padding = new Thickness(6, 2) };
            ToolTip.SetTip(faces, "Boundaries mode: select this element's interior faces (Shift+click runs anticlockwise), then click here: their total length");
            faces.Click += row.OnFaces;

            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            line.Children.Add(cells.Item1);
            line.Children.Add(cells.Item2);
            line.Children.Add(cells.Item3);
            line.Children.Add(cells.Item4);
            line.Children.Add(measure);
            line.Children.Add(faces);
            // Only "drawing" rows get a button and only "cut" rows get a note; other sources get
            // neither.
            if (e?.Source == "drawing")
            {
                var own = new Button { Content = new TextBlock { Text = "Its drawing…", FontSize = 12 }, Padding = new Thickness(6, 2) };
                ToolTip.SetTip(own, "The 1D element's own drawing: change it and Solve; its U comes back here (Save to keep it)");
                own.Click += row.OnOwnDrawing;
                line.Children.Add(own);
            }
            else if (e?.Source == "cut")
            {
                line.Children.Add(new TextBlock
                {
                    Text = "from the layers in this drawing (refreshed on each solve)",
                    FontSize = 11,
                    Foreground = Ui.Muted,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            // The last child of the grid is the add button: rows go above it.
            grid.Children.Insert(grid.Children.Count - 1, line);
        }

        internal void OnAdd(object? sender, RoutedEventArgs e)
        {
            AddRow(null);
        }

        /// <summary>The filled rows as flank elements; null (after a toast) when a row's U or
        /// length isn't a positive number. Blank rows are skipped.</summary>
        internal List<FlankElement>? Collect()
        {
            var inv = CultureInfo.InvariantCulture;
            var list = new List<FlankElement>();
            foreach (var (pick, name, u, length, keep) in rows)
            {
                // With no project open, a Custom row keeps its stored id so it is not lost; with a
                // project open, Custom means no id.
                var phppId = pick.SelectedIndex > 0 ? asms[pick.SelectedIndex - 1].Id : phpp == null ? keep[2] : null;
                var n = (name.Text ?? "").Trim();
                var us = (u.Text ?? "").Trim();
                var ls = (length.Text ?? "").Trim();
                // A row whose three boxes are all blank is skipped.
                if (n != "" || us != "" || ls != "")
                {
                    // A comma is accepted as the decimal mark ("0,25" reads as 0.25); one bad row
                    // aborts the whole collect.
                    if (!double.TryParse(us.Replace(',', '.'), NumberStyles.Float, inv, out var uv) || uv <= 0
                        || !double.TryParse(ls.Replace(',', '.'), NumberStyles.Float, inv, out var lv) || lv <= 0)
                    {
                        view.Toast("1D element \"" + (n == "" ? "unnamed" : n) + "\": enter U (W/(m²·K)) and length (mm) as positive numbers", true);
                        return null;
                    }
                    // Measured segments no longer match a length typed over them: drop them.
                    var segs = length.Tag as List<double[]>;
                    // Each segment is [x0, y0, x1, y1]. With segments of 1000 and 500, a length of
                    // 1500.3 keeps them, but 1600 drops them (the tolerance is 0.5 mm).
                    if (segs != null && Math.Abs(segs.Sum(x => Math.Sqrt((x[2] - x[0]) * (x[2] - x[0]) + (x[3] - x[1]) * (x[3] - x[1]))) - lv) > 0.5)
                        segs = null;
                    // A blank name is numbered by position among the collected rows. The source is
                    // kept only for Custom rows.
                    list.Add(new FlankElement(n == "" ? $"Element {list.Count + 1}" : n, uv, lv, phppId, segs, phppId == null ? keep[0] : null, keep[1]));
                }
            }
            return list;
        }
    }

    /// <summary>One row of the 1D flank elements editor: (pick, name, U, length, [source,
    /// drawing, phppId]).</summary>
    private sealed class FlankRow
    {
        public string pid;
        public (ComboBox, TextBox, TextBox, TextBox, string[]) r;
        public FlankRowsDialog dialog;

        internal bool IsPicked(PhppAssembly a)
        {
            return a.Id == pid;
        }

        internal void OnPick(object? sender, SelectionChangedEventArgs e)
        {
            // Index 0 (Custom) or -1 (none) unlocks U and leaves its text as it is.
            var index = r.Item1.SelectedIndex;
            if (index <= 0)
            {
                r.Item3.IsReadOnly = false;
                return;
            }
            var asm = dialog.asms[index - 1];
            // Picking an assembly overwrites both the name and the U that were typed.
            r.Item2.Text = asm.Id + " " + asm.Name;
            r.Item3.Text = asm.U.Value.ToString("0.####", dialog.inv0);
            r.Item3.IsReadOnly = true;
        }

        internal void OnMeasure(object? sender, RoutedEventArgs e)
        {
            dialog.view.StartMeasure(r.Item4, r.Item2.Text);
        }

        internal void OnFaces(object? sender, RoutedEventArgs e)
        {
            dialog.view.LengthFromFaces(r.Item4, r.Item2.Text);
        }

        internal async void OnOwnDrawing(object? sender, RoutedEventArgs e)
        {
            // The current trimmed name and the stored drawing are passed on.
            var res = await dialog.view.EditNamedDrawing((r.Item2.Text ?? "").Trim(), r.Item5[1]);
            if (res is not { } got) return;
            // A null U means the drawing wasn't solved; a warning appears only if the drawing came
            // back different.
            if (got.Item1 is null)
            {
                if (got.Item2 != r.Item5[1])
                    dialog.view.Toast("The drawing wasn't solved after its changes, so they weren't kept: open it again, change it and Solve", true);
                return;
            }
            // Stored in the kept array so that Collect writes the new drawing into the element.
            r.Item5[1] = got.Item2;
            // The solved U replaces the text only on Custom rows; a picked assembly keeps its own
            // U.
            if (got.Item1 is { } u && r.Item1.SelectedIndex <= 0)
                r.Item3.Text = u.ToString("0.####", dialog.inv0);
        }
    }
}
