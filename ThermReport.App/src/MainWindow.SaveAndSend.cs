/*
 * Two dialogs link drawings and installation ψ values to the open project and PHPP. The first asks
 * for a name and, optionally, a thermal bridge and side. It then stores the drawing in the
 * project, ties the document's text to it and saves. The second builds one ψ choice per PHPP frame
 * and side, and hands those rows and its buttons to a PhppSend and a PhppWriteDialog. Those two
 * objects then handle checking and writing. Both dialogs read the shared _project, _phpp and _tbs
 * fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ThermReport.Core.Drawing;
using ThermReport.Core.Project;
using ThermReport.Core.Phpp;

namespace ThermReport.App;

/// <summary>Saving drawings into the project and sending installation ψ values to the PHPP.</summary>
public sealed partial class MainWindow
{
    /// <summary>Asks for a name and, optionally, the thermal bridge (and side) the drawing
    /// belongs to, then keeps the drawing inside the project. Returns null without an open
    /// project and PHPP, and false when the dialog is cancelled.</summary>
    private async Task<bool?> SaveDrawingIntoProjectAsync(DrawingDoc doc, DrawingView w)
    {
        // A null result means nothing could be saved at all, which callers can tell apart from a
        // cancelled dialog (false).
        if (_project == null || _phpp == null) return null;
        // Local copies keep the rest of the method on the project and PHPP that were open when the
        // dialog started, even if the fields change during the await below.
        var proj = _project; var phpp = _phpp;
        // The default name comes from the report title, then from the DXF file name, then falls
        // back to "Drawing". For example, an untitled doc from "x/sill.dxf" is offered as "sill".
        var nameBox = new TextBox { Text = doc.ReportInfo.Title.Length > 0 ? doc.ReportInfo.Title
            : doc.DxfPath.Length > 0 ? Path.GetFileNameWithoutExtension(doc.DxfPath) : "Drawing", Width = 380 };
        // Index 0 is the "not matched" entry, so combo index i refers to _tbs[i - 1] wherever it
        // is read.
        var tbBox = new ComboBox { ItemsSource = new List<string> { "Not matched yet (match it later on Match details)" }.Concat(_tbs.Select(t => t.Name)).ToList(), SelectedIndex = 0, Width = 480 };
        var sideBox = new ComboBox { ItemsSource = Sides, SelectedIndex = 0, Width = 140, IsVisible = false };
        // A side is asked for only when the chosen bridge is a frame, identified by a key starting
        // with "frame:".
        tbBox.SelectionChanged += (_, _) =>
            sideBox.IsVisible = tbBox.SelectedIndex > 0 && _tbs[tbBox.SelectedIndex - 1].Key.StartsWith("frame:");
        var save = new Button { Content = new TextBlock { Text = "Save into the project" }, Background = Navy, Foreground = Brushes.White };
        var cancel = new Button { Content = new TextBlock { Text = "Cancel" } };
        // The task completes once, and later TrySetResult calls are ignored, so the first of Save,
        // Cancel or window close decides the outcome.
        var tcs = new TaskCompletionSource<bool>();

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
        panel.Children.Add(Note("The drawing is kept inside the project file (no separate file). Matched to a thermal bridge, its ψ (with its 1D elements) and fRsi go to that bridge for the PHPP."));
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { new TextBlock { Text = "Name", Width = 110, VerticalAlignment = VerticalAlignment.Center }, nameBox } });
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { new TextBlock { Text = "Thermal bridge", Width = 110, VerticalAlignment = VerticalAlignment.Center }, tbBox } });
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { new TextBlock { Text = "", Width = 110 }, sideBox } });
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { save, cancel } });
        var dlg = new Window { Title = "Save into " + Path.GetFileName(proj.FileOnDisk), Width = 620, Height = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel };

        save.Click += (_, _) => { tcs.TrySetResult(true); dlg.Close(); };
        cancel.Click += (_, _) => { tcs.TrySetResult(false); dlg.Close(); };
        // Closing through the window frame counts as cancel. After Save or Cancel, this handler
        // also runs, but the result is already set.
        dlg.Closed += (_, _) => tcs.TrySetResult(false);
        // The drawing view's host window owns the dialog when it has one; otherwise this main
        // window does.
        await dlg.ShowDialog(w.Host ?? this);
        if (!await tcs.Task) return false;

        // A blank or whitespace-only name is replaced with "Drawing".
        var dr = new DetailDrawing {
            Name = (nameBox.Text ?? "").Trim() is { Length: > 0 } nm ? nm : "Drawing"
        };
        string where;
        if (tbBox.SelectedIndex > 0)
        {
            var tb = _tbs[tbBox.SelectedIndex - 1];
            // Math.Max turns an empty side selection (-1) into the first side.
            dr.Side = tb.Key.StartsWith("frame:") ? Sides[Math.Max(0, sideBox.SelectedIndex)] : null;
            proj.MatchDrawing(dr, tb, phpp, _folders);
            where = tb.Name + (dr.Side != null ? " (" + dr.Side.ToLowerInvariant() + ")" : "");
        }
        else
        {
            // An unmatched drawing is simply added to the project's drawing list.
            proj.Drawings.Add(dr);
            where = "the project, not matched yet";
        }
        // From here on, each time the document stores its text, the text is copied into this
        // project drawing and the project is saved.
        doc.AttachToStore(t => { dr.Text = t; Save(); });
        HookResults(w, dr);
        Save();
        RefreshList();
        // If the detail shown in the editor belongs to a known bridge, its editor is rebuilt.
        if (_current is { } cur && _tbs.FirstOrDefault(t => t.Key == cur.TbKey) is { } g) BuildEditor(cur, g);
        Toast($"Saved {dr.Name} into {Path.GetFileName(proj.FileOnDisk)}: {where}", false);
        return true;
    }

    private void ShowSendToPhpp()
    {
        // The checks run in this order, and each stops the dialog from opening when it fails.
        if (_phpp == null || _project == null) { Toast("Open the PHPP first", true); return; }
        if (NoPhpp()) return;
        if (!Licensed()) return;
        var proj = _project; var phpp = _phpp;
        // Only details that already hold at least one side ψ can be offered as installation
        // sources.
        var installs = proj.Details.Where(d => d.LastSidePsi.Count > 0).ToList();
        var send = new PhppSend { Owner = this, Project = proj, Phpp = phpp };

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = "Send to " + Path.GetFileName(proj.PhppFile), FontSize = 17, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(Note("Writes into the PHPP itself, after a backup copy beside it. Only plain value cells are written: where a cell is a link (e.g. =CALCS!B156, or one frame row =another), the value goes to the cell it links to, so your links keep working; a cell holding a calculation is left alone. Close the PHPP in Excel first."));
        var frsi = new CheckBox { Content = new TextBlock { Text = "Also send fRsi for the Areas thermal bridges" }, IsChecked = true };
        panel.Children.Add(frsi);

        // The per-frame section is built only when the PHPP lists frames.
        bool writable = phpp.Frames.Count > 0;
        // This list is handed to the write dialog and to send before it is filled. Both hold the
        // same list object, so they see the rows added below.
        List<(PhppFrame frame, string side, ComboBox cb, List<string> keys)> frameRows = new();
        var writing = new PhppWriteDialog { owner = this, proj = proj, send = send, installs = installs, frameRows = frameRows };
        if (writable)
        {
            panel.Children.Add(new TextBlock { Text = "Window and door installation ψ (Components)",
                FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(Note(installs.Count == 0
                ? "No installation reports yet: generate them first (they show under Install: … on the left)."
                : "For each frame type and side, pick the installation calculation to use: its own, a more conservative one from another frame, or leave the PHPP value as it is."));
            var pickAllRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var f in phpp.Frames.OrderBy(x => x.Row))
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                row.Children.Add(new TextBlock { Text = f.Name + " (" + f.Id + ")" + (f.Windows > 0 ? $" · {f.Windows} window(s)" : " · not used"),
                    Width = 300, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
                foreach (var (side, _, label) in ReportProject.FrameSides)
                {
                    // keys and entries are parallel lists, and index 0 ("" / "leave as is") keeps
                    // the PHPP value. For example, a second entry could read "Top: own 0.042".
                    var keys = new List<string> { "" };
                    var entries = new List<string> { label + ": leave as is" };
                    foreach (var d in installs.Where(d => d.LastSidePsi.ContainsKey(side)))
                    {
                        keys.Add(d.TbKey);
                        // "own" marks the calculation whose key is this frame's "frame:" + Id;
                        // other calculations show their name without the "Install: " prefix.
                        entries.Add($"{label}: {(d.TbKey == "frame:" + f.Id ? "own" : send.NameOf(d).Replace("Install: ", ""))} {d.LastSidePsi[side]:0.000}");
                    }
                    var assigned = proj.FrameSource(f, side)?.TbKey ?? "";
                    // The combo preselects the calculation already assigned to this frame and
                    // side. A missing assignment gives IndexOf -1, which becomes 0, "leave as is".
                    var sel = new ComboBox { ItemsSource = entries, SelectedIndex = Math.Max(0, keys.IndexOf(assigned)), Width = 250 };
                    frameRows.Add((f, side, sel, keys));
                    row.Children.Add(sel);
                }
                panel.Children.Add(row);
            }
            if (installs.Count > 0)
            {
                // The "use for every frame" picker lists the same installation details in the same
                // order as installs.
                var pickAll = new ComboBox { ItemsSource = installs.Select(send.NameOf).ToList(), SelectedIndex = 0, Width = 380 };
                var applyAll = new Button { Content = new TextBlock { Text = "Use for every frame" } };
                applyAll.Click += (_, _) => writing.UseForAllFrames(pickAll);
                pickAllRow.Children.AddRange(new Control[] {
                    new TextBlock { Text = "One calculation for all:", VerticalAlignment = VerticalAlignment.Center }, pickAll, applyAll });
                panel.Children.Add(pickAllRow);
            }
        }

        var checkBtn = new Button { Content = new TextBlock { Text = "Check against the PHPP" } };
        // The write button starts disabled.
        var writeBtn = new Button { Content = new TextBlock { Text = "Write to the PHPP" }, Background = Navy, Foreground = Brushes.White, IsEnabled = false };
        var result = new StackPanel { Spacing = 3 };
        (send.FrameRows, send.Write, send.Check, send.Frsi, send.Result) = (frameRows, writeBtn, checkBtn, frsi, result);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0),
            Children = { checkBtn, writeBtn } });
        panel.Children.Add(result);
        var dlg = new Window { Title = "Send to PHPP", Width = 1180, Height = 760,
            Content = new ScrollViewer { Content = panel } };

        // Changing any frame choice or the fRsi option calls Invalidate on send, so an earlier
        // check no longer stands.
        foreach (var (_, _, cb, _) in frameRows) cb.SelectionChanged += (_, _) => send.Invalidate();
        frsi.IsCheckedChanged += (_, _) => send.Invalidate();
        checkBtn.Click += send.Check_Click;
        writeBtn.Click += writing.OnWriteClick;
        // Unlike the save dialog, this window is shown without waiting, so the method returns at
        // once.
        dlg.Show(this);
    }
}
