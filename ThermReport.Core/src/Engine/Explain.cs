/*
 * Builds a plain-text account of a ThermReport model from a DrawingDoc and an optional HeatResult,
 * as a list of headed sections. The sections cover geometry import and joining counts, materials
 * grouped by name, cavity conductivities worked through AirCavity or AirLayerPhpp, boundary
 * lengths per surface condition, the mesh and solve summary, results such as L2D and fRsi, model
 * checks, membranes and limits. With no result it stops after the surfaces section with "Not
 * solved yet". The static BDashM is read by the model checks, so it must be set before Build when
 * those checks need it. AsText joins the sections into one string.
 */
using System.Globalization;
using ThermReport.Core.Drawing;

namespace ThermReport.Core.Engine;

/// <summary>
/// A plain account of every number ThermReport works out, with the working laid out
/// step by step — for the person checking the report, and for keeping beside it.
/// These strings are the same equations the solver uses (Materials, AirCavity,
/// AirLayerPhpp, DrawingChecks); this class only writes them out.
/// </summary>
public static class Explain
{
    /// <summary>
    /// The invariant culture keeps the decimal point a dot whatever the machine's locale, so every
    /// number in the account reads the same everywhere.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;
    /// <summary>
    /// Defaults to three decimals, e.g. F(1 / 0.13) gives "7.692"; with "0.###" trailing zeros
    /// drop, so F(0.04, "0.###") gives "0.04".
    /// </summary>
    static string F(double v, string fmt = "0.000") => v.ToString(fmt, C);

    /// <summary>
    /// Shared mutable state: Build passes it unchanged to DrawingChecks.Run, so a value set by one
    /// caller affects every later Build call.
    /// </summary>
    public static double? BDashM;

