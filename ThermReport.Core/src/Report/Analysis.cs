using ThermReport.Core.Calc;
using ThermReport.Core.Project;
using ThermReport.Core.Thm;

namespace ThermReport.Core.Report;

/// <summary>What PHPP sees for a 2D detail: heat flow over (dT × L) for U_total plus windows and
/// the subtracted 1D elements — all engine-computed (no external *.u / *.ld2 parsing).</summary>
public static class Analysis
{
    /// <summary>Analyse every modelled side of a detail (each its own THERM file and PHPP ψ).</summary>
    public static List<SideResult> Analyse(Detail d) => [.. d.Sides.Select(s => AnalyseSide(d, s))];

    /// <summary>What PHPP sees for one side: Q = dT ∫q dl over L = the THERM tag's own span,
    /// window & 1D subtracted; the ground loss is subtracted from the THERM Ground file's slab tag,
    /// else from an entered 1D ground element.</summary>
    public static SideResult AnalyseSide(Detail d, Side side)
    {
        // PHPP thresholds from the protocol requirements, else the project's.
        FrsiLimits.Result limits = FrsiLimits.For(d.Climate.PhppLimit, d.Climate.Zone, d.Climate.FtFsBc, side.PhppGroup,
            side.FrsiLimit ?? d.FrsiLimit, d.Climate.PhppLimitSource);
        // The 2D model is always needed: an in-memory model wins, else the file is read; the Mould
        // model is optional and stays null when neither is given.
        ThmModel c = side.CalcModel ?? ThmReader.Read(side.CalcFile);
        ThmModel? m = side.MouldModel ?? (string.IsNullOrEmpty(side.MouldFile) ? null : ThmReader.Read(side.MouldFile!));
        // Window materials for the 'win' leg — the side's own list, else the model's glass (igu)
        // and window-frame polygons.
        var windowMaterials = side.WindowMaterials != null ? [.. side.WindowMaterials]
            : new HashSet<string>(c.Polygons.Select(p => p.Material).Where(n => n.StartsWith("igu", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("win frame", StringComparison.OrdinalIgnoreCase)));
        // The first U-factor whose lower-cased tag contains the lower-cased side's tag wins, so
        // the tags are matched regardless of case; a side with no matching tag
        // fails the whole analysis rather than yielding ψ = 0.
        UFactor? u2d = c.UFactors.FirstOrDefault(u => u.Tag.ToLowerInvariant().Contains(side.Tag.ToLowerInvariant()))
            ?? throw new InvalidDataException($"{Path.GetFileName(side.CalcFile)}: no U-factor tag containing '{side.Tag}'");
        // A missing U-total counts as zero. For example, U = 0.25 W/m²K over a tag span of 1200 mm
        // gives ψ start = 0.25 × 1.2 = 0.300 W/mK before any subtraction.
        double lenM = u2d.TotalLengthMm / 1000.0, psi = u2d.UTotal.GetValueOrDefault() * lenM;
        var rows = new List<PsiRow> { new((side.CalcModel != null ? "2D: heat flow through the interior surfaces ÷ ΔT (U over their length)"
            : $"2D: THERM heat flow ÷ ΔT (tag '{u2d.Tag}', U over its own length)"), u2d.UTotal, lenM, psi) };
        // raw starts as the 2D value and every subtraction below lowers it in step with a row, so
        // the rows always sum to the ψ returned.
        var raw = psi;
        GroundResult? ground = null;
        if (side.Ground is { } g) // the ground-plane 1D loss: the entered value, or the THERM Ground file's slab tag
        {
            // An entered ground element is used only when there is no Ground file and both U and
            // length are given; otherwise AnalyseGround runs and throws when the file is missing.
            if (string.IsNullOrEmpty(g.ThermGroundFile) && g.EnteredU is { } gu && g.EnteredLength is { } gl)
            {   // a detail's manually-entered ground 1D element (no Ground file yet)
                rows.Add(new("less 1D ground (entered — no THERM Ground file)", gu, gl, gu * gl));
                raw -= gu * gl;
            }
            else ground = AnalyseGround(g);
            // Only a Ground file result carries a slab tag, so the entered path and this path
            // never both subtract.
            if (ground?.Slab is { } slab)
            {
                double slabLen = slab.TotalLengthMm / 1000.0, groundLoss = slab.UTotal.GetValueOrDefault() * slabLen;
                rows.Add(new($"less 1D ground (THERM Ground file, tag '{slab.Tag}')", slab.UTotal, slabLen, groundLoss));
                raw -= groundLoss;
            }
        }
        foreach (var oneD in side.OneD) // a segment's own 1D elements (slab set-backs, lintel edges…)
        {
            rows.Add(new("less " + oneD.Name, oneD.U, oneD.Length, oneD.U * oneD.Length));
            raw -= oneD.U * oneD.Length;
        }
        if (side.WindowComponent is { } wc) { rows.Add(new("less window component (frame + glass, 1D)", null, null, wc)); raw -= wc; }

        // Without a mould limit the check receives NaN, so any comparison against it is false
        // rather than passing by default.
        MouldCheck? mould = m == null ? null : Calcs.Mould(m, limits.Limit ?? double.NaN, windowMaterials); // RSa = 0.25

        // Window pass: a leg is a 'win' leg when the materials at its midpoint are all window
        // materials; a leg is flanking when it ends at a cut plane.
        var intLegs = Dims.Legs(c, "int");
        var extLegs = Dims.Legs(c, "ext");
        var cuts = Dims.CutPlanes(c);
        var cutEnds = cuts.SelectMany(c => new[] { c.A, c.B }).ToList();
        foreach (var lg in intLegs.Concat(extLegs))
        {
            // A leg counts as flanking when either end lies within 1 mm of a cut-plane end.
            lg.Flanking = cutEnds.Any(q => Leg.Dist(lg.A, q) < 1 || Leg.Dist(lg.B, q) < 1);
            // the window = the opening: the model's own glass & window-frame polygons
            var mid = new Pt((lg.A.X + lg.B.X) / 2, (lg.A.Y + lg.B.Y) / 2);
            var mats = Calcs.MaterialsAt(c, mid);
            // A leg with no material at its midpoint is never a window leg, since All over an
            // empty set would be true.
            lg.Window = mats.Count > 0 && mats.All(windowMaterials.Contains);
        }
        // The 3000 mm argument bounds the search for the element behind an interior leg.
        foreach (var e in intLegs) e.Thickness = Dims.ThicknessBehind(e, extLegs, 3000.0); // for the 1D minimum
        foreach (var w in extLegs.Where(l => l.Flanking))
            w.Extended = Dims.ExtendedLength(w, extLegs.Where(l => l.Flanking), q => cutEnds.Any(c => Leg.Dist(q, c) < 1));
        // 1D dims: the element's leg pair = a parallel flanking exterior leg
        var oneDPool = intLegs.Where(l => l.Flanking && !l.Window).ToList();
        foreach (var lg in oneDPool)
        {
            var dx = lg.B.X - lg.A.X; var dy = lg.B.Y - lg.A.Y;
            // The cross product of the two directions is zero for parallel legs; the tolerance
            // scales with both lengths so long legs are not held to a tighter angle than short
            // ones.
            var pair = extLegs.Where(e => e.Flanking && Math.Abs(dx * (e.B.Y - e.A.Y) - dy * (e.B.X - e.A.X)) < 0.001 * lg.Length * e.Length).ToList();
            // With a parallel exterior pair, Δd is the longest pair's excess over the interior
            // leg, in metres: 1450 mm against 1000 mm gives 0.45 m.
            if (pair.Count > 0) { lg.DdMeasured = (pair.MaxBy(e => e.Length)!.Length - lg.Length) / 1000; lg.DdKind = "exposed"; }
            else
            {
                // Without a pair, Δd is the thickness of a flanking pool leg whose length, or
                // extended length, is within 2 mm of this one, which may be the leg itself.
                var open = oneDPool.FirstOrDefault(p => p.Flanking
                    && (Math.Abs(lg.Length - p.Length) < 2 || (p.Extended is { } ext && Math.Abs(lg.Length - ext) < 2)));
                lg.DdMeasured = open?.Thickness / 1000.0; lg.DdKind = "ground";
            }
        }
        // the ‰P_e temp-diff conversion; input = the Ground!J114
        // transmission ΔT (protocol) else the file's; Δd entered or measured, Δθ entered (J114)
        ConversionResult? conversion = null;
        if (side.Conversion is { } cv)
        {
            var dtTb = cv.DtTb ?? u2d.DeltaT;
            var measured = new Dictionary<string, double?>();
            // Measured values are keyed only by kind, so when several legs share a kind the last
            // one in the pool wins.
            foreach (var leg in oneDPool) measured[leg.DdKind] = leg.DdMeasured;
            var terms = new List<ConversionTerm>();
            foreach (var area in cv.Areas)
            {
                // Δθ = Ground!J114 = the TRANSMISSION ΔT (U×ΔT = (1/R)×ΔT at the same value — never
                // the layered R-value): the header's Ground!J75, else the file's transmission tag.
                var dT = area.DT ?? dtTb;
                var dd = area.Dd;
                string ddFrom = "entered";
                if (dd == null)
                {
                    // An area takes the ground Δd when flagged as ground or when its Δθ is under
                    // 99 % of the side's ΔT, else the exposed Δd.
                    measured.TryGetValue(area.Ground || dT < 0.99 * dtTb ? "ground" : "exposed", out dd);
                    ddFrom = "model";
                    if (dd == null)
                        throw new InvalidDataException($"Δd for '{area.Name}' not entered and not measurable from the model");
                }
                // This test follows the Δd lookup, so a ground area without Δθ may fail for Δd
                // first.
                if (area.Ground && area.DT == null) throw new InvalidDataException(
                    $"Δθ for '{area.Name}' missing (PHPP Ground!J114)");
                // Each term is Δθ × Δd × U in W/K; for example 20 K × 0.45 m × 0.30 W/m²K = 2.7.
                terms.Add(new(area.Name, dT, dd.Value, area.U, dT * dd.Value * area.U, ddFrom));
            }
            // 2D term = the raw ψ (the heat balance) − Σ conversions/ΔT = U·L
            conversion = new(dtTb, terms, measured, raw - terms.Sum(t => t.Product) / dtTb);
        }
        return new SideResult { Name = side.Name, Input = side, Calc = c, Mould = m, WindowMaterials = windowMaterials,
            U2D = u2d, Rows = rows, Psi = raw, Conversion = conversion,
            MouldCheck = mould, Ground = ground, Limits = limits,
            SlabModelled = SlabIsModelled(c), IntLegs = intLegs, ExtLegs = extLegs,
            Cuts = cuts.Where(c => c.Length < 5000).ToList() };
    }

    /// <summary>"Slab modelled at the front" — the THERM file has a ground-edge-tagged segment.</summary>
    public static bool SlabIsModelled(ThmModel m) =>
        m.BcSegments.Any(s => s.UFactorTag.Contains("ground", StringComparison.OrdinalIgnoreCase) ||
                              s.Bc.Contains("ground", StringComparison.OrdinalIgnoreCase));

    static GroundResult AnalyseGround(GroundInputs g)
    {
        if (string.IsNullOrEmpty(g.ThermGroundFile)) throw new InvalidDataException(
            "Perimeter detail needs the THERM Ground file (the Junction solver will generate it later)");
        var m = ThmReader.Read(g.ThermGroundFile);
        // The slab tag is the first containing "slab", else the first not containing "ground"; the
        // ground tag is then any other tag containing "ground".
        var slab = m.UFactors.FirstOrDefault(u => u.Tag.ToLowerInvariant().Contains("slab"))
            ?? m.UFactors.FirstOrDefault(u => !u.Tag.ToLowerInvariant().Contains("ground"));
        var ground = m.UFactors.FirstOrDefault(u => u != slab && u.Tag.ToLowerInvariant().Contains("ground"));
        var pts = m.Polygons.SelectMany(p => p.Points).ToList();
        // Min and Max throw on a model without polygon points, so a Ground file with no polygons
        // fails here.
        var x0 = pts.Min(p => p.X); var x1 = pts.Max(p => p.X);
        var y0 = pts.Min(p => p.Y); var y1 = pts.Max(p => p.Y);
        // The largest polygon by area is taken as the ground body, and its material's λ is the
        // ground λ; a missing material leaves it null.
        var big = m.Polygons.MaxBy(p => Area(p.Points));
        var lambda = big is not null ? m.Materials.FirstOrDefault(x => x.Name == big.Material)?.Conductivity : null;
        double outFromWallM = 0.0;
        var slabPts = m.BcSegments.Where(s => slab is not null && s.UFactorTag == slab.Tag).SelectMany(s => s.Points).ToList();
        if (slabPts.Count > 0)
        {
            var xmin = slabPts.Min(p => p.X); var xmax = slabPts.Max(p => p.X);
            // The distance out from the wall is the larger gap between the slab edge and either
            // side of the model's extent, in metres.
            outFromWallM = Math.Max(xmin - x0, x1 - xmax) / 1000.0;
        }
        var sideArea = g.Area; var per = g.Perimeter;
        // B′ = A / (0.5 P); for example 120 m² over 44 m gives 5.45 m. It stays null without both
        // values or when P is zero.
        double? bDash = sideArea is { } A && per is { } P && P > 0 ? A / (0.5 * P) : null;
        var wallM = g.WallThicknessMm is { } t ? t / 1000.0 : (double?)null;
        // The required block is 5 × (0.5 B′ + wall): 5 × (2.73 + 0.30) = 15.1 m for the numbers
        // above.
        var required = bDash is { } bd && wallM is { } wm ? 5 * (0.5 * bd + wm) : (double?)null;
        return new GroundResult(slab, ground, bDash, wallM, required, (x1 - x0) / 1000.0, (y1 - y0) / 1000.0, outFromWallM, lambda, m);
    }

    static double Area(IReadOnlyList<Pt> pts)
    {
        double s = 0;
        // Shoelace sum over the closing edge too; the absolute value makes point order irrelevant.
        for (int i = 0; i < pts.Count; i++) { var a = pts[i]; var b = pts[(i + 1) % pts.Count]; s += a.X * b.Y - b.X * a.Y; }
        return Math.Abs(s / 2);
    }

    // surface film coefficients that match the PHPP "Rsi" rows (Rs = 1/h)
    public static readonly IReadOnlyDictionary<string, double> PhppRsi = new Dictionary<string, double>
    {
        ["horizontal"] = 0.13, ["upwards"] = 0.10, ["downwards"] = 0.17, ["exterior"] = 0.04, ["mould"] = 0.25,
    };

    static bool SameGeometry(ThmModel a, ThmModel b)
    {
        // Points are rounded to 0.1 mm, so tiny drift still counts as the same geometry; as a set,
        // polygon order and exact duplicates are ignored, but a polygon starting at a different
        // vertex differs.
        static HashSet<string> Key(ThmModel m) => [.. m.Polygons.Select(p =>
            p.Material + "|" + string.Join(";", p.Points.Select(q => $"{Math.Round(q.X, 1)},{Math.Round(q.Y, 1)}")))];
        return Key(a).SetEquals(Key(b));
    }

    /// <summary>The consistency checks over a set of side analyses: Mould geometry and BC, heat
    /// balance, frame width, constant BCs, PHPP Rsi, one λ per material, the 1D dims, ψ vs the
    /// PHPP, the sill's slab edge and the ground model.</summary>
    public static List<Check> RunChecks(IReadOnlyList<SideResult> sides)
    {
        var checks = new List<Check>();
        void Add(bool ok, string text) => checks.Add(new(ok, text));
        // every side's 2D model, plus its Mould model where there is one
        var models = sides.Select(s => (s.Name, Kind: "2D", Model: s.Calc))
            .Concat(sides.Where(s => s.Mould != null).Select(s => (s.Name, Kind: "Mould", Model: s.Mould!))).ToList();
        foreach (var s in sides)
        {
            if (s.Mould == null) { Add(false, s.Name + ": no Mould file"); continue; }
            Add(SameGeometry(s.Calc, s.Mould), s.Name + ": Mould file has the same geometry and materials as the 2D file");
            // Without a mould result the interior temperature is taken as 20 °C for spotting
            // interior edges.
            double ti = s.MouldCheck?.Temps.ThetaI ?? 20.0;
            // every interior surface of the mould run at h = 1/0.25 = 4 W/m²K
            bool offMould = s.Mould.Mesh is { } mesh && mesh.BoundaryEdges.Any(e =>
                e.H > 0 && Math.Abs(e.Temperature - ti) < 1e-6 && Math.Abs(e.H - 4) > 0.01);
            Add(!offMould, s.Name + ": every interior surface in the Mould file uses the mould BC (h = 4 W/m²K, Rsi 0.25)");
        }
        foreach (var s in sides.Where(s => !s.SlabModelled))
        { // heat balance — only meaningful with no ground leg (the false-green trap)
            // Absolute heat flows are summed, so the sign convention of each tag does not matter;
            // a tag holding both "int" and "ext" counts on both sides.
            double i = s.Calc.UFactors.Where(u => u.Tag.Contains("int", StringComparison.OrdinalIgnoreCase)).Sum(u => Math.Abs(u.HeatFlow));
            double e = s.Calc.UFactors.Where(u => u.Tag.Contains("ext", StringComparison.OrdinalIgnoreCase)).Sum(u => Math.Abs(u.HeatFlow));
            if (i > 0 && e > 0)
            {
                var d = Math.Abs(i - e) / i;
                // THERM adiabatically closes a surface its polygons leave open, so heat leaking to
                // an adiabatic/ignored hole (a net window, an uncovered ground line or quoin) lands
                // in neither the interior nor the exterior tag — on such a section the tag sums
                // differ, and that's THERM's answer, not a tagging gap (no ground: see SlabModelled)
                Add(d <= 0.01, $"{s.Name} 2D: heat flow through the interior tag {i:0.00} W/m vs the exterior tag {e:0.00} W/m" +
                    (d > 0.01 ? $" ({100 * d:0}% apart: part of the outside surface isn't tagged; ψ here uses the interior tag)" : ""));
            }
        }
        // the model's window frame vs the PHPP window's frame width
        foreach (var s in sides.Where(s => s.Input.FrameWidthMm != null))
            if (ReportProject.ModelFrameWidthMm(s.Calc) is { } w)
            {
                // The tolerance is the larger of 15 mm and 15 % of the PHPP frame width.
                var ok = Math.Abs(w - s.Input.FrameWidthMm!.Value) <= Math.Max(15, 0.15 * s.Input.FrameWidthMm.Value);
                Add(ok, $"{s.Name}: frame drawn {w:0} mm wide (interior faces) vs PHPP frame width {s.Input.FrameWidthMm!.Value:0} mm used for the window component" +
                    (ok ? "" : " — a different frame from the one modelled? The window component (and so ψ) depends on it"));
            }
        foreach (var (name, kind, model) in models)
        { // constant BCs
            // Temperatures are rounded to 0.01 °C and deduplicated; the list must be exactly -1
            // and 20, so an extra or missing level fails.
            var t = model.BoundaryConditions.Where(b => b.Name != "" && b.FilmCoefficient > 0).Select(b => Math.Round(b.Temperature, 2)).Distinct().OrderBy(x => x).ToList();
            Add(t.SequenceEqual([-1.0, 20.0]), $"{name} {kind}: boundary temperatures [{string.Join(", ", t.Select(x => x.ToString("0.0")))}] (expected −1 / 20 °C)");
        }
        var bcs = new SortedDictionary<(string, double), BoundaryCondition>(); // the light/dark duplicates
        foreach (var (name, kind, m) in models)   // PHPP Rsi names — one of each per model, by design
            foreach (var b in m.BoundaryConditions)
                if (b.Name != "" && b.FilmCoefficient > 0 && b.FilmCoefficient < 1000) bcs[(b.Name, Math.Round(b.FilmCoefficient, 3))] = b;
        foreach (var ((name, h), bc) in bcs)
        {
            var rs = 1 / h;
            var phpp = PhppRsi.MinBy(kv => Math.Abs(kv.Value - rs));
            // Each BC is compared with the nearest PHPP Rs row, and passes only within 0.0005
            // m²K/W.
            bool eq = Math.Abs(phpp.Value - rs) < 0.0005;
            Add(eq, $"BC '{name}': h = {h:0.###} W/m²K → Rs = {rs:0.0000} m²K/W {(eq ? "= PHPP" : "vs PHPP")} {phpp.Key} Rs {phpp.Value} (h = {1 / phpp.Value:0.000})"
                + (eq ? "" : ". Effect on ψ: measured by the Junction solver (later)"));
        }
        // one λ per material across the detail's files (set it in the materials file — we keep it)
        var lambda = new SortedDictionary<string, SortedSet<double>>(StringComparer.Ordinal); // ordinal: "Airspace.." before " 1"
        foreach (var (_, _, m) in models)
            foreach (var mat in m.Materials)
                if (mat.Name != "" && mat.Conductivity > 0)
                {
                    if (!lambda.TryGetValue(mat.Name, out var s)) lambda[mat.Name] = s = [];
                    s.Add(Math.Round(mat.Conductivity, 4));
                }
        foreach (var (name, vals) in lambda)
            if (vals.Count > 1) Add(false, $"Material '{name}' has different λ across this detail's files: [{string.Join(", ", vals)}]");
        // This pass is added once, and only when no material has failed above.
        if (lambda.Values.All(v => v.Count == 1)) Add(true, "Each material has one λ across all of this detail's THERM files");
        // 1D dims vs the section files' minimums
        foreach (var s in sides)
        {
            foreach (var c in s.IntLegs.Where(l => l.Flanking)) // 1 m min; window legs exempt (PHPP allows less)
                if (c.Window) Add(true, $"{s.Name}: interior leg {c.Length:0} mm is the window component (1D by definition, no minimum)");
                else Add(c.Length >= 999.5, c.Thickness is { } thk
                ? $"{s.Name}: 1D interior leg {c.Length:0.0} mm (element {thk:0} mm thick) — minimum 1000 mm"
                : $"{s.Name}: 1D interior leg {c.Length:0.0} mm — minimum 1000 mm");
            // Entered lengths in metres become whole millimetres and match legs within 2 mm.
            var used = s.Input.OneD.Select(o => Math.Round(o.Length * 1000)).OrderBy(x => x).ToList();
            if (used.Count > 0)
            {
                var usedTxt = "[" + string.Join(", ", used) + "]";
                if (used.All(u => s.IntLegs.Any(p => p.Flanking && ((p.Extended is { } e && Math.Abs(u - e) < 2) || Math.Abs(u - p.Length) < 2))))
                    Add(true, $"{s.Name}: 1D lengths used {usedTxt} mm = interior legs → ψ on internal dimensions");
                else if (used.All(u => s.ExtLegs.Any(p => p.Flanking && ((p.Extended is { } e && Math.Abs(u - e) < 2) || Math.Abs(u - p.Length) < 2))))
                    Add(true, $"{s.Name}: 1D lengths used {usedTxt} mm = exterior legs → ψ on external dimensions");
                else Add(false, $"{s.Name}: 1D lengths used {usedTxt} mm match neither interior legs [{string.Join(", ", s.IntLegs.Where(p => p.Flanking).Select(p => Math.Round(p.Length)))}] " +
                                $"nor exterior legs [{string.Join(", ", s.ExtLegs.Where(p => p.Flanking).Select(p => Math.Round(p.Extended ?? p.Length)))}] mm");
            }
        }
        // ψ for the PHPP vs the value entered in the PHPP
        foreach (var s in sides.Where(x => x.Input.PhppPsi != null))
        {
            // A difference under 0.0015 W/mK passes, so values that agree when rounded to 0.001
            // pass.
            var m = Math.Abs(s.PsiPhpp - s.Input.PhppPsi!.Value) < 0.0015;
            Add(m, $"{s.Name}: ψ for the PHPP {s.PsiPhpp:0.000} W/mK vs {s.Input.PhppPsi!.Value:0.000} in the PHPP ({s.Input.PhppWhere})" +
                (m ? "" : $" — update the PHPP (Δ {s.PsiPhpp - s.Input.PhppPsi!.Value:+0.000;-0.000})"));
        }
        foreach (var s in sides.Where(x => x.Input.PhppGroup == FrsiLimits.FsBcGroup || x.Name == "Sill"))
            if (s.SlabModelled) // a sill detail with a modelled slab must subtract the ground 1D + link a Ground file
            {
                Add(s.Ground != null || s.Input.Ground != null, $"{s.Name}: slab modelled under the sill — ground 1D " +
                    (s.Input.Ground != null ? "subtracted" : "not subtracted (link the slab edge's Ground file)"));
                var edge = s.Input.SlabEdge;
                Add(edge != null, edge == null
                    ? s.Name + ": slab modelled but no slab edge ψ subtracted — the PHPP would count the slab edge twice along the door"
                    : $"{s.Name}: slab edge ψ {edge.Psi:0.000} W/mK ({edge.Name}) subtracted, so the PHPP counts the slab edge once along the door");
            }
        foreach (var s in sides)
            if (s.Ground is { } g)
            {
                if (g.GroundLambda is { } lam)
                    Add(Math.Abs(lam - 2.0) < 1e-6, $"{s.Name}: ground λ {lam:0.###} W/mK " +
                        (Math.Abs(lam - 2.0) < 1e-6 ? "(PHANZ default, sand/gravel)" : "vs PHANZ default 2.0 (sand/gravel; 1.5 clay/silt, 3.5 rock). Effect on ψ: measured by the Junction solver (later)"));
                if (g.RequiredM is { } req)
                    Add(g.WidthM >= req - 0.01 && g.DepthM >= req - 0.01,
                        $"{s.Name}: ground block {g.WidthM:0.00} m wide × {g.DepthM:0.00} m deep — required 5 × (0.5·B′ + wall) = 5 × ({0.5 * g.BDash:0.000} + {g.WallM:0.000}) = {req:0.00} m (B′ = A / 0.5P = {g.BDash:0.00} m)");
                // Both the distance out from the wall and the depth must reach 20 m, with 0.01 m
                // slack.
                Add(g.OutFromWallM >= 19.99 && g.DepthM >= 19.99, $"{s.Name}: ground {g.OutFromWallM:0.00} m out from the wall face, " +
                    $"{g.DepthM:0.00} m down — PHANZ guide reference 20 m");
            }
        return checks;
    }
}
