namespace ThermReport.Core.Drawing;

using ThermReport.Core.Engine;

/// <summary>
/// Checks on a drawing before the validation run:
///
///  - the interior minimum length (EN ISO 10211) from an interior surface run
///    to the cut edge, unless glazing (e.g. a calibration panel) sits at the cut;
///  - the interior-surface boundary setting matched to the drawing's gravity
///    (floors, ceilings and walls);
///  - a ground model's sizes, its geometry against B′ + wall, and the ground λ.
/// </summary>
public static class DrawingChecks
{
    /// <summary>Returns (ok, message) pairs to show before the validation run.
    /// bDashM and wallM are the project's B′ and wall thickness in metres, used
    /// by the ground checks. Gravity "into" disables the direction-based
    /// boundary check. Failing messages end with their own " — Fix: …".</summary>
    public static List<(bool ok, string msg)> Run(DrawingDoc doc, double? bDashM = null, double wallM = 0)
    {
        var res = new List<(bool ok, string msg)>();
        var V = doc.Net.V;
        // --- interior length and stretchability ---
        var bnd = doc.BoundaryEdges();
        var adiaV = new HashSet<int>();
        // A vertex touching any adiabatic edge counts as lying on a cut edge.
        foreach (var (k, a, b) in bnd) if (DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(k)).Adiabatic) { adiaV.Add(a); adiaV.Add(b); }
        // Interior here means a named, non-adiabatic boundary warmer than 10 °C; unnamed settings
        // are dropped.
        var interior = bnd.Where(e => { var bc = DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(e.Key)); return bc is not null && !bc.Adiabatic && bc.TempC > 10; }).ToList();
        var done = new HashSet<long>();
        foreach (var e in interior)
        {
            if (done.Contains(e.Key)) continue;
            // The run is clipped to interior edges, so its length L counts only the interior
            // surface and a neighbouring non-interior edge never adds to it.
            var run = doc.BoundaryRun(e.Key, 20).Where(k => interior.Any(x => x.Key == k)).ToList();
            foreach (var k in run) done.Add(k);
            var verts = new List<int>();
            double L = 0;
            foreach (var k in run)
            {
                var p = interior.First(x => x.Key == k);
                L += Vec.Dist(V[p.A], V[p.B]);
                verts.Add(p.A); verts.Add(p.B);
            }
            // Vertices seen once are the two ends of an open run; a closed loop has none and is
            // skipped by the cut-edge test below.
            var ends = verts.GroupBy(v => v).Where(g => g.Count() == 1).Select(g => g.Key).ToList();
            if (!ends.Any(adiaV.Contains)) continue; // not adjacent to a cut edge
            int cutEnd = ends.First(adiaV.Contains);
            var cut = V[cutEnd];
            var glazing = new System.Text.RegularExpressions.Regex("glass|igu|glazing|calibration panel|insulating glass",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool glazingAtCut = Enumerable.Range(0, doc.Count).Any(i =>
                !doc.Deleted[i] && doc.Material[i] is { } m && glazing.IsMatch(m)
                && doc.Net.Regions[i].Outer.Contains(cutEnd));
            if (glazingAtCut) continue; // calibration panel: no stretching possible, no length rule
            string fix = "";
            // 999.5 rather than 1000 lets a leg that prints as 1000 mm pass, e.g. 999.6 shows as
            // 1000 and passes.
            if (L < 999.5)
            {
                var anchor = interior.First(x => run.Contains(x.Key) && (x.A == cutEnd || x.B == cutEnd));
                var inner = anchor.A == cutEnd ? V[anchor.B] : V[anchor.A];
                // The direction points from the run's last inner vertex out to the cut, so the
                // stretch vector extends the leg; the 1e-9 floor avoids dividing by zero on a
                // zero-length edge.
                var dir = cut - inner; dir = dir * (1.0 / Math.Max(dir.Len, 1e-9));
                // Rounded up so the typed offset never falls short: L = 987.3 gives need = 13.
                double need = Math.Ceiling(1000.0 - L);
                fix = $" — Fix: stretch that part {need:0} mm further out: S (stretch), a crossing box (right to left) over the cut edge near ({cut.X:0}, {cut.Y:0}), then type @{dir.X * need:0.#},{dir.Y * need:0.#}";
            }
            res.Add((L >= 999.5, $"Interior leg {L:0} mm to the cut near ({cut.X:0}, {cut.Y:0}) — minimum 1000 mm (EN ISO 10211)" + fix));
        }
        // Only reported when interior surfaces exist but none reach a cut edge; glazing-skipped
        // runs also leave res empty here.
        if (interior.Count > 0 && !res.Any()) res.Add((true, "No interior surface runs to a cut edge (nothing to check for the 1000 mm minimum)"));

        // --- surface direction vs boundary setting ---
        Vec F;
        // F is the unit vector gravity points along in drawing coordinates (y down for "down");
        // unknown values fall back to downward.
        switch (doc.Gravity)
        {
            case "up": F = new Vec(0, -1); break;
            case "left": F = new Vec(1, 0); break;
            case "right": F = new Vec(-1, 0); break;
            default: F = new Vec(0, 1); break;
        }
        var mismatches = new Dictionary<string, (int n, double mm, Vec at, Bc want)>();
        // which region's OUTER ring contains a directed edge
        var outerOf = new Dictionary<long, int>();
        for (int i = 0; i < doc.Count; i++) if (!doc.Deleted[i])
        {
            var o = doc.Net.Regions[i].Outer;
            // Keyed by the undirected edge key, so the later lookup finds the region whose outer
            // ring holds the edge either way round.
            for (int j = 0; j < o.Count; j++) outerOf[TriMesh.Key(o[j], o[(j + 1) % o.Count])] = i;
        }
        foreach (var e in interior)
        {
            var bc0 = DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(e.Key));
            if (bc0.Name != Bc.Interior.Name && bc0.Name != Bc.InteriorUp.Name && bc0.Name != Bc.InteriorDown.Name) continue;
            if (!outerOf.TryGetValue(e.Key, out int reg)) continue; // edge not on any region's outer ring
            var ring = doc.Net.Regions[reg].Outer;
            int k2 = ring.IndexOf(e.A);
            // a→b follows the ring's winding so that the right-hand normal built below is the
            // outward one.
            Vec a = k2 >= 0 && ring[(k2 + 1) % ring.Count] == e.B ? V[e.A] : V[e.B];
            Vec b = k2 >= 0 && ring[(k2 + 1) % ring.Count] == e.B ? V[e.B] : V[e.A];
            var d = b - a; double len = d.Len;
            if (len < 1e-9) continue;
            var outward = new Vec(d.Y / len, -d.X / len);
            // gravity into the page: no surface faces up or down
            double up = doc.Gravity == "into" ? 0 : Vec.Dot(outward, F);
            // Between 0.3 and 0.7 in absolute value a sloped surface gets no wanted setting and is
            // not reported.
            Bc want = up > 0.7 ? Bc.InteriorDown : up < -0.7 ? Bc.InteriorUp : Math.Abs(up) < 0.3 ? Bc.Interior : null;
            if (want is null || want.Name == bc0.Name) continue;
            var key = bc0.Name + "→" + want.Name;
            // The first edge of each mismatch kind fixes the position shown in the message; later
            // edges only add count and length.
            var old = mismatches.GetValueOrDefault(key, (n: 0, mm: 0.0, at: (a + b) * 0.5, want));
            mismatches[key] = (old.n + 1, old.mm + len, old.at, want);
        }
        // allHorizontal is true also when there are no interior edges at all, but mismatches is then empty.
        var allHorizontal = interior.All(e => { var nm = DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(e.Key)).Name; return nm == Bc.Interior.Name || nm == Bc.InteriorMould.Name || nm == Bc.InteriorReduced.Name; });
        if (allHorizontal && mismatches.Count > 0 && doc.Gravity != "into")
        {
            // Every interior surface is set for horizontal heat flow while the
            // geometry faces up or down: likely a plan section seen from above.
            double totalMm = mismatches.Values.Sum(w => w.mm);
            res.Add((false, $"{totalMm:0} mm of interior surface faces up or down but every interior surface is set 'heat flow horizontal' — Fix: if this is a plan section " + "(seen from above: a wall corner, a jamb), click ⊗ on the gravity disc, top right (or Draw → Gravity → Into the page; then all is well); if it's a vertical section, set those surfaces to " + $"'{Bc.InteriorUp.Name}' (ceilings) or '{Bc.InteriorDown.Name}' (floors) in Boundaries mode"));
            // Cleared so the same surfaces are not reported a second time edge group by edge
            // group.
            mismatches.Clear();
        }
        foreach (var (key, w) in mismatches)
        {
            string kind = w.want.Name == Bc.InteriorDown.Name ? "a floor's top surface (heat flows down into it)"
                : w.want.Name == Bc.InteriorUp.Name ? "a ceiling's underside (heat flows up into it)"
                : "a wall surface (heat flows sideways)";
            res.Add((false, $"{w.mm:0} mm of interior surface near ({w.at.X:0}, {w.at.Y:0}) faces like {kind} but has '{key.Split('→')[0]}'" +
                $" — Fix: Boundaries mode, select those edges, set '{w.want.Name}' (gravity: {DrawingDoc.GravityText(doc.Gravity)}; if that's wrong, change it on the gravity disc, top right, first)"));
        }

        // --- ground model sizes ---
        var groundRegions = Enumerable.Range(0, doc.Count)
            .Where(i => !doc.Deleted[i] && doc.Material[i] is { } m
                && System.Text.RegularExpressions.Regex.IsMatch(m, @"^\s*(ground|soil|earth)\b|\b(soil|earth)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                // a material named 'rolled, ground …' is not soil
                && !System.Text.RegularExpressions.Regex.IsMatch(m, @"rolled,\s*ground", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToList();
        if (groundRegions.Count > 0)
        {
            var pts = groundRegions.SelectMany(i => doc.Net.Regions[i].Outer.Select(v => V[v])).ToList();
            // Extents of all ground regions together, in metres; 19.99 accepts a block drawn at 20
            // m with rounding.
            double gw = (pts.Max(p => p.X) - pts.Min(p => p.X)) / 1000.0, gd = (pts.Max(p => p.Y) - pts.Min(p => p.Y)) / 1000.0;
            res.Add((gw >= 19.99 && gd >= 19.99,
                $"Ground block {gw:0.00} m wide × {gd:0.00} m deep — PHANZ guide reference 20 m" + (gw >= 19.99 && gd >= 19.99 ? "" : " — Fix: Draw → Ground model redraws it to the size the rules need")));

            if (doc.Ground is { } g)
            {
                // Where 0.5·B′+wall has been applied exactly: the ground's inner edge
                // sits at the model's outer surface and a 5·(0.5·B′+wall) block fits.
                double minx = pts.Min(p => p.X), maxx = pts.Max(p => p.X), miny = pts.Min(p => p.Y);
                // Which side the building lies on decides whether the inward distance runs from
                // the left or right extent to the corner.
                double inX = (g.BuildingLeft ? g.CornerX - minx : maxx - g.CornerX) / 1000.0;
                double inY = (g.BuildingLeft ? maxx - g.CornerX : g.CornerX - minx) / 1000.0;
                double dn = (g.CornerY - miny) / 1000.0;
                double ext = 5 * g.HalfM;
                // 0.01 m tolerance on the inward offset against 0.5·B′ + wall.
                res.Add((Math.Abs(inX - g.HalfM) < 0.01,
                    $"Ground in from the top outer corner to the centre line {inX:0.000} m — 0.5·B′ + wall = 0.5 × {g.BDashM:0.00} + {g.WallMm / 1000.0:0.000} = {g.HalfM:0.000} m (internal B′ + wall = external half width)"
                    + (Math.Abs(inX - g.HalfM) < 0.01 ? "" : " — Fix: Draw → Ground model with this B′ and wall redraws it")));
                res.Add((inY >= ext - 0.01 && dn >= ext - 0.01,
                    $"Ground out {inY:0.00} m and down {dn:0.00} m from the top outer corner — required 2.5·b = 5 × (0.5·B′ + wall) = {ext:0.00} m"
                    + (inY >= ext - 0.01 && dn >= ext - 0.01 ? "" : " — Fix: Draw → Ground model redraws it to that size")));
                // 0.005 m tolerance, so B′ values equal at two decimals are not flagged.
                if (bDashM is { } bp && Math.Abs(bp - g.BDashM) > 0.005)
                    res.Add((false, $"Ground model drawn with B′ {g.BDashM:0.00} m, but the project's B′ is {bp:0.00} m: redo Draw → Ground model"));
            }
            else if (bDashM is { } b)
            {
                // No Ground setup (hand-drawn or compound model): still check the block
                // against the size the rules need.
                double need = 5 * (0.5 * b + wallM);
                res.Add((gw >= need - 0.01 && gd >= need - 0.01,
                    $"Ground block {gw:0.00} × {gd:0.00} m — required 5 × (0.5·B′ + wall) = 5 × ({0.5 * b:0.000} + {wallM:0.000}) = {need:0.00} m (B′ = {b:0.00} m from the PHPP)"
                    + (gw >= need - 0.01 && gd >= need - 0.01 ? "" : " — Fix: Draw → Ground model draws the ground block to the rules from the PHPP's B′")));
            }

            // A ground material not found in the library counts as λ 0 and so fails the 2.0 check;
            // duplicates are reported once.
            var lambdas = groundRegions.Select(i => Materials.Find(doc.Material[i])?.Lambda ?? 0.0).Distinct().ToList();
            foreach (double l in lambdas)
                res.Add((Math.Abs(l - 2.0) < 1e-6,
                    $"Ground λ {l:0.###} W/(m·K)" + (Math.Abs(l - 2.0) < 1e-6 ? " (PHANZ default, sand/gravel)" : " vs PHANZ default 2.0 (sand/gravel; 1.5 clay/silt, 3.5 rock) — Fix: use 2.0 unless the site's soil is known")));
        }
        return res;
    }
}
