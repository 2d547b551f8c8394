/*
 * Builds three pop-up windows for the drawing view: two import materials into the Junction
 * library, and one lists commands and keys. Each import first gathers candidates, from the
 * workbook returned by PhppSource or from a library file. It shows one checkbox per candidate,
 * with names already in the library disabled, then waits for the Import ticked button. On click,
 * the ticked rows become JMaterial objects and are registered with Materials. They replace
 * same-named entries in the user preferences, are saved, and FillMaterials refreshes the list.
 * Empty results and failures are reported with Toast instead of being thrown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;


using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ThermReport.Core.Drawing;
using ThermReport.Core.Report;
using ThermReport.Core.Thm;

namespace ThermReport.App;

public sealed partial class DrawingView : UserControl
{
    private void ImportPhppMaterials()
    {
        // PhppSource is optional. Either a missing delegate or a null workbook ends the import
        // with a warning toast before any window is built.
        var phpp = PhppSource?.Invoke();
        if (phpp is null)
        {
            Toast("Open the PHPP in the main window first: its U-values sheet holds the materials", true);
            return;
        }
        var found = Core.Phpp.PhppMaterials.From(phpp);
        if (found.Count == 0)
        {
            Toast("No layer materials found on the PHPP's U-values sheet", true);
            return;
        }
        var rows = new List<(Core.Phpp.PhppMaterial m, CheckBox box, string name)>();
        var list = new StackPanel { Spacing = 3 };
        foreach (var m in found)
        {
            var kind = m.Nearest;
            // A row counts as "same" only when the nearest library kind has this exact name
            // (ignoring case) and Differs is false. Such a row is disabled because there is
            // nothing new to import.
            var same = kind is not null && string.Equals(kind.Name, m.Name, StringComparison.OrdinalIgnoreCase) && !m.Differs;
            // Same name, different λ → import under a distinct name; the table keeps
            // each layer's own λ by name, so the PHPP and the model stay one-to-one.
            var existing = Core.Drawing.Materials.Find(m.Name);
            // The 0.0005 tolerance keeps small rounding differences from creating a duplicate. For
            // example, a library entry at λ 0.035 and a PHPP layer at 0.04 differ by 0.005. The
            // layer is then imported as "Name (PHPP, λ 0.04)", and the original entry is left
            // untouched.
            var importName = existing is not null && Math.Abs(existing.Lambda - m.Lambda) > 0.0005
                ? $"{m.Name} (PHPP, λ {m.Lambda:0.####})" : m.Name;
            // The badge is empty when there is no nearest kind. Otherwise it either shows the
            // kind's different λ or confirms the match.
            var badgeText = kind is null ? ""
                : m.Differs ? $"  ·  Junction's {kind.Name} is {kind.Lambda:0.####}"
                : "  ·  same as Junction's " + kind.Name;
            // The box is also disabled when importName is already in the library. This covers a
            // renamed "(PHPP, λ …)" entry from an earlier import, so ticking cannot register it
            // twice.
            var box = new CheckBox
            {
                IsEnabled = !same && Core.Drawing.Materials.Find(importName) is null,
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 660,
                    Text = $"{m.Name}  ·  λ {m.Lambda:0.####}  ·  in {string.Join(", ", m.UsedIn)}{badgeText}"
                           + (Core.Drawing.Materials.Find(importName) is not null ? "  (already in Junction)" : ""),
                    Foreground = m.Differs ? new SolidColorBrush(Ui.C("#B35900", "#F0A64A")) : Ui.Ink,
                },
            };
            // The computed importName is stored with the row so the click handler uses the same
            // name the row was checked against.
            rows.Add((m, box, importName));
            list.Children.Add(box);
        }
        var import = new Button { Content = new TextBlock { Text = "Import ticked" }, Background = new SolidColorBrush(Color.Parse("#12324A")), Foreground = Brushes.White };
        var win = new Window { Title = "Materials from the PHPP", Width = 760, Height = 640 };
        var scroll = new ScrollViewer();
        var page = new StackPanel { Spacing = 8, Margin = new Thickness(20) };
        page.Children.Add(new TextBlock { Text = "The PHPP's U-values materials", FontWeight = FontWeight.SemiBold });
        page.Children.Add(new TextBlock { Foreground = Ui.Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, Text =
            "Amber: λ differs from Junction's material of the same kind — the PHPP and the 2D model should use the same λ. " +
            "Imported ones keep the PHPP's λ (a name already in Junction gets its λ added), take the moisture behaviour of the matching library material, and go into your materials library." });
        page.Children.Add(import);
        page.Children.Add(list);
        scroll.Content = page;
        win.Content = scroll;
        import.Click += (_, _) =>
        {
            // IsChecked is a nullable bool, so the comparison with true treats an unset state as
            // unticked.
            var chosen = rows.Where(r => r.box.IsChecked == true).ToList();
            if (chosen.Count == 0) { Toast("Tick the materials to import first", true); return; }
            // Colour comes from MaterialColour of the moisture key. Both surface values are fixed
            // at 0.9 because the PHPP rows carry no emissivity, and a missing moisture key falls
            // back to "tight".
            var made = chosen.Select(r => new JMaterial(r.name, r.m.Lambda, MaterialColour(r.m.MoistureKey),
                "PHPP U-values (" + string.Join(", ", r.m.UsedIn) + ")", "",
                0.9, 0.9, r.m.MoistureKey ?? "tight", true)).ToList();
            // Registration happens before saving. A failed save therefore only warns, and the
            // materials stay usable for this session.
            Materials.Register(made);
            var prefs = UserPrefs();
            // Removing entries by name before appending means a re-import replaces the stored
            // entry instead of adding a second one with the same name.
            prefs.Materials.RemoveAll(x => made.Any(m => m.Name == x.Name));
            prefs.Materials.AddRange(made);
            try { prefs.Save(); } catch (Exception ex) { Toast("Imported, but couldn't save your library: " + ex.Message, true); }
            FillMaterials();
            Toast($"Imported {made.Count} material{(made.Count == 1 ? "" : "s")} from the PHPP with its λ values");
            win.Close();
        };
        // Show is non-modal, so the method returns at once. The click handler runs later and works
        // on the rows list captured by the closure.
        win.Show(Host);
    }

    // Imports a THERM material library: the chosen materials join the 2D Junction
    // library.
    private async Task ImportThermLibraryAsync()
    {
        // A fixed default location is tried first. The file picker appears only when that file
        // does not exist.
        var path = "C:\\Users\\Public\\LBNL\\THERM7.8\\lib\\material.lib";
        if (!File.Exists(path))
        {
            var files = await Host.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "THERM material library (material.lib)", AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType> { new("THERM library") { Patterns = new[] { "*.lib" } } },
            });
            // A cancelled picker gives an empty list, and a non-local storage item gives no path.
            // Both end in a null path and a silent return.
            var picked = files.FirstOrDefault()?.TryGetLocalPath();
            if (picked is null) return;
            path = picked;
        }
        List<Material> found;
        // Entries with zero or negative conductivity are dropped. A read error is shown with the
        // file name only and ends the import.
        try { found = Core.Thm.ThmReader.ReadMaterialLibrary(path).Where(m => m.Conductivity > 0).ToList(); }
        catch (Exception ex) { Toast($"Couldn't read {Path.GetFileName(path)}: {ex.Message}", true); return; }

        var rows = new List<(Material m, CheckBox box)>();
        var list = new StackPanel { Spacing = 2 };
        foreach (var m in found)
        {
            // Names already present are detected here and shown disabled with an "(already in
            // Junction)" suffix.
            var have = Materials.Find(m.Name) is not null;
            // The swatch is filled from the library entry's own colour string.
            var sw = new Border
            {
                Width = 14, Height = 14, Background = new SolidColorBrush(Color.Parse(m.Colour)),
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center,
            };
            var box = new CheckBox { IsEnabled = !have, Content = new TextBlock { Text = $"{m.Name}  ·  λ {m.Conductivity:0.####}  ·  ε {m.EmissivityFront:0.##}" + (have ? "  (already in Junction)" : "") } };
            rows.Add((m, box));
            list.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { sw, box } });
        }
        var selectAll = new Button { Content = new TextBlock { Text = "Tick all new" } };
        // Only enabled boxes are ticked, so names already in the library stay unticked.
        selectAll.Click += (_, _) => { foreach (var (_, b) in rows) if (b.IsEnabled) b.IsChecked = true; };
        var import = new Button { Content = new TextBlock { Text = "Import ticked" }, Background = new SolidColorBrush(Color.Parse("#12324A")), Foreground = Brushes.White };
        var win = new Window { Title = "Materials from THERM", Width = 760, Height = 700 };
        var scroll = new ScrollViewer();
        var page = new StackPanel { Spacing = 8, Margin = new Thickness(20) };
        // The header shows the full path, whether it is the default location or the picked file.
        page.Children.Add(new TextBlock { Text = "From " + path, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        page.Children.Add(new TextBlock { Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap, FontSize = 12,
            Text = $"{found.Count} materials (THERM's frame-cavity models are left out: Junction's Air cavity works out its λ from the cavity). " +
                   $"Imported ones keep THERM's λ, colour and surface emissivity, take a moisture behaviour guessed from the name " +
                   $"(or vapour-tight — edit to change), and go into your materials library." });
        page.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { selectAll, import } });
        page.Children.Add(list);
        scroll.Content = page;
        win.Content = scroll;
        import.Click += (_, _) =>
        {
            var chosen = rows.Where(r => r.box.IsChecked == true).Select(r => r.m).ToList();
            if (chosen.Count == 0) { Toast("Tick the materials to import first", true); return; }
            // Unlike the PHPP import, the library's own colour and front emissivity are kept, and
            // the front value is used for both surfaces. The moisture behaviour comes from
            // Ncc.MatchMaterial on the name, with "tight" when nothing matches.
            var made = chosen.Select(m => new JMaterial(m.Name, m.Conductivity, m.Colour,
                "THERM library (" + Path.GetFileName(path) + ")", "", m.EmissivityFront, m.EmissivityFront,
                Core.Moisture.Ncc.MatchMaterial(m.Name) ?? "tight", true)).ToList();
            Materials.Register(made);
            var prefs = UserPrefs();
            // Same replace-by-name step as in the PHPP import: any stored entry with the same name
            // is overwritten.
            prefs.Materials.RemoveAll(x => made.Any(m => m.Name == x.Name));
            prefs.Materials.AddRange(made);
            try { prefs.Save(); } catch (Exception ex) { Toast("Imported, but couldn't save your library: " + ex.Message, true); }
            FillMaterials();
            Toast($"Imported {made.Count} material{(made.Count == 1 ? "" : "s")} from THERM into your library (λ, colour and ε as THERM has them)");
            win.Close();
        };
        win.Show(Host);
    }

    /// <summary>
    /// Shows a fixed, read-only reference of the workflow, drawing commands, snaps, mouse actions
    /// and colour meanings in a scrollable window.
    /// </summary>
    private void ShowHelp()
    {
        (string, string)[] sections =
        [
            ("The order of the work", "Import a DXF (or start a new drawing) → paint every region (Materials from hatches…, or the paint bucket) → delete what isn't in the section (handles, hinges) → Boundaries: click outside faces, pick a condition, Set → Solve → Report (PDF)…. The summary bar above the drawing shows what's done and what's left."),
            ("Drawing (mm)", "L line/polyline, REC rectangle, C circle, A arc through 3 points, XL construction line, O offset. Click, or type x,y · @dx,dy · @length<angle · a length (towards the cursor). Enter, Esc or right-click finishes a line; C closes it."),
            ("Modify", "TR trim (click the part to cut away), EX extend lines and arcs (click near the end), F fillet (type radius, click two lines or a line and an arc), CHA chamfer (type d1,d2, click two lines), S stretch (crossing box over the ends, then base and second point), SC scale (base, factor), AR array (rows,columns then spacing), M move, CO copy, RO rotate, MI mirror, E erase, U undo. Select by clicking or a box (left→right window, right→left crossing), then Enter."),
            ("Snaps and aids", "F3 object snap: endpoint □, intersection ×, centre ⊙, midpoint △, perpendicular ⊥, nearest ○. F7 grid (spacing follows the zoom; shown bottom right). F9 grid snap: points land on the grid when no object snap is in reach. F8 ortho. Rulers along the top and left (View menu)."),
            ("Mouse", "Click: select · Shift+click: add · Ctrl+drag: box select · right or middle drag: pan · wheel: zoom · Delete: delete selected regions."),
            ("Colours", "Undefined regions: purple/grey checker. Deleted: dashed red. Boundaries mode: interior red, exterior blue, adiabatic grey, selected orange. Construction lines: dashed blue."),
        ];
        var page = new StackPanel { Spacing = 10, Margin = new Thickness(20) };
        // Each section becomes a bold heading followed by a wrapped paragraph, in the order given
        // in the array.
        foreach (var (heading, text) in sections)
        {
            page.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeight.SemiBold, FontSize = 14 });
            page.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19 });
        }
        var win = new Window { Title = "Commands and keys", Width = 720, Height = 640 };
        var scroll = new ScrollViewer { Content = page };
        win.Content = scroll;
        // Like the import windows, this is a non-modal window owned by Host.
        win.Show(Host);
    }
}
