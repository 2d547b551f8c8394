/*
 * Starts the program in one of two ways. With the `--process-package` flag it solves one package
 * headlessly, writes a log beside the output and returns an exit code without starting any UI.
 * Otherwise it builds and runs the Avalonia desktop app. `App` first sets up the theme, the UI
 * helpers and the user's materials. It then reads the command line and picks one window. For the
 * automated test flags, that window runs a routine once it has opened and closes itself, and most
 * of these flags first clear the static `Licence.Enforced` flag. Any other arguments open the
 * normal main window.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace ThermReport.App;

static class Program
{
    /// <summary>
    /// A desktop UI on Windows expects its main thread to run in a single-threaded apartment, so
    /// the attribute sits on the entry point.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // --process-package <published.zip> [out.zip] : headless run of one
        // package solve (no GUI), logging next to the output; exit 0 when every
        // design was solved, 1 on a fatal error, 2 when some were left unsolved.
        if (args != null && args.Length >= 2 && args[0] == "--process-package")
        {
            var inPkg = args[1];
            // When no output path is given, it goes next to the input with "-solved" added. For
            // example, C:\jobs\a.zip becomes C:\jobs\a-solved.zip. GetFullPath is called first so
            // that a bare file name still yields a directory.
            var outPkg = args.Length > 2 ? args[2]
                : System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(inPkg))!,
                    System.IO.Path.GetFileNameWithoutExtension(inPkg) + "-solved.zip");
            // The log opens with a day-first timestamp and the input file name. Progress messages,
            // the summary and any failure are appended after it.
            var log = new System.Collections.Generic.List<string>
                { $"{DateTime.Now:dd/MM/yyyy HH:mm} {System.IO.Path.GetFileName(inPkg)}" };
            try
            {
                // No UI or synchronisation context exists on this path, so the async solve is
                // blocked on directly. Each progress message from ProcessAsync goes straight into
                // the log.
                var m = ThermReport.Core.Thm.ThermPackage
                    .ProcessAsync(inPkg, outPkg, m => log.Add(m), deleteInput: true).GetAwaiter().GetResult();
                // Only details whose Result is exactly "solved" are counted. For example, 3 of 4
                // designs solved gives "…: 3 of 4 solved → out.zip".
                log.Add($"{m.Status}: {System.Linq.Enumerable.Count(m.Details, d => d.Result == "solved")} of {m.Details.Count} solved → {outPkg}");
                // The log shares the output's name with a .log extension, so a-solved.zip gets
                // a-solved.log.
                System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(outPkg, ".log"), log);
                // Exit code 0 needs an overall Status of exactly "solved"; any other status that
                // returns normally maps to 2.
                return m.Status == "solved" ? 0 : 2;
            }
            catch (Exception ex)
            {
                // An exception from the solve still produces a log, ending in the error message,
                // at the same path a successful run would use.
                log.Add("FAILED: " + ex.Message);
                System.IO.File.WriteAllLines(System.IO.Path.ChangeExtension(outPkg, ".log"), log);
                return 1;
            }
        }
        // Blocks until the desktop lifetime ends. The int it returns is discarded, so a GUI run
        // always reports 0.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        return 0;
    }

    /// <summary>
    /// The configured builder is exposed as a public static method named BuildAvaloniaApp, the form
    /// Avalonia's design-time tooling looks for, as well as being used by Main.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}

public sealed class App : Application
{
    /// <summary>
    /// Every automated run gives its window this title, so a self-closing test window can be told
    /// apart from a normal session.
    /// </summary>
    const string TestTitle = "LANVITOR Junction — AUTOMATED TEST (closes itself, please leave it)";

    /// <summary>
    /// Avalonia calls Initialize before OnFrameworkInitializationCompleted. The theme, Ui.Init and
    /// the saved materials are therefore all in place before any window below is constructed.
    /// </summary>
    public override void Initialize()
    {
        // Fluent gives us a clean, modern, light theme out of the box.
        Styles.Add(new FluentTheme());
        Name = "LANVITOR Junction";
        Ui.Init();

        // Restore the user's own material list.
        ThermReport.Core.Drawing.Materials.Register(
            ThermReport.Core.Project.UserPrefs.Load().Materials);
    }

    /// <summary>
    /// Picks the main window from the command-line flags. Each branch matches on the first argument
    /// plus an exact or minimum argument count, and the first match wins. A flag given with the
    /// wrong number of arguments matches no test branch and falls through to the normal main
    /// window.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Args can be null, so it is swapped for an empty array and the checks below can index
            // it by length.
            var args = desktop.Args ?? Array.Empty<string>();
            // --hatch-test <dxf> <outdir> : opens the drawing window and runs the
            // hatch shots on the given DXF, then closes.
            if (args != null && args.Length == 3 && args[0] == "--hatch-test")
            {
                var hDxf = args[1]; var hOut = args[2];
                // Licence.Enforced is static and is cleared before the window is built, so the
                // window and the test it runs see enforcement off from the start.
                ThermReport.Core.Licensing.Licence.Enforced = false;
                var w = new DrawingWindow((string?)null);
                // The test starts only once the window has opened, so its view exists and is
                // shown. Failures land in a text file in the output folder. The window closes
                // either way, and closing the only window ends the run.
                w.Opened += async (_, _) =>
                {
                    try { await w.View.RunHatchShotsAsync(hDxf, hOut); }
                    catch (Exception ex) { System.IO.File.WriteAllText(
                        System.IO.Path.Combine(hOut, "hatch-test-error.txt"), ex.ToString()); }
                    w.Close();
                };
                w.Title = TestTitle;
                // The lifetime shows the assigned MainWindow at startup, which raises the Opened
                // handler above.
                desktop.MainWindow = w;
            }
            // --licence-shot <outdir> : open the licence dialog, screenshot it,
            // activate the test key, then screenshot a fresh licence dialog.
            else if (args != null && args.Length == 2 && args[0] == "--licence-shot")
            {
                // Unlike the other test branches, this one leaves licence enforcement as it is, so
                // the dialog captures show the real before and after states.
                var licOut = args[1];
                // The 500 ms pause lets layout and rendering settle before capture. The bitmap
                // size is the window Bounds truncated to whole pixels, so a width of 640.7 gives a
                // 640-pixel-wide image.
                async System.Threading.Tasks.Task Shot(Avalonia.Controls.Window win, string name)
                {
                    await System.Threading.Tasks.Task.Delay(500);
                    using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(
                        new Avalonia.PixelSize((int)win.Bounds.Width, (int)win.Bounds.Height));
                    bmp.Render(win);
                    bmp.Save(System.IO.Path.Combine(licOut, name));
                }
                var w = new LicenceWindow();
                w.Opened += async (_, _) =>
                {
                    try
                    {
                        await Shot(w, "l1-start.png");
                        // Activation is awaited before the second dialog is built, so that new
                        // dialog reflects the activated state rather than the first one's.
                        await ThermReport.Core.Licensing.Licence.Activate("LANVITOR-GOOD-0000-0000-0001");
                        // The second dialog is shown, captured and closed while the first window
                        // is still open, and only then does the first window close and end the
                        // run.
                        var w2 = new LicenceWindow();
                        w2.Show();
                        await Shot(w2, "l2-activated.png");
                        w2.Close();
                    }
                    catch (Exception ex) { System.IO.File.WriteAllText(
                        System.IO.Path.Combine(licOut, "licence-shot-error.txt"), ex.ToString()); }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            // --key-test <outdir> [embed|embed-cl] runs the key checks, writes its
            // log to <outdir>, then closes. Test mode leaves licence enforcement OFF.
            else if (args != null && args.Length == 3 && args[0] == "--key-test" && args[2] == "embed-cl")
            {
                var clOut = args[1];
                ThermReport.Core.Licensing.Licence.Enforced = false;
                var w = new MainWindow();
                w.Opened += async (_, _) =>
                {
                    try { await w.RunEmbeddedClKeyTestAsync(clOut); }
                    catch (Exception ex)
                    {
                        // The output folder is created before the error file is written, so an
                        // error is still recorded when the test failed before making the folder
                        // itself.
                        System.IO.Directory.CreateDirectory(clOut);
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(clOut, "key-test-error.txt"), ex.ToString());
                    }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            else if (args != null && args.Length == 3 && args[0] == "--key-test" && args[2] == "embed")
            {
                var ekOut = args[1];
                ThermReport.Core.Licensing.Licence.Enforced = false;
                var w = new MainWindow();
                w.Opened += async (_, _) =>
                {
                    try { await w.RunEmbeddedKeyTestAsync(ekOut); }
                    catch (Exception ex)
                    {
                        System.IO.Directory.CreateDirectory(ekOut);
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(ekOut, "key-test-error.txt"), ex.ToString());
                    }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            else if (args != null && args.Length == 2 && args[0] == "--key-test")
            {
                var keyOut = args[1];
                ThermReport.Core.Licensing.Licence.Enforced = false;
                var w = new DrawingWindow((string?)null);
                w.Opened += async (_, _) =>
                {
                    try { await w.View.RunKeyTestAsync(keyOut); }
                    catch (Exception ex) { System.IO.File.WriteAllText(
                        System.IO.Path.Combine(keyOut, "key-test-error.txt"), ex.ToString()); }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            // --guide-shots <outdir> renders the tutorial-guide panels into
            // <outdir>, then closes. Test mode leaves licence enforcement OFF.
            else if (args != null && args.Length == 2 && args[0] == "--guide-shots")
            {
                // The guide panels are rendered by the drawing view, opened without a file.
                var gOut = args[1];
                ThermReport.Core.Licensing.Licence.Enforced = false;
                var w = new DrawingWindow((string?)null);
                w.Opened += async (_, _) =>
                {
                    try { await w.View.RunGuideAsync(gOut); }
                    catch (Exception ex) {
                        System.IO.Directory.CreateDirectory(gOut);
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(gOut, "guide-error.txt"), ex.ToString());
                    }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            // --pdf-test <out-dir> <vector-doc> <image-doc> [extra]
            // drives the PDF export end-to-end. Test-mode licence enforcement OFF.
            else if (args != null && args.Length >= 4 && args[0] == "--pdf-test")
            {
                // The first four arguments are required, a fifth is passed as the optional extra,
                // and anything after that is ignored.
                var pdfOut = args[1]; var pdfVec = args[2]; var pdfImg = args[3];
                ThermReport.Core.Licensing.Licence.Enforced = false;
                var w = new DrawingWindow((string?)null);
                w.Opened += async (_, _) =>
                {
                    // The extra argument is null when only four arguments were given.
                    try { await w.View.RunPdfTestAsync(pdfOut, pdfVec, pdfImg,
                        args.Length > 4 ? args[4] : null); }
                    catch (Exception ex) {
                        System.IO.Directory.CreateDirectory(pdfOut);
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(pdfOut, "pdf-test-error.txt"), ex.ToString());
                    }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            // --embed-test <out-dir> runs the main window's embed export test,
            // then closes. Test-mode licence enforcement OFF.
            else if (args != null && args.Length == 2 && args[0] == "--embed-test")
            {
                // The embed export test runs from the main window rather than the drawing view.
                var embOut = args[1];
                ThermReport.Core.Licensing.Licence.Enforced = false;
                var w = new MainWindow();
                w.Opened += async (_, _) =>
                {
                    try { await w.RunEmbedTestAsync(embOut); }
                    catch (Exception ex) {
                        System.IO.Directory.CreateDirectory(embOut);
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(embOut, "embed-test-error.txt"), ex.ToString());
                    }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            // --own-test <out-dir> <epw-path>: the Own Construction test run.
            else if (args != null && args.Length == 3 && args[0] == "--own-test")
            {
                // The Own Construction test needs exactly three arguments: the output folder and a
                // weather file path.
                var ownOut = args[1]; var ownEpw = args[2];
                ThermReport.Core.Licensing.Licence.Enforced = false;
                var w = new MainWindow();
                w.Opened += async (_, _) =>
                {
                    try { await w.RunOwnTestAsync(ownOut, ownEpw); }
                    catch (Exception ex)
                    {
                        System.IO.Directory.CreateDirectory(ownOut);
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(ownOut, "own-test-error.txt"), ex.ToString());
                    }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            // --batch-test <out-dir> <batch-wall-extent.json> <epw-path>: the
            // Batch Calculation test run.
            else if (args != null && args.Length == 4 && args[0] == "--batch-test")
            {
                // The Batch Calculation test needs exactly four arguments, passed through in
                // order: output folder, wall extent JSON, weather file.
                var bOut = args[1]; var bWall = args[2]; var bEpw = args[3];
                ThermReport.Core.Licensing.Licence.Enforced = false;
                var w = new MainWindow();
                w.Opened += async (_, _) =>
                {
                    try { await w.RunBatchTestAsync(bOut, bWall, bEpw); }
                    catch (Exception ex)
                    {
                        System.IO.Directory.CreateDirectory(bOut);
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(bOut, "batch-test-error.txt"), ex.ToString());
                    }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            // --main-shot <out-dir>: screenshot the main window at its initial
            // state.
            else if (args != null && args.Length == 2 && args[0] == "--main-shot")
            {
                // Licence enforcement is not touched here, so the capture shows the main window as
                // a normal start would.
                var mainOut = args[1];
                var w = new MainWindow();
                w.Opened += async (_, _) =>
                {
                    try
                    {
                        // The longer 1200 ms pause gives the main window's initial content time to
                        // render before capture.
                        await System.Threading.Tasks.Task.Delay(1200);
                        // The folder is created before saving, so a fresh output path works. The
                        // error file written on failure also relies on this folder existing.
                        System.IO.Directory.CreateDirectory(mainOut);
                        using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(
                            new Avalonia.PixelSize((int)w.Bounds.Width, (int)w.Bounds.Height));
                        bmp.Render(w);
                        bmp.Save(System.IO.Path.Combine(mainOut, "main.png"));
                    }
                    catch (Exception ex) {
                        System.IO.File.WriteAllText(
                            System.IO.Path.Combine(mainOut, "main-shot-error.txt"), ex.ToString());
                    }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            // --moist-test <doc> <epw> <out-dir> [years]: runs the moisture
            // shots on a document. Test-mode licence enforcement OFF. [years]
            // defaults to 1.
            else if (args != null && args.Length >= 4 && args[0] == "--moist-test")
            {
                var mDoc = args[1]; var mEpw = args[2]; var mOut = args[3];
                ThermReport.Core.Licensing.Licence.Enforced = false;
                // The optional fifth argument is used only if it parses as an int; otherwise the
                // default of 1 year applies. For example, "5" gives 5 and "five" gives 1.
                var yrs = args.Length > 4 && int.TryParse(args[4], out var yv) ? yv : 1;
                var w = new DrawingWindow((string?)null);
                w.Opened += async (_, _) =>
                {
                    try { await w.View.RunMoistureGuideAsync(mOut, mDoc, mEpw, yrs); }
                    catch (Exception ex) { System.IO.File.WriteAllText(
                        System.IO.Path.Combine(mOut, "moist-test-error.txt"), ex.ToString()); }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            // --draw-test <doc> <out-dir>: open the doc in the DrawingWindow and
            // run the drawing shots. Test-mode licence enforcement OFF.
            else if (args != null && args.Length == 3 && args[0] == "--draw-test")
            {
                // TestDrive receives the document path and loads it itself; the window is opened
                // without a file.
                var docPath = args[1]; var drawOut = args[2];
                ThermReport.Core.Licensing.Licence.Enforced = false;
                var w = new DrawingWindow((string?)null);
                w.Opened += async (_, _) =>
                {
                    try { await w.View.TestDrive(docPath, drawOut); }
                    catch (Exception ex) { System.IO.File.WriteAllText(
                        System.IO.Path.Combine(drawOut, "draw-test-error.txt"), ex.ToString()); }
                    w.Close();
                };
                w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            // --drawing <dxf> [--shots <out-dir>]: open the drawing window on the
            // DXF, or run the drawing shots when --shots is given.
            else if (args != null && args.Length >= 2 && args[0] == "--drawing")
            {
                // With two arguments the DXF opens interactively and enforcement is unchanged.
                // With exactly four arguments and "--shots" in third place, it runs the drawing
                // shots instead.
                var dxf = args[1];
                // Screenshot runs keep licence enforcement off.
                if (args.Length == 4 && args[2] == "--shots")
                    ThermReport.Core.Licensing.Licence.Enforced = false;
                // When "--shots" appears anywhere, the window gets no file and the shot routine is
                // handed the DXF to load itself.
                var w = new DrawingWindow(args.Contains("--shots") ? null : dxf);
                if (args != null && args.Length == 4 && args[2] == "--shots")
                {
                    var outDir = args[3];
                    w.Opened += async (_, _) =>
                    {
                        // The shots run on the DXF path from the command line and are written to
                        // the output folder given after "--shots".
                        try { await w.View.RunShotsAsync(dxf, outDir); }
                        catch (Exception ex)
                        {
                            System.IO.File.WriteAllText(System.IO.Path.Combine(outDir, "drawing-shots-error.txt"), ex.ToString());
                        }
                        w.Close();
                    };
                }
                if (args.Contains("--shots"))
                    w.Title = TestTitle;
                desktop.MainWindow = w;
            }
            else
            {
                // Anything that matched no test flag, including no arguments at all, opens the
                // main window with the full argument array.
                desktop.MainWindow = new MainWindow(args);
            }
        }
        // The base call comes last, after MainWindow has been assigned, so the lifetime has a
        // window to show when it starts.
        base.OnFrameworkInitializationCompleted();
    }
}
