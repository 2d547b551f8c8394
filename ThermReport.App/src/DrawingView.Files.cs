using Avalonia;
using Avalonia.Layout;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ThermReport.Core.Drawing;

namespace ThermReport.App;

/// we open, import and save the drawing in the drawing room, and start its drawing
/// and editing tools
public sealed partial class DrawingView
{
    /// the PDF behind an open drawing: we render its crop once and hand it to the
    /// canvas as a picture with its size in mm. if the file has gone, the view says
    /// so and goes on without it
    private void LoadUnderlay(DrawingDoc doc)
    {
        // The old underlay is cleared first, so a missing file or a failed render leaves the
        // canvas with no underlay rather than the previous drawing's.
        _canvas.Underlay = null;
        var u = doc.Underlay;
        if (u == null || string.IsNullOrEmpty(u.Path)) return;
        if (!File.Exists(u.Path)) { Toast("The PDF behind this drawing isn't there any more (" + Path.GetFileName(u.Path) + "): no underlay", true); return; }
        try
        {
            using var pdf = new PdfFile(u.Path);
            double wPt = u.X1 - u.X0, hPt = u.Y1 - u.Y0;
            // The render scale aims for about 5000 px on the longer side of the crop and is
            // clamped to 0.5–6. A 2000 pt wide crop gets 2.5; a 500 pt crop would get 10 but is
            // held at 6; a 20000 pt crop would get 0.25 but is raised to 0.5.
            double scale = Math.Clamp(5000.0 / Math.Max(wPt, hPt), 0.5, 6);
            var bmp = pdf.RenderCrop(u.Page, u, scale, out int w, out int h);
            // The canvas gets the size in mm, not pixels, so the picture lines up with the drawing
            // at any render scale. For example, 600 pt at 0.5 mm per pt gives 300 mm.
            _canvas.Underlay = (PdfImportWindow.ToBitmap(bmp, w, h), wPt * u.MmPerPt, hPt * u.MmPerPt);
            _canvas.ShowUnderlay = true;
        }
        catch (Exception ex) { Toast("Couldn't show the PDF underlay: " + ex.Message, true); }
    }

