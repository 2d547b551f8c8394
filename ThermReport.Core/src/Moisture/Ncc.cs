using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ThermReport.Core.Drawing;
using ThermReport.Core.Phpp;
using ThermReport.Core.Report;

namespace ThermReport.Core.Moisture;

// ===================================================================
//  NCC helpers for the 1D moisture runs
// ===================================================================
//  Exposure factor, driving rain on walls, the interior boundary climate, and the layer build-up
//  of a PHPP assembly (membranes, joints and air gaps included).
public static class Ncc
{
    // Exposure factor Fe by building height (m) and exposure class.
    public static double ExposureFactor(double heightM, string exposure)
    {
        // Unrecognised exposure strings fall back to the middle value. Above 20 m the factor is
        // 1.5 whatever the class.
        if (heightM <= 10) return exposure == "severe" ? 1.4 : exposure == "sheltered" ? 0.7 : 1.0;
        if (heightM <= 20) return exposure == "severe" ? 1.4 : exposure == "sheltered" ? 1.0 : 1.2;
        return 1.5;
    }

    // Driving rain on a vertical surface — Rdr = Fe·Fd·0.2·v·cos(θ)·Ro, wind-facing
    // walls only, 0 for a dry hour.
    public static double DrivingRain(EpwHour h, double wallAzimuth, double fe, double fd)
    {
        // Wind direction and wall azimuth are both in degrees. A difference of 90° or more gives
        // cosT ≤ 0, so the wall is leeward and gets no rain. Example: wind 30°, wall 0° gives cos
        // 30° ≈ 0.866.
        double cosT = Math.Cos((h.WindDir - wallAzimuth) * Math.PI / 180);
        if (cosT <= 0 || h.Rain <= 0) return 0;
        // Example: fe 1.0, fd 1.0, wind 5, cosT 1 and rain 2 give 0.2·5·2 = 2.
        return fe * fd * 0.2 * h.Wind * cosT * h.Rain;
    }

    // Interior moisture generation (kg/s) by bedroom count, 1e-5 more per bedroom above four.
    public static double MoistureGeneration(int bedrooms) => bedrooms switch
    {
        <= 1 => 0.00008, 2 => 0.00010, 3 => 0.00012, 4 => 0.00013, _ => 0.00013 + 1e-5 * (bedrooms - 4)
    };

    // Interior boundary per hour: the 24h-running-mean outdoor dry bulb plus 2.8 °C clamped to
    // [minC, maxC] (ncc), or the running mean clamped to [heat, cool]; the vapour pressure is the
    // running-mean outdoor one plus 136000·m/q, capped at 0.7 × saturation at the interior temperature.
    public static (double[] T, double[] Vap) Interior(Epw epw, double mDot, double q, bool ncc = true, double heat = 20, double cool = 25, double minC = 21.1, double maxC = 23.9)
    {
        int n = epw.Hours.Count;
        var theta = new double[n]; var vap = new double[n];
        for (int i = 0; i < n; i++)
        {
            double m24 = 0, v24 = 0;
            for (int k = 0; k < 24; k++)
            {
                // The index wraps around the year, so the first 23 hours average over the year's
                // last hours rather than a short window. Example: i = 0, k = 1 reads hour n−1.
                var h = epw.Hours[(i - k + n) % n];
                m24 += h.Theta;
                // The mean is taken of vapour pressures (RH × saturation), not of RH values.
                v24 += h.Rh * Psychro.Psat(h.Theta);
            }
            m24 /= 24; v24 /= 24;
            // Example (ncc): a mean of 15 °C gives 17.8 °C, which clamps up to 21.1 °C.
            theta[i] = ncc ? Math.Clamp(m24 + 2.8, minC, maxC) : Math.Clamp(m24, heat, cool);
            // The cap keeps interior RH at or below 70% of saturation at the interior temperature.
            // q of zero would divide by zero here.
            vap[i] = Math.Min(v24 + 136000 * mDot / q, 0.7 * Psychro.Psat(theta[i]));
        }
        return (theta, vap);
    }

    // The RH factor at which the material's water content reaches the target (1 if it never
    // does), by bisection.
    public static double PhiForWater(HygroMaterial m, double target)
    {
        // If even full saturation doesn't reach the target, the answer is 1. The bisection below
        // assumes W rises with RH.
        if (m.W(1.0) <= target) return 1.0;
        double lo = 0, hi = 1;
        // Sixty halvings shrink [0,1] far below double precision, so the loop count sets the
        // precision rather than a tolerance.
        for (int it = 0; it < 60; it++) { double mid = (lo + hi) / 2; if (m.W(mid) < target) lo = mid; else hi = mid; }
        return (lo + hi) / 2;
    }

