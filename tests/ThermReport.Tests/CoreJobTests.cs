using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using ThermReport.Core.Calc;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Moisture;
using ThermReport.Core.Report;
using ThermReport.Core.Thm;
using Xunit;

namespace ThermReport.Tests;

/// <summary>The workbench's three-layer wall (its own test drive): 20 mm softwood, 100 mm mineral
/// wool, 13 mm softwood, 600 mm high, exterior at x 0, interior at x 133, top and bottom adiabatic.
/// The exterior is a custom condition at the PHPP's −1 °C (as a THERM import or a saved drawing
/// registers one). Drawn, painted, bounded and solved once, as the workbench does.</summary>
public sealed class WallFixture : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("coretest").FullName;
    public readonly DrawingDoc Doc;
    public readonly HeatResult Result;
    /// <summary>Rse + Σ d/λ + Rsi, and U = 1/R.</summary>
    public const double R = 0.04 + 0.020 / 0.13 + 0.100 / 0.035 + 0.013 / 0.13 + 0.13;
    public static readonly Bc Exterior = new("Exterior, PHPP (Rse 0.04, -1 °C)", -1, 1 / 0.04);

    public WallFixture()
    {
        Bc.Register([Exterior]);
        Doc = Draw(Path.Combine(Dir, "wall.junction.json"), [(0, 20, "Softwood"), (20, 120, "Mineral wool"), (120, 133, "Softwood")]);
        Bound(Doc, Exterior);
        Result = Doc.Solve(1.0);
    }

    /// <summary>The exterior on the upright edge at x 0, the interior on the other upright edge;
    /// top and bottom stay adiabatic.</summary>
    public static void Bound(DrawingDoc doc, Bc exterior)
    {
        foreach (var (e, a, b) in doc.BoundaryEdges())
        {
            if (Math.Abs(doc.Net.V[a].X - doc.Net.V[b].X) > 1e-9) continue;
            doc.BcOf[e] = doc.Net.V[a].X < 1e-6 ? exterior.Name : Bc.Interior.Name;
        }
    }

    /// <summary>Rectangles as the REC command commits them (layer DRAWN), the regions rebuilt,
    /// each painted by a click inside it.</summary>
    public static DrawingDoc Draw(string path, (double X0, double X1, string Material)[] layers, double h = 600)
    {
        var doc = DrawingDoc.New(path);
        var segs = new List<Seg>();
        foreach (var (x0, x1, _) in layers)
        {
            Vec[] c = [new(x0, 0), new(x1, 0), new(x1, h), new(x0, h)];
            for (int i = 0; i < 4; i++) segs.Add(new Seg(c[i], c[(i + 1) % 4], 0, "DRAWN", ""));
        }
        doc.Apply(new Edit.Change([], segs, "Rectangle"));
        doc.Rebuild();
        foreach (var (x0, x1, m) in layers)
            doc.Material[doc.HitTest(new Vec((x0 + x1) / 2, h / 2))!.Value] = m;
        return doc;
    }

    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}

