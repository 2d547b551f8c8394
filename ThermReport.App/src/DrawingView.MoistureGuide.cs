/*
 * Opens a saved drawing and solves it. It sets the weather file and year count on that document,
 * then runs the moisture step. Summary and per-face lines are read from _moist afterwards. The
 * opened results window is found by its title, rendered to an image and closed. The report info is
 * then replaced before the PDF is written.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ThermReport.Core.Drawing;
using ThermReport.Core.Report;

namespace ThermReport.App;

public sealed partial class DrawingView
{
    /// Moisture test drive: solves the given drawing, runs the moisture
    /// simulation on the given weather file, writes the mould figures per face,
    /// captures the results window and writes the moisture PDF.
    public async Task RunMoistureGuideAsync(string outDir, string docPath, string epw, int years = 1)
    {
        Directory.CreateDirectory(outDir);
        var doc = DrawingDoc.Open(docPath);
        SetDoc(doc, Path.GetFileName(docPath));
        await SolveAsync();
        doc.MoistureSettings.WeatherFile = epw;
        doc.MoistureSettings.Years = years;
        await RunMoistureAsync(false);
        await Shot(outDir, "m1-mould-map.png");
        // If _moist is null, the header lines print blank values and Concat gets an empty array.
        // P1 prints a fraction such as 0.834 as 83.4 percent.
        File.WriteAllLines(Path.Combine(outDir, "m1-summary.txt"),
            new[] { $"highest {_moist?.Summary.HighestMould:0.000} at {_moist?.Summary.HighestAt}",
                    $"still rising: {_moist?.Summary.StillRising}" }
            .Concat(_moist?.Summary.Faces.Select(f => $"{f.Layer}: {f.Side} {f.SensitivityClass} max {f.MaxMould:0.000} RH mean {f.RhMeanLastYear:P1} max {f.RhMaxLastYear:P1} h>80 {f.HoursOver80LastYear}")
                    ?? Array.Empty<string>()));
        ShowMoistureResults();
        await Task.Delay(800);
        // ToList takes a snapshot, so closing windows inside the loop does not change the sequence
        // being walked.
        foreach (var win in Host.OwnedWindows.ToList())
            if (win.Title?.StartsWith("Moisture results") == true)
            {
                // The bitmap size is the window bounds cut down to whole numbers.
                using var bmp = new RenderTargetBitmap(new Avalonia.PixelSize(
                    (int)win.Bounds.Width, (int)win.Bounds.Height));
                bmp.Render(win); bmp.Save(Path.Combine(outDir, "m2-results.png"));
                win.Close();
            }
        // This overwrites any report details loaded from the file with a fixed title and no
        // flanks.
        doc.ReportInfo = new DrawingDoc.SavedReport("Moisture test drive", "", new List<FlankElement>());
        WriteReport(Path.Combine(outDir, "m3-report.pdf"));
    }
}
