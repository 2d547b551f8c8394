/*
 * Rebuilds the editor panel for one thermal-bridge detail, clearing _editor and adding, top to
 * bottom, a summary note, the text fields, the linked calculation files and sides, drawings,
 * reference images, the moisture section and the report buttons. Text fields write back to the
 * detail only on LostFocus, through per-field helpers. Click handlers that need the same context
 * share one ThermScope object. _loading is true for the whole rebuild and is cleared only at the
 * end.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ThermReport.Core.Project;
using ThermReport.Core.Report;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    private void BuildEditor(DetailSetup setup, TbGroup tb)
    {
        // Set before any control is created and reset only at the last line, so it covers the
        // entire rebuild.
        _loading = true;
        var d = setup.Detail;
        _editor.Children.Clear();
        _editor.Children.Add(new TextBlock { Text = tb.Name, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Navy });
        var own = _project?.Own;
        // A project-owned detail is matched to the group by Key; only then does the panel show the
        // edit and delete buttons instead of the imported summary.
        var od = own?.Details.FirstOrDefault(x => x.Key == tb.Key);
        if (own != null && od != null)
        {
            // The group number and a trailing space are prefixed only when Group has a value;
            // group 17 adds the door-sill limit remark.
            _editor.Children.Add(Note($"Project detail (no PHPP): {(tb.Group is { } g ? g + " " : "")}{tb.GroupName} · length {tb.Length:0.000} m · fRsi limit {Fmt(OwnLimit(own), 2)}" + (tb.Group == 17 ? " · group 17 (FS/BC): fRsi limit × ft applies (door sills)" : "")));
            var edit = new Button { Content = new TextBlock { Text = "Edit detail (name, kind, lengths)…" } }; edit.Click += async (_, _) => await NewDetailClickedAsync(od); var del = new Button { Content = new TextBlock { Text = "Delete detail" } }; del.Click += async (_, _) => await DeleteOwnDetailAsync(own, od); _editor.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { edit, del } });
        }
        else
            _editor.Children.Add(Note($"PHPP: {(tb.Group is { } gph ? gph + " " : "")}{tb.GroupName} · {tb.Count} row(s) · total length {tb.Length:0.000} m · ψ in PHPP {Fmt(tb.Psi, 3)}" + (tb.Group == 17 ? " · group 17 (FS/BC): fRsi limit × ft applies (door sills)" : "")));
        var title = new TextBox { Text = d.Title, Width = 420 };
        // Only the title is stored and saved inline; the other fields go through helpers that may
        // also validate or propagate the value.
        title.LostFocus += (_, _) => { d.Title = title.Text; Save(); };
        var number = new TextBox { Text = d.Number, Width = 80 };
        number.LostFocus += (_, _) => NumberEdited(d, number);
        var length = new TextBox { Text = Fmt(d.BridgeLength, 3), Width = 100 };
        length.LostFocus += (_, _) => LengthEdited(d, length);
        var author = new TextBox { Text = d.Author, Width = 200 };
        // The name is also the project's author for new details, and is remembered in the preferences.
        author.LostFocus += (_, _) => AuthorEdited(d, author);
        var org = new TextBox { Text = d.Organisation, Width = 260, PlaceholderText = "organisation (blank = your name only)" };
        org.LostFocus += (_, _) => OrganisationEdited(d, org);

        _editor.Children.Add(Field("Detail title", title, 140));
        _editor.Children.Add(Field("Detail number", number, 140));
        _editor.Children.Add(Field("Length in building (m)", length, 140));
        _editor.Children.Add(Field("Calculated by", author, 140));
        _editor.Children.Add(Field("Organisation", org, 140));

        // THERM link
        _editor.Children.Add(H("Detail"));
        // Keys starting with "frame:" get the wording for installations with several sides.
        _editor.Children.Add(Note(tb.Key.StartsWith("frame:")
            ? "What this installation is calculated from: THERM files and/or Junction drawings (one drawing per side: sill, head, jambs)."
            : "What this thermal bridge is calculated from: THERM files and/or a Junction drawing."));
        var folderBox = new ComboBox { Width = 420, ItemsSource = _folders.Select(ReportProject.DisplayName).ToList(), PlaceholderText = "or pick from the project THERM folder" };
        // IndexOf gives -1 when the linked folder is not in the list, which leaves no selection so
        // the placeholder shows. The handler is attached afterwards, so this initial selection
        // does not run EditorFolderChosen.
        folderBox.SelectedIndex = _folders.IndexOf(setup.Folder);
        folderBox.SelectionChanged += (_, _) => EditorFolderChosen(setup, d, tb, folderBox);
        // The label switches to "Change" when Folder is non-empty; the same test decides whether
        // the Unlink row is shown.
        var linkFolder = new Button { Content = new TextBlock { Text = setup.Folder.Length > 0 ? "Change THERM files…" : "Link THERM files…" } };
        // Holds the window, group, setup and detail so that the browse, unlink and paste handlers
        // act on the detail being edited.
        var therm = new ThermScope { owner = this, tb = tb, setup = setup, d = d };
        linkFolder.Click += (_, _) => therm.BrowseThermFiles();
        if (setup.Folder.Length > 0)
        {
            var unlink = new Button { Content = new TextBlock { Text = "Unlink" } };
            unlink.Click += (_, _) => therm.UnlinkThermFiles();
            _editor.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = "THERM files", FontWeight = FontWeight.SemiBold, Width = 110, VerticalAlignment = VerticalAlignment.Center }, new TextBlock { Text = setup.Folder, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 560, TextTrimming = TextTrimming.CharacterEllipsis }, unlink } });
        }
        // One panel per side of the detail, in the order of d.Sides.
        foreach (var side in d.Sides) _editor.Children.Add(SidePanel(d, side));

        // The folder picker is passed only when the project has folders; otherwise null is passed.
        BuildDrawingsSection(setup, tb, linkFolder, _folders.Count > 0 ? folderBox : null);
        _editor.Children.Add(H("Reference images (architect / engineer)"));
        var imgs = new StackPanel { Spacing = 4 };
        // Assigned before the paste button is created, so a pasted image can redraw this same
        // list.
        therm.refreshImages = () => RefreshImages(d, imgs);
        RefreshImages(d, imgs);
        var paste = new Button { Content = "Paste image" };
        paste.Click += (_, _) => therm.PasteImage();
        var addFile = new Button { Content = "Add image file…" };
        addFile.Click += async (_, _) => await AddImageClickedAsync(d, imgs);
        _editor.Children.Add(imgs);
        _editor.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { paste, addFile } });

        BuildMoistureSection(setup);

        _editor.Children.Add(H("Report"));
        var catalogue = new CheckBox { Content = "Also make the anonymised catalogue copy (details.example)" };
        var gen = new Button { Content = "Generate report", Background = Navy, Foreground = Brushes.White, Padding = new Thickness(18, 8) };
        // Enabled only when a last PDF path is set and the file still exists, which is what the
        // null-forgiving path in the click handler depends on.
        var open = new Button { Content = "Open last PDF", IsEnabled = setup.LastPdf != null && File.Exists(setup.LastPdf) };
        // Publishing needs an existing catalogue PDF; the label shows whether a submission is
        // already recorded.
        var publish = new Button { Content = new TextBlock { Text = setup.CatalogueSubmission == null ? "Publish to catalogue…" : "Sent to catalogue ✓ (send again…)" }, IsEnabled = setup.LastCataloguePdf != null && File.Exists(setup.LastCataloguePdf) };
        ToolTip.SetTip(publish, "Sends the anonymised copy (no project, address, client or names) to Contoso Consulting for the public detail catalogue. Nothing is published until it has been reviewed.");
        open.Click += (_, _) => Process.Start(new ProcessStartInfo(setup.LastPdf!) { UseShellExecute = true });
        gen.Click += async (_, _) => await GenerateClickedAsync(setup, gen, catalogue, open);
        publish.Click += async (_, _) => await PublishToCatalogueAsync(setup, publish);
        _editor.Children.Add(catalogue);
        _editor.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { gen, open, publish } });
        // Shown only after a report has stored an internal ψ. The external ψ is appended only if
        // present, e.g. -0.0345 prints as ", ψ external -0.035".
        if (setup.LastPsiInternal is { } pi) _editor.Children.Add(Note($"Last report: ψ internal {Fmt(setup.LastPsiInternal, 3)}{(setup.LastPsiExternal is { } pe ? $", ψ external {pe:0.000}" : "")}, fRsi {Fmt(setup.LastFrsi, 3)}"));
        // The editor is complete, so later field changes are treated as user edits.
        _loading = false;
    }
}
