/*
 * Runs a coupled heat and moisture simulation over a 2D detail whose heat flow has already been
 * solved, reusing that solve's regions and per-region conductivities. Each region is first mapped
 * to a moisture material. The regions are then meshed again and renumbered into a model with
 * surface conditions and joint membranes, optionally with ventilated cavity nodes. The model is
 * stepped through hourly weather for the requested years, tracking a mould index at every node
 * touched by a mould-relevant material. The remaining public methods size the mesh, estimate run
 * time, or do a one-year coarse run and scale its timing up to the full run.
 */
using System.Diagnostics;
using System.Text.Json;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;
using ThermReport.Core.Thm;

namespace ThermReport.Core.Moisture;

/// <summary>
/// Coupled heat + moisture through a 2D detail: the regions and conductivities of the last heat solve,
/// meshed again for the moisture solver, run over hourly weather with a mould index at every
/// mould-sensitive node.
/// </summary>
public static class Junction2D
{
    /// <summary>
    /// Density and specific heat for drawing materials that have no moisture entry, looked up by
    /// exact drawing-material name. A name not listed falls back to (1500, 1000) in Hygro.
    /// </summary>
    private static readonly Dictionary<string, (double rho, double c)> Tight = new()
    {
        {"Aluminium alloy", (2800, 880)}, {"Aluminium alloy, mill finish", (2800, 880)}, {"Steel", (7800, 450)},
        {"Stainless steel", (7900, 500)}, {"Polyamide 6.6 + 25% glass fibre", (1450, 1600)}, {"EPDM", (1150, 1000)},
        {"Silicone", (1200, 1000)}, {"PVC-U (rigid)", (1390, 900)}, {"Butyl (glazing sealant)", (1200, 1400)},
        {"Polysulfide", (1700, 1000)}, {"Glass (soda-lime)", (2500, 750)},
        {"PHI calibration panel (λ 0.035)", (30, 1450)}, {"AAC, 350 kg/m³", (350, 1000)}, {"AAC, 510 kg/m³", (510, 1000)},
        {"AAC, 900 kg/m³", (900, 1000)}, {"Particleboard", (640, 1700)}, {"MDF / fibreboard (600 kg/m³)", (600, 1700)},
        {"Cement-bonded particleboard", (1200, 1500)}, {"Roof tiles, concrete or terracotta", (1922, 1000)},
        {"Ceramic / porcelain tiles", (2300, 840)}, {"Vinyl floor tiles", (2050, 900)}, {"Sandstone", (2600, 1000)},
        {"Marble", (2800, 1000)}, {"Slate", (2400, 1000)}, {"Steel sheeting", (7850, 450)}, {"Aluminium sheeting", (2680, 880)},
        {"Copper", (8900, 380)}, {"Zinc", (7200, 380)}, {"Lead", (11300, 130)}, {"Bitumen membrane / felt", (1100, 1000)},
        {"Polyethylene, low density", (920, 2200)}, {"Polyethylene, high density", (980, 1800)},
        {"Polycarbonate", (1200, 1200)}, {"Polyamide 6.6 (unfilled)", (1150, 1600)},
        {"Polyurethane, rigid (pour-and-debridge break)", (1200, 1800)}, {"Polyurethane foam", (70, 1500)},
        {"Polypropylene + 25% glass fibre", (1100, 1800)}, {"Neoprene (polychloroprene)", (1240, 2140)},
        {"Silicone foam", (750, 1000)}, {"Desiccant (silica gel)", (720, 1000)}, {"Granite", (2600, 1000)},
        {"Ground, clay or silt", (1500, 2000)}, {"Ground, sand or gravel", (2000, 1000)}, {"Ground, homogeneous rock", (2700, 740)}
    };