    // PHPP layer name → moisture library key: the first matching keyword, null when none matches.
    public static string MatchMaterial(string name)
    {
        // A null name becomes empty, so it matches no keyword and returns null.
        string n = (name ?? "").ToLowerInvariant();
        foreach (var (pattern, key) in Keywords)
            if (Regex.IsMatch(n, pattern)) return key;
        return null;
    }

    // Very sensitive: softwood and every wood-based product; sensitive: gypsum
    // board; medium resistant: every other material.
    public static string SensitivityClass(string key) => key switch
    {
        "softwood" or "plywood" or "osb" or "wood_fibre" => "very_sensitive",
        "gypsum_board" => "sensitive",
        _ => "medium_resistant"
    };

    // One layer of the 1D wall/roof stack: the material, its thickness (m) and the PHPP layer it
    // came from.
    public sealed record Layer(HygroMaterial Mat, double D, string PhppName);

    // PHPP layers → inside-first layer list with the spec's membranes and joints, plus the
    // inside-first indices of the layers bounding an unbonded joint or air gap.
    public static (List<Layer> Layers, List<int> LiquidBreaks) BuildUp(
        PhppAssembly asm, Dictionary<string, HygroMaterial> lib, List<string> notes, bool stud,
        AssemblySpec spec, bool autoWrap)
    {
        var phpp = FromPhpp(asm.Layers, lib, notes, stud);
        // FromPhpp returns PHPP order reversed; reversing again puts the outermost layer at index
        // 0, which the pos loop below needs.
        phpp.Reverse();
        int n = phpp.Count;
        spec ??= new AssemblySpec();                         // default: all gaps fully bonded, no membrane
        var outside = new List<Layer>();                     // outside → inside
        var join = new List<int>();
        // pos runs to n inclusive so the inside face (pos == n) can take a membrane; the break
        // below stops before any layer is indexed there.
        for (int pos = 0; pos <= n; pos++)
        {
            // membrane at this layer face: inserted just outside the layer at pos (pos = 0 is the
            // outside face of the outermost layer). With autoWrap and no membrane set outside, a
            // wall wrap is assumed unless the outermost layer already is a wrap or barrier.
            var mem = spec.MembraneAt(pos);
            // Without parentheses, the "is" pattern binds only to the Key test. This flag is true
            // only if every earlier condition holds and the outermost layer is a wrap, barrier or
            // retarder.
            bool alreadyWrapped = autoWrap && pos == 0 && mem == null && !spec.Membranes.ContainsKey(0) &&
                phpp[0].Mat.Key is "wall_wrap" or "pe_barrier" or "smart_retarder";
            // Membranes.ContainsKey(0) with a null value is how the user says "no membrane
            // outside"; in that case no wrap is assumed.
            if (autoWrap && pos == 0 && mem == null && !spec.Membranes.ContainsKey(0) && !alreadyWrapped)
            {
                mem = "wall_wrap";
                notes.Add("PHPP Rse ≥ 0.1 (ventilated cladding/roof) and no membrane set outside: a wall wrap is assumed as the water control layer — set the actual membrane in the build-up");
            }
            if (mem != null)
            {
                var mm = lib[mem];
                // Membrane thickness is fixed (0.25 mm retarder, 0.2 mm otherwise) and λ is forced
                // to 0.2, so only its μ carries its vapour behaviour.
                outside.Add(new Layer(mm.WithLambda(0.2), mem == "smart_retarder" ? 0.25e-3 : 0.2e-3, mm.Name));
                notes.Add("membrane at " + (pos == 0 ? "the outside" : pos == n ? "the inside" : $"the joint between '{phpp[pos - 1].PhppName}' and '{phpp[pos].PhppName}'") + ": " + mm.Name);
            }
            else if (pos == 0 && autoWrap && spec.Membranes.ContainsKey(0))
                notes.Add("no membrane outside (set by the user): the outermost modelled layer faces the ventilated cavity; the cladding is the water control layer");
            if (pos == n) break;
            // joint at this layer face, where no membrane sits: abutting by default
            if (pos > 0 && spec.MembraneAt(pos) == null)
            {
                var j = spec.JointAt(pos);
                switch (j.Kind)
                {
                    case "layered": // not bonded: no liquid crosses; each side its own surface
                        // join stores the outside-first index of the layer just outside the joint;
                        // it is converted to inside-first indices at the end.
                        join.Add(outside.Count - 1);
                        notes.Add($"layered (not bonded) joint between '{phpp[pos - 1].PhppName}' and '{phpp[pos].PhppName}': no liquid water across it");
                        break;
                    case "layered_air": // with a still air gap
                        join.Add(outside.Count - 1);
                        // λ is chosen so that d/λ equals the tabulated gap resistance. Example: 10
                        // mm gives 0.01/0.15 ≈ 0.067 W/mK.
                        var ag = lib["air_layer"].WithLambda(j.AirMm / 1000 / AirLayerR(j.AirMm));
                        // μ = sd/d keeps the gap's sd at 0.01 m whatever its width.
                        ag.Mu = 0.01 / (j.AirMm / 1000); // sd 0.01 m
                        outside.Add(new Layer(ag, j.AirMm / 1000, $"{j.AirMm:0} mm air gap"));
                        // The gap's own index is recorded too, so both faces of the gap count as
                        // unbonded boundaries.
                        join.Add(outside.Count - 1);
                        notes.Add($"layered joint with a {j.AirMm:0} mm still air gap between '{phpp[pos - 1].PhppName}' and '{phpp[pos].PhppName}' (R {AirLayerR(j.AirMm):0.00} m²K/W, sd 0.01 m)");
                        break;
                    case "ventilated": // a ventilated cavity between adjacent layers
                        join.Add(outside.Count - 1);
                        var va = lib["air_layer"].WithLambda(j.AirMm / 1000 / AirLayerR(j.AirMm));
                        va.Mu = 0.01 / (j.AirMm / 1000); // as above
                        outside.Add(new Layer(va, j.AirMm / 1000, $"{j.AirMm:0} mm ventilated cavity"));
                        join.Add(outside.Count - 1);
                        notes.Add($"{j.AirMm:0} mm ventilated cavity between '{phpp[pos - 1].PhppName}' and '{phpp[pos].PhppName}': its air exchanged with the outdoor air");
                        break;
                    case "glued": // adhesive line: a real vapour resistance, almost no storage
                        if (j.AdhesiveSd > 0)
                        {
                            // μ = sd / 0.0002 with d = 0.2 mm, so μ·d returns the user's sd. An sd
                            // of 0 or less adds no layer, so the joint acts as bonded.
                            var gl = new HygroMaterial { Key = "adhesive", Name = $"adhesive line (sd {j.AdhesiveSd:0.##} m, user value)", Rho = 1100, C = 1500, Lambda = 0.2, Mu = j.AdhesiveSd / 0.0002, Porosity = 0.01 };
                            gl.Init();
                            outside.Add(new Layer(gl, 0.0002, gl.Name));
                            notes.Add($"glued joint between '{phpp[pos - 1].PhppName}' and '{phpp[pos].PhppName}': adhesive sd {j.AdhesiveSd:0.##} m (user value: no published SIP adhesive sd was found)");
                        }
                        break;
                }
            }
            outside.Add(phpp[pos]);
        }
        int count = outside.Count;
        outside.Reverse();                                   // inside → outside
        // The reversal maps outside index i to count−1−i. The extra −1 makes the result point at
        // the layer on the outer side of the joint in inside-first order. Example: count 5, i = 1
        // gives 2.
        var airIdx = join.Select(i => count - 2 - i).ToList();
        return (outside, airIdx);
    }

