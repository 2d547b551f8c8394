/*
 * Drives the project window the way a user does, working through Avalonia's logical tree. Helpers
 * find buttons, menu items, text blocks and list boxes by their visible text, raise click events
 * directly, and poll with Until, because the window loads, solves and saves without the test
 * awaiting it. Each test builds its files in a temporary folder of its own, opens a MainWindow
 * with command-line style arguments, then checks both the shown text and the project read back
 * from disk. Licensed actions run inside Unlicensed, and the THERM tests first await one shared
 * lazy install whose directory reaches the code through an environment variable.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Licensing;
using ThermReport.Core.Phpp;
using ThermReport.Core.Project;
using ThermReport.Core.Report;
using ThermReport.Core.Thm;
using Xunit;

namespace ThermReport.App.Tests;

/// <summary>The project page (MainWindow) driven as a user drives it: files given on the command line,
/// its own buttons, menu items and dialogs.</summary>
public class ProjectPageTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for every test, so each test gets its own folder for
    /// its PHPP copy, .junct, Climate folder and backups.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("project-page").FullName;
    /// <summary>
    /// Deletes recursively. An IOException while deleting is ignored, so cleanup can't turn a
    /// passing test into a failure. Other exception types are not caught.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

    /// <summary>
    /// Every logical descendant below root, so controls in nested panels are found. Dialogs are
    /// searched from their own window, which the tests reach through OwnedWindows.
    /// </summary>
    private static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();
    /// <summary>
    /// Button content may be a plain string or a TextBlock. Any other content gives "", which a
    /// non-empty label never equals and which matches only an empty prefix.
    /// </summary>
    private static string Label(object? c) => c as string ?? (c as TextBlock)?.Text ?? "";
    /// <summary>
    /// A prefix match that takes the first control in tree order. "New drawing" would also match
    /// "New drawing from a DXF…", which is why the drawing test compares Label exactly for that
    /// button.
    /// </summary>
    private static Button Btn(ILogical root, string label) => All<Button>(root).First(b => Label(b.Content).StartsWith(label));
    /// <summary>
    /// Raises Click straight on the button, so the helper itself never checks IsEnabled. Tests that
    /// care assert IsEnabled separately.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// Needs an exact header. First throws if no item carries it, so the theme test must ask for
    /// the label currently shown.
    /// </summary>
    private static void Menu(Window w, string header) =>
        All<MenuItem>(w).First(m => m.Header as string == header).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    /// <summary>
    /// A substring test over every TextBlock, so status lines can be checked by a fragment. A null
    /// Text counts as no match.
    /// </summary>
    private static bool Shows(ILogical root, string text) => All<TextBlock>(root).Any(t => t.Text?.Contains(text) == true);
    /// <summary>
    /// Uses the first ListBox in tree order, the bridge or detail list of the page. Each item's
    /// text is cut at the first newline, so an item reading "1 Wall corner" plus further lines
    /// compares as "1 Wall corner".
    /// </summary>
    private static List<string> Items(Window w) =>
        All<ListBox>(w).First().Items.Cast<object>().Select(i => i.ToString()!.Split('\n')[0]).ToList();

    private static async Task Until(Func<bool> ok, string what, int seconds = 6)
    {
        // Polls every 20 ms for at most seconds × 50 tries, 300 by default (about 6 s), and stops
        // as soon as ok() holds.
        for (var i = 0; i < seconds * 50 && !ok(); i++) await Task.Delay(20);
        // ok() is evaluated once more, so a condition that became true during the last delay still
        // passes, and the message names what was awaited.
        Assert.True(ok(), "waited for: " + what);
    }

    private static async Task<Window> Dialog(Window owner, string title, string? button = null)
    {
        // With button given, a window qualifies only if it also holds a button labelled exactly
        // so. This tells apart two dialogs sharing a title, like the "Send to PHPP" dialog and its
        // "Send" confirmation.
        await Until(() => owner.OwnedWindows.Any(x => x.Title == title && (button == null || All<Button>(x).Any(b => Label(b.Content) == button))), title);
        // Last takes the later of several matching windows, as when the first "Send to PHPP"
        // dialog is still open under its confirmation.
        return owner.OwnedWindows.Last(x => x.Title == title && (button == null || All<Button>(x).Any(b => Label(b.Content) == button)));
    }

    private static async Task<MainWindow> Open(params string[] args)
    {
        // args are what a command line would pass: a PHPP path, a .junct path, or nothing for an
        // empty page.
        var w = new MainWindow(args);
        w.Show();
        await Task.Delay(50);
        return w;
    }

    /// <summary>Runs a licensed job the way the program's own self-run switches do: enforcement off for its length.</summary>
    private static async Task Unlicensed(Func<Task> body)
    {
        // Licence.Enforced is static, so this holds for the whole process while the body runs. The
        // finally sets it back to true, not to its earlier value, even when the body throws or an
        // assertion fails.
        Licence.Enforced = false;
        try { await body(); }
        finally { Licence.Enforced = true; }
    }

    /// <summary>The test PHPP with a project beside it whose first bridge has a report: ψ, fRsi, PDF and catalogue copy.</summary>
    private string PhppWithReport()
    {
        var phpp = TestData.Phpp(Path.Combine(_dir, "House.xlsx"));
        var pdf = Path.Combine(_dir, "1_Wall_corner.pdf");
        // Only a PDF header line is written. The project just needs an existing file for LastPdf
        // and LastCataloguePdf.
        File.WriteAllText(pdf, "%PDF-1.4");
        var p = ReportProject.LoadOrNew(phpp);
        // TbKey names the PHPP's first bridge. 0.0312 later shows as "0.031" on the clipboard and
        // replaces the PHPP's ψ of 0.050. 0.812 fills the fRsi cell that starts empty.
        p.Details.Add(new DetailSetup
        {
            TbKey = "1 Wall corner", LastPsiInternal = 0.0312, LastFrsi = 0.812, LastPdf = pdf, LastCataloguePdf = pdf,
            Detail = new() { Title = "1 Wall corner" },
        });
        // Saved beside the workbook, where opening the PHPP finds it again.
        p.Save();
        return phpp;
    }

    [Fact]
    public Task APhppOnTheCommandLineListsItsThermalBridges() => Headless.Run(async () =>
    {
        var w = await Open(TestData.Phpp(Path.Combine(_dir, "House.xlsx")));
        // The list fills after Open returns, so the test waits for both bridges before reading it.
        await Until(() => Items(w).Count == 2, "the bridges listed");
        Assert.Equal(new[] { "1 Wall corner", "2 Roof eaves" }, Items(w));
        Assert.True(Shows(w, "Test house · Berlin · 3: Cool-temperate · fRsi limit 0.70"));
        Assert.True(All<MenuItem>(w).First(m => m.Header as string == "P_HPP").IsVisible);
        // Picking a bridge sets up its detail, with the PHPP's values.
        All<ListBox>(w).First().SelectedIndex = 0;
        // 0.050 is the PHPP's own ψ for the first bridge, the value the send test later
        // overwrites.
        await Until(() => Shows(w, "ψ in PHPP 0.050"), "the detail of the first bridge");
        w.Close();
    });

    [Fact]
    public Task FilesThatCantBeOpenedAreSaidSo() => Headless.Run(async () =>
    {
        var bad = Path.Combine(_dir, "Broken.xlsx");
        // Plain text under an .xlsx name. Reading it fails, the page says so and the list stays
        // empty.
        File.WriteAllText(bad, "not a workbook");
        var w = await Open(bad);
        await Until(() => Shows(w, "Couldn't read the PHPP"), "the PHPP refused");
        Assert.Empty(Items(w));
        w.Close();

        // A PHPP project's file without its PHPP beside it.
        var junct = Path.Combine(_dir, "Moved.junct");
        // A project whose PhppFile names a workbook that was never written. The message names the
        // .junct, not the missing workbook.
        new ReportProject { PhppFile = Path.Combine(_dir, "gone.xlsx") }.SaveTo(junct);
        w = await Open(junct);
        await Until(() => Shows(w, "Couldn't find the PHPP for Moved.junct"), "the missing PHPP named");
        w.Close();
    });

    [Fact]
    public Task TheWizardMakesAProjectWithoutAPhppThatReopens() => Headless.Run(async () =>
    {
        var epw = TestData.Epw(Path.Combine(_dir, "test.epw"));
        var w = await Open();
        Click(Btn(w, "New project…"));
        var wiz = (NewProjectWizard)await Dialog(w, "New project without a PHPP");
        Click(Btn(wiz, "Next →"));
        await Until(() => Shows(wiz, "Give the project a name"), "a name asked for");
        (wiz.Name_.Text, wiz.Folder.Text, wiz.Building.Text) = ("Own", _dir, "Test house");
        Click(Btn(wiz, "Next →"));
        await Until(() => Shows(wiz, "Calculate it the PHPP's way"), "the climate step");
        Click(Btn(wiz, "Next →"));
        await Until(() => Shows(wiz, "Choose the weather file, or use the climate-zone table"), "a weather file asked for");
        // The weather is loaded by calling the wizard directly, not through a file dialog.
        wiz.LoadWeather(epw);
        // Only "0." is checked, since the exact limit depends on the weather file.
        await Until(() => Shows(wiz, "fRsi limit 0."), "the fRsi limit calculated");
        Click(Btn(wiz, "Next →"));
        await Until(() => Shows(wiz, "Floor area on ground"), "the ground step");
        // The tick and Back rebuild the page with the same boxes.
        wiz.HasGround.IsChecked = false;
        await Until(() => Shows(wiz, "No ground contact"), "the ground fields gone");
        wiz.HasGround.IsChecked = true;
        await Until(() => Shows(wiz, "Floor area on ground"), "the ground fields back");
        (wiz.Area.Text, wiz.Perimeter.Text) = ("100", "40");
        Click(Btn(wiz, "Next →"));
        await Until(() => Shows(wiz, "4 Details"), "the details step");
        Click(Btn(wiz, "← Back"));
        await Until(() => Shows(wiz, "Floor area on ground"), "the ground step again");
        Click(Btn(wiz, "Next →"));
        await Until(() => Shows(wiz, "4 Details"), "the details step again");
        Click(Btn(wiz, "Create the project"));
        // Creating the project lists four standard details. Their names are checked after
        // reopening.
        await Until(() => Items(w).Count == 4, "the new project's details");
        var junct = Path.Combine(_dir, "Own.junct");
        // The weather file is copied into a Climate folder beside the project, and the project
        // records the copy's path, not test.epw's original location.
        Assert.True(File.Exists(Path.Combine(_dir, "Climate", "test.epw")));
        Assert.Equal(Path.Combine(_dir, "Climate", "test.epw"), ReportProject.OpenOwn(junct)!.Moisture.WeatherFile);
        w.Close();

        // Opens from the .junct alone, so everything shown comes from what was saved.
        w = await Open(junct);
        await Until(() => Items(w).Count == 4, "the reopened project's details");
        Assert.Equal(new[] { "Slab edge (perimeter)", "External wall corner", "Window installation", "Door installation (threshold)" }, Items(w));
        Assert.True(Shows(w, "no PHPP · fRsi limit 0."));
        w.Close();
    });

    [Fact]
    public Task AnOwnDetailIsAddedEditedAndDeleted() => Headless.Run(async () =>
    {
        var junct = Path.Combine(_dir, "Own.junct");
        // An own project with an fRsi limit from climate zone 4 and no details yet.
        ReportProject.CreateOwn(junct, new OwnSetup { Building = "T", FrsiMode = "zone", Zone = 4 });
        var w = await Open(junct);
        await Until(() => Btn(w, "+ New detail…").IsVisible, "the own project");

        Click(Btn(w, "+ New detail…"));
        var dlg = await Dialog(w, "New detail");
        // Adding with empty boxes keeps the dialog open with a message instead of creating a
        // detail.
        Click(Btn(dlg, "Add detail"));
        Assert.True(Shows(dlg, "Give the detail a name"));
        // Boxes in tree order: the first is the name, the second the length.
        var boxes = All<TextBox>(dlg).ToList();
        (boxes[0].Text, boxes[1].Text) = ("Balcony", "7.5");
        Click(Btn(dlg, "Add detail"));
        await Until(() => Items(w).Contains("Balcony"), "the added detail listed");
        // The length is parsed and saved at once: "7.5" becomes 7.5 in the file read back.
        Assert.Equal(7.5, ReportProject.OpenOwn(junct)!.Own!.Details.Single().Length);

        Click(Btn(w, "Edit detail"));
        dlg = await Dialog(w, "Edit detail");
        All<TextBox>(dlg).First().Text = "Balcony edge";
        Click(Btn(dlg, "Save"));
        await Until(() => Items(w).Contains("Balcony edge"), "the renamed detail listed");
        // The shown title follows the rename, so leaving its box keeps the new name.
        Assert.Contains(All<TextBox>(w), t => t.Text == "Balcony edge");
        // The rename reaches the saved project's detail list as well as the own-details list.
        Assert.Equal("Balcony edge", ReportProject.OpenOwn(junct)!.Details.Single().Detail.Title);

        Click(Btn(w, "+ New detail…"));
        dlg = await Dialog(w, "New detail");
        // Differs from "Balcony edge" only in letter case, and is still refused as a duplicate, so
        // names are compared without regard to case.
        All<TextBox>(dlg).First().Text = "balcony EDGE";
        Click(Btn(dlg, "Add detail"));
        Assert.True(Shows(dlg, "There's already a detail called balcony EDGE"));
        Click(Btn(dlg, "Cancel"));

        Click(Btn(w, "Delete detail"));
        // Delete asks for confirmation in its own dialog. Its "Delete" button is found by prefix.
        Click(Btn(await Dialog(w, "Delete detail"), "Delete"));
        await Until(() => Items(w).Count == 0, "the detail gone");
        var saved = ReportProject.OpenOwn(junct)!;
        // Both the own-details list and the project's detail setups are emptied.
        Assert.Empty(saved.Own!.Details);
        Assert.Empty(saved.Details);
        w.Close();
    });

    [Fact]
    public Task ASidesConversionToExternalDimensionsTakesTheSlabsDd() => Headless.Run(async () =>
    {
        var phpp = TestData.Phpp(Path.Combine(_dir, "House.xlsx"));
        var p = ReportProject.LoadOrNew(phpp);
        // Ground = new GroundInputs() gives the side ground contact, which is why the conversion
        // adds a "Slab on ground" row after the 1D wall.
        var side = new Side { Name = "2D model", CalcFile = Path.Combine(_dir, "slab.thm"), Ground = new GroundInputs(),
            OneD = [new OneDUse { Name = "01ud Timber wall", U = 0.13, Length = 1 }] };
        p.Details.Add(new DetailSetup { TbKey = "1 Wall corner", Detail = new() { Title = "1 Wall corner", Sides = [side] } });
        p.Save();
        var w = await Open(phpp);
        await Until(() => Items(w).Count == 2, "the bridges listed");
        All<ListBox>(w).First().SelectedIndex = 0;
        await Until(() => All<CheckBox>(w).Any(c => c.Content as string == "Convert to external dimensions (PHPP Areas tool)"), "the side card");
        All<CheckBox>(w).First(c => c.Content as string == "Convert to external dimensions (PHPP Areas tool)").IsChecked = true;
        await Until(() => Shows(w, "Slab on ground"), "a row per area");
        // Last box with placeholder "model", the slab row's dd box, because its row follows the
        // wall's.
        var dd = All<TextBox>(w).Last(t => t.PlaceholderText == "model");
        dd.Text = "0.45";
        // LostFocus is raised by hand. The next line reads the project from disk, so leaving the
        // box must both commit and save the value.
        dd.RaiseEvent(new Avalonia.Input.FocusChangedEventArgs(Avalonia.Input.InputElement.LostFocusEvent));
        var areas = ReportProject.LoadOrNew(phpp).Details.Single().Detail.Sides[0].Conversion!.Areas;
        Assert.Equal(["01ud Timber wall", "Slab on ground"], areas.Select(a => a.Name));
        Assert.Equal((0.45, 0.15), (areas[1].Dd, areas[1].U));   // U: PHPP Ground!P18
        w.Close();
    });

    [Fact]
    public Task ADetailsDrawingIsLeftMidLineUnlinkedAndReopenedFromItsOwnWindow() => Headless.Run(async () =>
    {
        var phpp = TestData.Phpp(Path.Combine(_dir, "House.xlsx"));
        var w = await Open(phpp);
        await Until(() => Items(w).Count == 2, "the bridges listed");
        // Opening a PHPP also shows the licence window. It is closed here, and Single assumes it
        // is the only owned window.
        await Until(() => w.OwnedWindows.Any(o => o is LicenceWindow), "the licence window the start shows");
        w.OwnedWindows.Single().Close();
        w.CaptureRenderedFrame();                                        // the page takes the focus back
        All<ListBox>(w).First().SelectedIndex = 0;
        await Until(() => All<Button>(w).Any(b => Label(b.Content) == "New drawing from a DXF…"), "the detail editor");
        Click(All<Button>(w).Last(b => Label(b.Content) == "New drawing"));
        await Until(() => All<DrawingView>(w).Any(v => v.Doc != null), "the workbench");
        // The command box is recognised by its placeholder starting with "Command:".
        var cmd = All<TextBox>(w).First(t => t.PlaceholderText?.StartsWith("Command:") == true);
        // Refocuses the command box before each line, so both the typed text and Enter go to it.
        void Type(params string[] lines)
        {
            foreach (var line in lines)
            {
                cmd.Focus();
                // An empty line sends Enter alone, which ends the running command.
                if (line.Length > 0) w.KeyTextInput(line);
                w.KeyPress(Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.None, null);
            }
        }
        async Task BackAndOpen()
        {
            Click(Btn(w, "← Back to the project"));
            await Task.Delay(50);
            await Until(() => All<Button>(w).Any(b => Label(b.Content) == "Open"), "the project page");
            Click(All<Button>(w).Single(b => Label(b.Content) == "Open"));
            await Until(() => All<DrawingView>(w).Any(v => v.Doc != null), "the drawing");
        }
        // Leaving mid-line finishes nothing: the two points typed are not a line of the drawing.
        Type("L", "0,0", "@100,0");
        await BackAndOpen();
        Assert.Empty(All<DrawingView>(w).Single().Doc!.UserSegs);
        // Unlink empties the row's text, and Open then starts from that empty text.
        Type("L", "0,0", "@100,0", "");
        Assert.Single(All<DrawingView>(w).Single().Doc!.UserSegs);
        Click(Btn(w, "← Back to the project"));
        await Until(() => All<Button>(w).Any(b => Label(b.Content) == "Unlink"), "the project page");
        Click(Btn(w, "Unlink"));
        // After Unlink, the saved drawing text is empty, and the next Open starts from it.
        Assert.Empty(ReportProject.LoadOrNew(phpp).Details.Single().Drawings.Single().Text);
        Click(All<Button>(w).Single(b => Label(b.Content) == "Open"));
        await Until(() => All<DrawingView>(w).Any(v => v.Doc != null), "the drawing");
        Assert.Empty(All<DrawingView>(w).Single().Doc!.UserSegs);
        // Moved to its own window and closed there, the drawing opens on the page again.
        Click(Btn(w, "Open in its own window"));
        // Assert.Single returns the one DrawingWindow and fails if there are none or several.
        var own = Assert.Single(w.OwnedWindows.OfType<DrawingWindow>());
        own.Close();
        await Until(() => !own.IsVisible, "its window closed");
        Click(All<Button>(w).Single(b => Label(b.Content) == "Open"));
        // The same view is hosted by the page window again, checked through its top level, not
        // through a new view.
        await Until(() => TopLevel.GetTopLevel(own.View) == w, "the drawing back on the page");
        w.Close();
    });

    /// <summary>The THERM stand-in (stubs/Therm) behind LANVITOR_THERM_DIR, built once for these tests.</summary>
    private static readonly Lazy<Task> Therm = new(async () =>
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "Therm", "install.sh"))) root = root.Parent!;
        var dir = Directory.CreateTempSubdirectory("therm-standin").FullName;
        // Runs the install script with sh, passing the fresh temporary folder as its target.
        using var p = System.Diagnostics.Process.Start("sh", [Path.Combine(root.FullName, "stubs", "Therm", "install.sh"), dir]);
        await p.WaitForExitAsync();
        // Set process-wide once the script has finished. Lazy runs this body only once, so every
        // THERM test awaits the same install.
        Environment.SetEnvironmentVariable("LANVITOR_THERM_DIR", dir);
    });

    /// <summary>200 mm softwood and 100 mm mineral wool, 600 mm high, exterior on the left and interior on the right.</summary>
    private string WallText()
    {
        var doc = DrawingDoc.FromDxf(WorkbenchTests.WriteDxf(Path.Combine(_dir, "wall.dxf")), _ => { });
        // Each region is assigned by its inside point: x below 200 is softwood, the rest (200…300)
        // mineral wool.
        for (int i = 0; i < doc.Count; i++) doc.Material[i] = doc.InsidePoint(i).X < 200 ? "Softwood" : "Mineral wool";
        // Only vertical boundary edges at x = 0 or 300 get a condition: an edge from (0,0) to
        // (0,600) becomes Exterior, one at x = 300 Interior. The horizontal top and bottom edges
        // get none.
        foreach (var (key, a, b) in doc.BoundaryEdges())
            if (doc.Net.V[a].X == doc.Net.V[b].X && doc.Net.V[a].X is 0 or 300)
                doc.BcOf[key] = doc.Net.V[a].X == 0 ? Bc.Exterior.Name : Bc.Interior.Name;
        return doc.ToText();
    }

    [Fact]
    public Task EveryDrawingIsSolvedInThermAndTheSummaryStays() => Headless.Run(() => Unlicensed(async () =>
    {
        await Therm.Value;
        var phpp = TestData.Phpp(Path.Combine(_dir, "House.xlsx"));
        var p = ReportProject.LoadOrNew(phpp);
        p.Details.Add(new DetailSetup { TbKey = "1 Wall corner", Detail = new() { Title = "1 Wall corner" },
            Drawings = [new DetailDrawing { Name = "Wall", Text = WallText() }, new DetailDrawing { Name = "Empty" }] });
        p.Save();
        var w = await Open(phpp);
        await Until(() => Items(w).Count == 2, "the bridges listed");
        Menu(w, "Solve all drawings in THERM (this PC)");
        // Up to 10 s, since solving runs an external program.
        await Until(() => Shows(w, "THERM solved"), "the summary", 10);
        Dispatcher.UIThread.RunJobs();                                  // no progress message is left to cover the summary
        // "1 of 2" counts the empty drawing as unsolved.
        Assert.True(Shows(w, "THERM solved 1 of 2 drawing(s), saved in House.junct"));
        Assert.True(Shows(w, "Empty: nothing drawn"));
        // Only the drawing that was solved gets a THERM result recorded.
        Assert.NotNull(ReportProject.LoadOrNew(phpp).Details.Single().Drawings[0].ThermThm);
        w.Close();
    }));

    [Fact]
    public Task AThermDetailsReportShowsThePhppBuildUps() => Headless.Run(() => Unlicensed(async () =>
    {
        await Therm.Value;
        string thmx = Path.Combine(_dir, "wall.thmx"), thm = Path.Combine(_dir, "wall.thm");
        ThmxWriter.Write(DrawingDoc.FromText(WallText(), _ => { }), thmx, "Wall");
        // The wall is written as THMX and solved before the window opens, so the side points at an
        // existing results file.
        await ThermRunner.SolveAsync(thmx, thm);
        var phpp = TestData.Phpp(Path.Combine(_dir, "House.xlsx"));
        var p = ReportProject.LoadOrNew(phpp);
        // Length 0.6 m matches the wall's 600 mm height.
        var side = new Side { Name = "2D model", CalcFile = thm, OneD = [new OneDUse { Name = "01ud Timber wall", U = 0.13, Length = 0.6 }] };
        p.Details.Add(new DetailSetup { TbKey = "1 Wall corner", Detail = new() { Title = "1 Wall corner", Sides = [side] } });
        p.Save();
        var w = await Open(phpp);
        await Until(() => Items(w).Count == 2, "the bridges listed");
        All<ListBox>(w).First().SelectedIndex = 0;
        await Until(() => All<Button>(w).Any(b => Label(b.Content) == "Generate report"), "the detail editor");
        Click(Btn(w, "Generate report"));
        // Up to 20 s for the report, which is longer than the default wait.
        await Until(() => Shows(w, "Report written"), "the report", 20);
        var pdf = ReportProject.LoadOrNew(phpp).Details.Single().LastPdf!;
        Assert.Contains("1D build-ups (PHPP U-values sheet)", WorkbenchTests.OutlineTitles(pdf));
        w.Close();
    }));

    [Fact]
    public Task PsiIsCopiedAndSentToThePhppWithABackup() => Headless.Run(() => Unlicensed(async () =>
    {
        var phpp = PhppWithReport();
        var w = await Open(phpp);
        await Until(() => Items(w).Count == 2, "the bridges listed");

        Menu(w, "Copy ψ for the PHPP (clipboard)");
        await Until(() => Shows(w, "paste at PHPP Areas!V145"), "ψ copied");
        // 0.0312 is rounded to three decimals and followed by a newline.
        Assert.Equal("0.031" + Environment.NewLine, await w.Clipboard!.TryGetTextAsync());

        Menu(w, "Send to PHPP…");
        var send = await Dialog(w, "Send to PHPP", "Check against the PHPP");
        var write = Btn(send, "Write to the PHPP");
        // Writing stays disabled until the values have been checked against the workbook.
        Assert.False(write.IsEnabled);
        Click(Btn(send, "Check against the PHPP"));
        await Until(() => write.IsEnabled, "the check");
        // The check names the Areas row and cell for each value: ψ goes from 0.050 to 0.031 in
        // V145.
        Assert.True(Shows(send, "1 Wall corner (Areas row 145) ψ: 0.050 → 0.031  at Areas!V145"));
        Assert.True(Shows(send, "1 Wall corner (Areas row 145) fRsi: empty → 0.812  at Areas!X145"));
        Click(write);
        // Writing opens a second dialog with the same title, told apart by its "Send" button, and
        // clicking it confirms.
        Click(Btn(await Dialog(w, "Send to PHPP", "Send"), "Send"));
        // Two values are written, ψ and fRsi.
        await Until(() => Shows(w, "Wrote 2 values into House.xlsx"), "the values written");

        // The backup beside it keeps the old ψ; the workbook recalculates when it is next opened.
        var backup = Assert.Single(Directory.GetFiles(_dir, "*.xlsx"), f => f != phpp);
        Assert.Equal(0.05, PhppReader.Read(backup).ThermalBridges[0].Psi);
        var tb = PhppReader.Read(phpp).ThermalBridges[0];
        Assert.Equal((0.0312, 0.812), (tb.Psi!.Value, tb.Frsi!.Value));
        using (var book = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(phpp, false))
            Assert.True(book.WorkbookPart!.Workbook!.CalculationProperties!.FullCalculationOnLoad!.Value);
        // After writing, Write is disabled again, so the same values can't be sent twice without a
        // new check.
        Assert.False(write.IsEnabled);
        send.Close();
        w.Close();
    }));

    [Fact]
    public Task WithoutAnyReportThereIsNothingToSend() => Headless.Run(() => Unlicensed(async () =>
    {
        var w = await Open(TestData.Phpp(Path.Combine(_dir, "House.xlsx")));
        await Until(() => Items(w).Count == 2, "the bridges listed");
        Menu(w, "Copy ψ for the PHPP (clipboard)");
        await Until(() => Shows(w, "No reports generated yet"), "nothing to copy");
        Menu(w, "Send to PHPP…");
        var send = await Dialog(w, "Send to PHPP", "Check against the PHPP");
        Click(Btn(send, "Check against the PHPP"));
        await Until(() => Shows(w, "Nothing to send yet"), "nothing to send");
        Assert.False(Btn(send, "Write to the PHPP").IsEnabled);
        send.Close();
        w.Close();
    }));

    [Fact]
    public Task TheLicenceWindowShowsTheRefusalAndTheLicensedActionsStayClosed() => Headless.Run(async () =>
    {
        // Not wrapped in Unlicensed, so enforcement stays on for this whole test.
        var w = await Open(PhppWithReport());
        await Until(() => Items(w).Count == 2, "the bridges listed");
        var licence = await Dialog(w, "LANVITOR Junction — licence");
        All<TextBox>(licence).First(t => t.Watermark as string == "LANVITOR-XXXX-XXXX-XXXX-XXXX").Text = "LANVITOR-ABCD-EFGH-IJKL-MNOP";
        Click(Btn(licence, "Activate"));
        await Until(() => Shows(licence, "Tick that you've read and agree"), "the agreement asked for");
        // The agreement box is taken as the last CheckBox in the licence window.
        All<CheckBox>(licence).Last().IsChecked = true;
        Click(Btn(licence, "Activate"));
        await Until(() => Shows(licence, "Couldn't reach the licence server"), "the refusal");
        Assert.False(Licence.Allowed);
        Assert.Equal(LicenceState.None, Licence.Status().State);
        // The failed activation leaves no licence, no state and no stored key.
        Assert.Null(Licence.Key);                                              // nothing stored from a failed activation
        licence.Close();

        foreach (var item in new[] { "Send to PHPP…", "Copy ψ for the PHPP (clipboard)", "Copy installation ψ (clipboard)" })
        {
            // Each licensed menu item must open the licence window instead of its own dialog.
            Menu(w, item);
            await Until(() => w.OwnedWindows.Any(x => x.Title == "LANVITOR Junction — licence" && x.IsVisible), item + " refused");
            Assert.DoesNotContain(w.OwnedWindows, x => x.Title == "Send to PHPP");
            // Closed before the next item, so the next Until can't be met by a window left over
            // from this round.
            w.OwnedWindows.First(x => x.Title == "LANVITOR Junction — licence").Close();
        }
        All<ListBox>(w).First().SelectedIndex = 0;
        await Until(() => All<Button>(w).Any(b => Label(b.Content) == "Publish to catalogue…"), "the detail");
        foreach (var button in new[] { "Generate report", "Publish to catalogue…" })
        {
            Click(Btn(w, button));
            await Until(() => w.OwnedWindows.Any(x => x.Title == "LANVITOR Junction — licence" && x.IsVisible), button + " refused");
            Assert.True(Shows(w, "needs its free licence"));
            w.OwnedWindows.First(x => x.Title == "LANVITOR Junction — licence").Close();
        }
        w.Close();
    });

    [Fact]
    public Task PublishingWithoutAnActiveKeyIsRefusedBeforeSending() => Headless.Run(() => Unlicensed(async () =>
    {
        var w = await Open(PhppWithReport());
        await Until(() => Items(w).Count == 2, "the bridges listed");
        All<ListBox>(w).First().SelectedIndex = 0;
        await Until(() => All<Button>(w).Any(b => Label(b.Content) == "Publish to catalogue…" && b.IsEnabled), "the catalogue copy on record");
        Click(Btn(w, "Publish to catalogue…"));
        Click(Btn(await Dialog(w, "Publish to the detail catalogue"), "Send"));
        await Until(() => Shows(w, "Not sent: The catalogue needs the free licence"), "the refusal");
        // The saved project records no catalogue submission.
        Assert.Null(ReportProject.Read(ReportProject.PathFor(Path.Combine(_dir, "House.xlsx"))).Details[0].CatalogueSubmission);
        w.Close();
    }));

    [Fact]
    public Task WeatherIsTakenFromTheLibraryAndKeptWithTheProject() => Headless.Run(async () =>
    {
        var phpp = TestData.Phpp(Path.Combine(_dir, "House.xlsx"));
        var library = Directory.CreateDirectory(Path.Combine(_dir, "weather")).FullName;
        // A second library file with other coordinates, so the list holds two entries to choose
        // from.
        TestData.Epw(Path.Combine(library, "far.epw"), -37.8, 145.0);
        TestData.Epw(Path.Combine(library, "berlin.epw"));
        var prefs = UserPrefs.Load();
        prefs.WeatherFolder = library;
        prefs.Save();
        var w = await Open(phpp);
        await Until(() => Items(w).Count == 2, "the bridges listed");
        Menu(w, "Weather from my weather files…");
        var dlg = await Dialog(w, "My weather files");
        await Until(() => All<ListBox>(dlg).First().ItemCount == 2, "the library listed");
        var list = All<ListBox>(dlg).First();
        // The entry is picked by its text, whatever the list's order.
        list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.Contains("berlin.epw"));
        Click(Btn(dlg, "Use this weather file"));
        await Until(() => Shows(w, "Weather file set: Test place"), "the weather set");
        // As in the wizard, the chosen file is copied into Climate beside the project.
        var kept = Path.Combine(_dir, "Climate", "berlin.epw");
        Assert.True(File.Exists(kept));
        w.Close();

        // The project beside the PHPP keeps it.
        w = await Open(phpp);
        await Until(() => Shows(w, "weather: berlin"), "the weather reopened");
        Assert.Equal(kept, ReportProject.LoadOrNew(phpp).Moisture.WeatherFile);
        w.Close();
    });

    [Fact]
    public Task TheDownloadDialogRefusesALatitudeOutOfRangeBeforeAnyRequest() => Headless.Run(async () =>
    {
        // Were the range check skipped, the request would go to this closed port and fail otherwise.
        Environment.SetEnvironmentVariable("LANVITOR_WEATHER_URL", "http://127.0.0.1:9/api/temporal/hourly/point");
        var w = await Open(TestData.Phpp(Path.Combine(_dir, "House.xlsx")));
        await Until(() => Items(w).Count == 2, "the bridges listed");
        Menu(w, "Weather from NASA POWER (anywhere)…");
        var dlg = await Dialog(w, "Weather from NASA POWER");
        var boxes = All<TextBox>(dlg).ToList();
        (boxes[0].Text, boxes[1].Text) = ("95", "13.4");
        Click(Btn(dlg, "Download"));
        await Until(() => Shows(dlg, "Couldn't download: Latitude −90…90"), "the latitude refused");
        (boxes[0].Text, boxes[1].Text) = ("52.5", "");
        Click(Btn(dlg, "Download"));
        Assert.True(Shows(dlg, "Enter the latitude and longitude as decimal degrees."));
        // No Climate folder means nothing was downloaded or kept.
        Assert.False(Directory.Exists(Path.Combine(_dir, "Climate")));
        Click(Btn(dlg, "Cancel"));
        w.Close();
    });

    [Fact]
    public Task TheInterfaceTurnsDarkAndBack() => Headless.Run(async () =>
    {
        var w = await Open();
        // The starting theme is whatever was in effect, so the test toggles relative to it and
        // then back.
        var dark = Ui.Dark;
        Menu(w, dark ? "Light interface" : "Dark interface");
        Assert.Equal(!dark, Ui.Dark);
        Assert.Contains(All<MenuItem>(w), m => m.Header as string == (dark ? "Dark interface" : "Light interface"));
        // The choice is saved in the user prefs as "light" or "dark".
        Assert.Equal(dark ? "light" : "dark", UserPrefs.Load().Theme);
        Menu(w, dark ? "Dark interface" : "Light interface");
        Assert.Equal(dark, Ui.Dark);
        w.Close();
    });
}