    /// <summary>The moisture material behind a drawing material: its own entered properties when it is
    /// set to "own"; else the library entry it names or that its name maps to (an air layer is not
    /// mould-relevant); anything else is vapour-tight, with a density and heat capacity from a short
    /// table.</summary>
    public static (HygroMaterial hygro, bool mouldRelevant, string note) Hygro(JMaterial m, Dictionary<string, HygroMaterial> lib)
    {
        // User-entered properties win over any library mapping, but only when the material is set
        // to "own" and actually carries HygroProps.
        if (m.Hygro == "own" && m.Props is HygroProps own)
        {
            // The vapour resistance factor is floored at 1 so the material is never more
            // vapour-open than air.
            var h = new HygroMaterial
            {
                Key = "own:" + m.Name, Name = m.Name, Rho = own.Rho, C = own.C,
                Mu = Math.Max(own.Mu, 1), Porosity = own.Porosity, W80 = own.W80, Wf = own.Wf, A = own.A
            };
            // If Init rejects the full property set, the material is rebuilt without W80, Wf and A
            // and initialised again, so a run still gets a usable material from the basic
            // properties.
            try { h.Init(); }
            catch { h = new HygroMaterial { Key = "own:" + m.Name, Name = m.Name, Rho = own.Rho, C = own.C, Mu = Math.Max(own.Mu, 1), Porosity = own.Porosity }; h.Init(); }
            return (h, own.Class != "none", own.Estimated ? m.Name + ": some moisture properties estimated (" + own.Source + ")" : "");
        }
        // An explicit Hygro string other than "tight" is used directly as the library key. Only
        // when it is null is the drawing name mapped, and an unmapped name with zero or negative
        // conductivity becomes "air_layer". "tight", or an unmapped name with positive
        // conductivity, gives a null key.
        var key = m.Hygro == "tight" ? null : m.Hygro ?? m.Name switch
        {
            // no hardwood in the library: softwood stands in
            "Softwood" => "softwood", "Hardwood" => "softwood", "Mineral wool" => "mineral_wool", "Plasterboard" => "gypsum_board",
            "OSB" => "osb", "Reinforced concrete" => "concrete", "EPS" => "eps",
            _ => m.Lambda <= 0 ? "air_layer" : null
        };
        // A key that is missing from the library falls through to the vapour-tight case below
        // rather than failing.
        if (key != null && lib.TryGetValue(key, out var named))
            return (named, key != "air_layer", m.Name == "Hardwood" ? "hardwood modelled as softwood (no hardwood in the library)" : "");
        if (!Tight.TryGetValue(m.Name, out var cp)) cp = (1500, 1000);
        // Vapour-tight materials get a vapour resistance factor of 1e6 and zero porosity, so they
        // store and pass almost no moisture and are never mould-relevant.
        var hm = new HygroMaterial { Key = "tight", Name = m.Name + " (vapour-tight)", Rho = cp.rho, C = cp.c, Mu = 1e6, Porosity = 0 };
        hm.Init();
        return (hm, false, "");
    }

    /// <summary>
    /// Builds the moisture model, steps it through the weather for the settings' years (plus a
    /// settling year for existing materials), and returns per-node maximum mould indices, the worst
    /// point per material, daily series at the overall worst point, and the mesh. It throws if no
    /// matching heat solve exists, if the mesh loses a warm or cold surface, or if cancelled.
    /// </summary>
    public static JunctionMoistureResult Run(DrawingDoc doc, MoistureSettings s, Action<string>? progress = null,
        CancellationToken cancel = default)
    {
        var timer = Stopwatch.StartNew();
        // The region list and conductivity list must come from the same heat solve, because index
        // r in one is read as index r in the other throughout.
        if (doc.LastRegions.Count == 0 || doc.LastLambda.Count != doc.LastRegions.Count)
            throw new InvalidOperationException("Solve the heat flow first: the moisture run uses the same regions and cavity values.");

        var epw = s.LoadWeather();
        var lib = HygroMaterial.LoadLibrary();
        var regions = doc.LastRegions;
        _ = doc.Net.V;

        // ---- per-material moisture properties ----
        var result = new JunctionMoistureResult { Summary = { AssemblyName = Path.GetFileNameWithoutExtension(doc.DxfPath.Length > 0 ? doc.DxfPath : doc.DocPath), Path = "2D", Weather = s.WeatherName, WeatherHasRain = epw.HasRain } };
        var res = result.Summary;
        var hyg = new List<(HygroMaterial hygro, bool mouldRelevant, string sensitivityClass)>();
        // The loop variable r is the index into the region list, not the region id, so hyg[k]
        // lines up with region k everywhere after this.
        foreach (var (mi, r) in regions.Select((r, k) => (doc.Material[r], k)))
        {
            var jm = Materials.Find(mi);
            var (baseHygro, mouldRelevant, note) = Hygro(jm, lib);
            // Conductivity is taken from the heat solve, not the moisture library. The sensitivity
            // class is chosen in this order: the settings' override for the library key, then the
            // own-property class, then the default for that key.
            hyg.Add((baseHygro.WithLambda(doc.LastLambda[r]), mouldRelevant,
                !mouldRelevant ? "" : s.Classes.TryGetValue(baseHygro.Key, out var cc) ? cc
                    : jm.Props is { } own && jm.Hygro == "own" ? own.Class : Ncc.SensitivityClass(baseHygro.Key)));
            if (note.Length > 0 && !res.Notes.Contains(note)) res.Notes.Add(note);
            // Each drawing material is listed once, by its first region, even if several regions
            // use it.
            if (!result.MaterialMap.Any(x => x.Item1 == jm.Name))
                result.MaterialMap.Add((jm.Name, baseHygro.Name, mouldRelevant, hyg[^1].sensitivityClass));
        }

        var mesh = BuildMesh(doc, s);
        progress?.Invoke($"Moisture mesh: {mesh.Tri.Count:N0} triangles, {mesh.P.Count:N0} points");

        // ---- conductivity model, reordered for the moisture solver ----
        var th = new ThmModel { File = res.AssemblyName };
        // The model's materials are named "R" plus the region index, and the Model2D callback
        // below parses that index back to find the moisture material.
        for (int r = 0; r < regions.Count; r++)
            th.Materials.Add(new Material($"R{r}", doc.LastLambda[r], 0.9, 0.9, "#CCCCCC"));
        // Every ordered pair of a triangle's vertices, including each vertex with itself, becomes
        // an adjacency entry for the bandwidth-reducing reordering.
        var edges = new List<(int, int)>();
        foreach (var t in mesh.Tri)
            foreach (var v in t)
                foreach (var w in t) edges.Add((v, w));
        var perm = Pcg.Rcm(new Csr(mesh.P.Count, edges)); // perm[new] = old
        var newId = new int[mesh.P.Count]; // old index → node id for the model
        // Inverts the permutation into old index → 1-based node id. For example, perm = {2, 0, 1}
        // gives newId = {2, 3, 1}.
        for (int k = 0; k < perm.Length; k++) newId[perm[k]] = k + 1;

        var ti = new Mesh();
        for (int k = 0; k < mesh.P.Count; k++) ti.Nodes[newId[k]] = (mesh.P[k].X, mesh.P[k].Y, 20);
        for (int e = 0; e < mesh.Tri.Count; e++)
        {
            var t = mesh.Tri[e];
            ti.Elements.Add(t.Select(v => newId[v]).ToArray());
            // Model material ids are 1-based region indices, matching the "R{r}" entries added
            // above.
            ti.ElementMaterial.Add(mesh.TriRegion[e] + 1);
            ti.ElementCentre.Add(((mesh.P[t[0]].X + mesh.P[t[1]].X + mesh.P[t[2]].X) / 3, (mesh.P[t[0]].Y + mesh.P[t[1]].Y + mesh.P[t[2]].Y) / 3));
            ti.ElementFlux.Add((0, 0));
        }
        // surface conditions: boundary edges → the model's boundary edges (film coefficient + temperature)
        var bcs = new Dictionary<int, Bc>();
        // Only non-adiabatic drawing edges that the mesher kept as input edges get a boundary
        // condition, stored under the mesher's input-edge index.
        foreach (var (edge, _, _) in doc.BoundaryEdges())
        {
            var bc = DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(edge));
            if (bc.Adiabatic || !mesh.InputEdges.TryGetValue(edge, out var pAsInput)) continue;
            bcs[pAsInput] = bc;
        }
        var done = new HashSet<long>();
        foreach (var t in mesh.Tri)
            for (int k = 0; k < 3; k++)
            {
                int a = t[k], b = t[(k + 1) % 3];
                long key = TriMesh.Key(a, b);
                // Each mesh edge is handled once. Only edges lying on an input edge with a
                // condition become model boundary edges.
                if (!done.Add(key) || !mesh.OnInputEdge.TryGetValue(key, out int p) || !bcs.TryGetValue(p, out var bc)) continue;
                ti.BoundaryEdges.Add(new BoundaryEdge(newId[a], newId[b], bc.H, bc.TempC, p));
            }
        // The 10 °C split is what tells interior surfaces from exterior ones. Without at least one
        // of each, the run has no temperature or vapour gradient to drive it.
        if (!ti.BoundaryEdges.Any(b => b.Temperature > 10) || !ti.BoundaryEdges.Any(b => b.Temperature <= 10))
            throw new InvalidOperationException("The moisture mesh lost the interior or exterior surface: solve again and retry.");
        th.Mesh = ti;

