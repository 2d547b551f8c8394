/*
 * Lets the user say which element a 1D line stands for, and returns a tuple of name, U, a third
 * string and a source tag ("phpp", "library", "cut", "drawing", "custom" or "custom+library").
 * PickOneDLine builds a modal list from PHPP assemblies, library entries, a layer cut through the
 * current drawing, a "Draw it…" entry and a custom entry. Choosing "Draw it…" calls
 * EditNamedDrawing, which opens a nested DrawingView in its own window and returns the solved U
 * and drawing text once that window closes. The third tuple slot holds the assembly Id for PHPP
 * picks, the drawing text for drawn picks, and null otherwise.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    /// <summary>
    /// Opens a 1D element's own drawing in a window and lets the user draw
    /// and solve it. Returns the solved U (null unless solved) and the latest
    /// drawing text, or null when the drawing can't be opened.
    /// </summary>
    private async Task<(double? U, string Text)?> EditNamedDrawing(string name, string text)
    {
        double? u = null;
        // Starts as the given text; the FromText callback may replace it with upgraded text, so
        // the returned text reflects the upgrade even when nothing is solved.
        string latest = text;
        DrawingDoc doc;
        try
        {
            doc = DrawingDoc.FromText(text, upgraded => latest = upgraded, 0.5);
        }
        catch (Exception ex)
        {
            Toast("Couldn't open the drawing of " + name + ": " + ex.Message, true);
            return null;
        }

        var view = new DrawingView(doc, $"1D element — {name}")
        {
            PhppSource = PhppSource, ProjectMoisture = ProjectMoisture,
        };
        // Every solve overwrites both values, so the last solve before closing is the one
        // returned.
        view.ResultsChanged += (r, d) =>
        {
            u = OneDFromDrawing.UFromSolve(d, r, out _);
            latest = d.ToText();
        };

        var win = new DrawingWindow(view)
        {
            Title = $"LANVITOR Junction — 1D element: {name} "
                + "(draw, paint, set Interior + Exterior, Solve, then close)",
        };
        // Fits the canvas once the window is open so the drawing starts in view.
        win.Opened += (_, _) => view._canvas.Fit();
        // Without a host window, show it non-modally and wait for it to close.
        var host = Host;
        if (host is not null) await win.ShowDialog(host);
        else
        {
            var closed = new TaskCompletionSource();
            win.Closed += (_, _) => closed.TrySetResult();
            win.Show();
            await closed.Task;
        }

        // The text comes back whether or not the drawing was solved, but U comes back only when
        // the document reports a solve.
        return (doc.WasSolved ? u : null, latest);
    }

    /// <summary>
    /// Asks which element a 1D line of the given length stands for: a PHPP
    /// assembly, a library element, the layers cut from this drawing at the
    /// line, an element drawn on its own, or a custom name and U.
    /// </summary>
    private async Task<(string, double, string, string)?> PickOneDLine(double[] seg, double lenMm)
    {
        // A null cut leaves the reason in cutWhy; that entry is still listed and selectable, but
        // Add then does nothing.
        var cut = OneDFromDrawing.Cut(_doc, seg, out var cutWhy, false);
        var proj = PhppSource?.Invoke();
        // Assemblies without a positive U are dropped, and those used in Areas come first, so list
        // positions line up with indexes into asms.
        var asms = proj?.Assemblies
            .Where(x => x.U is > 0d)
            .OrderByDescending(x => x.UsedInAreas)
            .ThenBy(x => x.Number)
            .ToList() ?? new List<PhppAssembly>();
        var lib = UserPrefs().OneD.Where(e => e.U is > 0d).ToList();

        var items = new List<string>();
        items.AddRange(asms.Select(x => $"PHPP  {x.Id} {x.Name} — U {x.U:0.###}"
            + (x.UsedInAreas ? "" : " (not used in Areas)")));
        items.AddRange(lib.Select(l => $"My library  {l.Label} — U {l.U:0.###}"));
        // Items run in the order assemblies, library, cut, draw, custom (always last). With 3
        // assemblies and 2 library entries, library is 3–4, iCut is 5, iDraw is 6 and custom is 7.
        int iCut = items.Count;
        items.Add(cut is not null
            ? $"From this drawing  layers at the line — U {cut.U:0.###} ({cut.Summary})"
            : "From this drawing  — not available: " + cutWhy);
        int iDraw = items.Count;
        items.Add("Draw it…  its own drawing (e.g. one stud bay, adiabatic sides), solved for U");
        items.Add("Custom (type the name and U)");
        var inv = CultureInfo.InvariantCulture;

        var list = new ListBox { ItemsSource = items, SelectedIndex = 0, MaxHeight = 260 };
        var name = new TextBox { PlaceholderText = "Name (e.g. external wall)", Width = 260 };
        // name2 serves both the cut and the draw entries; name is used only by the custom row.
        var name2 = new TextBox { PlaceholderText = "Name (e.g. external wall)", Width = 260 };
        var cutNote = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Ui.Muted,
            Text = cut is null ? "" : $"Rsi {cut.Rsi:0.00} + "
                + string.Join(" + ", cut.Layers.Select(l => $"{l.Mm:0.#}/1000 ÷ {l.Lambda:0.###} ({l.Material})"))
                + $" + Rse {cut.Rse:0.00} = R {cut.R:0.000} m²K/W → U {cut.U:0.###}"
                + (cut.Note == "" ? "" : " · " + cut.Note)
                + " · homogeneous layers only (EN ISO 6946): for framing, use Draw it…",
        };
        var namedPanel = new StackPanel { Spacing = 6 };
        namedPanel.Children.Add(name2);
        namedPanel.Children.Add(cutNote);
        var u = new TextBox { PlaceholderText = "U W/(m²·K)", Width = 110 };
        var keep = new CheckBox { Content = new TextBlock { Text = "Add to my 1D library" } };
        var custom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        custom.Children.Add(name);
        custom.Children.Add(u);
        custom.Children.Add(keep);

        // Shows the custom row only for the last item, and the shared name box for the cut or draw
        // item, with the cut's R working shown only for the cut.
        void UpdatePanels()
        {
            int i = list.SelectedIndex;
            custom.IsVisible = i == items.Count - 1;
            namedPanel.IsVisible = i == iCut || i == iDraw;
            cutNote.IsVisible = i == iCut;
        }
        list.SelectionChanged += (_, _) => UpdatePanels();
        UpdatePanels();

        var add = new Button
        {
            Content = new TextBlock { Text = "Add 1D line" },
            Background = new SolidColorBrush(Color.Parse("#12324A"), 1),
            Foreground = Brushes.White,
        };
        var cancel = new Button { Content = new TextBlock { Text = "Cancel" } };
        (string, double, string, string)? picked = null;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(add);

        var body = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
        body.Children.Add(new TextBlock
        {
            Text = $"1D line, {lenMm:0.0} mm: which element is it?",
            FontSize = 16, FontWeight = FontWeight.SemiBold,
        });
        body.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.Muted,
            Text = proj is null
                ? "No PHPP open: pick one from your 1D library or type it in. Link the PHPP later and pick its assembly in 1D elements… — its U then takes over."
                : "A PHPP assembly keeps its U from the PHPP (refreshed whenever the PHPP changes); your library and Custom are fixed values.",
        });
        body.Children.Add(list);
        body.Children.Add(custom);
        body.Children.Add(namedPanel);
        body.Children.Add(buttons);

        var w = new Window
        {
            Title = "1D line: which element?",
            Width = 640,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = body,
        };

        cancel.Click += (_, _) => w.Close();
        // Maps the selected index back through the same ranges used to build the list; each early
        // return leaves the dialog open so the user can correct the input.
        add.Click += async (_, _) =>
        {
            int i = list.SelectedIndex;
            if (i < 0) return;
            if (i < asms.Count)
            {
                var a = asms[i];
                picked = (a.Name, a.U ?? 0, a.Id, "phpp");
            }
            else if (i < iCut)
            {
                var e = lib[i - asms.Count];
                // Library entries passed the positive-U filter, so the 0 fallback is not reached
                // for listed entries.
                picked = (e.Label, e.U is double eu ? eu : 0, null, "library");
            }
            else if (i == iCut)
            {
                if (cut is null || string.IsNullOrWhiteSpace(name2.Text)) return;
                picked = (name2.Text.Trim(), cut.U, null, "cut");
            }
            else if (i == iDraw)
            {
                if (string.IsNullOrWhiteSpace(name2.Text)) return;
                var n = name2.Text.Trim();
                // The element's drawing opens while this dialog stays open, starting from empty
                // text; if it is closed unsolved or can't be opened, nothing is picked.
                var drawn = await EditNamedDrawing(n, "");
                if (drawn is not { U: { } du } result) return;
                picked = (n, du, result.Text, "drawing");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(name.Text)) return;
                // Commas become dots before parsing with the invariant culture, so "0,25" reads as
                // 0.25; zero, negative or unparsable values are ignored.
                if (!double.TryParse((u.Text ?? "").Replace(',', '.'), NumberStyles.Float, inv, out var uv) || uv <= 0)
                    return;
                // The tag records whether the user also asked to keep this value in the 1D
                // library.
                picked = (name.Text.Trim(), uv, null, keep.IsChecked == true ? "custom+library" : "custom");
            }
            w.Close();
        };

        // Closing by Cancel or the window frame leaves picked null, which the caller receives as
        // "no choice".
        await w.ShowDialog(Host);
        return picked;
    }
}
