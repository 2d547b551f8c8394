/*
 * Builds the editing panel for one side of a detail and provides the helpers it and the image
 * buttons rely on. SidePanel reads the side's 2D calculation file to draw a validation picture and
 * to decide whether a slab edge section is shown. It then wires text boxes, a combo box and a
 * checkbox so that each edit writes straight into the Side object, saves the project and refreshes
 * the list. The 1D element rows are handled by a OneDScope object that shares the detail, the side
 * and the row container. The image helpers attach reference pictures to a detail and save the
 * project.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ThermReport.Core.Project;
using ThermReport.Core.Report;

namespace ThermReport.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the bordered frame around a single stack panel. The model is read in two separate
    /// try blocks, so a file that fails to load only drops the picture or the slab edge section,
    /// and the rest of the panel is still built.
    /// </summary>
    private Control SidePanel(Detail d, Side s)
    {
        var panel = new StackPanel { Spacing = 6 };
        var frame = new Border
        {
            BorderBrush = Ui.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            Child = panel
        };
        panel.Children.Add(new TextBlock { Text = s.Name, FontWeight = FontWeight.SemiBold });
        // A missing MOULD file shows "none found", and the ground part appears only when the side
        // has ground inputs.
        panel.Children.Add(Note("2D: " + Path.GetFileName(s.CalcFile) + "   ·   Mould: " + (s.MouldFile == null ? "none found" : Path.GetFileName(s.MouldFile)) +
                                (s.Ground != null ? "   ·   Ground: " + (s.Ground.ThermGroundFile == null ? "none (enter U and length)" : Path.GetFileName(s.Ground.ThermGroundFile)) : "")));

        // the validation plot — the model will be built from this, the report will show it
        try
        {
            var m = Core.Thm.ThmReader.Read(s.CalcFile);
            var cons = Core.Report.Render.ConstructionBox(m);
            // Renders at 520 px wide with the height capped at 260 px, cropped to the construction
            // box; the Image limits below match those sizes.
            var png = Core.Report.Render.Overview(m, 520, maxHPx: 260, viewBox: cons);
            panel.Children.Add(new Image
            {
                Source = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(png)),
                MaxHeight = 260,
                MaxWidth = 520,
                HorizontalAlignment = HorizontalAlignment.Left
            });
        }
        catch (Exception ex)
        {
            // A drawing failure becomes a note instead of aborting the panel.
            panel.Children.Add(Note("Couldn't draw the model: " + ex.Message));
        }

        // 1D elements subtracted
        panel.Children.Add(new TextBlock { Text = _project?.Own != null ? "1D elements subtracted (your 1D elements; lengths measured from the model)" : "1D elements subtracted (PHPP assemblies; lengths measured from the model)", Margin = new Thickness(0, 4, 0, 0) });
        var rows = new StackPanel { Spacing = 4 };
        // Labels in the form "Id Name" for each PHPP assembly, handed to the 1D row helper.
        var names = _phpp.Assemblies.Select(a => a.Id + " " + a.Name).ToList();
        // The helper holds the state that the row buttons share; BuildRows fills the rows
        // container before it is added to the panel.
        var oneD = new OneDScope { rows = rows, owner = this, d = d, s = s, names = names, g = s.Ground };
        oneD.BuildRows();
        panel.Children.Add(rows);
        var add1d = new Button { Content = "+ 1D element" };
        add1d.Click += oneD.AddRow;
        var suggest = new Button { Content = "Suggest from model" };
        suggest.Click += oneD.SuggestFromModel;
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        btns.Children.AddRange([add1d, suggest]);
        if (_project?.Own != null) // For custom calculation sets you may also add a brand-new 1D element
        {
            var newElement = new Button { Content = new TextBlock { Text = "+ New 1D element (name, U)…" } };
            newElement.Click += oneD.AskNewElement;
            btns.Children.Add(newElement);
        }
        panel.Children.Add(btns);

        // Slab edge — when the slab is modelled under this (door-sill) side
        bool slabModelled = false;
        try
        {
            var mm = Core.Thm.ThmReader.Read(s.CalcFile);
            // The slab counts as modelled only when the side has a window component, or has a
            // polygon whose material starts with "igu" or "win frame" (ignoring case), and
            // Analysis.SlabIsModelled also agrees. A read failure leaves this false and hides the
            // section.
            slabModelled = (s.WindowComponent.HasValue || mm.Polygons.Any(p => p.Material.StartsWith("igu", StringComparison.OrdinalIgnoreCase) || p.Material.StartsWith("win frame", StringComparison.OrdinalIgnoreCase))) && Analysis.SlabIsModelled(mm);
        }
        catch
        {
        }
        if (slabModelled)
        {
            // pre-link a suggested slab edge automatically
            if (s.SlabEdge == null && !s.NotOnSlab && _project.SuggestSlabEdge(_current!) is { } edge0)
            {
                // Runs only when no edge is linked, the side isn't marked as not on the slab, and
                // the project has a suggestion. Saving sets SlabEdge, so later rebuilds of the
                // panel don't link again.
                LinkSlabEdge(s, edge0);
                Save();
                Toast($"{s.Name}: slab edge {edge0.Detail.Heading} linked automatically (same wall) · change it below if wrong", false);
            }
            // The current detail is excluded, and choices is built from the same list in the same
            // order, so a combo index maps straight back into others.
            var others = _project.Details.Where(x => x.TbKey != _current!.TbKey).ToList();
            var choices = others.Select(x => x.Detail.Heading + (x.LastPsiInternal == null ? " (no report yet)" : "")).ToList();
            var pick = new ComboBox { Width = 420, ItemsSource = choices, PlaceholderText = others.Count == 0 ? "Set up the slab edge (perimeter) detail first" : "Choose the slab edge detail" };
            // FindIndex gives -1 when nothing is linked or the linked detail is gone, which leaves
            // the combo empty. The index is set before the handler is attached, so this does not
            // relink.
            pick.SelectedIndex = others.FindIndex(x => x.TbKey == s.SlabEdge?.DetailKey);
            pick.SelectionChanged += (_, _) =>
            {
                if (pick.SelectedIndex >= 0)
                {
                    LinkSlabEdge(s, others[pick.SelectedIndex]);
                    Save();
                    RenderReport();
                    Toast("Slab edge linked", false);
                }
            };
            var plain = new Button { Content = "Sill not on slab" };
            // Setting NotOnSlab stops the automatic link on later rebuilds. Resetting the index to
            // -1 is ignored by the selection handler, which acts only on indexes of 0 or more.
            plain.Click += (_, _) => { s.SlabEdge = null; s.NotOnSlab = true; pick.SelectedIndex = -1; RenderReport(); Save(); };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.AddRange([pick, plain]);
            panel.Children.Add(Note("The slab is modelled under this side (door sill adjacent to an external floor). Its ψ includes the slab edge, so the slab edge detail's ψ is subtracted for the PHPP."));
            panel.Children.Add(Field("Slab edge detail", row, 140));
        }

        // Window component (frame + glass 1D)
        var wc = new TextBox { Text = s.WindowComponent?.ToString("0.000", Inv) ?? "", Width = 90, PlaceholderText = "W/mK" };
        wc.LostFocus += (_, _) =>
        {
            // Text that fails to parse, including empty text, clears the value to null. A stored
            // 0.0421 shows as "0.042" the next time the panel is built.
            s.WindowComponent = double.TryParse(wc.Text, System.Globalization.NumberStyles.Float, Inv, out var w) ? w : default(double?);
            Save();
            RenderReport();
        };
        panel.Children.Add(Field("Window component (frame + glass 1D, W/mK)", wc, 290));

        // Ground extent
        var g = s.Ground;
        if (g != null)
        {
            // These boxes are created in every case but only shown when there is no THERM ground
            // file, so entered values are kept but not edited while a file is used.
            var gu = new TextBox { Text = Fmt(g.EnteredU, 4), Width = 90 };
            var gl = new TextBox { Text = Fmt(g.EnteredLength, 3), Width = 90 };
            gu.LostFocus += (_, _) => { g.EnteredU = ParseD(gu.Text); Save(); RenderReport(); };
            gl.LostFocus += (_, _) => { g.EnteredLength = ParseD(gl.Text); Save(); RenderReport(); };
            if (g.ThermGroundFile == null)
            {
                panel.Children.Add(Field("Ground 1D U (W/m²K)", gu, 290));
                panel.Children.Add(Field("Ground 1D length (m)", gl, 290));
            }
            var wall = new TextBox { Text = Fmt(g.WallThicknessMm, 0), Width = 90 };
            wall.LostFocus += (_, _) => { g.WallThicknessMm = ParseD(wall.Text); Save(); RenderReport(); };
            panel.Children.Add(Field("Wall thickness for the ground extent (mm)", wall, 290));
            // Read-only summary of the imported ground data.
            panel.Children.Add(Note($"From the PHPP Ground sheet: A {Fmt(g.Area, 1)} m², P {Fmt(g.Perimeter, 1)} m, slab U {Fmt(g.SlabU, 3)}"));
        }

        // External dimensions (PHPP Areas tool)
        var conv = new CheckBox { Content = "Convert to external dimensions (PHPP Areas tool)", IsChecked = s.Conversion != null };
        // The conversion rows start visible only when the side already has a conversion.
        var convPanel = new StackPanel { Spacing = 4, IsVisible = s.Conversion != null };
        // The Δθ/Δd rows of the conversion, one per area.
        var convRows = new StackPanel { Spacing = 4 };
        conv.IsCheckedChanged += (_, _) =>
        {
            convPanel.IsVisible = conv.IsChecked == true;
            // Unticking throws away the conversion, and ticking again starts from the proposed
            // areas (the 1D elements, and the slab on ground for a ground side).
            s.Conversion = conv.IsChecked == true ? ReportProject.DefaultConversion(s, _phpp) : null;
            // The rows are rebuilt on every toggle, including when the conversion has just been
            // set to null.
            BuildConversion(s, convRows);
            RenderReport();
            Save();
        };
        BuildConversion(s, convRows);
        convPanel.Children.Add(convRows);
        convPanel.Children.Add(Note("PHPP Areas tool — print this screen: fz column = external line, fi column = internal line."));
        convPanel.Children.Add(Note("External ψ(o) = ψ(i) × fi ÷ fz.   Thickness at the 2D section = internal distance along the wall.   New external length = total − thickness × (count of the number at the corner).   Box dimensions swap when MOULD sits on the right."));
        panel.Children.Add(conv);
        panel.Children.Add(convPanel);
        (oneD.wc, oneD.convPanel, oneD.conv) = (wc, convPanel, conv);
        return frame;
    }

    /// <summary>A report input changed: the list rows showing each detail's report state are drawn again.</summary>
    private void RenderReport() => RefreshList();

    /// <summary>
    /// Example: with a conversion, an external ψ of null and an internal ψ of 0.12 gives 0.12.
    /// Without a conversion only the internal ψ is used, and 0 if that is missing too.
    /// </summary>
    private void LinkSlabEdge(Side s, DetailSetup edge)
    {
        // subtract what the PHPP export counts under that detail: internal ψ normally, external ψ where the U-value calculation has the converted wall
        var psi = s.Conversion == null ? edge.LastPsiInternal ?? 0 : edge.LastPsiExternal ?? edge.LastPsiInternal ?? 0;
        s.SlabEdge = new SlabEdgeRef { Name = edge.Detail.Heading ?? "", Psi = psi, DetailKey = edge.TbKey };
        // pre-fill the slab edge case's ground from the chosen detail's ground extent
        var donor = edge.Detail.Sides.Select(x => x.Ground).FirstOrDefault(g => g != null);
        // The donor is the first side of the chosen detail that has ground inputs. It replaces
        // this side's ground only when there is none, or when it has neither a ground file nor an
        // entered U. A new GroundInputs is built, so later edits here don't change the donor's
        // object.
        if (donor != null && (s.Ground == null || (s.Ground.ThermGroundFile == null && s.Ground.EnteredU == null))) // keep an extent already set up
            s.Ground = new GroundInputs { ThermGroundFile = donor.ThermGroundFile, SlabU = donor.SlabU, Area = donor.Area, Perimeter = donor.Perimeter, WallThicknessMm = donor.WallThicknessMm, EnteredU = donor.EnteredU, EnteredLength = donor.EnteredLength };
    }
    private string ImageDir()
    {
        // Images live under the project folder; CreateDirectory does nothing if the folder already
        // exists.
        var dir = Path.Combine(_project.Folder, "THERM reports", "images");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private async Task<bool> PasteImageAsync(Detail d)
    {
        var clipboard = Clipboard;
        if (clipboard == null) { Toast("The clipboard isn't available", true); return false; }
        Avalonia.Media.Imaging.Bitmap? bmp = null;
        // Any clipboard error is treated the same as having no picture.
        try { bmp = await clipboard.TryGetBitmapAsync(); } catch { }
        if (bmp == null) { Toast("No picture on the clipboard — copy the architect's or engineer's image first", true); return false; }
        // The bitmap is disposed once it is written to disk; only the file path is kept on the
        // detail.
        using (bmp)
        {
            // The file name is the detail number plus the local time to the second, for example
            // 12_20240101-093000.png for detail 12.
            var file = Path.Combine(ImageDir(), $"{d.Number}_{DateTime.Now:yyyyMMdd-HHmmss}.png");
            bmp.Save(file);
            // The first image on a detail is titled as the architect's detail and later ones as
            // references; the user can rename them.
            d.ReferenceImages.Add(new ReferenceImage { Title = d.ReferenceImages.Count == 0 ? "Architect's detail" : "Reference", Path = file });
        }
        Save();
        Toast("Pasted the image · give it a title (architect, engineer, location…)", false);
        return true;
    }

    private async Task<bool> AddImageFileAsync(Detail d)
    {
        var storage = StorageProvider;
        // Several files may be picked. Picked files are referenced where they are and are not
        // copied into the image folder.
        var files = await storage.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Add a reference image", AllowMultiple = true,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("Images") { Patterns = ["*.png", "*.jpg", "*.jpeg"] }]
        });
        int added = 0;
        foreach (var f in files)
        {
            // Files without a local path are skipped and are not counted.
            var local = f.TryGetLocalPath();
            if (local != null) { d.ReferenceImages.Add(new ReferenceImage { Title = Path.GetFileNameWithoutExtension(local), Path = local }); added++; }
        }
        // A cancelled picker or no usable file returns false without saving.
        if (added == 0) return false;
        Save(); Toast($"Added {added} image{(added == 1 ? "" : "s")}", false);
        return true;
    }
}