        // membranes on the joints: a vapour resistance between the materials either side (no thermal effect)
        var mb = new List<(int a, int b, HygroMaterial m)>();
        foreach (var (loop, name) in doc.MembraneOf)
        {
            var jm = Membranes.Find(name);
            // Membranes whose name or library material is not found, or whose joint was not kept
            // by the mesher, are skipped.
            if (jm?.Material(lib) is not { } m) continue;
            if (!mesh.InputEdges.TryGetValue(loop, out var p)) continue;
            var seen = new HashSet<long>();
            foreach (var t in mesh.Tri)
                for (int k = 0; k < 3; k++)
                {
                    int a = t[k], b = t[(k + 1) % 3];
                    long key = TriMesh.Key(a, b);
                    // Collects every mesh edge lying on this joint, so the membrane's vapour
                    // resistance applies along its whole length.
                    if (!seen.Add(key) || !mesh.OnInputEdge.TryGetValue(key, out var q) || q != p) continue;
                    mb.Add((newId[a], newId[b], m));
                }
        }
        foreach (var g in doc.MembraneOf.GroupBy(kv => kv.Value))
        {
            // The joint key packs two vertex indices, the high 32 bits and the low 32 bits, and
            // the lengths between them are summed per membrane name.
            double mm = g.Sum(kv => Vec.Dist(doc.Net.V[(int)(kv.Key >> 32)], doc.Net.V[(int)(kv.Key & 0xFFFFFFFF)]));
            res.Notes.Add($"Membrane: {g.Key}, {mm:0} mm of joint (a vapour resistance between the materials either side; no thermal effect)");
        }

        var model = new Model2D(th, name => hyg[int.Parse(name[1..])].hygro, 0.8, 22, mb)
            { MaxIter = 100, NodalStorage = true };
        int N = model.N;