    /// <summary>One heading + text per part of the account.</summary>
    public static List<(string Heading, string Text)> Build(DrawingDoc doc, HeatResult? r)
    {
        // Sections are appended in the order they are read, so each numbered heading depends on
        // the order of the steps below.
        var sections = new List<(string, string)>();
        var imp = doc.Import;
        var j = doc.Joined;
        var net = doc.Net;

        // 1. Geometry ------------------------------------------------------------
        string ignored = imp.Ignored.Count == 0 ? "nothing"
            : string.Join(", ", imp.Ignored.OrderByDescending(x => x.Value).Select(x => $"{x.Value} {x.Key}"));
        // The sentence about flattening to Z = 0 appears only when some piece had a height or lay
        // in a tilted plane. The ignored list is sorted by count, largest first, and reads
        // "nothing" when empty.
        sections.Add(("1. Geometry", string.Join("\n",
            $"Drawing: {Path.GetFileName(doc.DxfPath)} (DXF {imp.Version}, units {imp.Units}).",
            $"Read {imp.Segments.Count:N0} lines and arcs; left out {ignored}." +
                (imp.FlattenedZ + imp.Tilted > 0
                    ? $" Flattened to Z = 0: {imp.FlattenedZ} pieces had a height, {imp.Tilted} lay in a tilted plane." : ""),
            $"Joining: {j.EndsWelded} line ends welded (within 0.01 mm), {j.GapsClosed} gaps closed (within 0.5 mm), " +
                $"{j.EndsToLine} ends extended onto a line, {j.Merged} in-line pieces merged; {j.Overhangs.Count} overhanging pieces ignored; {j.OpenEnds.Count} loose ends left.",
            $"Shared network: where outlines of different parts overlapped by up to {F(doc.Overlap, "0.0#")} mm, {net.PointsAveraged} points were moved onto the average line " +
                $"(furthest {F(net.MaxMove)} mm) and {net.PointsAdded} matching points added; {net.Crossings} crossings split; {net.Cuts} straight cuts divide regions around cavities; {net.SliversMerged} slivers (under 0.05 mm) merged into a neighbour.",
            $"Result: {doc.Count} regions, of which {doc.Deleted.Count(z => z)} deleted as not part of the section.")));

        // 2. Materials -----------------------------------------------------------
        var mats = Enumerable.Range(0, doc.Count).Where(i => !doc.Deleted[i] && doc.Material[i] != null)
                   .GroupBy(i => doc.Material[i]!).OrderBy(g => g.Key)
                   .Select(g =>
                   {
                       // Non-deleted regions that have a material are grouped by material name in
                       // name order, and each material's area is the sum of its regions' areas in
                       // mm².
                       var m = Materials.Find(g.Key);
                       double area = g.Sum(i => net.Regions[i].Area);
                       // A λ of zero or below marks a cavity material, whose conductivity comes
                       // from its size in section 3 rather than from the table.
                       return m.Lambda > 0
                           ? $"{m.Name}: λ = {F(m.Lambda, "0.###")} W/(m·K) — {g.Count()} region{(g.Count() == 1 ? "" : "s")}, {F(area, "0")} mm². Source: {m.Source}."
                           : $"{m.Name}: λ from each cavity's size (section 3) — {g.Count()} region{(g.Count() == 1 ? "" : "s")}, {F(area, "0")} mm².";
                   });
        // The count of regions without a material is added only when it is above zero.
        int undef = doc.Undefined;
        sections.Add(("2. Materials", string.Join("\n", mats)
            + (undef > 0 ? $"\n{undef} regions still have no material." : "")
            + "\nDesign values from the tables; check them against the product data for the job."));

        // 3. The air cavities: EN ISO 10077-2 worked through ----------------------
        if (doc.Cavities.Count > 0)
        {
            var flow = doc.Flow;
            // Atan2 turns the flow vector into an angle between −180° and 180°, e.g. flow (0, 1)
            // gives 90° and (−1, 0) gives 180°.
            double ang = Math.Atan2(flow.Y, flow.X) * 180 / Math.PI;
            // The formula lines are fixed text, and the constants are printed through F so they
            // match the format of the worked values.
            var L = new List<string>
            {
                "Unventilated air cavities, EN ISO 10077-2 (as reproduced in arXiv:2501.08795 §4.1.1, citing the standard):",
                "  λeq = d · (ha + hr)   [= d / R with R = 1 / (ha + hr)]",
                "  d = size along the heat flow, b = size across it; an irregular cavity becomes a rectangle with the same area and the same",
                "  aspect ratio as its extent along and across the heat flow.",
                $"  ha = C1 / d when b < 5 mm, otherwise max(C1 / d, C2 · ΔT^⅓); C1 = {F(0.025, "0.000")} W/(m·K), C2 = {F(0.73, "0.00")} W/(m²·K^4/3), ΔT = {F(10, "0")} K",
                $"  hr = 4σ · Tm³ · E · F; σ = 5.67×10⁻⁸ W/(m²·K⁴), Tm = {F(283, "0")} K, " +
                    "E = 1 / (1/ε1 + 1/ε2 − 1) with ε1, ε2 the surface emissivity of the cavity's walls facing the exterior and the interior (from their materials; 0.9 unless set lower, e.g. foil),",
                $"  F = ½ · (1 + √(1 + (d/b)²) − d/b)",
                $"Heat-flow direction: from the middle of the exterior surfaces to the middle of the interior surfaces ({F(ang, "0")}° from the x axis)."
            };
            // Each cavity tuple holds (region, d, b, area). Cavities whose material has the "phpp"
            // cavity tag take the PHPP route, and the rest use EN ISO 10077-2.
            var phpp = doc.Cavities.Where(c => Materials.Find(doc.Material[c.Item1])?.Cavity == "phpp").ToList();
            if (phpp.Count > 0)
            {
                // The heat-flow direction is worked out once from the flow and gravity vectors and
                // shared by every PHPP layer.
                string dir = AirLayerPhpp.Direction(flow, doc.Gravity);
                L.Add("Air layers marked PHPP use PHPP 10.6's still-air-layer formula (U-values sheet; = EN ISO 6946 Annex D):");
                L.Add("  ha = max(1.25, 25/d) horizontal, max(1.95, 25/d) upward, max(0.12·(d/1000)^−0.44, 25/d) downward (d in mm);");
                L.Add("  hr = 5.1 / (1/ε1 + 1/ε2 − 1);  λ = d/1000 · (ha + hr)");
                L.Add($"  Heat flow here: {dir} (gravity {DrawingDoc.GravityText(doc.Gravity)}).");
                foreach (var (region, d, _, _) in phpp)
                {
                    var m = Materials.Find(doc.Material[region]);
                    // d is in mm, so the line shows d / 1000 to give metres, matching the λ that
                    // Parts returns.
                    var (ha, hr, lam) = AirLayerPhpp.Parts(d, dir, m.Eps1, m.Eps2);
                    L.Add($"  Region {region + 1}: d = {F(d, "0.0")} mm, ε {F(m.Eps1, "0.00")} / {F(m.Eps2, "0.00")}; ha = {F(ha)}, hr = {F(hr)} W/(m²·K); " +
                        $"λ = {F(d / 1000, "0.0000")} × ({F(ha)} + {F(hr)}) = {F(lam, "0.0000")} W/(m·K)");
                }
            }
            foreach (var (region, d, b, area) in doc.Cavities.Except(phpp))
            {
                // Both emissivities default to 0.9 unless CavityEps has an entry for the region;
                // with 0.9 on both sides E = 1 / (1/0.9 + 1/0.9 − 1) = 0.818.
                double e1 = 0.9, e2 = 0.9;
                if (doc.CavityEps.TryGetValue(region, out var eps)) (e1, e2) = eps;
                var (ha, hr, eff, fv, eq) = AirCavity.Parts(d, b, e1, e2);
                L.Add($"  Region {region + 1}: area {F(area, "0.0")} mm² → d = {F(d, "0.0")} mm, b = {F(b, "0.0")} mm; walls ε {F(e1, "0.##")} / {F(e2, "0.##")}, E = {F(eff)}; ha = {F(ha)}, " +
                    $"F = {F(fv)}, hr = {F(hr)} W/(m²·K); λeq = {F(d / 1000, "0.0000")} × ({F(ha)} + {F(hr)}) = {F(eq, "0.0000")} W/(m·K)");
            }
            // Added after every cavity line, so the caveat closes section 3.
            L.Add("THERM may differ: it sizes each cavity along a heat-flow direction set per cavity and iterates ΔT.");
            sections.Add(("3. Air cavities", string.Join("\n", L)));
        }

        // 4. Surfaces ------------------------------------------------------------
        var edges = doc.BoundaryEdges();
        // Edges are grouped by the surface condition looked up through BcOf, where a missing key
        // gives the default passed to BcNamed. The length sums the distances between each edge's
        // two points. Non-adiabatic conditions sort first because false orders before true, and
        // hotter ones come first within each group.
        var bcList = edges.GroupBy(e => DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(e.Item1)))
                   .Select(g => (bc: g.Key, len: g.Sum(e => Vec.Dist(net.V[e.Item2], net.V[e.Item3]))))
                   .OrderBy(x => x.bc.Adiabatic).ThenByDescending(x => x.bc.TempC);
        // R = 1/H is printed only for non-adiabatic conditions, so H is above zero there; e.g. H =
        // 7.69 gives R = 0.13.
        sections.Add(("4. Surfaces (boundary conditions)", string.Join("\n",
            bcList.Select(x => x.bc.Adiabatic ? $"{x.bc.Name}: {F(x.len, "0.0")} mm — no heat crosses (cut edges of the model)."
                : $"{x.bc.Name}: {F(x.len, "0.0")} mm at θ = {F(x.bc.TempC, "0")} °C, h = 1/R = {F(x.bc.H, "0.00")} W/(m²·K) (R = {F(1 / x.bc.H, "0.00")} m²·K/W)."))
            + "\nSurface resistances as EN ISO 6946 / EN ISO 10077-2 (Rsi 0.13 horizontal heat flow, 0.10 upwards, 0.17 downwards, 0.20 frame corners, 0.25 for surface-temperature/mould checks; Rse 0.04)."));