    // Still-air gap thermal resistance (m²K/W) by gap width (mm), linearly interpolated.
    public static double AirLayerR(double mm) => Interp(mm, new[] { 0.0, 5, 7, 10, 15, 25 }, new[] { 0.00, 0.11, 0.13, 0.15, 0.17, 0.18 });

    static double Interp(double x, double[] xs, double[] ys)
    {
        // Widths below 0 return 0 and widths above 25 mm return the 25 mm value; there is no
        // extrapolation.
        if (x <= xs[0]) return ys[0];
        for (int i = 1; i < xs.Length; i++) if (x <= xs[i]) return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
        return ys[^1];
    }

    // PHPP layer name → moisture library key, first match wins (the plasterboard/metal/insulation
    // checks precede the cavity → air-layer rule, which precedes the stud-framing rule).
    static readonly (string pattern, string key)[] Keywords =
    {
        (@"plaster ?board|gyprock|gypsum", "gypsum_board"),
        (@"roof ?sheet|sheeting|\bmetal\b|steel|colorbond|zincalume|alumin", "tight"),
        (@"\bxps\b|extruded", "xps"),
        (@"\beps\b|expanded poly|polystyrene", "eps"),
        (@"\bpir\b|polyiso|kingspan", "pir"),
        (@"wood ?fibre|woodfibre", "wood_fibre"),
        (@"rock ?wool|mineral wool|stone wool", "mineral_wool"),
        (@"glass ?wool|earthwool|\bbatts?\b|fibreglass|ecotherm|insulat", "glass_wool"),
        (@"brick", "clay_brick"),
        (@"service cavity|cavity|air (gap|layer|space)|\bgap\b", "air_layer"),
        (@"plywood|ply\b", "plywood"),
        (@"\bosb\b|strand|particle ?board|chipboard|(yellow|red|blue) ?tongue", "osb"),
        (@"fibre ?cement|cement sheet|compressed sheet|villaboard|\bfc\b|hardie", "fibre_cement"),
        (@"render|plaster(?! ?board)", "cement_render"),
        (@"concrete|slab|screed|blockwork", "concrete"),
        (@"timber|stud|rafter|joist|pine|spruce|lvl|truss|fram(e|ing)|batten", "softwood"),
        (@"intello|smart|variable|vapour (control|retarder)", "smart_retarder"),
        (@"polyethylene|\bpe\b|vapour barrier", "pe_barrier"),
        (@"wrap|tyvek|membrane|sarking", "wall_wrap"),
    };