        // ventilated air cavities (regions painted "Air cavity, ventilated (to outside)"): each cavity node
        // exchanges heat and vapour with the outdoor air at the air-change rate
        Dictionary<int, (double g, double beta)>? vent = null;
        bool windy = MoistureSettings.HasWind(epw);
        var ventPts = new int[0];
        var ventG = new double[0];
        double ventD = 0;
        var achLastYear = new List<double>(); // air changes per hour, last year (note after the run)
        double vCp = 1206, vRt = Psychro.Rv * 288.15;
        // A region is a ventilated cavity when its drawing material name starts with the
        // ventilated-cavity material name.
        var ventRegion = regions.Select(r => doc.Material[r]?.StartsWith(Materials.VentilatedCavity, StringComparison.Ordinal) == true).ToArray();
        if (ventRegion.Any(v => v))
        {
            // cavity area per node: the cross-section (shoelace) of the cavity's elements, split among
            // the element's nodes
            var ventShare = new double[N];
            for (int e = 0; e < model.Elements.Count; e++)
            {
                if (!ventRegion[mesh.TriRegion[model.ElementOf[e]]]) continue;
                var el = model.Elements[e];
                double a = 0;
                for (int k = 0; k < el.Length; k++)
                {
                    int n1 = (k + 1) % el.Length;
                    // Shoelace sum over the element's vertices. For a triangle at (0,0), (0.01,0),
                    // (0,0.01) the sum is 1e-4, giving an area of 5e-5 and a share of about
                    // 1.67e-5 per node.
                    a += model.Xs[el[k]] * model.Ys[el[n1]] - model.Xs[el[n1]] * model.Ys[el[k]];
                }
                foreach (var i in el) ventShare[i] += Math.Abs(a) / 2 / el.Length;
            }
            // Air changes per hour become per second. Per unit cavity area, the heat coupling uses
            // 1206 × rate and the vapour coupling uses rate ÷ (Rv × 288.15 K), which turns a
            // vapour-pressure difference into a vapour mass flow.
            double rate = s.VentAch / 3600;
            vent = new();
            for (int i = 0; i < N; i++)
                if (ventShare[i] > 0) vent[i] = (vCp * rate * ventShare[i], rate * ventShare[i] / vRt);
            ventPts = vent.Keys.ToArray();
            // The cavity area per node is kept in ventPts order, so the wind-driven rate can
            // rebuild both coefficients at each step.
            ventG = ventPts.Select(i => ventShare[i]).ToArray(); // cavity area per node, for the wind-driven rate
            // When there are several cavity regions, the thickest one sets the depth used for the
            // wind channel.
            ventD = regions.Where((_, k) => ventRegion[k]).Max(r => doc.Net.Regions[r].Thickness); // the cavity's depth, for the wind channel
            var ventNote = windy
                ? $"Ventilated cavity ({ventD:0} mm deep, {ventShare.Sum() * 1e6:0} mm² in section): {CavityVentilation.Assumptions(s.VentSlotMm)}"
                : $"Ventilated cavity: {s.VentAch:0.#} air changes per hour with the outdoor air (no wind in this weather; " +
                  $"{ventShare.Sum() * 1e6:0} mm² of cavity in section)";
            res.Notes.Add(ventNote);
        }

        // region of each model element
        var elementOf = model.ElementOf.Select(t => mesh.TriRegion[t]).ToList();
        // touch[i] holds the set of regions whose elements meet at node i. It is used for mould
        // classes and for grouping results.
        var touch = Enumerable.Range(0, N).Select(_ => new HashSet<int>()).ToArray();
        for (int e = 0; e < model.Elements.Count; e++)
            foreach (var i in model.Elements[e]) touch[i].Add(elementOf[e]);
        var share = Enumerable.Range(0, N).Select(_ => new List<(int region, double area)>()).ToArray();
        for (int e = 0; e < model.Elements.Count; e++)
        {
            var t = mesh.Tri[model.ElementOf[e]];
            // Half the cross product is the triangle area, and dividing again by 3 gives each
            // vertex a third of it. These node shares weight the start water content.
            double area = Math.Abs(Vec.Cross(mesh.P[t[1]] - mesh.P[t[0]], mesh.P[t[2]] - mesh.P[t[0]])) / 6;
            foreach (var i in model.Elements[e]) share[i].Add((elementOf[e], area));
        }
        // starting humidity per node: where its materials together hold their start water content
        double StartFactor(HygroMaterial hm) => s.StartFactor * hm.W(hm.Key == "concrete" ? 0.9 : 0.8);
        double Cap(int node, double phi) => share[node].Sum(x => x.area * hyg[x.region].hygro.W(phi));
        for (int i = 0; i < N; i++)
        {
            double target = share[i].Sum(x => x.area * StartFactor(hyg[x.region].hygro));
            // Bisection on [0.01, 0.999] finds the relative humidity at which the node's
            // area-weighted water content meets the target. A node with no storing material starts
            // at 0.8. A node whose materials cannot hold the target even at 0.999 starts at 0.999.
            if (target <= 1e-12 || Cap(i, 0.999) <= target) { model.Phi[i] = target <= 1e-12 ? 0.8 : 0.999; continue; }
            double lo = 0.01, hi = 0.999;
            for (int it = 0; it < 50; it++)
            {
                double mid = (lo + hi) / 2;
                if (Cap(i, mid) < target) lo = mid; else hi = mid;
            }
            model.Phi[i] = (lo + hi) / 2;
        }