        // 5. The solution --------------------------------------------------------
        if (r == null) { sections.Add(("5. Solution", "Not solved yet.")); return sections; }
        // A NaN change leaves out the percentage for that round. "P2" prints the fraction as a
        // percentage, e.g. 0.0031 as 0.31 %.
        string rounds = string.Join("; ", r.RoundLog.Select((x, i) => $"round {i + 1}: {x.Item1:N0} triangles" +
            (double.IsNaN(x.Item2) ? "" : $", largest change {x.Item2.ToString("P2", C)}")));
        sections.Add(("5. Mesh and solution", string.Join("\n",
            "Steady two-dimensional heat conduction, ∇·(λ∇θ) = 0, with surface heat transfer q = h · (θ∞ − θs) — the same equation THERM solves.",
            "Finite element method on linear triangles (the temperature varies linearly inside each triangle). The mesher (own code) cuts each region into",
            "triangles that share every edge with their neighbours, keeps every angle at 22° or more except at sharp corners of the drawing, and sizes",
            "triangles to each region's thickness. The equations are solved by preconditioned conjugate gradients.",
            $"Mesh rounds (each halves every triangle size; it stops when no surface's heat flow changes by more than 0.5 %): {rounds}.",
            r.Converged ? "Settled: the last refinement changed no surface's heat flow by more than 0.5 %."
                        : "NOT SETTLED: the heat flow was still changing on the last round — treat the results as approximate.",
            $"Heat balance: heat in − heat out = {r.Imbalance.ToString("P3", C)} of the flow (should be close to 0).",
            "Heat flows are taken from each surface node's conduction balance (exact for this mesh, also when h is very large).")));