    // PHPP layers → layer list, in reverse of the PHPP's order; layers without a thickness are
    // skipped. With stud set, a row's second material (the stud path) is modelled. A name with no
    // match stops the run rather than guessing a layer.
    public static List<Layer> FromPhpp(IEnumerable<PhppLayer> phppLayers, Dictionary<string, HygroMaterial> lib, List<string> notes, bool stud = false)
    {
        var outside = new List<Layer>();
        foreach (var row in phppLayers.Reverse())
        {
            // A null thickness counts as 0, and the layer is skipped.
            double d = (row.ThicknessMm ?? 0) / 1000;
            if (d <= 0) continue;
            bool mixed = stud && !string.IsNullOrEmpty(row.Material2);
            string name = mixed ? row.Material2 : row.Material;
            string key = MatchMaterial(name) ?? throw new InvalidDataException(
                $"no moisture material for the PHPP layer '{name}' — rename it in the PHPP (e.g. 'fibre cement', 'softwood framing', 'glass wool') so the run can tell what it is");
            if (key == "tight")
            {
                // Metal is modelled with μ 1e6 and zero porosity, so it is effectively
                // vapour-tight. λ falls back to 50 when the row gives none.
                var m = new HygroMaterial { Key = "tight", Name = name + " (vapour-tight)", Rho = 7800, C = 450, Lambda = (mixed ? row.Lambda2 : row.Lambda) ?? 50, Mu = 1e6, Porosity = 0 };
                m.Init();
                notes.Add($"{name} ({row.ThicknessMm:0} mm) → vapour-tight (sheet metal), not scored for mould");
                outside.Add(new Layer(m, d, name ?? "metal"));
                continue;
            }
            var mat = lib[key];
            var lam = mixed ? row.Lambda2 : row.Lambda;
            // the row's λ where given, else the library's
            var m2 = mat.WithLambda(lam ?? lib[key].Lambda);
            if (mixed)
            {
                notes.Add($"{row.Material2} path through '{row.Material}' ({row.ThicknessMm:0} mm) → {lib[key].Name}, λ {m2.Lambda:0.000}");
                outside.Add(new Layer(m2, d, name ?? key));
                continue;
            }
            else
            {
                // The mixed (stud) path skips this, so a stud-path air layer keeps the library μ.
                if (key == "air_layer") m2.Mu = 0.01 / d; // still-air vapour resistance, sd 0.01 m
                if (!string.IsNullOrEmpty(row.Material2))
                    notes.Add($"'{row.Material}' also holds {row.Material2}: this 1D run is the insulated bay (the stud path is run separately)");
                notes.Add($"{row.Material} ({row.ThicknessMm:0} mm) → {lib[key].Name}");
                outside.Add(new Layer(m2, d, row.Material ?? key));
            }
        }
        return outside;
    }
}