        // ---- mould risk per sensitive node (class = the most sensitive of the materials meeting there) ----
        var mouldClasses = new[] { "very_sensitive", "sensitive", "medium_resistant", "resistant" };
        var monitored = new List<(int i, Mould.State state, string cls)>();
        for (int i = 0; i < N; i++)
        {
            var classes = touch[i].Where(k => hyg[k].mouldRelevant).Select(k => hyg[k].sensitivityClass).ToList();
            if (classes.Count == 0) continue;
            var cls = mouldClasses.First(classes.Contains);
            monitored.Add((i, new Mould.State(cls), cls));
        }
        if (monitored.Count == 0)
            res.Notes.Add("No mould-sensitive material (timber, insulation) in the section: only water contents are reported.");

        // Without a set azimuth, the façade orientation comes from MoistureRun.WorstAzimuth.
        res.Azimuth = s.Azimuth ?? MoistureRun.WorstAzimuth(epw, s);
        double fe = Ncc.ExposureFactor(s.HeightM, s.Exposure);
        res.AnnualDrivingRain = epw.Hours.Sum(h => Ncc.DrivingRain(h, res.Azimuth, fe, s.Fd));
        if (epw.Monthly)
        {
            res.Notes.Add(MonthlyClimate.Caveat);
            if (s.Monthly is { } m)
            {
                res.Notes.Add(m.BandText);
                if (monitored.Any(w => w.cls == "very_sensitive")) res.Notes.Add(m.TimberAdvice);
            }
        }
        else if (!epw.HasRain)
            res.Notes.Add("The weather file has no rainfall (e.g. CSIRO NatHERS TMY): driving rain is zero");
        if (!epw.Monthly && WeatherDownload.Citation(s.WeatherFile) is { } cite) res.Notes.Add(cite);
        // Without a set airflow, 0.2 air changes per hour in 300 m³ is used: 60 m³/h, or about
        // 0.0167 m³/s.
        double flow = (s.AirM3h is { } airM3h ? airM3h : 0.2 * 300) / 3600; // m³/s: 0.2/h × 300 m³ indoor volume
        double gen = Ncc.MoistureGeneration(s.Bedrooms);
        // Returns hourly indoor temperature and vapour pressure series, indexed by weather hour in
        // the time loop.
        var (ti0, pI) = s.IndoorTemp switch
        {
            // 24 h mean outdoor + 2.8 °C, held to the user's band
            "custom" => Ncc.Interior(epw, gen, flow, true, 20, 25, s.IndoorMinC, s.IndoorMaxC),
            // PHPP comfort band
            "phpp" => Ncc.Interior(epw, gen, flow, false, s.IndoorMinC, s.IndoorMaxC, 21.1, 23.9),
            // DA07 intermediate method, held to 21.1–23.9 °C
            _ => Ncc.Interior(epw, gen, flow, true, 20, 25, 21.1, 23.9)
        };
        var rule = s.IndoorTemp switch
        {
            "custom" => $"24 h mean outdoor + 2.8 °C, held to {s.IndoorMinC:0.#}–{s.IndoorMaxC:0.#} °C (user band)",
            "phpp" => $"PHPP comfort band: 24 h mean outdoor, held to {s.IndoorMinC:0.#}–{s.IndoorMaxC:0.#} °C",
            _ => "DA07 intermediate method: 24 h mean outdoor + 2.8 °C, held to 21.1–23.9 °C"
        };
        res.Indoor = rule + $"; vapour pressure = 24 h mean outdoor + 1.36e5 × G/Q = +{1.36e5 * gen / flow:0} Pa (G {gen * 1000:0.00} g/s for {s.Bedrooms} bedrooms, Q {flow * 3600:0} m³/h"
            + (s.AirM3h is { } ? ")" : ", 0.2/h × 300 m³ assumed)") + "; RH ≤ 70 %";

        // The daily maxima arrays cover only counted years, indexed by year × days + day of year.
        int days = epw.Hours.Count / 24;
        var monitoredArr = monitored.ToArray();
        var maxMould = monitoredArr.Select(_ => new float[days * s.Years]).ToArray();
        var maxRh = monitoredArr.Select(_ => new float[days * s.Years]).ToArray();
        var cumulative = new double[monitoredArr.Length];
        var cumPeak = new double[monitoredArr.Length];
        var atRisk = new int[monitoredArr.Length];

