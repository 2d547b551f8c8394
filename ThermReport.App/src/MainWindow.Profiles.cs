/*
 * Builds the profile cards for one detail, one card per side, where the PHPP assemblies standing
 * in for that side's 1D elements are picked and given lengths, a window component is entered, and
 * the optional U conversion to external dimensions is edited. It also shows a drawing in place of
 * the project page. Every edit writes straight into the Side objects and calls Save. Actions that
 * change a side's list of rows call Profiles again, because rows are only built during a rebuild.
 * BuildConversion fills a side's conversion panel and runs again whenever the conversion is
 * switched on or off. ShowDrawingAsync first leaves any drawing already shown, then fills
 * _drawHost and hides _body.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThermReport.Core.Catalogue;
using ThermReport.Core.Project;
using ThermReport.Core.Report;
using ThermReport.Core.Thm;

namespace ThermReport.App;

// ===================== The application window =====================

public sealed partial class MainWindow : Window
{
    // ---------- profiles with 1D selection ----------

    /// <summary>The side cards <see cref="Profiles"/> fills.</summary>
    private readonly StackPanel ProfilesPanel = new() { Spacing = 8 };

    /// <summary>A bordered card for one side; its title shows as the card's tip.</summary>
    private static Border Card(string title)
    {
        // The card carries no visible heading; the side's name is reachable only through the
        // tooltip set below.
        var card = new Border { BorderBrush = Ui.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12) };
        ToolTip.SetTip(card, title);
        return card;
    }

    /// <summary>
    /// Before any card is built, each side without a Ground whose OneD list is empty gets a
    /// suggestion read from its CalcFile. Sides that already have entries keep them.
    /// </summary>
    private void Profiles(DetailSetup setup, Detail d)
    {
        // The panel holds one detail's cards: a rebuild starts from an empty panel.
        ProfilesPanel.Children.Clear();
        // Ensure each profile side has a 1D entry (suggest from the 2D calc file)
        foreach (var s in d.Sides.Where(s => s.Ground == null))
            if (s.OneD.Count == 0) s.OneD = ReportProject.SuggestOneD(ThmReader.Read(s.CalcFile), _phpp.Assemblies);

        foreach (var s in d.Sides)
        {
            // Each handler and lambda below captures this per-side local.
            var side = s;
            var card = Card(side.Name);

            // Replaces the side's whole OneD list, then rebuilds every card so the new rows
            // appear. If reading or suggesting throws, OneD keeps its old list and only an error
            // toast is shown.
            void SuggestFromModel(object? a, RoutedEventArgs b)
            {
                try
                {
                    side.OneD = ReportProject.SuggestOneD(ThmReader.Read(side.CalcFile), _phpp.Assemblies);
                    Save();
                    Profiles(setup, d);                    // rebuild this detail's drawing with the selection
                    Toast($"{side.Name}: {side.OneD.Count} 1D element(s) suggested from the interior legs", false);
                }
                catch (Exception e) { Toast($"Couldn't read the 2D file: {e.Message}", true); }
            }

            // This is an async void event handler, and a cancelled pick (null) adds nothing. The
            // new entry takes the assembly's U and a 1.0 m length for the user to overwrite.
            async void AddOneD(object? a, RoutedEventArgs b)
            {
                var pick = await NewOneDAsync();
                if (pick == null) return;
                side.OneD.Add(new OneDUse { Name = pick.Label, U = pick.U, Length = 1.0 });   // u + a default 1 m length
                Save();
                // Straight to the elements list so the length can be entered right away
                var cur = _current;
                if (cur != null)
                {
                    var group = _tbs.FirstOrDefault(t => t.Key == cur.TbKey);
                    if (group != null) BuildEditor(cur, group);
                }
                Toast($"{side.Name}: added 1D {pick.Label} (U {pick.U:0.000}); set its length", false);
            }

            var stack = new StackPanel { Spacing = 6 };
            // Each OneDUse gets one row: an assembly box, a length box, its U, and a remove
            // button.
            foreach (var u in side.OneD)
            {
                var use = u;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                var pick = new ComboBox { Width = 250 };
                foreach (var n in _phpp.Assemblies.Select(a => $"{a.Id}  {a.Name}")) pick.Items.Add(n);
                // A stored name matches either "Id Name" with a single space or the bare Name,
                // while items are listed with two spaces. With Id "A1" and Name "Wall", the item
                // reads "A1  Wall" and matches "A1 Wall" or "Wall". With no match, FindIndex gives
                // −1 and the box shows no selection.
                pick.SelectedIndex = _phpp.Assemblies.FindIndex(a => use.Name == a.Id + " " + a.Name || use.Name == a.Name);
                // A U of zero or below shows as a dash instead of a number.
                var u3 = new TextBlock { Text = $"U {(use.U > 0 ? use.U.ToString("0.000") : "—")}", Width = 80, VerticalAlignment = VerticalAlignment.Center, Opacity = .7 };
                var len = new TextBox { Text = Fmt(use.Length, 2), Width = 64 }; ToolTip.SetTip(len, "Length (m)");
                pick.SelectionChanged += (sender, ev) =>
                {
                    // The index is −1 when the selection is cleared. Otherwise it maps straight
                    // into _phpp.Assemblies, because the items were added in that list's order.
                    if (pick.SelectedIndex < 0) return;
                    var a = _phpp.Assemblies[pick.SelectedIndex];
                    use.Name = a.Name; use.U = a.U ?? 0;
                    u3.Text = $"U {use.U:0.000}";
                    Save();
                    Toast($"{side.Name}: 1D set to {a.Id} {a.Name} (U {use.U:0.000})", false);
                };
                // Text that ParseD doesn't turn into a number leaves Length unchanged and does not
                // save.
                len.LostFocus += (sender, ev) => { if (ParseD(len.Text) is double l) { use.Length = l; Save(); } };
                var rm = new Button { Content = "✕", Width = 30 };
                // The row list is built only in Profiles, so removing an entry rebuilds every
                // card.
                rm.Click += (sender, ev) => { side.OneD.Remove(use); Save(); Profiles(setup, d); Toast($"{side.Name}: removed 1D {use.Name}", false); };
                row.Children.AddRange(new Control[] {
                    pick,
                    new TextBlock { Text = "Length m", Width = 70, VerticalAlignment = VerticalAlignment.Center, Opacity = .7 }, len, u3, rm });
                stack.Children.Add(row);
            }
            var add = new Button { Content = "＋ add a 1D element from the database" };
            add.Click += AddOneD;
            var suggest = new Button { Content = "Suggest from model" };
            suggest.Click += SuggestFromModel;
            ToolTip.SetTip(suggest, "Rebuild the 1D elements from this side's 2D legs — the known junction materials by name and framing fractions, anything unrecognised (e.g. rockwool) kept for a lookup");
            stack.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { add, suggest } });
            var body = new StackPanel { Spacing = 6 }; card.Child = body;
            // Ground sides get a note that their 1D elements come from the ground's own file.
            // Other sides get a note on the 2D-to-1D assumption. Both still get the editable rows.
            if (side.Ground != null)
                body.Children.Add(new TextBlock { Text = "1D elements for the ground reports come from the ground's own .therm file — exactly the calculation PHPP used (Palmer interpolation between the 0.5 and 2 m cases).", TextWrapping = TextWrapping.Wrap, Opacity = .65 });
            else
                body.Children.Add(new TextBlock { Text = "There are no 1D elements in a 2D file. These are the PHPP assemblies that go in their place in the 1D dataset when the opaque area above and below is taken as a layer of constant thickness (the PHPP 2D-to-1D assumption, applied automatically — their own u values can be used in any 'what if' model).", TextWrapping = TextWrapping.Wrap, Opacity = .65 });
            body.Children.Add(stack);

            // A side with no window component shows an empty box. On leaving the box, whatever
            // ParseD returns is stored as is, so a blank or unreadable entry replaces the old
            // value.
            var wc = new TextBox { Text = side.WindowComponent.HasValue ? Fmt(side.WindowComponent.Value, 3) : "", Width = 70 };
            wc.LostFocus += (sender, ev) => { side.WindowComponent = ParseD(wc.Text); Save(); };
            body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { new TextBlock { Text = "Window component", VerticalAlignment = VerticalAlignment.Center }, wc } });

            // The U conversion to external dimensions: off by default, switching it on proposes the areas
            var convPanel = new StackPanel { Spacing = 6, IsVisible = side.Conversion != null };
            var conv = new CheckBox { Content = "Convert to external dimensions", IsChecked = side.Conversion != null };
            conv.IsCheckedChanged += (sender, ev) =>
            {
                // While _loading is set, toggling the box neither rewrites Conversion nor saves.
                if (_loading) return;
                if (conv.IsChecked == true)
                {
                    // Switching on always replaces Conversion with a freshly proposed one from
                    // DefaultConversion, so values edited before switching off are not brought
                    // back.
                    side.Conversion = ReportProject.DefaultConversion(side, _phpp);
                    Toast($"{side.Name}: conversion to external dimensions on", false);
                }
                else
                {
                    side.Conversion = null;
                    Toast($"{side.Name}: conversion to external dimensions off", false);
                }
                convPanel.IsVisible = side.Conversion != null;
                // The panel is rebuilt after every switch; with Conversion null it ends up empty.
                BuildConversion(side, convPanel);
                Save();
            };
            BuildConversion(side, convPanel);
            body.Children.Add(conv);
            body.Children.Add(convPanel);

            ProfilesPanel.Children.Add(card);
        }
    }

    /// <summary>One Δθ/Δd row per area of the side's conversion, into <paramref name="convPanel"/>.</summary>
    private void BuildConversion(Side side, StackPanel convPanel)
    {
        convPanel.Children.Clear();
        // With no conversion the panel stays cleared and gets no note.
        if (side.Conversion == null) return;
        foreach (var ar in side.Conversion.Areas)
        {
            var area = ar;
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Ground areas show Δθ read-only, and the handler below checks Ground again, so their
            // DT is never written from here.
            var dt = new TextBox { Text = area.DT.HasValue ? Fmt(area.DT.Value, 3) : "", Width = 70, PlaceholderText = "model ΔT", IsReadOnly = area.Ground };
            // A blank box goes through ParseD, and whatever it returns is stored. Per the note, a
            // blank Δθ stands for the model's ΔT.
            dt.LostFocus += (sender, ev) => { if (!area.Ground) { area.DT = ParseD(dt.Text); Save(); } };
            var dd = new TextBox { Text = area.Dd.HasValue ? Fmt(area.Dd.Value, 3) : "", Width = 70, PlaceholderText = "model" };
            dd.LostFocus += (sender, ev) => { area.Dd = ParseD(dd.Text); Save(); };
            line.Children.AddRange(new Control[] {
                new TextBlock { Text = area.Name, Width = 300, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "Δθ K", VerticalAlignment = VerticalAlignment.Center }, dt,
                new TextBlock { Text = "Δd m", VerticalAlignment = VerticalAlignment.Center }, dd,
                new TextBlock { Text = $"U {area.U:0.000}", VerticalAlignment = VerticalAlignment.Center } });
            convPanel.Children.Add(line);
        }
        convPanel.Children.Add(Note("Δd blank = measured from the model; Δθ blank = the model's ΔT. Slab on ground: Δθ = 20 − PHPP Ground!J114 and U = Ground!P18, as the PHPP's own tool."));
    }

    // ---------- a drawing shown in place of the project page ----------

    private async Task ShowDrawingAsync(DrawingView view, string label)
    {
        // If a drawing is already shown and LeaveDrawingAsync returns false, the new drawing is
        // not shown.
        if (_shownDrawing != null && !await LeaveDrawingAsync()) return;

        var back = new Button { Content = new TextBlock { Text = "← Back to the project", FontWeight = FontWeight.SemiBold } };
        var own = new Button { Content = new TextBlock { Text = "Open in its own window" } };
        ToolTip.SetTip(own, "Move this drawing to a window of its own (e.g. onto a second screen); the project page comes back here");
        var bar = new DockPanel { Margin = new Thickness(10, 6, 10, 4) };
        var title = new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        right.Children.Add(own);
        DockPanel.SetDock(back, Dock.Left);
        DockPanel.SetDock(right, Dock.Right);
        // The title is added last, after the docked back button and right-hand group, so it takes
        // the space left between them.
        bar.Children.AddRange(new Control[] { back, right, title });
        var rule = new Border { Height = 1, Background = Ui.Line };
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(rule, Dock.Top);

        // The host holds only the current drawing, so its previous contents are cleared first.
        _drawHost.Children.Clear();
        _drawHost.Children.AddRange(new Control[] { bar, rule, view });
        _shownDrawing = view;
        // The task from LeaveDrawingAsync is discarded here, since this handler can't await it.
        view.CloseRequested += () => _ = LeaveDrawingAsync();
        back.Click += async (sender, ev) => await LeaveDrawingAsync();
        own.Click += (sender, ev) => PopOutDrawing(view, label);
        // The project body is hidden while the drawing host is shown.
        if (_body != null) _body.IsVisible = false;
        _drawHost.IsVisible = true;
    }
}
