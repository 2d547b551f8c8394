/*
 * Builds the match step, which pairs each PHPP thermal bridge with a THERM detail folder. It can
 * also offer to carry over an earlier setup, match loose junction drawings, and list folders that
 * no row shows. ShowMatch reads the window's shared state (_phpp, _project, _folders, _tbs,
 * _previous) and rebuilds _editor from scratch each time it runs. Its combo boxes and buttons hand
 * off to ThermFolderChosen, CarryOverSetup, SuggestionsDialog and MatchDrawingClicked. SelectTb
 * opens one bridge: it creates its DetailSetup on first use, re-reads PHPP values and passes it to
 * BuildEditor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;
using ThermReport.Core.Report;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    // ---- match step --------------------------------------------------------
    private void ShowMatch()
    {
        // Without both a loaded PHPP and a project the current editor content stays as it is.
        if (_phpp == null || _project == null) return;
        // Clearing the current detail and the list selection means no single bridge is being
        // edited while the overview is shown.
        _current = null;
        _tbList.SelectedItem = null;
        _editor.Children.Clear();

        // The carry-over offer appears only while earlier setups exist and this project has no
        // detail yet; once SelectTb adds any detail it is no longer offered.
        if (_previous.Count > 0 && _project.Details.Count == 0)
        {
            var ask = new StackPanel { Spacing = 4 };
            ask.Children.Add(new TextBlock
            {
                Text = "This PHPP has no LANVITOR Junction setup yet. Carry one over from an earlier version?",
                FontWeight = FontWeight.SemiBold,
            });
            ask.Children.Add(Note("Details, THERM folders, 1D elements, images and moisture settings come across; each thermal bridge is matched by name and its lengths, ψ and limits are read again from this PHPP. The earlier setup is not changed."));
            foreach (string f in _previous)
            {
                // Each button is labelled with the parent folder name, the project name from
                // ReportProject.NameOf and the file's local last-write time.
                var use = new Button { Content = new TextBlock
                { Text = $"{Path.GetFileName(Path.GetDirectoryName(f))}\\{ReportProject.NameOf(f)} — saved {File.GetLastWriteTime(f):dd/MM/yyyy HH:mm}" } };
                use.Click += (_, _) => CarryOverSetup(f);
                ask.Children.Add(use);
            }
            _editor.Children.Add(new Border
            {
                BorderBrush = Ui.WarnBorder, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 8), Background = Ui.WarnBg,
                Child = ask,
            });
        }

        if (_project.Own != null) OwnHeader();
        DetailsAtAGlance();
        MoistureSection();
        _editor.Children.Add(H(_project.Own != null
            ? "Match details: each detail and its THERM files"
            : "Match details: each PHPP thermal bridge and its THERM files"));
        // With no folders the method returns here, so the grid, the drawings section and the
        // unmatched-folder list are all skipped.
        if (_folders.Count == 0)
        {
            _editor.Children.Add(Note(string.IsNullOrEmpty(_project.ThermRoot)
                ? "Using THERM? Choose the THERM folder (Project menu): the folder that holds one sub-folder per detail. Junction drawings need no folder: open a detail on the left."
                : "No THERM detail folders (sub-folders holding .THM files) in " + _project.ThermRoot + "."));
            return;
        }

        _editor.Children.Add(Note(
            $"{_folders.Count} detail folders found in {_project.ThermRoot} (sub-folders holding .THM files; of " +
            "\"name-YYMMDD\" copies only the newest), plus loose .THM files in the THERM folder itself, grouped by name. " +
            "Suggestions match the detail number first, then the words of the name. Change any match here; click a " +
            "thermal bridge on the left to set it up in full."));

        // The "none" entry takes index 0, so folder i of _folders sits at combo index i + 1.
        var choices = new List<string> { "— none —" };
        choices.AddRange(_folders.Select(ReportProject.DisplayName));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("320,330,170,*"), Margin = new Thickness(0, 6) };
        int row = 0;
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        void Place(Control ctl, int col)
        {
            Grid.SetRow(ctl, row);
            Grid.SetColumn(ctl, col);
            grid.Children.Add(ctl);
        }
        void HeaderCell(string t, int c) => Place(new TextBlock { Text = t, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) }, c);
        HeaderCell("PHPP thermal bridge", 0); HeaderCell("THERM folder", 1); HeaderCell("Files", 2); HeaderCell("Status", 3);

        var suggestions = new List<(TbGroup, string)>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Bridges in use are listed first; the sort is stable, so each group keeps its _tbs order.
        foreach (var tb in _tbs.OrderByDescending(t => t.InUse))
        {
            row++;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            DetailSetup? saved = _project.Details.FirstOrDefault(d => d.TbKey == tb.Key);
            // A null or empty saved folder counts as no saved folder, which lets the row receive a
            // suggestion.
            string? savedFolder = saved?.Folder != null && saved.Folder.Length > 0 ? saved.Folder : null;
            // Only rows without a saved folder get a suggestion, and only those suggestions feed
            // the "Accept all" button.
            string? suggested = savedFolder == null ? ReportProject.SuggestFolder(tb, _folders) : null;
            if (suggested != null) suggestions.Add((tb, suggested));
            string? shown = savedFolder ?? suggested;
            // used gathers every folder shown in some row, saved or suggested, ignoring case; it
            // is handed to SuggestionsDialog, whose IsFree filters the unmatched list at the end.
            if (shown != null) used.Add(shown);

            Place(new TextBlock
            {
                Text  = tb.Name + (tb.InUse ? "" : "  (not used)"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = tb.InUse ? Ui.Ink : Muted,
            }, 0);

            var box = new ComboBox
            {
                Width = 320,
                ItemsSource = choices,
                SelectedIndex = Math.Max(0, _folders.IndexOf(savedFolder ?? suggested ?? "") + 1),
                Margin = new Thickness(0, 2),
            };
            TextBlock files = new() { Text = (savedFolder ?? suggested) is string s ? ThmCountText(s) : "", Foreground = Muted, VerticalAlignment = VerticalAlignment.Center };
            // Status text is chosen in order: last report ψ (with the mould value when stored),
            // then "set up", then "suggested", then "no match". The highlight colour is used only
            // for a suggestion on a bridge with no saved setup.
            TextBlock status = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Text = saved?.LastPsiInternal is double psi
                    ? $"report ψ {psi:0.000}" + (saved.LastMould is double rf ? $", mould {rf:0.00}" : "")
                    : saved != null ? "set up" : suggested != null ? "suggested" : "no match",
                Foreground = suggested != null && saved == null ? Ui.SuggestText : Muted,
            };

            TbGroup captured = tb;
            // box, files and status are locals of this iteration, so each handler updates only its
            // own row.
            box.SelectionChanged += (_, _) => ThermFolderChosen(box, captured, files, status);

            Place(box, 1);
            Place(files, 2);
            Place(status, 3);
        }

        // The count is fixed when the page is built, and the button is disabled when there is
        // nothing to accept.
        var accept = new Button { Content = $"Accept all {suggestions.Count} suggestions", IsEnabled = suggestions.Count > 0, Margin = new Thickness(0, 6) };
        // The dialog object receives the grid, the last row index, the button and both
        // collections, so its OnAccept works on this page's controls and sets.
        var accepting = new SuggestionsDialog { owner = this, row = row, grid = grid, accept = accept, suggestions = suggestions, used = used };
        accept.Click += accepting.OnAccept;
        _editor.Children.Add(accept);

        // The accept button is added before the grid, so it appears above the rows.
        _editor.Children.Add(grid);

        if (_project.Drawings.Count > 0)
        {
            _editor.Children.Add(H($"Junction drawings not matched yet ({_project.Drawings.Count})"));
            var bridgeNames = new List<string> { "(choose the thermal bridge)" };
            bridgeNames.AddRange(_tbs.Select(t => t.Name));
            // The loop runs over a copy, so it does not depend on later changes to
            // _project.Drawings.
            foreach (DetailDrawing dr in _project.Drawings.ToList())
            {
                // Index 0 is the placeholder, so selected index n refers to _tbs[n - 1].
                ComboBox to = new() { ItemsSource = bridgeNames, SelectedIndex = 0, Width = 420 };
                // The side choice starts hidden; DrawingTargetChanged receives both boxes when the
                // target changes.
                ComboBox side = new() { ItemsSource = Sides, SelectedIndex = 0, Width = 110, IsVisible = false };
                to.SelectionChanged += (_, _) => DrawingTargetChanged(to, side);
                Button match = new() { Content = new TextBlock { Text = "Match" } };
                match.Click += (_, _) => MatchDrawingClicked(dr, to, side);
                // A solved drawing shows L2D to four decimals, followed by ψ when it has one.
                string summary = dr.SolvedAt.HasValue ? $"L2D {dr.L2D:0.0000}" + (dr.Psi is double p ? $" · ψ {p:0.0000}" : "") : "not solved yet";
                _editor.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
                {
                    new TextBlock { Text = dr.Name, Width = 220, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = summary, Width = 200, VerticalAlignment = VerticalAlignment.Center, Foreground = Muted },
                    to, side, match,
                } });
            }
        }

        // unmatched folders
        var orphans = _folders.Where(accepting.IsFree).ToList();
        // Folders shown in no row are listed with their file counts, so nothing found on disk goes
        // unnoticed.
        if (orphans.Count > 0)
        {
            _editor.Children.Add(H($"THERM folders not matched to a thermal bridge ({orphans.Count})"));
            foreach (string f in orphans) _editor.Children.Add(Note(ReportProject.DisplayName(f) + " — " + ThmCountText(f)));
        }
    }

    /// <summary>
    /// Replaces the whole editor with one muted message.
    /// </summary>
    private void ShowEmpty(string text)
    {
        _editor.Children.Clear();
        _editor.Children.Add(new TextBlock { Text = text, Foreground = Muted, Margin = new Thickness(0, 40) });
    }

    private static TextBlock H(string t) => new()
    { Text = t, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Navy, Margin = new Thickness(0, 10, 0, 0) };

    private static TextBlock Note(string t) => new()
    { Text = t, Foreground = Muted, TextWrapping = TextWrapping.Wrap, FontSize = 12 };

    /// <summary>
    /// A null value shows an en dash. With dp = 3, 0.12345 becomes "0.123".
    /// </summary>
    private static string Fmt(double? v, int dp = 3) => v is double d ? d.ToString("F" + dp, Inv) : "–";

    /// <summary>
    /// A comma becomes a point before parsing with Inv, so "0,25" gives 0.25. "1,234.5" turns into
    /// "1.234.5", fails, and gives null, as does a null or blank string.
    /// </summary>
    private static double? ParseD(string? s) =>
        double.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float, Inv, out double v) ? v : null;

    /// <summary>
    /// The fixed label width keeps controls aligned when several fields are stacked.
    /// </summary>
    private static Control Field(string label, Control c, double width = 140)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new TextBlock
        { Text = label, Width = width, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(c);
        return row;
    }

    // ---------- detail level ------------------------------------------------
    private void SelectTb(TbItem? item)
    {
        // Nothing happens without a selected item, a project and a PHPP.
        if (item == null || _project == null || _phpp == null) return;
        TbGroup tb = item.Tb;
        DetailSetup? s = _project.Details.FirstOrDefault(d => d.TbKey == tb.Key);
        // On first selection a setup is created with the project's author and organisation and
        // added to the project, so later visits find it by TbKey.
        if (s == null)
        {
            s = ReportProject.NewSetup(tb, _phpp, _folders, _project.Author, _project.Organisation);
            _project.Details.Add(s);
        }
        _current = s;
        // PHPP values are applied on every selection, including for existing setups, so edits to
        // the PHPP show up when a detail is reopened.
        ReportProject.ApplyPhpp(s.Detail, tb, _phpp);
        BuildEditor(s, tb);
    }

    private void SetFolder(DetailSetup setup, string? folder, TbGroup tb)
    {
        // The frame width is passed in millimetres when the bridge has a frame, otherwise null;
        // _phpp must already be loaded.
        ReportProject.LinkFolder(setup, folder, _phpp!, tb.Frame?.WidthMm);
    }

    /// <summary>
    /// Like SetFolder, this relies on _phpp having been loaded.
    /// </summary>
    private void ApplyPhpp(Detail d, TbGroup tb) => ReportProject.ApplyPhpp(d, tb, _phpp!);
}