        // time step: a longer step averages the weather over the step; the mould index still steps
        // hour by hour with temperature and RH interpolated
        int stepH = Math.Clamp(s.StepHours, 1, 24);
        res.StepHours = stepH;
        if (stepH > 1 && s.AdaptiveSteps)
            res.Notes.Add($"Time steps: {stepH} h while the outdoor air is drier than {0.8:P0} RH" +
                          (MoistureSettings.AdaptiveNodeRh < 1 ? $" and no timber point is above {MoistureSettings.AdaptiveNodeRh:P0} RH" : "") +
                          $", 1 h otherwise (at least {StepsPerYear(epw, stepH, true):N0} steps a year; hourly would be {epw.Hours.Count:N0}). " +
                          "The mould index steps hour by hour throughout (temperature and RH interpolated). " +
                          "Tested against 1-hour steps: a timber-clad wall (1D) in Perth, Melbourne and Launceston within 3 %; a timber eave (2D) in Perth over 4 years within 0.1 %. 1-hour steps are there for a final check.");
        else if (stepH > 1)
            res.Notes.Add($"Time step {stepH} h: the weather is averaged over each {stepH}-hour step and the mould index still steps hour by hour " +
                          "(temperature and RH interpolated). Plain long steps smooth out short wet spells and can read well below 1-hour steps at outdoor-facing surfaces.");
        if (s.Existing)
            res.Notes.Add("Existing materials: a settling year in this climate was run first and isn't counted");
        // Year −1 is the settling year. It advances the model state but records no water contents
        // or mould statistics.
        for (int year = s.Existing ? -1 : 0; year < s.Years; year++) // -1 = settling year for existing materials
        {
            // water content at the start of each counted year
            if (year >= 0) res.WaterStartOfYear.Add(model.Water());
            // t0 and p0 hold the state at the start of the current step, so hourly values inside a
            // longer step can be interpolated.
            var t0 = (double[])model.T.Clone(); var p0 = (double[])model.Phi.Clone();
            for (int hd = 0; hd < epw.Hours.Count;)
            {
                cancel.ThrowIfCancellationRequested();
                int stepHours = Math.Min(stepH, epw.Hours.Count - hd);
                // The adaptive rule drops to a 1-hour step if any hour in the step has outdoor RH
                // of 80 % or more, or if any monitored node is already at or above the node
                // threshold.
                if (s.AdaptiveSteps && stepHours > 1)
                {
                    for (int k = hd; k < hd + stepHours; k++)
                        if (epw.Hours[k].Rh >= 0.8) { stepHours = 1; break; }
                    // a monitored point at or above the node threshold also caps the step at hourly
                    if (stepHours > 1 && MoistureSettings.AdaptiveNodeRh < 1)
                        foreach (var (i, _, _) in monitored)
                            if (model.Phi[i] >= MoistureSettings.AdaptiveNodeRh) { stepHours = 1; break; }
                }
                // Progress is reported at the start and whenever the step crosses a 240-hour
                // (10-day) boundary.
                if ((hd == 0 || hd / 240 != (hd - stepHours) / 240) && progress != null)
                    progress(year >= 0
                        ? $"Moisture: year {year + 1} of {s.Years}, day {hd / 24 + 1} of {days} ({timer.Elapsed.TotalMinutes:0.0} min)"
                        : $"Moisture: settling year (existing materials), day {hd / 24 + 1} of {days} ({timer.Elapsed.TotalMinutes:0.0} min)");
                double tIn = 0, p = 0, te = 0, pe = 0, rain = 0;
                for (int si = 0; si < stepHours; si++)
                {
                    var h = epw.Hours[hd + si];
                    // Outdoor vapour pressure is RH × saturation pressure at that hour's
                    // temperature, and driving rain is converted from an hourly to a per-second
                    // rate. All of these are summed here and averaged over the step below.
                    tIn += ti0[hd + si]; p += pI[hd + si]; te += h.Theta; pe += h.Rh * Psychro.Psat(h.Theta);
                    rain += Ncc.DrivingRain(h, res.Azimuth, fe, s.Fd) / 3600;
                }
                // ventilated cavity: the wind over this step sets its air-change rate
                if (vent != null && windy)
                {
                    var (vWind, vDir) = CavityVentilation.MeanWind(epw.Hours, hd, stepHours);
                    double ventFlow = CavityVentilation.Ach(vWind, vDir, res.Azimuth, ventD, s.VentSlotMm) / 3600;
                    // Only the last year's wind-driven air-change rates are kept, one per step,
                    // for the percentile note after the run.
                    if (year == s.Years - 1) achLastYear.Add(ventFlow * 3600);
                    for (int j = 0; j < ventPts.Length; j++)
                        vent[ventPts[j]] = (vCp * ventFlow * ventG[j], ventFlow * ventG[j] / vRt);
                }
                // The vapour transfer coefficients are set to 7e-9 times the heat film
                // coefficients. Each step advances 3600 × stepHours seconds.
                model.Step(new StepBc { ThetaI = tIn / stepHours, PI = p / stepHours, ThetaE = te / stepHours, PE = pe / stepHours,
                    HI = Bc.Interior.H, HE = Bc.Exterior.H, BetaI = 7e-9 * Bc.Interior.H, BetaE = 7e-9 * Bc.Exterior.H, Rain = rain / stepHours, Vent = vent }, 3600 * stepHours);
                // The mould index is advanced hour by hour even within a long step. Fractions are
                // si ÷ stepHours, so a 3-hour step uses 1/3, 2/3 and 1, ending on the solved
                // state.
                for (int si = 1; year >= 0 && si <= stepHours; si++)
                {
                    int hour = hd + si - 1;
                    double f = (double)si / stepHours;
                    int d = year * days + hour / 24;
                    // Guards against an hour past the last day, since days = hours ÷ 24 rounds
                    // down.
                    if (d >= days * s.Years) continue;
                    for (int w = 0; w < monitored.Count; w++)
                    {
                        var (i, state, _) = monitored[w];
                        double theta = t0[i] + f * (model.T[i] - t0[i]), rh = p0[i] + f * (model.Phi[i] - p0[i]);
                        double mi = state.Step(theta, rh * 100);
                        if (mi > maxMould[w][d]) maxMould[w][d] = (float)mi;
                        if (rh > maxRh[w][d]) maxRh[w][d] = (float)rh;
                        // last year's statistics
                        if (year == s.Years - 1)
                        {
                            // Hourly RH is summed over the last year, then divided by the hour
                            // count in the results to give a mean RH. Hours above 80 % are
                            // counted.
                            cumulative[w] += rh;
                            if (rh > cumPeak[w]) cumPeak[w] = rh;
                            if (rh > 0.8) atRisk[w]++;
                        }
                    }
                }
                // The solved state becomes the start of the next step's interpolation.
                Array.Copy(model.T, t0, t0.Length);
                Array.Copy(model.Phi, p0, p0.Length);
                hd += stepHours;
            }
            if (year >= 0) res.WaterEndOfYear.Add(model.Water());
        }

