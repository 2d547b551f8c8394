/*
 * Checks single rules of the core library: solving refuses unpainted regions and packaging reports
 * why, fRsi limit choice and the mould check, ψ conversion to exterior dimensions, the overview
 * badge, boundary legs, side detection, arc geometry, licence refusal, 1-D moisture planning,
 * storage capacity and DXF errors. Drawn cases reuse WallFixture.Draw and Bound, and THERM-shaped
 * cases build a fresh Sill model per call. Each test writes only into its own temporary folder,
 * and the class runs in the serial "Core" collection because the licence settings it changes are
 * process-wide environment variables.
 */
using SkiaSharp;
using ThermReport.Core.Calc;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Licensing;
using ThermReport.Core.Moisture;
using ThermReport.Core.Project;
using ThermReport.Core.Report;
using ThermReport.Core.Thm;
using Xunit;

namespace ThermReport.Tests;

/// <summary>The Core tests run on their own: they register a boundary condition and point the
/// licence at its own store and address, which are process-wide.</summary>
[CollectionDefinition("Core", DisableParallelization = true)]
public sealed class CoreCollection;

[Collection("Core")]
public sealed class CoreRuleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder; Dispose
    /// removes it and swallows any failure to delete.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("corerule").FullName;
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    [Fact]
    public void Solve_RefusesUnpaintedRegions_AndThePackageSaysWhy()
    {
        // Two 50 mm layers 200 mm high; clearing the EPS region's material below leaves exactly
        // one unpainted region.
        var doc = WallFixture.Draw(Path.Combine(_dir, "d.junction.json"), [(0, 50, "Softwood"), (50, 100, "EPS")], 200);
        doc.Material[doc.HitTest(new Vec(75, 100))!.Value] = null!;
        var ex = Assert.Throws<InvalidOperationException>(() => doc.Solve());
        // The message counts the unpainted regions, so one region gives the singular wording.
        Assert.StartsWith("1 region has no material yet", ex.Message);

        // a drawing that can't be solved goes into the package as "not sent", with the reason
        var man = ThermPackage.Create(Path.Combine(_dir, "p.zip"), [("Unpainted", doc)]);
        // Packaging does not throw: the detail's Result carries "not sent: " followed by the same
        // message Solve raised.
        Assert.StartsWith("not sent: 1 region has no material yet", Assert.Single(man.Details).Result);
    }

    [Fact]
    public void FrsiLimits_TakeTheVerificationThenTheZoneThenTheEnteredValue()
    {
        // An entered verification limit wins over the zone and carries its own source label, while
        // the zone is still reported.
        var v = FrsiLimits.For(0.72, 4, null, null, 0.5, "PHPP Verification");
        Assert.Equal((0.72, "PHPP Verification", 4), (v.Limit, v.Source, v.Zone));
        // Without a verification limit, zone 4's table value 0.60 is taken and the source names
        // the zone.
        var z = FrsiLimits.For(null, 4, null, null, 0.5);
        Assert.Equal(0.60, z.Limit);                                         // the PHPP column, not the PHI one (0.65)
        Assert.Contains("zone 4", z.Source);
        // Zone 6 has no table limit, so the entered 0.5 is used with source "entered".
        var hot = FrsiLimits.For(null, 6, null, null, 0.5);                  // zone without a limit
        Assert.Equal((0.5, "entered", "Hot"), (hot.Limit, hot.Source, hot.ZoneName));
        // Zone 9 is unknown and nothing is entered, so both the limit and the zone come back null.
        var none = FrsiLimits.For(null, 9, null, null, null);                // unknown zone, nothing entered
        Assert.Equal((null, null), (none.Limit, none.Zone));
        // group 17 (FS/BC) scales by ft before rounding: 0.70 × 0.93 = 0.651 → 0.65; other groups don't
        var g17 = FrsiLimits.For(null, 3, 0.93, FrsiLimits.FsBcGroup, null);
        Assert.Equal((0.65, true, 0.93), (g17.Limit, g17.Group17, g17.Ft));
        // Group 11 keeps the zone 3 value 0.70 even with ft 0.93, since only the FS/BC group is
        // scaled.
        Assert.Equal(0.70, FrsiLimits.For(null, 3, 0.93, 11, null).Limit);
        Assert.Equal(0.70, FrsiLimits.For(null, 3, 0, FrsiLimits.FsBcGroup, null).Limit);   // ft 0 ignored
    }

    /// <summary>A window sill in THERM's shape: glass (igu) beside a timber lining, interior surface
    /// nodes on the glass, on their shared edge, and on the timber.</summary>
    static ThmModel Sill()
    {
        // Glass from x 0 to 10 and timber from x 10 to 40, both 50 mm high, so x 10 is their
        // shared edge.
        var m = new ThmModel { File = "sill.thm" };
        m.Polygons.Add(new MaterialPolygon("igu glass", [new(0, 0), new(10, 0), new(10, 50), new(0, 50)], null));
        m.Polygons.Add(new MaterialPolygon("Softwood", [new(10, 0), new(40, 0), new(40, 50), new(10, 50)], null));
        m.BoundaryConditions.Add(new BoundaryCondition("Interior", 1, 4, 0, 20, 20, "#ff0000"));
        m.BoundaryConditions.Add(new BoundaryCondition("Exterior", 1, 25, 0, -1, -1, "#00ffff"));
        m.BcSegments.Add(new BcSegment("Interior", "Interior", [new(0, 50), new(40, 50)]));
        m.BcSegments.Add(new BcSegment("Exterior", "Exterior", [new(0, 0), new(40, 0)]));
        // Interior nodes at x 5 (glass only), x 10 (shared edge) and x 30 (timber), at 9, 12 and
        // 16 °C.
        m.SurfaceNodes["Interior"] = [new(1, 5, 50, 9.0), new(2, 10, 50, 12.0), new(3, 30, 50, 16.0)];
        m.SurfaceNodes["Exterior"] = [new(4, 20, 0, -0.5)];
        return m;
    }

    [Fact]
    public void MouldCheck_LeavesOutSurfaceNodesOfTheWindowOnly()
    {
        var m = Sill();
        var mould = Calcs.Mould(m, 0.70, ["igu glass"]);
        Assert.Equal((20.0, -1.0), (mould.Temps.ThetaI, mould.Temps.ThetaE));
        // The all-surfaces check takes the coldest node, 9 °C, giving 10/21 ≈ 0.476, below 0.70.
        // Leaving out the glass-only node leaves 12 °C and 16 °C, and the colder gives (12 + 1) /
        // 21 = 13/21, so the shared-edge node still counts.
        Assert.Equal(10.0 / 21, mould.AllInteriorSurfaces!.Frsi, 1e-12);    // (9 − −1) / (20 − −1)
        Assert.False(mould.AllInteriorSurfaces.AboveLimit);
        Assert.Equal(13.0 / 21, mould.Governing!.Frsi, 1e-12);
        Assert.Same(mould.ExcludingWindowComponent, mould.Governing);
        // With no window materials named, there is no excluding result at all.
        Assert.Null(Calcs.Mould(m, 0.70, []).ExcludingWindowComponent);
        Assert.True(Calcs.Mould(m, 10.0 / 21, null).Governing!.AboveLimit);  // the limit itself passes
    }

    [Fact]
    public void Analysis_ConvertsPsiToExteriorDimensions_AndThePhppPsiLosesTheSlabEdge()
    {
        // The THERM U-factor result is 0.5 W/(m²K) over 1.2 m, and the 1-D wall adds U 0.2 over
        // 1.0 m, so ψ = 0.6 − 0.2 = 0.4.
        var model = Sill();
        // THERM's U-factor: U 0.5 W/(m²K) over 1200 mm of interior surface → U·L = 0.6 W/(mK)
        model.UFactors.Add(new UFactor("Interior", 12, 20, 0, new Dictionary<string, double> { ["total"] = 1200 },
            new Dictionary<string, double?> { ["total"] = 0.5 }));
        var side = new Side
        {
            Name = "Sill", Tag = "int", CalcModel = model,
            OneD = [new OneDUse { Name = "Wall", U = 0.2, Length = 1.0 }],
            Conversion = new PhppConversion { DtTb = 20, Areas = [
                new ConversionArea { Name = "Wall", Dd = 0.3, DT = 20, U = 0.2 },
                new ConversionArea { Name = "Floor", Dd = 0.25, DT = 10, U = 0.4, Ground = true }] },
            SlabEdge = new SlabEdgeRef { Name = "Slab edge", Psi = 0.05 },
        };
        var d = new Detail { Climate = new ClimateLimits { Zone = 3 } };

        var r = Analysis.AnalyseSide(d, side);
        Assert.Equal(0.6 - 0.2, r.Psi, 1e-12);                               // U·L − Σ U·l
        var c = r.Conversion!;
        // Wall: 20 × 0.3 × 0.2 = 1.2; Floor: 10 × 0.25 × 0.4 = 1.0.
        Assert.Equal([1.2, 1.0], c.Terms.Select(t => Math.Round(t.Product, 12)));   // Δθ·Δd·U
        // 0.4 − 2.2 / 20 = 0.29, and subtracting the slab edge's 0.05 gives the PHPP ψ of 0.24.
        Assert.Equal(0.4 - (1.2 + 1.0) / 20, c.PsiE, 1e-12);                 // ψe = ψ − ΣΔθ·Δd·U / ΔT
        Assert.Equal(c.PsiE - 0.05, r.PsiPhpp, 1e-12);
        // Zone 3 with no verification or entered value gives the table limit 0.70.
        Assert.Equal(0.70, r.Limits.Limit);
        Assert.Equal(["igu glass"], r.WindowMaterials);                       // the model's own igu polygons
        side.Tag = "Int";                                                     // the tag is matched whatever its case
        Assert.Equal("Interior", Analysis.AnalyseSide(d, side).U2D.Tag);

        // a Δd neither entered nor measurable, a ground area without Δθ, and a side with no such tag are refused
        side.Conversion.Areas[0].Dd = null;
        Assert.Contains("Δd for 'Wall'", Assert.Throws<InvalidDataException>(() => Analysis.AnalyseSide(d, side)).Message);
        side.Conversion.Areas[0].Dd = 0.3; side.Conversion.Areas[1].DT = null;
        Assert.Contains("Δθ for 'Floor'", Assert.Throws<InvalidDataException>(() => Analysis.AnalyseSide(d, side)).Message);
        // The model holds only an "Interior" U-factor, so "ext" matches nothing and the side is
        // refused.
        side.Tag = "ext";
        Assert.Throws<InvalidDataException>(() => Analysis.AnalyseSide(d, side));
    }

    [Fact]
    public void Overview_DrawsTheGravityBadgeBesideTheModel()
    {
        using var bmp = SKBitmap.Decode(Render.Overview(Sill(), 400));
        // The image scales with the 450 px layout (400 px model plus 50 px badge), so the strip is
        // taken as the same share of the real width.
        int strip = bmp.Width * 50 / 450;                                     // the 50 px badge strip right of the 400 px model
        bool ink = false;
        // Any pixel in the strip with red below 100 counts as badge ink.
        for (int x = bmp.Width - strip; x < bmp.Width; x++)
            for (int y = 0; y < bmp.Height; y++) ink |= bmp.GetPixel(x, y).Red < 100;
        Assert.True(ink, "no gravity badge");
    }

    [Fact]
    public void Legs_KeepTheCornersOfABoundaryDrawnAsOnePolyline()
    {
        var m = new ThmModel { File = "window.thm" };
        m.BcSegments.Add(new BcSegment("Interior", "Window", [new(0, 0), new(0, 100), new(50, 100)]));
        // The three-point polyline gives two legs, 100 and 50 mm, not one 50√5 mm chord, and the
        // lowercase tag still finds the boundary tagged "Window".
        Assert.Equal([100.0, 50.0], Dims.Legs(m, "window").Select(l => l.Length));
    }

    [Fact]
    public void DetectSides_ReadsTheSideWordsBelowTheStudyFolderOnly()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "Desktop", "5_Window")).FullName;   // "top" in the path above
        foreach (var f in new[] { "5_Window_sill.THM", "5_Window_jamb.THM" }) File.WriteAllText(Path.Combine(folder, f), "");
        // "sill" maps to Sill and "jamb" to Jambs; only names below the study folder are read, so
        // "Desktop" adds no Top side.
        Assert.Equal(["Sill", "Jambs"], ReportProject.DetectSides(folder).Select(s => s.Name));
    }

    [Fact]
    public void GeomArc_BulgeOneIsAHalfCircleAboutTheChordMiddle()
    {
        // Bulge 1 is tan(θ/4) with θ = 180°, so a 10 mm chord gives centre (5, 0), radius 5, a
        // start angle of π and a sweep of π.
        var s = new Seg(new Vec(0, 0), new Vec(10, 0), 1, "", "");
        var (c, r, start, sweep) = Geom.Arc(s);
        Assert.Equal(5, c.X, 1e-9); Assert.Equal(0, c.Y, 1e-9); Assert.Equal(5, r, 1e-9);
        Assert.Equal(-1, Math.Cos(start), 1e-12); Assert.Equal(Math.PI, sweep, 1e-12);
        // Sweeping counter-clockwise from angle π passes 3π/2, so the midpoint is (5, −5), and the
        // length is half of 2π·5.
        var mid = Geom.At(s, 0.5);                                            // counter-clockwise from A: below the chord
        Assert.Equal(5, mid.X, 1e-9); Assert.Equal(-5, mid.Y, 1e-9);
        Assert.Equal(5 * Math.PI, s.Length, 1e-9);
        var back = Geom.Arc(s.Reversed());                                    // the same arc walked back
        // Reversing flips the sweep's sign but keeps the same arc, so its midpoint stays at y −5.
        Assert.Equal(-Math.PI, back.sweep, 1e-12);
        Assert.Equal(-5, Geom.At(s.Reversed(), 0.5).Y, 1e-9);
        // At 90° the radius is 5 / sin 45° = 5√2 and the centre sits 5 mm above the chord's
        // middle.
        var quarter = Geom.Arc(s with { Bulge = Math.Tan(Math.PI / 8) });     // 90°: centre above the chord
        Assert.Equal(5 * Math.Sqrt(2), quarter.r, 1e-9);
        Assert.Equal(5, quarter.c.Y, 1e-9);
        Assert.Equal(-5, Geom.Arc(s with { Bulge = -Math.Tan(Math.PI / 8) }).c.Y, 1e-9);   // clockwise: below
    }

    [Fact]
    public async Task Licence_RefusesRegisteringWithoutTheAgreementAndAnUnsignedToken()
    {
        // The two variables' current values are saved so the finally block restores them after the
        // test.
        var env = new[] { "LANVITOR_LICENCE_URL", "LANVITOR_LICENCE_STORE" }.ToDictionary(k => k, Environment.GetEnvironmentVariable);
        Environment.SetEnvironmentVariable("LANVITOR_LICENCE_URL", "http://127.0.0.1:9/api");    // discard port: nothing answers
        Environment.SetEnvironmentVariable("LANVITOR_LICENCE_STORE", Path.Combine(_dir, "licence.json"));
        try
        {
            Assert.True(Licence.Enforced);
            // With acceptedAgreement false the registration fails with a message about agreeing.
            var (ok, msg) = await Licence.Register("A", "a@b.c", "", false, false, acceptedAgreement: false);
            Assert.False(ok);
            Assert.Contains("agree", msg);
            // A token without a valid signature yields null from Verify.
            Assert.Null(Licence.Verify("e30.AAAA"));                           // an unsigned token never counts
        }
        finally { foreach (var (k, v) in env) Environment.SetEnvironmentVariable(k, v); }
    }

    [Fact]
    public void OneDMoisture_ListsWhatItCannotRun()
    {
        var doc = WallFixture.Draw(Path.Combine(_dir, "w.junction.json"), [(0, 20, "Softwood"), (20, 120, "Mineral wool")]);
        // The first flank has no cut line, the second's cut at x 500 lies outside the 0–120 mm
        // drawing, and the third cuts at x 120, the outer edge of the wool.
        doc.ReportInfo = new DrawingDoc.SavedReport("", "", [
            new FlankElement("Typed", 0.3, 600),
            new FlankElement("Off the drawing", 0.3, 600, null, [[500, 0, 500, 600]], "cut"),
            new FlankElement("Cut", 0.3, 600, null, [[120, 0, 120, 600]], "cut")]);
        var s = new MoistureSettings { Years = 1 };                            // no weather chosen

        var (jobs, notRun) = OneDMoisture.Plan(doc, null!, s);
        // The two unusable flanks are refused at planning, in order; only the cut at x 120 becomes
        // a job.
        Assert.Equal(2, notRun.Count);
        Assert.StartsWith("Typed: U only", notRun[0]);
        Assert.StartsWith("Off the drawing: no material either side", notRun[1]);
        var set = OneDMoisture.Run(jobs, notRun, Path.Combine(_dir, "cache"));
        Assert.Empty(set.Runs);
        // With no weather file the job is not run; its reason lists the layers met from the cut at
        // x 120 back towards x 0, each with its thickness.
        Assert.Contains(set.NotRun, n => n.StartsWith("Cut (from the drawing: 100 mm Mineral wool + 20 mm Softwood): Choose the site's weather file"));
    }

    [Fact]
    public void MoistureLibrary_StorageCapacityHasNoJumps()
    {
        // The 2-D solver's iteration stalls on a node where dw/dφ jumps, as at a sorption table's points.
        foreach (var m in HygroMaterial.LoadLibrary().Values.Where(m => m.Wf > 0))
            for (int i = 1; i < 100; i++)
            {
                // Each material with Wf > 0 is sampled just below and just above every whole
                // percent from 1 % to 99 % at 20 °C.
                double below = m.Xi(i / 100.0 - 1e-6, 20), above = m.Xi(i / 100.0 + 1e-6, 20);
                // A jump of more than 1 % of the value below fails, naming the material and φ.
                Assert.True(Math.Abs(above - below) < 0.01 * below, $"{m.Key}: dw/dφ {below} → {above} at φ {i / 100.0}");
            }
    }

    [Fact]
    public void DxfReader_RefusesABinaryDxf_AndNamesAMissingBlock()
    {
        string bin = Path.Combine(_dir, "bin.dxf");
        // A binary DXF header line followed by control characters; the reader throws rather than
        // parsing it.
        File.WriteAllText(bin, "AutoCAD Binary DXF\r\n\u001a\0");
        Assert.Contains("Not an ASCII DXF", Assert.Throws<InvalidDataException>(() => DxfReader.Read(bin)).Message);
        string dxf = Path.Combine(_dir, "ins.dxf");
        // The INSERT names block GONE and there is no BLOCKS section, so the reader warns and adds
        // no segments.
        File.WriteAllText(dxf, "0\nSECTION\n2\nENTITIES\n0\nINSERT\n8\nWALL\n2\nGONE\n10\n0\n20\n0\n0\nENDSEC\n0\nEOF\n");
        var imp = DxfReader.Read(dxf);
        Assert.Empty(imp.Segments);
        Assert.Equal(["Block 'GONE' is missing."], imp.Warnings);
        // With no $INSUNITS header, millimetres are assumed and the units text says so.
        Assert.StartsWith("mm (assumed", imp.Units);
    }
}