    /// we read a THERM file off of disk without writing a byte: the regions and the
    /// condition of the outside edges, with notes on what was found
    private async Task ImportThmAsync()
    {
        // This asks before the picker opens, so Cancel leaves the current drawing alone before any
        // file is chosen.
        if (!await OkToDiscardAsync()) return;
        var picked = await ((TopLevel)Host).StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import a THERM file", AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("THERM 7 model") { Patterns = new[] { "*.thm", "*.THM" } } }
        });
        // A cancelled picker gives an empty list, so path is null and nothing happens.
        string? path = picked.FirstOrDefault()?.TryGetLocalPath();
        if (path == null) return;
        try
        {
            var notes = new List<string>();
            // Reading and converting run off the UI thread, and the notes are filled in there.
            // They are only read after the await.
            var doc = await Task.Run(() => DrawingDoc.FromThm(ThermReport.Core.Thm.ThmReader.Read(path), null, notes));
            SetDoc(doc, Path.GetFileName(path) + " (imported, not saved)");
            _results.Text = "From THERM:\n" + string.Join("\n", notes);
            Toast($"Imported {Path.GetFileName(path)}: {doc.Count} regions, {doc.Undefined} undefined, {doc.BcOf.Count} outside edges with a condition (details in the left panel). File → Save to keep it.");
        }
        catch (Exception ex) { Toast("Couldn't import that THERM file: " + ex.Message, true); }
    }

    /// we start a new drawing with nothing in it
    private async Task NewDrawingAsync()
    {
        if (!await OkToDiscardAsync()) return;
        StartUntitled();
        Toast("New drawing: type L for a line or REC for a rectangle (mm). File → Save when you want to keep it.");
    }

    /// we start an empty drawing detached from a file (no file, so no dialogue either)
    private void StartUntitled() => SetDoc(DrawingDoc.New(""), "Untitled drawing (not saved)");

    /// where a drawing that hasn't been saved yet goes when you press Save and the
    /// window put a hook on: it saves the drawing into the project and says whether
    /// that worked, or answers null to fall back to the file dialogue. null in the
    /// stand-alone windows: those save into a .junct file
    public Func<DrawingDoc, Task<bool?>>? SaveIntoProject { get; set; }

    /// we save the drawing that's on screen (the current file if there is one, if
    /// not a dialogue asking for where)
    private async Task<bool> SaveAsync(bool askWhere = false)
    {
        if (_doc == null) return false;
        // A drawing with a store behind it, such as one opened from a .junct, writes back there.
        // The file dialogue appears only when askWhere is set.
        if (_doc.SaveHook != null && !askWhere)
        {
            try { _doc.Save(); Toast("Saved into the project"); return true; }
            catch (Exception ex) { Toast("Couldn't save the drawing: " + ex.Message, true); return false; }
        }
        // A null answer from the hook falls through to the file dialogue. A true or false answer
        // is the final outcome of the save.
        if (!askWhere && _doc.IsUntitled && SaveIntoProject is { } save)
            if (await save(_doc) is { } done) return done;
        if (!askWhere && !_doc.IsUntitled)
        {
            try { _doc.Save(); Toast("Saved " + Path.GetFileName(_doc.DocPath)); return true; }
            catch (Exception ex) { Toast("Couldn't save the drawing: " + ex.Message, true); return false; }
        }
        var picked = await ((TopLevel)Host).StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the drawing as a .junct file",
            SuggestedFileName = "detail.junct", DefaultExtension = "junct",
            FileTypeChoices = new[] { new FilePickerFileType("LANVITOR Junction file") { Patterns = new[] { "*.junct" } } }
        });
        string? path = picked?.TryGetLocalPath();
        if (path == null) return false;
        // Whatever extension the picker returns is replaced, so the file always ends in .junct.
        // This check is case-insensitive.
        if (!path.EndsWith(".junct", StringComparison.OrdinalIgnoreCase)) path = Path.ChangeExtension(path, ".junct");
        try
        {
            var proj = new ThermReport.Core.Project.ReportProject();
            var dr = new ThermReport.Core.Project.DetailDrawing { Name = Path.GetFileNameWithoutExtension(path) };
            proj.Drawings.Add(dr);
            // The drawing is tied to a fresh project holding just this one drawing. Each later
            // save writes the text into it and rewrites the whole file at path.
            _doc.AttachToStore(t => { dr.Text = t; proj.SaveTo(path); });

            HostTitle = "LANVITOR Junction — " + Path.GetFileName(path);
            Toast("Saved the drawing in " + Path.GetFileName(path) + " (geometry, materials and settings in one file)");
            return true;
        }
        catch (Exception ex) { Toast("Couldn't save the drawing: " + ex.Message, true); return false; }
    }

    /// we ask, on a drawing that began without a file and that has some work in it,
    /// whether it gets saved first.
    /// true if there's nothing unsaved or you chose to drop it, the outcome of the
    /// save if you chose to save, false on Cancel
    private async Task<bool> OkToDiscardAsync()
    {
        // Only an untitled drawing with work in it is asked about. A drawing tied to a file or a
        // store, or an empty one, passes straight through.
        if (_doc is not { IsUntitled: true, HasWork: true }) return true;
        var tcs = new TaskCompletionSource<string>();
        var say = new TextBlock { Text = "This drawing hasn't been saved. Save it first?", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        var save = new Button { Content = new TextBlock { Text = "Save…" }, Background = new SolidColorBrush(Color.Parse("#12324A")), Foreground = Brushes.White };
        var drop = new Button { Content = new TextBlock { Text = "Don't save" } };
        var cancel = new Button { Content = new TextBlock { Text = "Cancel" } };
        var dlg = new Window
        {
            Title = "Unsaved drawing", Width = 420, Height = 150, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    say,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { save, drop, cancel } }
                }
            }
        };
        save.Click += (_, _) => { tcs.TrySetResult("save"); dlg.Close(); };
        drop.Click += (_, _) => { tcs.TrySetResult("drop"); dlg.Close(); };
        cancel.Click += (_, _) => { tcs.TrySetResult("cancel"); dlg.Close(); };
        // Closing from a button also raises Closed, but TrySetResult keeps the first result, so
        // this only turns closing the window into Cancel.
        dlg.Closed += (_, _) => tcs.TrySetResult("cancel");
        await dlg.ShowDialog(Host);
        string r = await tcs.Task;
        if (r == "drop") { Toast("Unsaved drawing discarded"); return true; }
        // A save that fails or is cancelled in its own dialogue counts as not OK, so the caller
        // keeps the drawing. The && short-circuits, so no save is tried on Cancel.
        return r == "save" && await SaveAsync();
    }

    /// we open a drawing from outside (the menus above): the picker takes a .junct,
    /// an old sidecar or a DXF alike
    private async Task OpenDrawingAsync()
    {
        if (!await OkToDiscardAsync()) return;
        var picked = await ((TopLevel)Host).StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a drawing", AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("LANVITOR Junction file, older drawing or DXF") { Patterns = new[] { "*.junct", "*.junction.json", "*.dxf" } } }
        });
        string? path = picked.FirstOrDefault()?.TryGetLocalPath();
        if (path == null) return;
        // a DXF is imported, a .junct carries its drawings and hands the chosen one to the room
        if (path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)) { await LoadAsync(path); return; }
        if (path.EndsWith(".junct", StringComparison.OrdinalIgnoreCase)) { await OpenJunctAsync(path); return; }
        try
        {
            var doc = await Task.Run(() => DrawingDoc.Open(path));
            SetDoc(doc, Path.GetFileName(path));
            Toast($"Opened {Path.GetFileName(path)}: {doc.Count} regions, {doc.UserSegs.Count} drawn lines");
        }
        catch (Exception ex) { Toast("Couldn't open " + Path.GetFileName(path) + ": " + ex.Message, true); }
    }

    /// we open a drawing out of a .junct file: with more than one drawing in it a
    /// choice comes first, alone it opens. a project of a PHPP or a project with its
    /// own envelope is sent to the main window, along with a file we can't read
    private async Task OpenJunctAsync(string path)
    {
        ThermReport.Core.Project.ReportProject proj;
        try { proj = ThermReport.Core.Project.ReportProject.Read(path); }
        catch (Exception ex) { Toast("Couldn't read " + Path.GetFileName(path) + ": " + ex.Message, true); return; }
        // These project kinds are refused before any drawing is looked at. The PHPP check comes
        // first, so a project that has both is sent to its PHPP.
        if (proj.PhppFile.Length > 0) { Toast(Path.GetFileName(path) + " is the project of a PHPP: open that PHPP in the main window, then the drawing from its detail (or Match details)", true); return; }
        if (proj.Own != null) { Toast(Path.GetFileName(path) + " is a project (details without a PHPP): open it in the main window with File → Open project…", true); return; }
        var list = proj.Drawings.ToList();
        // A .junct with no drawings is refused, which rules out an empty list for list[0] below.
        if (list.Count == 0) { Toast(Path.GetFileName(path) + " has no drawings", true); return; }
        var dr = list[0];
        if (list.Count > 1)
        {
            // more than one: we ask which one, each button by its name
            var tcs = new TaskCompletionSource<ThermReport.Core.Project.DetailDrawing?>();
            var by = new StackPanel { Spacing = 6, Margin = new Avalonia.Thickness(20) };
            var pick = new Window
            {
                Title = "Which drawing?", Width = 420, Height = 360,
                Content = new ScrollViewer { Content = by }
            };
            foreach (var d in list)
            {
                var b = new Button { Content = new TextBlock { Text = d.Name } };
                // The foreach variable is a new one on each pass, so each button hands back its
                // own drawing.
                b.Click += (_, _) => { tcs.TrySetResult(d); pick.Close(); };
                by.Children.Add(b);
            }
            // Closing the chooser without a pick gives null, and opening stops there.
            pick.Closed += (_, _) => tcs.TrySetResult(null);
            await pick.ShowDialog(Host);
            if (await tcs.Task is not { } chosen) return; // not chosen
            dr = chosen;
        }
        try
        {
            // what we draw is written back into the very file it came from
            var doc = DrawingDoc.FromText(dr.Text, t =>
            {
                // The text goes into the same DetailDrawing object read from the file. The other
                // drawings in the project are written back along with it.
                dr.Text = t;
                proj.SaveTo(path);
            });
            SetDoc(doc, Path.GetFileName(path) + " — " + dr.Name);
            Toast($"Opened {dr.Name} from {Path.GetFileName(path)}: {doc.Count} regions");
        }
        catch (Exception ex) { Toast("Couldn't open the drawing: " + ex.Message, true); }
    }

    /// we start a tool: the other modes go off, and the transform tools keep a
    /// selection made beforehand and go straight on from it
    private void StartTool(string tool)
    {
        if (_doc == null) { Toast("Nothing here yet: draw the section (L line, REC rectangle) or import a DXF", true); return; }
        // Erase with a selection already made deletes it at once instead of starting the tool.
        if (tool == "erase" && (_canvas.Selected.Count > 0 || _canvas.SelectedSegs.Count > 0)) { DeleteSelected(); return; }
        _bucket.IsChecked = false;
        _bounds.IsChecked = false;
        _temps.IsChecked = false;
        // A selection of lines is kept only for the transform tools. Every other tool starts with
        // an empty selection.
        bool keepSel = (tool is "move" or "copy" or "rotate" or "mirror" or "scale" or "array") && _canvas.SelectedSegs.Count > 0;
        _canvas.Tool = tool;
        _canvas.Pending.Clear();
        _canvas.Preview = null;
        if (!keepSel) _canvas.SelectedSegs.Clear();
        if (tool == "offset") _offsetSource = null;
        _fillet1 = null;
        _cham1 = null;
        if (tool == "stretch") _stretchBox = null;
        // With a kept selection, the transform tools skip their select stage and go on from the
        // next one. An unknown tool gets an empty stage.
        _stage = tool switch
        {
            "trim" or "extend" => "pick",
            "fillet" or "chamfer" => "pick1",
            "move" or "copy" or "rotate" or "scale" => keepSel ? "base" : "select",
            "stretch" => "select",
            "tape" => "tape1",
            "protractor" => "prot1",
            "array" => keepSel ? "arrcount" : "select",
            "mirror" => keepSel ? "mirror1" : "select",
            _ => ""
        };
        // The modes depend on both the tool and the stage, so this call has to come after both are
        // set.
        SetModes();
        _canvas.Selected.Clear();
        Prompt();
        _canvas.InvalidateVisual();
        _cmd.Focus();
    }

    /// we tell the canvas whether a click picks a line and whether a drag draws a
    /// selection box, from the tool and its stage
    private void SetModes()
    {
        _canvas.PickMode = _canvas.Tool is "erase" or "offset" or "trim" or "extend" or "fillet" or "chamfer"
            || _stage is "select" or "arrcount" or "arrspace" or "factor";
        _canvas.BoxSelectMode = _stage == "select";
    }

    /// we leave the tool; a line with at least two points is finished instead
    private void CancelTool()
    {
        // Cancelling a line of two or more points keeps what was drawn rather than dropping it.
        if (_canvas.Tool == "line" && _canvas.Pending.Count >= 2) { Finish(); return; }
        StopLiveGuides();
    }

    /// <summary>Ends the tool in use with its live guide and preview, finishing nothing.</summary>
    private void StopLiveGuides()
    {
        _canvas.Tool = "";
        _stage = "";
        _canvas.Preview = null;
        _canvas.SelectedSegs.Clear();
        SetModes();
        _canvas.Pending.Clear();
        Prompt();
        _canvas.InvalidateVisual();
    }

    /// we say, in the prompt line, what a tool takes for input, marked when the
    /// drawing tools draw construction lines
    private void Prompt()
    {
        PromptText();
        bool construction = _constr.IsChecked == true && _canvas.Tool is "line" or "rect" or "circle" or "arc" or "offset";
        if (construction) _prompt.Text = "[construction] " + _prompt.Text;
    }
}
