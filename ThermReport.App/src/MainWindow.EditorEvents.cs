/*
 * Event handlers for the report editor on the main window. Most of them write a UI change into the
 * project held in _project, call Save, then refresh the affected lists or editor and show a toast
 * whose second argument marks a warning. The handlers share _project, _folders, _phpp and _tbs.
 * Combo indices are offset by one wherever index 0 means "no folder" or "nothing chosen".
 * Selection handlers return early while _loading is set, so filling controls from code doesn't
 * write back. Author and organisation edits also go to user preferences, so new projects start
 * with them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using ThermReport.Core.Licensing;
using ThermReport.Core.Project;
using ThermReport.Core.Report;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// CarryOver returns a replacement project plus the detail names it couldn't place. Because the
    /// whole project is swapped, _folders is rebuilt from its THERM root and _previous is emptied
    /// before saving and redrawing. Any exception in these steps becomes an error toast rather than
    /// propagating.
    /// </summary>
    private void CarryOverSetup(string src)
    {
        try
        {
            var (carried, missing) = ReportProject.CarryOver(src, _project.PhppFile, _phpp);
            _project = carried;
            _folders = ReportProject.Folders(_project.ThermRoot);
            _previous = new List<string>();
            Save();
            RefreshList();
            UpdateLabel();
            // At most four missing names are listed. For example, 6 missing gives "6 not in this
            // PHPP" followed by the first four names, and the toast is flagged as a warning.
            Toast($"Setup carried over from {ReportProject.NameOf(src)}: {carried.Details.Count} details"
                  + (missing.Count > 0 ? $" · {missing.Count} not in this PHPP: {string.Join(", ", missing.Take(4))}" : ""),
                  missing.Count > 0);
            ShowMatch();
        }
        catch (Exception ex)
        {
            Toast("Couldn't carry the setup over: " + ex.Message, true);
        }
    }

    private void ThermFolderChosen(ComboBox cb, TbGroup tb, TextBlock files, TextBlock status)
    {
        // Index 0 is the "no folder" entry, so entry i maps to _folders[i - 1].
        if (_loading || cb.SelectedIndex < 0) return;
        DetailSetup? setup = _project.Details.FirstOrDefault(x => x.TbKey == tb.Key);
        // Choosing "no folder" clears the folder and sides of an existing setup but keeps the
        // setup itself. When there is no setup, nothing is created or saved.
        if (cb.SelectedIndex == 0)
        {
            if (setup != null)
            {
                setup.Folder = "";
                setup.Detail.Sides.Clear();
                Save();
                Toast(tb.Name + ": no THERM folder", false);
            }
            files.Text = "";
            status.Text = setup == null ? "no match" : "set up (no folder)";
            return;
        }
        string folder = _folders[cb.SelectedIndex - 1];
        // The first folder chosen for a bridge creates a setup seeded from the PHPP data, the
        // folder list and the project's author and organisation.
        if (setup == null)
        {
            setup = ReportProject.NewSetup(tb, _phpp, _folders, _project.Author, _project.Organisation);
            _project.Details.Add(setup);
        }
        // Picking the folder already linked skips SetFolder and ApplyPhpp, so the sides already
        // read are kept. Save and refresh still run.
        if (setup.Folder != folder)
        {
            SetFolder(setup, folder, tb);
            ApplyPhpp(setup.Detail, tb);
        }
        Save();
        RefreshList();
        files.Text = ThmCountText(folder);
        status.Text = "set up";
        status.Foreground = Muted;
        Toast(tb.Name + " → " + ReportProject.DisplayName(folder), false);
    }

    private void DrawingTargetChanged(ComboBox to, ComboBox side)
    {
        // The side picker shows only for a real bridge (index above 0, offset by one into _tbs)
        // whose key starts with "frame:".
        side.IsVisible = to.SelectedIndex > 0 && _tbs[to.SelectedIndex - 1].Key.StartsWith("frame:");
    }

    private void MatchDrawingClicked(DetailDrawing dr, ComboBox to, ComboBox side)
    {
        if (to.SelectedIndex <= 0)
        {
            Toast("Choose the thermal bridge for this drawing first", true);
            return;
        }
        TbGroup tb = _tbs[to.SelectedIndex - 1];
        // For frame bridges, an unselected side (-1) is clamped to 0, the first entry of Sides.
        // Other bridges get no side.
        dr.Side = tb.Key.StartsWith("frame:") ? Sides[Math.Max(0, side.SelectedIndex)] : null;
        _project.MatchDrawing(dr, tb, _phpp, _folders);
        Save();
        RefreshList();
        Toast("Matched " + dr.Name + " to " + tb.Name
              + (dr.Side is string s ? " (" + s.ToLowerInvariant() + ")" : "")
              + (dr.Psi is double psi ? $": ψ {psi:0.0000} now feeds it" : ""), false);
        ShowMatch();
    }

    private async Task NewDetailClickedAsync(OwnDetail od)
    {
        await NewDetailAsync(od);
    }

    private async Task DeleteOwnDetailAsync(OwnSetup own, OwnDetail od)
    {
        // After confirmation, the detail and every setup sharing its key are removed, and the
        // project is saved at once.
        if (!await Confirm("Delete detail", "Delete \"" + od.Name + "\" from this project, with its drawings and setup? The project file is saved straight after.", "Delete"))
            return;
        own.Details.Remove(od);
        _project.Details.RemoveAll(x => x.TbKey == od.Key);
        Save();
        RefreshOwn();
        ShowMatch();
        Toast("Deleted detail " + od.Name, false);
    }

    private void TitleEdited(Detail d, TextBox title)
    {
        d.Title = title.Text ?? "";
        Save();
    }

    private void NumberEdited(Detail d, TextBox number)
    {
        d.Number = number.Text ?? "";
        Save();
    }

    private void LengthEdited(Detail d, TextBox length)
    {
        d.BridgeLength = ParseD(length.Text);
        Save();
    }

    private void AuthorEdited(Detail d, TextBox author)
    {
        // Unchanged text returns early, so leaving the box without editing doesn't rewrite
        // preferences or toast.
        if ((author.Text ?? "") == d.Author) return;
        d.Author = author.Text ?? "";
        _project.Author = d.Author;
        UserPrefs prefs = UserPrefs.Load();
        prefs.Author = d.Author;
        prefs.Save();
        Save();
        Toast("Calculated by: " + d.Author + " (remembered for new projects)", false);
    }

    private void OrganisationEdited(Detail d, TextBox org)
    {
        if ((org.Text ?? "") == d.Organisation) return;
        // The organisation is trimmed before storing. An empty result gives the "cleared" toast.
        d.Organisation = (org.Text ?? "").Trim();
        _project.Organisation = d.Organisation;
        UserPrefs prefs = UserPrefs.Load();
        prefs.Organisation = d.Organisation;
        prefs.Save();
        Save();
        Toast(d.Organisation.Length > 0
            ? "Organisation: " + d.Organisation + " (remembered for new projects)"
            : "Organisation cleared: reports show your name only", false);
    }

    private void EditorFolderChosen(DetailSetup setup, Detail d, TbGroup tb, ComboBox folderBox)
    {
        if (_loading || folderBox.SelectedIndex < 0) return;
        // This combo has no "none" entry, so its index maps straight into _folders. The editor is
        // rebuilt afterwards because linking can change the sides.
        SetFolder(setup, _folders[folderBox.SelectedIndex], tb);
        ApplyPhpp(d, tb);
        Save();
        Toast($"Linked {ReportProject.DisplayName(setup.Folder)}: {d.Sides.Count} side(s) found", false);
        BuildEditor(setup, tb);
    }

    private void RefreshImages(Detail d, StackPanel imgs)
    {
        imgs.Children.Clear();
        // Rows are rebuilt from scratch on each call. The scope carries a callback to this method
        // so that removing an image can redraw the list. The loop runs over a ToList snapshot.
        var scope = new ThermScope { owner = this, d = d, refreshImages = () => RefreshImages(d, imgs) };
        foreach (ReferenceImage r in d.ReferenceImages.ToList())
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var t = new TextBox { Text = r.Title, Width = 360 };
            var image = new ImageScope { scope = scope, r = r };
            // The title is saved when the box loses focus, not on each keystroke.
            t.LostFocus += new ImageTitleScope { image = image, t = t }.SaveTitle;
            var remove = new Button { Content = "Remove" };
            remove.Click += image.RemoveImage;
            row.Children.AddRange(new Control[]
            {
                t,
                new TextBlock { Text = Path.GetFileName(r.Path), Foreground = Muted, VerticalAlignment = VerticalAlignment.Center },
                remove,
            });
            imgs.Children.Add(row);
        }
    }

    private async Task AddImageClickedAsync(Detail d, StackPanel imgs)
    {
        // The list is redrawn only when a file was actually added.
        if (await AddImageFileAsync(d))
            RefreshImages(d, imgs);
    }

    private void OpenLastPdf(DetailSetup setup)
    {
        OpenFile(setup.LastPdf);
    }

    private async Task GenerateClickedAsync(DetailSetup setup, Button gen, CheckBox catalogue, Button open)
    {
        // The button stays disabled while generating, and finally re-enables it even if
        // GenerateAsync throws. Open is enabled only when a PDF path was recorded.
        gen.IsEnabled = false;
        try
        {
            await GenerateAsync(setup, catalogue.IsChecked ?? false);
            open.IsEnabled = setup.LastPdf != null;
        }
        finally
        {
            gen.IsEnabled = true;
        }
    }

    private async Task PublishToCatalogueAsync(DetailSetup setup, Button publish)
    {
        // The licence check and confirmation both come before the button is disabled for sending.
        if (!Licensed()) return;
        if (!await Confirm("Publish to the detail catalogue",
                "Send the anonymised copy of \"" + setup.Detail.Title + "\" to Northgate Envelope Studio for the public detail catalogue (details.northgate.example)?\n\nIt carries the physics only: no project, address, client, file names or people. It is reviewed before anything is published.",
                "Send"))
            return;
        publish.IsEnabled = false;
        string? metaJson = setup.LastCatalogueMeta;
        // Stored catalogue metadata is parsed; if it is absent or not a JSON object, a minimal
        // object holding only the title is sent.
        JsonObject? meta = metaJson != null ? JsonNode.Parse(metaJson) as JsonObject : null;
        meta ??= new JsonObject { ["title"] = setup.Detail.Title };
        var (ok, message, submission) = await CatalogueSubmit.Send(setup.LastCataloguePdf, meta);
        // Only a successful send records the submission and the local send time, saves, and
        // relabels the button. The relabel casts its content to TextBlock.
        if (ok)
        {
            setup.CatalogueSubmission = submission;
            setup.CatalogueSentAt = DateTime.Now;
            Save();
            ((TextBlock)publish.Content!).Text = "Sent to catalogue ✓ (send again…)";
        }
        Toast(ok ? setup.Detail.Title + ": " + message : "Not sent: " + message, !ok);
        publish.IsEnabled = true;
    }

    private static void EnablePublish(Button publish)
    {
        publish.IsEnabled = true;
    }
}
