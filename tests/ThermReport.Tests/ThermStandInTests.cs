/*
 * Installs the solver from `stubs/Therm` into a fresh temp directory with `install.sh` and points
 * `LANVITOR_THERM_DIR` at it. The test then writes a two-layer wall corner as DXF lines, loads it
 * as a `DrawingDoc` and assigns materials and boundary conditions by position. It packages the
 * drawing, processes it and expects a solved package with one result.
 */
using System.Diagnostics;
using System.Text;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Thm;
using Xunit;

namespace ThermReport.Tests;

/// <summary>The THERM stand-in (stubs/Therm) behind LANVITOR_THERM_DIR: a package made from a drawing is
/// processed and comes back solved with its result.</summary>
public class ThermStandInTests
{
    [Fact]
    public async Task PackageSolvesWithTheStandIn()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "Therm", "install.sh"))) root = root.Parent!;
        // Eight hex digits of a fresh GUID give each run its own directory.
        string dir = Path.Combine(Path.GetTempPath(), "therm-standin-" + Guid.NewGuid().ToString("N")[..8]);
        using (var p = Process.Start("sh", [Path.Combine(root.FullName, "stubs", "Therm", "install.sh"), dir]))
        {
            await p.WaitForExitAsync();
            // A non-zero exit means the install failed and the rest would run against an
            // incomplete directory.
            Assert.Equal(0, p.ExitCode);
        }
        Environment.SetEnvironmentVariable("LANVITOR_THERM_DIR", dir);
        Assert.True(ThermRunner.Available);

        // an insulated wall corner: EPS outside reinforced concrete, cut 1500 mm from the corner
        (double, double)[][] polys = [[(0, 0), (1500, 0), (1500, 150), (150, 150), (150, 1500), (0, 1500)],
                                      [(150, 150), (1500, 150), (1500, 350), (350, 350), (350, 1500), (150, 1500)]];
        // Writes each polygon edge as a LINE entity: code 8 is the layer, 10/20 the start x/y and
        // 11/21 the end x/y. The `% q.Length` wraps the last vertex back to the first, closing the
        // outline. Invariant formatting keeps '.' as the decimal mark in any culture.
        var dxf = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
        foreach (var q in polys)
            for (int i = 0; i < q.Length; i++)
                dxf.Append(FormattableString.Invariant(
                    $"0\nLINE\n8\n0\n10\n{q[i].Item1}\n20\n{q[i].Item2}\n11\n{q[(i + 1) % q.Length].Item1}\n21\n{q[(i + 1) % q.Length].Item2}\n"));
        dxf.Append("0\nENDSEC\n0\nEOF\n");
        File.WriteAllText(Path.Combine(dir, "corner.dxf"), dxf.ToString());
        var doc = DrawingDoc.FromDxf(Path.Combine(dir, "corner.dxf"), _ => { });
        // A region whose inside point lies within 150 mm of either outer face is EPS; otherwise it
        // is concrete. For example, (800, 75) is EPS and (800, 250) is concrete.
        for (int i = 0; i < doc.Count; i++)
            doc.Material[i] = Math.Min(doc.InsidePoint(i).X, doc.InsidePoint(i).Y) < 150 ? "EPS" : "Reinforced concrete";
        foreach (var (key, a, b) in doc.BoundaryEdges())
        {
            // Edge midpoints decide the condition: on x = 0 or y = 0 gives exterior, and 350 from
            // the outside gives interior. The cut ends at 1500, for example midpoint (1500, 75),
            // get neither.
            var m = (doc.Net.V[a] + doc.Net.V[b]) * 0.5;
            if (Math.Min(m.X, m.Y) < 1e-6) doc.BcOf[key] = Bc.Exterior.Name;
            else if (Math.Abs(Math.Min(m.X, m.Y) - 350) < 1e-6) doc.BcOf[key] = Bc.Interior.Name;
        }

        string zip = Path.Combine(dir, "corner-therm-package.zip"), solved = Path.Combine(dir, "corner-therm-package-solved.zip");
        ThermPackage.Create(zip, [("Corner", doc)]);
        // Processing reads `zip`, writes `solved` and returns the manifest whose status is
        // checked.
        var man = await ThermPackage.ProcessAsync(zip, solved);
        Assert.Equal("solved", man.Status);
        Assert.Single(ThermPackage.ReadResults(solved).results);
        Directory.Delete(dir, true);
    }
}
