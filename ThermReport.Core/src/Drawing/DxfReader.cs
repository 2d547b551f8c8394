/*
 * Reads an ASCII DXF drawing into a DxfImport. The import holds plan segments (some with bulges),
 * hatch loops and edges, units, version, warnings and skip tallies. Read splits the file into
 * group-code/value pairs, takes header values, collects block definitions and top-level entities,
 * and attaches VERTEX records to their POLYLINE. It then passes each top-level entity to AddEntity
 * with a transform that converts file units to millimetres. AddEntity filters by type and layer,
 * composes the entity's own plane transform with the inherited one, and emits pieces through
 * AddChain; INSERT recurses into block contents.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ThermReport.Core.Drawing;

/// <summary>DXF reader: entities with bulges, inserts and transforms.</summary>
public static class DxfReader
{
    /// <summary>
    /// Matched case-insensitively against the part of the layer name after its last '$', as a
    /// substring, so a layer such as "WALL-GRID" is also ignored because it contains "grid".
    /// </summary>
    public static readonly Regex DefaultIgnoreLayers = new(@"hatch|dim|text|note|anno|symbol|title|reference|ref-?point|sketch|centre|center|axis|grid|defpoints|viewport|border", RegexOptions.IgnoreCase);

    public static DxfImport Read(string path, Regex? ignoreLayers = null)
    {
        ignoreLayers ??= DefaultIgnoreLayers;
        // Latin-1 maps every byte to a character, so reading cannot fail on decoding. An ASCII DXF
        // alternates a group-code line and a value line.
        var raw = File.ReadAllLines(path, Encoding.Latin1);
        var pairs = new List<(int Code, string Val)>(raw.Length / 2);
        // Stepping by two pairs each code line with its value; an odd trailing line is dropped.
        for (int i = 0; i + 1 < raw.Length; i += 2)
        {
            // A code line that is not an integer means the file is binary or not a DXF. The
            // reported line number is 1-based.
            if (!int.TryParse(raw[i].Trim(), out var code)) throw new InvalidDataException($"Not an ASCII DXF (line {i + 1}). Save it as an ASCII DXF, R12 or later.");
            pairs.Add((code, raw[i + 1].Trim()));
        }

        var imp = new DxfImport();
        var blocks = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
        var entities = new List<Ent>();
        string? section = null; Block? curBlock = null; Ent? pendingPoly = null;
        int insUnits = 0;
        // Only code-0 records are acted on; the inner while below consumes each record's remaining
        // pairs.
        for (int i = 0; i < pairs.Count; i++)
        {
            var (code, val) = pairs[i];
            if (code != 0) continue;
            // The section name is the value of the next pair. For HEADER, the scan reads ahead to
            // ENDSEC and takes the value after $ACADVER and $INSUNITS; those pairs have code 9, so
            // the outer loop passes over them.
            if (val == "SECTION") { section = i + 1 < pairs.Count ? pairs[i + 1].Val : null;
                if (section == "HEADER") for (int k = i + 1; k + 1 < pairs.Count && !(pairs[k].Code == 0 && pairs[k].Val == "ENDSEC"); k++)
                { if (pairs[k] is (9, "$ACADVER")) imp.Version = pairs[k + 1].Val;
                  // An unparseable $INSUNITS leaves insUnits at 0, which is later treated as
                  // assumed millimetres.
                  if (pairs[k] is (9, "$INSUNITS")) int.TryParse(pairs[k + 1].Val, out insUnits); } continue; }
            if (val == "ENDSEC") { section = null; continue; }
            if (val == "EOF") break;
            var ent = new Ent { Type = val };
            int j = i + 1;
            while (j < pairs.Count && pairs[j].Code != 0) { ent.Data.Add(pairs[j]); j++; }
            // Setting i to j-1 makes the loop increment land on the next code-0 record.
            i = j - 1;
            if (section == "BLOCKS")
            {
                // The block is registered only at ENDBLK. A later block with the same name,
                // compared case-insensitively, replaces the earlier one.
                if (val == "BLOCK") { curBlock = new Block { Name = ent.Get(2) ?? "", Base = new Vec(ent.D(10), ent.D(20)) }; continue; }
                if (val == "ENDBLK") { if (curBlock != null) blocks[curBlock.Name] = curBlock; curBlock = null; continue; }
            }
            if (section != "BLOCKS" && section != "ENTITIES") continue;
            // Records in BLOCKS outside a BLOCK/ENDBLK pair have no target and are dropped.
            // Records in other sections were already skipped above.
            var target = section == "BLOCKS" ? curBlock?.Ents : entities;
            if (target == null) continue;
            // A VERTEX goes to the most recent POLYLINE rather than to the entity list. With no
            // POLYLINE pending, it is dropped.
            if (val == "VERTEX") { pendingPoly?.Children.Add(ent); continue; }
            if (val == "SEQEND") { pendingPoly = null; continue; }
            // The POLYLINE is added like any entity, but stays pending until SEQEND so that the
            // following vertices attach to it.
            if (val == "POLYLINE") pendingPoly = ent;
            target.Add(ent);
        }

        imp.Units = insUnits switch { 4 => "mm", 0 => "mm (assumed: no units in the file)", 1 => "inches", 5 => "cm", 6 => "m", _ => $"code {insUnits}" };
        // The scale takes file units to millimetres: inches 25.4, cm 10, m 1000. Millimetres, a
        // missing unit and any other code keep 1.0, so a 2 m line in a metre file becomes 2000.
        double toMm = insUnits switch { 1 => 25.4, 5 => 10, 6 => 1000, _ => 1.0 };
        var globalXf = new Xf(toMm, 0, 0, toMm, 0, 0);
        // Top-level entities start with layer "0" as the inherited layer, no part name and depth
        // 0.
        foreach (var e in entities) AddEntity(e, globalXf, "0", "", 0, imp, blocks, ignoreLayers);
        return imp;
    }

    /// <summary>
    /// An entity on layer "0" takes the layer of the INSERT that placed it. The short layer keeps
    /// only the text after the last '$', so "X$0$WALLS" is filtered as "WALLS".
    /// </summary>
    private static void AddEntity(Ent e, Xf xf, string parentLayer, string part, int depth, DxfImport imp, Dictionary<string, Block> blocks, Regex ignoreLayers)
    {
        var layer = e.Layer == "0" ? parentLayer : e.Layer;
        var shortLayer = layer.Contains('$') ? layer[(layer.LastIndexOf('$') + 1)..] : layer;
        if (e.Type is "BODY" or "MESH" or "REGION" or "3DSOLID" or "SURFACE" or "PLANESURFACE")
        {
            imp.Skip("regions/solids (ACIS) — not read");
            // The ACIS warning is added once, detected by its "Regions" prefix.
            if (!imp.Warnings.Any(w => w.StartsWith("Regions")))
                imp.Warnings.Add("Regions or solids (ACIS) were left out: their outlines aren't stored as lines. EXPLODE them in CAD (a region becomes lines and arcs), save the DXF and import again.");
            return;
        }
        if (e.Type is "DIMENSION" or "TEXT" or "MTEXT" or "POINT" or "SOLID" or "TRACE" or "ATTRIB" or "ATTDEF"
            or "TOLERANCE" or "IMAGE" or "LEADER" or "3DFACE" or "MLEADER" or "WIPEOUT" or "VIEWPORT")
        {
            imp.Skip(e.Type.ToLowerInvariant() switch { "solid" or "trace" => "solid fills", "point" => "points", "dimension" => "dimensions",
                "leader" or "mleader" => "leaders", _ => "text and other annotation" });
            return;
        }
        if (e.Type == "HATCH")
        {
            // Hatches are handled before the layer filter, so a hatch on an ignored layer is still
            // read. Each loop also becomes straight closing edges, with the last point joined back
            // to the first by the modulo.
            try
            {
                foreach (var loop in HatchLoops(e, EntityXf(e, ref imp).Then(xf)))
                {
                    imp.Hatches.Add((layer, part, loop));
                    for (int k = 0; k < loop.Count; k++) imp.HatchEdges.Add(new Seg(loop[k], loop[(k + 1) % loop.Count], 0, layer, part));
                }
            }
            catch
            {
                // An exception anywhere in HatchLoops lands here, for example a missing group code
                // that indexes past the data. Loops added before the failure stay in the import.
                imp.Skip("hatches it couldn't read (kept out of the suggestions)");
            }
            // This tally is recorded whether or not the read above failed.
            imp.Skip("hatches (kept as material hints)");
            return;
        }
        if (e.Type != "INSERT" && ignoreLayers.IsMatch(shortLayer)) { imp.Skip("on layer " + shortLayer); return; }
        if (e.Type == "INSERT" && ignoreLayers.IsMatch(shortLayer)) { imp.Skip("blocks on layer " + shortLayer); return; }
        // EntityXf is called once per entity here because it also counts tilted and raised
        // entities.
        var A = EntityXf(e, ref imp);
        switch (e.Type)
        {
            case "LINE":
            {
                // LINE endpoints are world coordinates, so only the inherited transform applies.
                AddChain(new Vec(e.D(10), e.D(20)), new Vec(e.D(11), e.D(21)), 0, xf, layer, part, imp);
                return;
            }
            case "ARC" or "CIRCLE":
            {
                var c = new Vec(e.D(10), e.D(20));
                double r = e.D(40);
                // Angles are in degrees. An end before the start wraps: start 350, end 10 gives
                // span -340, then 20.
                double a0 = e.Type == "ARC" ? e.D(50) : 0, span = (e.Type == "ARC" ? e.D(51) : 360) - a0;
                while (span <= 0) span += 360;
                if (e.Type == "CIRCLE") span = 360;
                // Pieces stay at 180° or less so that each bulge is at most 1. A 270° arc gives
                // ceil(1.5)=2 pieces of 135°, a circle gives 2, and exactly 180° stays 1 thanks to
                // the 1e-6 margin.
                int n = (int)Math.Ceiling(span / 180.0 - 1e-6);   // ≤180° pieces
                var chainXf = A.Then(xf);
                for (int k = 0; k < n; k++)
                {
                    double t1 = (a0 + span * k / n) * Math.PI / 180, t2 = (a0 + span * (k + 1) / n) * Math.PI / 180;
                    // The bulge is tan of a quarter of the piece's angle and is positive for
                    // counter-clockwise. A 135° piece gives tan(33.75°)≈0.668.
                    AddChain(new Vec(c.X + r * Math.Cos(t1), c.Y + r * Math.Sin(t1)), new Vec(c.X + r * Math.Cos(t2), c.Y + r * Math.Sin(t2)),
                        Math.Tan((t2 - t1) / 4), chainXf, layer, part, imp);
                }
                return;
            }
            case "LWPOLYLINE":
            {
                var verts = new List<(Vec P, double Bulge)>();
                double pending = 0;
                // Code 10 holds x until its code 20 creates the vertex. Code 42 sets the bulge of
                // the last vertex, which applies to the segment starting there. Unparseable values
                // count as 0.
                foreach (var (code, val) in e.Data)
                {
                    double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var v);
                    if (code == 10) pending = v;
                    else if (code == 20) verts.Add((new Vec(pending, v), 0));
                    else if (code == 42 && verts.Count > 0) verts[^1] = (verts[^1].P, v);
                }
                AddPolyline(verts, (e.I(70) & 1) == 1, A.Then(xf), layer, part, imp);
                return;
            }
            case "POLYLINE":
            {
                int flags = e.I(70);
                // Flags 16 and 64 mark polygon and polyface meshes.
                if ((flags & 80) != 0) { imp.Skip("3D meshes"); return; }
                // Vertices with flag 16 are spline frame control points and are left out.
                var verts = e.Children.Where(v => (v.I(70) & 16) == 0)
                    .Select(v => (new Vec(v.D(10), v.D(20)), v.D(42))).ToList();
                // Flag 8 marks a 3D polyline whose vertices are world coordinates, so the entity
                // plane transform is not applied.
                var vxf = (flags & 8) != 0 ? xf : A.Then(xf);
                AddPolyline(verts, (flags & 1) == 1, vxf, layer, part, imp);
                return;
            }
            case "ELLIPSE":
            {
                var c = new Vec(e.D(10), e.D(20));
                var major = new Vec(e.D(11), e.D(21));
                // Code 40 is the minor-to-major ratio, and 41/42 are the start and end parameters
                // in radians. They default to a full ellipse, and an end at or before the start
                // wraps forward.
                double ratio = e.D(40, 1), t0 = e.D(41), t1 = e.D(42, 2 * Math.PI);
                while (t1 <= t0) t1 += 2 * Math.PI;
                var minor = new Vec(-major.Y, major.X) * ratio;
                // At least 16 straight pieces, otherwise about one per degree of parameter, so a
                // full ellipse gives 360.
                int n = Math.Max(16, (int)Math.Ceiling((t1 - t0) / (2 * Math.PI) * 360));
                Vec At(double t) => c + major * Math.Cos(t) + minor * Math.Sin(t);
                for (int k = 0; k < n; k++) AddChain(At(t0 + (t1 - t0) * k / n), At(t0 + (t1 - t0) * (k + 1) / n), 0, A.Then(xf), layer, part, imp);
                imp.Skip("ellipses (kept as 1° pieces)");
                return;
            }
            case "SPLINE":
            {
                var pts = Spline(e);
                // Spline samples are world coordinates and are joined as straight pieces under the
                // inherited transform only.
                for (int k = 0; k + 1 < pts.Count; k++) AddChain(pts[k], pts[k + 1], 0, xf, layer, part, imp);
                imp.Skip("splines (kept as fine pieces)");
                return;
            }
            case "INSERT":
            {
                // The depth limit stops runaway recursion, such as a block that inserts itself.
                if (depth > 20) { imp.Warnings.Add("Blocks nested more than 20 deep: stopped."); return; }
                var name = e.Get(2) ?? ""; if (!blocks.TryGetValue(name, out var block)) { imp.Warnings.Add("Block '" + name + "' is missing."); return; }
                double sx = e.D(41, 1), sy = e.D(42, 1), rot = e.D(50) * Math.PI / 180;
                // Column and row counts below 1 become 1; codes 44/45 give their spacing.
                int cols = Math.Max(1, e.I(70, 1)), rows = Math.Max(1, e.I(71, 1));
                double colSp = e.D(44), rowSp = e.D(45);
                var loc = new Vec(e.D(10), e.D(20));
                double cs = Math.Cos(rot), sn = Math.Sin(rot);
                // The first named block on the way down names the part for everything inside it.
                // Anonymous blocks, whose names start with '*', do not set it.
                string childPart = part.Length > 0 || name.StartsWith('*') ? part : name;
                for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++)
                {
                    // Subtracts the block base and scales, then adds the array offset. The offset
                    // comes before the rotation, so the array turns with the insert.
                    var insertXf = new Xf(sx, 0, 0, sy, -block.Base.X * sx + c * colSp, -block.Base.Y * sy + r * rowSp);
                    var rotXf = new Xf(cs, -sn, sn, cs, loc.X, loc.Y);
                    // Order: block frame, rotation and insertion point, the insert's plane
                    // transform, then the inherited transform.
                    var chainXf = insertXf.Then(rotXf).Then(A).Then(xf);
                    foreach (var child in block.Ents) AddEntity(child, chainXf, layer, childPart, depth + 1, imp, blocks, ignoreLayers);
                }
                return;
            }
            default: imp.Skip(e.Type.ToLowerInvariant() + " (not read)"); return;
        }
    }

    /// <summary>Plan transform of the entity's object coordinate system, taken from its extrusion direction;
    /// counts tilted entities and entities lifted off the plan.</summary>
    private static Xf EntityXf(Ent e, ref DxfImport imp)
    {
        // The extrusion direction defaults to +Z, and a zero vector is replaced by +Z.
        double nx = e.D(210), ny = e.D(220), nz = e.D(230, 1);
        double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (len == 0) { nx = 0; ny = 0; nz = 1; len = 1; }
        nx /= len; ny /= len; nz /= len;
        // An entity not parallel to the plan is counted as tilted. Otherwise, a nonzero height
        // counts as flattened: either endpoint z for LINE, else the elevation (code 38) or the z
        // of point 10.
        if (Math.Abs(Math.Abs(nz) - 1) > 1e-9) imp.Tilted++;
        else if ((e.Type == "LINE" ? Math.Max(Math.Abs(e.D(30)), Math.Abs(e.D(31))) : Math.Abs(e.Get(38) != null ? e.D(38) : e.D(30))) > 1e-9) imp.FlattenedZ++;
        // These types store world coordinates, so no plane transform applies.
        if (e.Type is "LINE" or "SPLINE" or "ELLIPSE") return Xf.Id;
        double ux, uy, uz;
        // This is the DXF arbitrary-axis rule. Near ±Z the X axis is Wy×N, otherwise Wz×N; the Y
        // axis is N×X. For N=(0,0,-1) this gives X=(-1,0,0) and Y=(0,1,0): a mirror with
        // determinant -1.
        if (Math.Abs(nx) < 1 / 64.0 && Math.Abs(ny) < 1 / 64.0) { ux = nz; uy = 0; uz = -nx; }
        else { ux = -ny; uy = nx; uz = 0; }
        double ulen = Math.Sqrt(ux * ux + uy * uy + uz * uz);
        ux /= ulen; uy /= ulen; uz /= ulen;
        double vx = ny * uz - nz * uy, vy = nz * ux - nx * uz;
        double elev = e.Get(38) != null ? e.D(38) : e.D(30);
        // The result maps object (x,y) to plan X,Y and drops z. The elevation shifts the origin
        // along the normal's plan component.
        return new Xf(ux, vx, uy, vy, elev * nx, elev * ny);
    }

    private static void AddPolyline(List<(Vec P, double Bulge)> verts, bool closed, Xf xf, string layer, string part, DxfImport imp)
    {
        int count = verts.Count;
        // A closed polyline adds the segment from the last vertex to the first. Zero or one vertex
        // produces nothing, because a single-vertex closing segment has zero length.
        for (int i = 0, iEnd = closed ? count : count - 1; i < iEnd; i++)
            AddChain(
                verts[i].P, verts[(i + 1) % count].P,
                verts[i].Bulge,
                xf, layer, part, imp);
    }

    /// <summary>One segment: bulges beyond a half circle are split in two; arcs under a transform that is not
    /// a similarity are flattened; a mirror (det&lt;0) flips the bulge so containment stays correct.</summary>
    private static void AddChain(Vec a, Vec b, double bulge, Xf xf, string layer, string part, DxfImport imp)
    {
        // Zero-length pieces are dropped, measured before the transform.
        if (Vec.Dist(a, b) < 1e-9) return;
        // A bulge above 1 means more than a half circle. The tolerance keeps half circles from
        // rounding, such as tan 45°, from being split.
        if (Math.Abs(bulge) > 1.000000001)
        {
            var mid = new Seg(a, b, bulge, layer, part).Points(1e9)[1];
            // Halving the angle halves atan(bulge). Bulge 2 (about 254°) gives two pieces of
            // tan(31.7°)≈0.618.
            double half = Math.Tan(Math.Atan(bulge) / 2);
            AddChain(a, mid, half, xf, layer, part, imp);
            AddChain(mid, b, half, xf, layer, part, imp);
            return;
        }
        // Under non-uniform scale or shear an arc is no longer circular, so it is flattened into
        // straight pieces.
        if (bulge != 0 && !xf.Similar)
        {
            var pts = new Seg(a, b, bulge, layer, part).Points(0.002);
            for (int k = 0; k + 1 < pts.Count; k++)
                imp.Segments.Add(new Seg(xf.Apply(pts[k]), xf.Apply(pts[k + 1]), 0, layer, part));
            return;
        }
        // A mirror reverses the turning direction, so the bulge sign is flipped.
        imp.Segments.Add(new Seg(xf.Apply(a), xf.Apply(b), xf.Det < 0 ? -bulge : bulge, layer, part));
    }

    private static List<System.Collections.Generic.List<Vec>> HatchLoops(Ent e, Xf xf)
    {
        var loops = new List<System.Collections.Generic.List<Vec>>();
        var d = e.Data;
        // Code 91 gives the number of boundary paths. Without it, the hatch yields no loops.
        int bi = d.FindIndex(x => x.Code == 91); if (bi < 0) return loops;
        double Num(int k) => double.Parse(d[k].Val, CultureInfo.InvariantCulture);
        int Int(int k) => int.Parse(d[k].Val.Trim(), CultureInfo.InvariantCulture);
        // Next returns d.Count when the code is not found, so a following index there throws and
        // the caller skips the hatch.
        int Next(int k, int code) { while (k < d.Count && d[k].Code != code) k++; return k; }
        int boundaries = Int(bi);
        int k0 = bi + 1;
        for (int n = 0; n < boundaries && k0 < d.Count; n++)
        {
            k0 = Next(k0, 92); if (k0 >= d.Count) break;
            int type = Int(k0);
            var outline = new List<Vec>();
            // Bit 2 of the path flags marks a polyline path: code 72 says whether bulges follow,
            // code 93 gives the vertex count, then 10/20 with an optional 42 per vertex.
            if ((type & 2) != 0) // polyline boundary
            {
                int i1 = Next(k0, 72); bool hasBulge = Int(i1) != 0;
                int i2 = Next(i1, 93); int count = Int(i2);
                int k = i2 + 1;
                var pts = new List<(Vec P, double Bulge)>();
                for (int p = 0; p < count; p++)
                {
                    k = Next(k, 10); double x = Num(k);
                    k = Next(k, 20); double y = Num(k);
                    k++;
                    double bulge = 0;
                    if (hasBulge && k < d.Count && d[k].Code == 42) { bulge = Num(k); k++; }
                    pts.Add((new Vec(x, y), bulge));
                }
                for (int p = 0; p < pts.Count; p++)
                {
                    var a = pts[p]; var b = pts[(p + 1) % pts.Count];
                    var seg = new Seg(a.P, b.P, a.Bulge, "", "").Points(0.05);
                    // The last point of each flattened edge is dropped because it equals the next
                    // edge's first point. The final edge wraps to the first vertex.
                    outline.AddRange(seg.Take(seg.Count - 1));
                }
                k0 = k;
            }
            else // edge boundary
            {
                int i2 = Next(k0, 93); int edges = Int(i2); int k = i2 + 1;
                for (int e2 = 0; e2 < edges; e2++)
                {
                    k = Next(k, 72); int kind = Int(k); k++;
                    // For a line edge only the start point is kept; its end is the next edge's
                    // start.
                    if (kind == 1) { k = Next(k, 10); double x1 = Num(k); k = Next(k, 20); double y1 = Num(k); k = Next(k, 11); k = Next(k, 21); k++; outline.Add(new Vec(x1, y1)); }
                    else if (kind is 2 or 3)
                    {
                        k = Next(k, 10); double cx2 = Num(k); k = Next(k, 20); double cy2 = Num(k);
                        double mx2 = 0, my2 = 0; if (kind == 3) { k = Next(k, 11); mx2 = Num(k); k = Next(k, 21); my2 = Num(k); }
                        k = Next(k, 40); double ar = Num(k); k = Next(k, 50); double a0 = Num(k) * Math.PI / 180; k = Next(k, 51); double a1 = Num(k) * Math.PI / 180; k = Next(k, 73); bool cc = Int(k) != 0; k++;
                        // Code 73 is the counter-clockwise flag. For clockwise arcs the span and
                        // start angle are negated.
                        double span = a1 - a0; if (cc) { while (span <= 0) span += 2 * Math.PI; } else { while (span <= 0) span += 2 * Math.PI; span = -span; a0 = -a0; }
                        // One point per 5°, at least 4. The end point is left to the next edge, so
                        // a 90° arc adds 18 points.
                        int seg = Math.Max(4, (int)(Math.Abs(span) / (Math.PI / 36)));
                        for (int s = 0; s < seg; s++)
                        {
                            double t = a0 + span * s / seg;
                            if (kind == 2) outline.Add(new Vec(cx2 + ar * Math.Cos(t), cy2 + ar * Math.Sin(t)));
                            else
                            {
                                // major axis endpoint: ratio = radius of minor axis relative to |major axis|
                                var majP = new Vec(mx2, my2);
                                var minP = new Vec(-my2, mx2) * ar;
                                outline.Add(new Vec(cx2, cy2) + majP * Math.Cos(t) + minP * Math.Sin(t));
                            }
                        }
                    }
                    else if (kind == 4)
                    {
                        // Code 96 gives the point count; the 10/20 pairs that follow are added
                        // directly as outline points.
                        int i4 = Next(k, 96); int ns = Int(i4); k = i4 + 1;
                        for (int s = 0; s < ns; s++) { k = Next(k, 10); double x = Num(k); k = Next(k, 20); double y = Num(k); outline.Add(new Vec(x, y)); k++; }
                    }
                }
                k0 = k;
            }
            if (k0 < d.Count && d[k0].Code == 97) k0++; // source boundary object count
            // Loops with fewer than three points enclose no area and are dropped.
            if (outline.Count >= 3) loops.Add(outline.Select(xf.Apply).ToList());
        }
        return loops;
    }

    private static List<Vec> Spline(Ent e)
    {
        int degree = e.I(71, 3);
        var knots = e.All(40).ToList();
        var cp = e.All(10).Zip(e.All(20), (x, y) => new Vec(x, y)).ToList();
        var weights = e.All(41).ToList();
        // A NURBS needs at least degree+1 control points and exactly cp+degree+1 knots. Otherwise
        // the curve falls back to fit points (11/21) if there are two or more, else to the control
        // polygon.
        if (cp.Count < degree + 1 || knots.Count != cp.Count + degree + 1)
        {
            var fit = e.All(11).Zip(e.All(21), (x, y) => new Vec(x, y)).ToList();
            return fit.Count >= 2 ? fit : cp;
        }
        if (weights.Count != cp.Count) weights = [.. Enumerable.Repeat(1.0, cp.Count)];
        double t0 = knots[degree], t1 = knots[cp.Count];
        // 16 samples per control point, at least 32, so 5 control points give 80 steps and 81
        // points.
        int steps = Math.Max(32, cp.Count * 16);
        var pts = new List<Vec>();
        for (int s = 0; s <= steps; s++)
        {
            double t = t0 + (t1 - t0) * s / steps;
            // The last sample is nudged just inside the domain so that the span search below stays
            // in the last non-empty span.
            if (s == steps) t -= 1e-12 * (t1 - t0);
            // Finds the span k with knots[k] <= t, capped at the last control point.
            int k = degree; while (k < cp.Count - 1 && knots[k + 1] <= t) k++;
            // De Boor runs on weighted coordinates (x·w, y·w, w). The division at the end gives
            // the rational point.
            var v = new (double X, double Y, double W)[degree + 1];
            for (int j = 0; j <= degree; j++)
            {
                var c = cp[j + k - degree]; double w = weights[j + k - degree];
                v[j] = (c.X * w, c.Y * w, w);
            }
            for (int r = 1; r <= degree; r++)
                for (int j = degree; j >= r; j--)
                {
                    double denom = knots[j + 1 + k - r] - knots[j + k - degree];
                    // Repeated knots give a zero denominator, which is taken as weight 0 instead
                    // of dividing.
                    double a = denom == 0 ? 0 : (t - knots[j + k - degree]) / denom;
                    v[j] = ((1 - a) * v[j - 1].X + a * v[j].X, (1 - a) * v[j - 1].Y + a * v[j].Y, (1 - a) * v[j - 1].W + a * v[j].W);
                }
            pts.Add(new Vec(v[degree].X / v[degree].W, v[degree].Y / v[degree].W));
        }
        return pts;
    }

    /// <summary>
    /// A 2D affine map: linear part (A B; C D) and translation (Tx, Ty).
    /// </summary>
    private readonly record struct Xf(double A, double B, double C, double D, double Tx, double Ty)
    {
        public static readonly Xf Id = new(1, 0, 0, 1, 0, 0);
        public Vec Apply(Vec p) => new(A * p.X + B * p.Y + Tx, C * p.X + D * p.Y + Ty);
        public double Det => A * D - B * C;
        /// <summary>
        /// True when the two columns have equal length and are orthogonal, within 1e-9 relative to
        /// the squared column length: rotation, uniform scale and mirror. Only these keep arcs
        /// circular.
        /// </summary>
        public bool Similar => Math.Abs(A * A + C * C - (B * B + D * D)) < 1e-9 * (A * A + C * C) && Math.Abs(A * B + C * D) < 1e-9 * (A * A + C * C);
        /// <summary>
        /// a.Then(b) applies a first, then b; the composed map equals b.Apply(a.Apply(p)).
        /// </summary>
        public Xf Then(Xf o) => new(o.A * A + o.B * C, o.A * B + o.B * D, o.C * A + o.D * C, o.C * B + o.D * D, o.A * Tx + o.B * Ty + o.Tx, o.C * Tx + o.D * Ty + o.Ty);
    }

    private sealed class Ent
    {
        public string Type = "";
        public List<(int Code, string Val)> Data = [];
        public List<Ent> Children = [];
        public string Layer => Get(8) ?? "0";
        /// <summary>
        /// Returns the first value for the code, or null.
        /// </summary>
        public string? Get(int code) { foreach (var (c, v) in Data) if (c == code) return v; return null; }
        /// <summary>
        /// Parses with the invariant culture and falls back to the default when the code is absent
        /// or unparseable.
        /// </summary>
        public double D(int code, double dflt = 0) => double.TryParse(Get(code), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : dflt;
        public int I(int code, int dflt = 0) => int.TryParse(Get(code)?.Trim(), out var v) ? v : dflt;
        public IEnumerable<double> All(int code)
        {
            foreach (var (c, v) in Data)
                if (c == code && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) yield return d;
        }
    }

    private sealed class Block
    {
        public string Name = "";
        /// <summary>
        /// The block's base point, subtracted before scaling so that the base lands on the
        /// insertion point.
        /// </summary>
        public Vec Base;
        public List<Ent> Ents = [];
    }
}