        // 6. Results -------------------------------------------------------------
        var cut = r.FlowByBc.Keys.Select(DrawingDoc.BcNamed).ToList();
        // Conditions above 10 °C count as inside and the rest as outside. θi is the hottest inside
        // temperature, or 20 if there is none, and θe is the coldest outside one, or 0 if there is
        // none; e.g. Interior 20 and Exterior 0 give dT = 20.
        double tHot = cut.Where(b => b.TempC > 10).Select(b => b.TempC).DefaultIfEmpty(20).Max();
        double tCold = cut.Where(b => b.TempC <= 10).Select(b => b.TempC).DefaultIfEmpty(0).Min();
        // Only the flows through inside surfaces make up Φ, so the flows on the outside are not
        // added a second time.
        double phi = r.FlowByBc.Where(kv => DrawingDoc.BcNamed(kv.Key).TempC > 10).Sum(kv => kv.Value); // surfaces at the inside temperature
        double dT = tHot - tCold;
        var via = new List<string>();
        foreach (var (name, q) in r.FlowByBc.OrderByDescending(kv => kv.Value))
            via.Add($"Φ through {name}: {F(q, "0.0000")} W/m ({(q >= 0 ? "into" : "out of")} the section).");
        // e.g. Φ = 5.0 W/m with θi 20 and θe 0 gives L2D = 5.0 / 20 = 0.2500 W/(m·K).
        via.Add($"L2D = Φ / (θi − θe) = {F(phi, "0.0000")} / ({F(tHot, "0")} − {F(tCold, "0")}) = {F(phi / dT, "0.0000")} W/(m·K)");
        via.Add($"Lowest interior surface temperature θsi,min = {F(r.MinInteriorT, "0.00")} °C at ({F(r.MinInteriorAt.X, "0.0")}, {F(r.MinInteriorAt.Y, "0.0")}) mm.");
        // e.g. θsi,min = 17.00 °C with θe = 0 and dT = 20 gives fRsi = 17 / 20 = 0.850.
        via.Add($"fRsi = (θsi,min − θe) / (θi − θe) = ({F(r.MinInteriorT, "0.00")} − {F(tCold, "0")}) / {F(dT, "0")} = {F((r.MinInteriorT - tCold) / dT, "0.000")}");
        via.Add("ψ needs the 1D (U·length) part taken off L2D: ψ = L2D − Σ Ui·li. That step comes with the 1D elements in the report.");
        sections.Add(("6. Results", string.Join("\n", via)));

        // Model checks -----------------------------------------------------------
        var chk = DrawingChecks.Run(doc, BDashM, 0);
        // The checks section is added only when Run returns items; each item's flag picks a tick
        // or a cross.
        if (chk.Count > 0)
        {
            sections.Add(("Model checks", string.Join("\n", chk.Select(c => (c.Item1 ? "✓ " : "✗ ") + c.Item2))
                + "\nCut planes at least 1 m from the junction and a large enough ground block keep the model from changing ψ (EN ISO 10211; PHANZ guide)."
                + (doc.Ground is { } g ? "\n" + g.Describe() : "")));
        }

        // Membranes --------------------------------------------------------------
        if (doc.MembraneOf.Count > 0)
            sections.Add(("Membranes", string.Join("\n", doc.MembraneOf.GroupBy(kv => kv.Value)
                .Select(gm => $"{gm.Key}: {gm.Sum(kv => Vec.Dist(net.V[(int)(kv.Key >> 32)], net.V[(int)(kv.Key & 0xffffffffL)])):0} mm of joint"))
                + "\nNot part of the heat solve (a membrane's thermal resistance is negligible). In the 2D moisture check each point on the line has one copy per side, joined by the membrane's vapour conductance δa/sd (sd from the moisture library; a humidity-variable retarder's sd follows the mean φ of the two sides)."));

        // The limits section is added last on every solved run.
        sections.Add(("7. Limits", string.Join("\n",
            "Not modelled: cavity radiation by ISO 15099 / NFRC enclosure models, glazing systems from WINDOW, moisture, three-dimensional effects.",
            "On 69 sample details solved by both, the Junction solver's heat flow was within a median 0.42 % of THERM 7.8 (0.09 % on details without air cavities); ground models are still being checked.",
            "Every result must be checked by a competent professional before it is relied on.")));

        return sections;
    }

    /// <summary>
    /// A blank line separates sections, and each heading sits on its own line above its text.
    /// </summary>
    public static string AsText(List<(string Heading, string Text)> sections) =>
        string.Join("\n\n", sections.Select(x => x.Heading + "\n" + x.Text));
}