[Collection("Core")]
public sealed class CoreJobTests(WallFixture wall) : IClassFixture<WallFixture>
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    [Fact]
    public void SolvedWall_GivesPsiZeroAndOneDimensionalFrsi()
    {
        double u = 1 / WallFixture.R;
        var flank = new FlankElement("Wall, 1D", u, 600, null, [[133, 0, 133, 600]]);
        var (flow, thetaI, thetaE, l2d, frsi, psi, sumUl) = PdfReport.EngineNumbers(wall.Result, [flank]);
        Assert.Equal((20.0, -1.0), (thetaI, thetaE));
        Assert.Equal(u * 21 * 0.6, flow, 0.01 * flow);              // 1D conduction over 600 mm
        Assert.Equal(u * 0.6, sumUl, 1e-9);
        Assert.True(Math.Abs(psi!.Value) < 0.002, $"ψ {psi} for a wall without a junction");
        Assert.Equal(1 - u * 0.13, frsi, 0.003);                   // θsi = θi − U·Rsi·ΔT
        Assert.Equal(l2d, wall.Result.FlowByBc[Bc.Interior.Name] / 21, 1e-9);
    }

    [Fact]
    public void DxfReader_ReadsLinesPolylineBulgesArcsAndBlocks()
    {
        string path = Path.Combine(wall.Dir, "section.dxf");
        File.WriteAllText(path, Dxf(
            "0\nSECTION\n2\nHEADER\n9\n$INSUNITS\n70\n4\n0\nENDSEC",
            "0\nSECTION\n2\nBLOCKS\n0\nBLOCK\n2\nSTUD\n10\n5\n20\n5\n0\nLINE\n8\n0\n10\n5\n20\n5\n11\n15\n21\n5\n0\nENDBLK\n0\nENDSEC",
            "0\nSECTION\n2\nENTITIES",
            "0\nLINE\n8\nWALL\n10\n0\n20\n0\n11\n100\n21\n0",
            "0\nLWPOLYLINE\n8\nWALL\n90\n3\n70\n1\n10\n0\n20\n10\n42\n1\n10\n20\n20\n10\n10\n10\n20\n30",
            "0\nARC\n8\nWALL\n10\n50\n20\n50\n40\n10\n50\n0\n51\n90",
            "0\nINSERT\n8\nWALL\n2\nSTUD\n10\n200\n20\n0\n50\n90",
            "0\nLINE\n8\nDIMENSIONS\n10\n0\n20\n0\n11\n1\n21\n1",
            "0\nTEXT\n8\nWALL\n10\n0\n20\n0\n1\nnote",
            "0\nENDSEC\n0\nEOF"));

        var doc = DrawingDoc.Load(path);                             // the workbench's DXF import
        var imp = doc.Import;
        Assert.Equal("mm", imp.Units);
        Assert.Equal(6, imp.Segments.Count);                        // line, 3 polyline sides, arc, block line
        var bulged = Assert.Single(imp.Segments, s => s.IsArc && s.A == new Vec(0, 10));
        Assert.Equal((new Vec(20, 10), 1.0), (bulged.B, bulged.Bulge));
        var arc = Assert.Single(imp.Segments, s => s.IsArc && s != bulged);
        Assert.Equal(Math.Tan(Math.PI / 8), arc.Bulge, 1e-9);       // 90° → tan(θ/4)
        Assert.Equal(60, arc.A.X, 1e-9);
        Assert.Equal(60, arc.B.Y, 1e-9);
        var stud = imp.Segments.Single(s => s.Part == "STUD");      // base (5,5) → insert at (200,0), turned 90°
        Assert.Equal(200, stud.A.X, 1e-9); Assert.Equal(0, stud.A.Y, 1e-9);
        Assert.Equal(200, stud.B.X, 1e-9); Assert.Equal(10, stud.B.Y, 1e-9);
        Assert.Contains(imp.Ignored.Keys, k => k.Contains("DIMENSIONS"));
        Assert.Contains("text and other annotation", imp.Ignored.Keys);
        // the closed polyline is one region: a triangle with a half circle bulging out below its base
        var region = Assert.Single(doc.Net.Regions);
        Assert.Equal(200 + Math.PI * 100 / 2, region.Area, 2.0);
        // a copy saved elsewhere is not the DXF's sidecar: it keeps the lines and reopens whole
        doc.SaveAs(Path.Combine(wall.Dir, "copy.junction.json"));
        Assert.Single(DrawingDoc.Open(Path.Combine(wall.Dir, "copy.junction.json")).Net.Regions);

        static string Dxf(params string[] parts) => string.Join("\n", parts) + "\n";
    }

    [Fact]
    public void ThermPackage_WritesThmxWithMaterialsPolygonsAndBoundaries()
    {
        string zipPath = Path.Combine(wall.Dir, "package.zip");
        var man = ThermPackage.Create(zipPath, [("Wall", wall.Doc)], "Tester");

        var item = Assert.Single(man.Details);
        Assert.Null(item.Result);
        using var zip = ZipFile.OpenRead(zipPath);
        Assert.NotNull(zip.GetEntry("d1.junction.json"));
        Assert.NotNull(zip.GetEntry("manifest.json"));
        XDocument x;
        using (var s = zip.GetEntry("d1.thmx")!.Open()) x = XDocument.Load(s);
        XNamespace ns = "http://windows.lbl.gov";
        double D(XElement e, string a) => double.Parse((string)e.Attribute(a)!, Inv);

        Assert.Equal("Wall", (string?)x.Root!.Element(ns + "Title"));
        var mats = x.Root.Element(ns + "Materials")!.Elements(ns + "Material").ToDictionary(e => (string)e.Attribute("Name")!, e => D(e, "Conductivity"));
        Assert.Equal(new Dictionary<string, double> { ["Softwood"] = 0.13, ["Mineral wool"] = 0.035 }, mats);
        var polys = x.Root.Element(ns + "Polygons")!.Elements(ns + "Polygon").ToList();
        Assert.Equal(["Softwood", "Mineral wool", "Softwood"], polys.OrderBy(p => p.Elements(ns + "Point").Min(q => D(q, "x"))).Select(p => (string)p.Attribute("Material")!));
        Assert.All(polys, p => Assert.Equal(4, p.Elements(ns + "Point").Count()));
        var bcs = x.Root.Element(ns + "BoundaryConditions")!.Elements(ns + "BoundaryCondition").ToDictionary(e => (string)e.Attribute("Name")!);
        Assert.Equal(20, D(bcs[Bc.Interior.Name], "Temperature"));
        Assert.Equal((-1, 25), (D(bcs[WallFixture.Exterior.Name], "Temperature"), Math.Round(D(bcs[WallFixture.Exterior.Name], "H"), 6)));
        Assert.Equal(0, D(bcs["Adiabatic"], "H"));
        var edges = x.Root.Element(ns + "Boundaries")!.Elements(ns + "BCPolygon").ToList();
        Assert.Equal(8, edges.Count);                                // 2 faces + 3 tops + 3 bottoms
        var inside = Assert.Single(edges, e => (string)e.Attribute("UFactorTag")! == "Internal");
        Assert.Equal(133, D(inside.Elements(ns + "Point").First(), "x"), 1e-9);
        Assert.Single(edges, e => (string)e.Attribute("UFactorTag")! == "External");
        // every BC polygon's ID follows the region polygons' and names an existing polygon
        var ids = polys.Select(p => (int)p.Attribute("ID")!).ToHashSet();
        Assert.All(edges, e => Assert.Contains((int)e.Attribute("PolygonID")!, ids));
        Assert.All(edges, e => Assert.DoesNotContain((int)e.Attribute("ID")!, ids));
        // each BC polygon runs the way its region winds, so the material lies on the same side
        foreach (var e in edges)
        {
            var pts = polys.Single(p => (int)p.Attribute("ID")! == (int)e.Attribute("PolygonID")!).Elements(ns + "Point").Select(P).ToList();
            var (from, to) = (P(e.Elements(ns + "Point").First()), P(e.Elements(ns + "Point").Last()));
            Assert.Equal(to, pts[(pts.IndexOf(from) + 1) % pts.Count]);
        }
        (double, double) P(XElement q) => (D(q, "x"), D(q, "y"));
    }

    /// <summary>Two cool weeks of winter with a westerly wind and rain at 6 and 7 each morning.</summary>
    static string TwoWeeksOfWeather(string epw)
    {
        var lines = new List<string> { "LOCATION,Testville,TS,AUS,test,000000,-37.8,145.0,10.0,30.0" };
        for (int i = 0; i < 7; i++) lines.Add("HEADER" + i);
        for (int day = 0; day < 14; day++)
            for (int hr = 1; hr <= 24; hr++)
            {
                double t = 8 + 6 * Math.Sin((hr - 9) * Math.PI / 12);      // two cool weeks of winter
                var f = new string[35];
                Array.Fill(f, "0");
                (f[0], f[1], f[2], f[3]) = ("2020", "7", (day + 1).ToString(Inv), hr.ToString(Inv));
                f[6] = t.ToString("0.0", Inv); f[8] = (85 - 2 * t).ToString("0", Inv);
                f[20] = "270"; f[21] = "3.0"; f[33] = hr is 6 or 7 ? "1.5" : "0";
                lines.Add(string.Join(",", f));
            }
        File.WriteAllLines(epw, lines);
        return epw;
    }

    [Fact]
    public void OneDMoisture_RunsTheDrawnWallThroughAShortWeatherYear()
    {
        string epw = TwoWeeksOfWeather(Path.Combine(wall.Dir, "short.epw"));
        var doc = wall.Doc;
        var keep = doc.ReportInfo;
        doc.ReportInfo = new DrawingDoc.SavedReport("", "", [new FlankElement("Wall", 1 / WallFixture.R, 600, null, [[133, 0, 133, 600]], "cut")]);
        try
        {
            var s = new MoistureSettings { WeatherFile = epw, Years = 1 };
            var (jobs, notRun) = OneDMoisture.Plan(doc, null!, s);
            Assert.Empty(notRun);
            var set = OneDMoisture.Run(jobs, notRun, Path.Combine(wall.Dir, "cache"));

            Assert.Empty(set.NotRun);
            var run = Assert.Single(set.Runs);
            Assert.Equal(14 * 24, run.RhDaily.Count * 24);
            Assert.Single(run.WaterEndOfYear);
            Assert.NotEmpty(run.Faces);
            Assert.InRange(run.HighestMould, 0, 6);
            // the sheathing on the cold side of the wool gets wetter than the warm lining
            double Worst(string layer) => run.Faces.Where(f => f.Layer.Contains(layer)).Max(f => f.MaxMould);
            Assert.True(Worst("layer 1 from outside") > Worst("layer 3 from outside"));
            Assert.All(run.Faces, f => Assert.InRange(f.RhMaxLastYear, 0, 1));
            Assert.True(run.AnnualDrivingRain > 0);
        }
        finally { doc.ReportInfo = keep; }
    }

    [Fact]
    public void Moisture2D_RunsEpsOnConcreteWithTheVapourBarrierOnTheJoint()
    {
        // as the workbench's Analyse → Moisture: solved first, the polyethylene barrier on the joint
        var doc = WallFixture.Draw(Path.Combine(wall.Dir, "eps.junction.json"), [(0, 100, "EPS"), (100, 300, "Reinforced concrete")], 300);
        WallFixture.Bound(doc, Bc.Exterior);
        var joint = Assert.Single(doc.InternalEdges());
        doc.MembraneOf[joint.Key] = Membranes.Find("Vapour barrier, polyethylene 0.2 mm (sd 100 m)").Name;
        doc.Solve(1.0);
        var s = new MoistureSettings { WeatherFile = TwoWeeksOfWeather(Path.Combine(wall.Dir, "eps.epw")), Years = 1, MeshPoints = 300 };

        var r = Junction2D.Run(doc, s).Summary;

        Assert.Contains(r.Notes, n => n.StartsWith("Membrane: Vapour barrier, polyethylene 0.2 mm (sd 100 m), 300 mm of joint"));
        Assert.Equal(["EPS", "Reinforced concrete"], r.Faces.Select(f => f.Layer).Order());
        Assert.InRange(r.HighestMould, 0, 6);
        Assert.Single(r.WaterEndOfYear);
        Assert.True(r.AnnualDrivingRain > 0);
    }
}