        // ---- results: nodal maxima, worst node per material ----
        result.NodeMaxMould = Enumerable.Repeat(double.NaN, N).ToArray();
        foreach (var (i, state, _) in monitored) result.NodeMaxMould[i] = state.Max;
        int hours = epw.Hours.Count;
        // Monitored nodes are grouped by the alphabetically first name among mould-relevant
        // materials at the node that have the node's own class, and the worst node in each group
        // is reported.
        foreach (var g in monitored.Select((w, j) => (w, j)).GroupBy(x => touch[x.w.i]
                     .Where(k => hyg[k].mouldRelevant && hyg[k].sensitivityClass == x.w.cls)
                     .Select(k => Materials.Find(doc.Material[regions[k]]).Name)
                     .OrderBy(n => n).First()))
        {
            var maxSt = g.MaxBy(x => x.w.state.Max);
            var p = new Vec(model.Xs[maxSt.w.i] * 1000, model.Ys[maxSt.w.i] * 1000);
            res.Faces.Add(new FaceResult(g.Key, $"worst point ({p.X:0.0}, {p.Y:0.0}) mm", maxSt.w.cls,
                maxSt.w.state.Max, cumulative[maxSt.j] / hours, cumPeak[maxSt.j], atRisk[maxSt.j]));
        }
        if (monitored.Count > 0)
        {
            var wi = monitored.Select((w, j) => (w.i, w.state.Max, j)).MaxBy(t => t.Max);
            var p = new Vec(model.Xs[wi.i] * 1000, model.Ys[wi.i] * 1000);
            res.HighestMould = wi.Max;
            // The overall worst node is also the worst of its own group, so its coordinate text
            // matches one face's label.
            res.HighestAt = $"{res.Faces.First(f => f.Side.Contains($"({p.X:0.0}, {p.Y:0.0})")).Layer} at ({p.X:0.0}, {p.Y:0.0}) mm";
            res.MouldDaily = maxMould[wi.j].Select(x => (double)x).ToList();
            res.RhDaily = maxRh[wi.j].Select(x => (double)x).ToList();
        }
        res.BuildUp = result.MaterialMap.Select(x => x.Item1 + " → " + x.Item2 + (x.Item3 ? " (mould: " + x.Item4.Replace('_', ' ') + ")" : ""))
            .Concat(doc.MembraneOf.Values.Distinct().Select(n => "Membrane on a joint: " + n)).ToList();
        res.SecondsTaken = timer.Elapsed.TotalSeconds;
        if (achLastYear.Count > 0)
        {
            achLastYear.Sort();
            // Percentiles are read from the sorted list by index. With 100 entries, the values at
            // positions 50, 10 and 90 are used.
            res.Notes.Add($"Ventilated cavity (wall facing {res.Azimuth:0}°): air changes per hour from the wind, last year — median {achLastYear[achLastYear.Count / 2]:0}, " +
                $"calmest 10 % below {achLastYear[achLastYear.Count / 10]:0}, windiest 10 % above {achLastYear[achLastYear.Count * 9 / 10]:0}");
        }
        // The cavity remedy is suggested only when no ventilated cavity was modelled and a very
        // sensitive face reached a mould index of 3 or more.
        if (vent == null && res.HighestMould >= 3 && res.Faces.Any(f => f.MaxMould >= 3 && f.SensitivityClass == "very_sensitive"))
            res.Notes.Add(MoistureSettings.VentRemedy.Replace("Add it and run",
                    "Analyse → Suggest a cavity… tries 20–45 mm on each façade; then paint the cavity \"Air cavity, ventilated (to outside)\" and run"));
        // Model coordinates are scaled by 1000 for output, matching the millimetre coordinates in
        // the notes.
        result.Points = Enumerable.Range(0, N).Select(i => new Vec(model.Xs[i] * 1000, model.Ys[i] * 1000)).ToList();
        result.Triangles = model.Elements.Select(t => t.ToArray()).ToList();
        result.TriangleRegion = elementOf;
        return result;
    }

    /// <summary>Mesh the regions: a global element size from the total area and the requested point
    /// count, smaller in thin regions (1.5 × their thickness, down to a sixth of the global size).</summary>
    private static TriMesh BuildMesh(DrawingDoc doc, MoistureSettings s)
    {
        // The global element size is the square root of total area ÷ (0.4 × MeshPoints), or of
        // area ÷ 600 when MeshPoints is not set. For example, an area of 600000 with 1500 points
        // gives sqrt(1000) ≈ 31.6. A 4-thick region then wants 6, which sits inside the clamp of
        // [5.27, 31.6].
        var regions = doc.LastRegions;
        double area = regions.Sum(r => doc.Net.Regions[r].Area);
        double hGlobal = Math.Sqrt(area / (s.MeshPoints > 0 ? 600.0 * s.MeshPoints / 1500 : 600));
        var loops = regions.Select(r => doc.Net.Regions[r].Outer).ToList();
        return Mesher.Build(doc.Net.V, loops, k => Math.Clamp(doc.Net.Regions[regions[k]].Thickness * 1.5, hGlobal / 6, hGlobal), 0.2);
    }

    /// Projected run time in minutes: N^1.3 in mesh points × (a cost per time step × steps per year
    /// plus a fixed cost) × years.
    public static double EstimateMinutes(int points, int years, int stepHours, double? stepsPerYear = null)
        => Math.Pow(points / 1982.0, 1.3) * (0.063 * (stepsPerYear ?? 8760.0 / Math.Max(1, stepHours)) + 12) * Math.Max(1, years) / 60;

    /// Time steps a year spends on the hourly weather: a coarser step until a wet hour (RH of 80 % or more),
    /// then hourly — the adaptive rule that keeps wet spells resolved.
    public static int StepsPerYear(Epw epw, int stepHours, bool adaptive)
    {
        // Mirrors the outdoor-RH part of Run's adaptive stepping, without the node-RH check. For
        // example, 8760 hours at 3-hour steps with no wet hours gives 2920 steps.
        int n = 0;
        int m = Math.Clamp(stepHours, 1, 24);
        for (int hd = 0; hd < epw.Hours.Count;)
        {
            int step = Math.Min(m, epw.Hours.Count - hd);
            if (adaptive && step > 1)
                for (int k = hd; k < hd + step; k++)
                    if (epw.Hours[k].Rh >= 0.8) { step = 1; break; }
            n++;
            hd += step;
        }
        return n;
    }

    /// The mesh this detail and these settings produce, for size → prediction without a solve.
    public static int MeshPointCount(DrawingDoc doc, MoistureSettings s) => BuildMesh(doc, s).P.Count;

    /// A copy of the settings for a quick timing run: one year on a coarse (900-point) mesh.
    public static MoistureSettings QuickSettings(MoistureSettings s)
    {
        // The JSON round trip makes an independent copy, so changing the years and mesh points
        // does not alter the caller's settings.
        var quick = JsonSerializer.Deserialize<MoistureSettings>(JsonSerializer.Serialize(s))!;
        quick.Years = 1;
        quick.MeshPoints = 900;
        return quick;
    }

    /// <summary>A quick run (one year, coarse mesh) with the time a full run would take projected from
    /// it: the measured seconds scaled by N^1.3 in mesh points and by the number of years.</summary>
    public static JunctionMoistureResult RunQuick(DrawingDoc doc, MoistureSettings s, Action<string>? progress = null, CancellationToken cancel = default)
    {
        var r = Run(doc, QuickSettings(s), progress, cancel);
        r.Quick = true;
        r.FullYears = Math.Max(1, s.Years);
        int points = MeshPointCount(doc, s);
        // Scales the quick run by the point ratio to the power 1.3 and by the years. For example,
        // 60 s on 900 nodes, with a 3600-point full mesh over 5 years, gives 1 × 4^1.3 × 5 ≈ 30
        // minutes.
        r.FullMinutesEstimate = r.Summary.SecondsTaken / 60 * Math.Pow((double)points / Math.Max(1, r.Nodes), 1.3) * r.FullYears;
        return r;
    }
}
