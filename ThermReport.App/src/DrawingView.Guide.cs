/*
 * Scripts two unattended demo drawings through the same command path a user would type, then
 * writes screenshots and text into the output folder. The first drawing is painted, given boundary
 * conditions and a flank, and solved. The second shows a wall corner under plan-view gravity.
 * Captures run after each change, so the steps must stay in this order.
 */
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Report;

namespace ThermReport.App;

public sealed partial class DrawingView
{
    public async Task RunGuideAsync(string outDir)
    {
        // Unattended render: suppress the "fill from the next closure" prompt.
        _fillNew.IsChecked = false;
        Directory.CreateDirectory(outDir);
        StartUntitled();
        // Holds the first drawing, because the second StartUntitled below switches the view to a
        // new _doc.
        var doc = _doc;
        // The boundary tests below depend on these corner values. Faces at x=0 and y=0 are the
        // outside; faces on x=200 above y=200, and on y=200 right of x=200, face the room.
        RunCommand("REC");
        RunCommand("0,0");
        RunCommand("200,1200");
        RunCommand("REC");
        RunCommand("200,0");
        RunCommand("800,200");
        CancelTool();
        _canvas.Fit();
        await CaptureAsync(outDir, "guide-1-unpainted.png", true);

        // Paint the materials; outer faces exterior, room faces interior.
        for (int i = 0; i < doc.Count; i++)
        {
            // The region left of x=200 gets block and the other region gets concrete.
            var p = doc.InsidePoint(i);
            doc.Material[i] = p.X < 200
                ? "Concrete block, 190 dense / 90 dense solid"
                : "Concrete, solid (NCC, 2400 kg/m³)";
        }
        var net = doc.Net.V;
        foreach (var (pair, a, b) in doc.BoundaryEdges())
        {
            // Matching on the edge midpoint puts each edge in one case; for example,
            // (200,200)-(200,1200) has midpoint (200,700) and is interior. An edge like x=800
            // matches no case and keeps its current condition.
            var mid = (net[a] + net[b]) * 0.5;
            if (Math.Abs(mid.X) < 1e-6) doc.BcOf[pair] = Bc.Exterior.Name;
            else if (Math.Abs(mid.X - 200) < 1e-6 && mid.Y > 200) doc.BcOf[pair] = Bc.Interior.Name;
            else if (Math.Abs(mid.Y - 200) < 1e-6 && mid.X > 200) doc.BcOf[pair] = Bc.Interior.Name;
            else if (Math.Abs(mid.Y) < 1e-6) doc.BcOf[pair] = Bc.Exterior.Name;
        }
        SaveAndRefresh("Guide: painted, boundaries set");
        // Boundaries are shown only for this shot and hidden afterwards.
        _bounds.IsChecked = true;
        await CaptureAsync(outDir, "guide-2-boundaries.png", true);
        _bounds.IsChecked = false;

        // The with-copy replaces only Flanks. Its single flank runs along x=200 from y=200 to
        // y=1200, the room face set above.
        doc.ReportInfo = doc.ReportInfo with
        {
            Flanks = new List<FlankElement>
            {
                new("Wall", 0.9, 1000.0, null, new() { new[] { 200.0, 200.0, 200.0, 1200.0 } },
                    "cut", null),
            }
        };
        await SolveAsync();
        await CaptureAsync(outDir, "guide-3-checks.png", false);

        // External wall corner, viewed in plan.
        StartUntitled();
        RunCommand("REC");
        RunCommand("0,0");
        RunCommand("1200,200");
        RunCommand("REC");
        RunCommand("0,200");
        RunCommand("200,1200");
        CancelTool();
        for (int i = 0; i < _doc.Count; i++)
            _doc.Material[i] = "Concrete block, 190 dense / 90 dense solid";
        SaveAndRefresh("Guide: wall corner");
        _doc.Gravity = "into";                 // keep the geometry, plan view
        _canvas.Fit();
        _canvas.InvalidateVisual();
        await CaptureAsync(outDir, "guide-4-plan-gravity.png", true);

        var scale = ThermReport.Core.Report.Render.MouldScale(2.4, 640, 64);
        File.WriteAllBytes(Path.Combine(outDir, "guide-5-mould-scale.png"), scale);
        // A null results text writes an empty file.
        File.WriteAllText(Path.Combine(outDir, "guide-shots.txt"), _results.Text ?? "");
    }
}
