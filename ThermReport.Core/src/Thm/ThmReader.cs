using System.Buffers.Binary;
using System.Text;

namespace ThermReport.Core.Thm;

/// <summary>
/// Reads a solved THERM 7.8 .thm BINARY: materials, BCs, polygons, U-factors, surface nodes and the
/// finite-element mesh. Strings: a QString, utf-16 (0xFF 0xFE 0xFF + u8 len, or 0xFF + u16 len);
/// points: f32 in inches.
/// A mesh: a node table (52 B: u32 node number, f64 x, y, z) and an element table (73 B:
/// u32 id, u32[4] node numbers 0-based, material, flux u/v, centroid x/y).
/// </summary>
public static class ThmReader
{
    /// <summary>0xBB followed by a CString head, after the tag byte of every material and BC. The CString HEAD: 0xFF 0xFE 0xFF.</summary>
    private static readonly byte[] Marker = new byte[] { 0xbb, 0xff, 0xfe, 0xff };
    /// <summary>
    /// The QString head without the 0xBB; FindLast searches for it back from the "Version" text.
    /// </summary>
    private static readonly byte[] CStringHead = new byte[] { 0xff, 0xfe, 0xff };
    private static readonly byte[] One = new byte[] { 0x01, 0x00, 0x00, 0x00 };

    // tag types (before the marker): material polygon, BC polygon, BC def, U-factor, material def
    private const byte MatPoly = 0x0e, BcPoly = 0x09, BcDef = 0x07, UValue = 0x03, MatDef = 0x10;

    /// <summary>Reads a material library: name, thermal conductivity, emissivities and colour. Other fields are skipped.</summary>
    public static List<Material> ReadMaterialLibrary(string path)
    {
        var d = File.ReadAllBytes(path);
        var res = new List<Material>();
        int o = 0;
        while (true)
        {
            int i = Find(d, Marker, o);
            if (i < 0) break;
            // The search resumes one byte past the marker, so a record rejected below never stops
            // later matches.
            o = i + 1;
            var name = CString(d, i + 1); if (name is null) continue;
            var (nm, j) = name.Value;
            // Needs the 4 bytes read at +22; k, emissivity and colour lie before that.
            if (j + 4 + 22 <= d.Length)
            {
                float k = F(d, j), eps = F(d, j + 8), epsb = F(d, j + 22);
                uint rgb = U32(d, j + 12);
                bool cv = nm.StartsWith("Frame Cavity", StringComparison.OrdinalIgnoreCase) ||
                          nm.StartsWith("Radiation Enclosure", StringComparison.OrdinalIgnoreCase);
                // skip records whose values are out of range; cavities get k = 0
                if (float.IsNaN(k) || k < 0 || k > 1000) continue;
                if (float.IsNaN(eps) || eps <= 0 || eps > 1) continue;
                // A bad back emissivity falls back to the front value instead of dropping the
                // material.
                if (float.IsNaN(epsb) || epsb <= 0 || epsb > 1) epsb = eps;
                // The first record of a name wins; later duplicates are skipped.
                if (res.Any(m => m.Name == nm)) continue;
                res.Add(new Material(nm, cv ? 0 : Math.Round(k, 6),
                                    Math.Round(eps, 3), Math.Round(epsb, 3), Rgb(rgb)));
            }
        }
        return res;
    }

    /// <summary>Reads a solved THERM .thm file.</summary>
    public static ThmModel Read(string path)
    {
        var d = File.ReadAllBytes(path);
        var m = new ThmModel { File = path };
        // the Version string: the last CString head before "Version"
        int v = Find(d, Encoding.Unicode.GetBytes("Version"));
        // Zero is excluded as well as -1, since FindLast needs a non-empty range before it.
        if (v > 0)
        {
            int s = FindLast(d, CStringHead, v);
            if (s >= 0)
            {
                var ver = CString(d, s);
                if (ver is not null)
                {
                    var (vs, after) = ver.Value;
                    // The version text is pipe-separated; only the first field is kept, e.g.
                    // "|7.8.1|x|" gives "7.8.1".
                    m.Version = vs.Trim('|').Split('|')[0];
                    var cs = CString(d, after);
                    if (cs is not null) m.CrossSection = cs.Value.Item1;
                }
            }
        }
        FluxTagNodes(d, m);
        m.Mesh = ReadMesh(d);
        int o = 0;
        while (true)
        {
            // The tag byte sits one byte before the marker, so a match at 0 has no tag and ends
            // the scan.
            int i = Find(d, Marker, o + 1);
            if (i < 1) break;
            // o points at the tag byte; the name's CString starts at o + 2, after the tag and
            // 0xBB.
            o = i - 1;
            byte tag = d[o];
            var name = CString(d, o + 2);
            if (name is null)
            {
                // a marker-like byte sequence that isn't followed by a CString: continue the search
                o++;
                // If CString fails, o grows by one, so the next Find at o + 1 starts past this
                // marker.
                continue;
            }
            var (nm, j) = name.Value;
            try
            {
                switch (tag)
                {
                    case MatDef: // 97 B: k, emissivity at +8, colour (u32 at +12), back emissivity at +22
                    {
                        float k = F(d, j); float eps = F(d, j + 8);
                        uint rgb = U32(d, j + 12);
                        float epsb = F(d, j + 22);
                        m.Materials.Add(new Material(nm, k, eps, epsb, Rgb(rgb)));
                        j += 97;
                        break;
                    }
                    case BcDef: // 22 B: type, flux, tin, hin, colour (u32 at +14), hout
                    {
                        int t = U16(d, j);
                        float flux = F(d, j + 2), tin = F(d, j + 6), hin = F(d, j + 10), hout = F(d, j + 18);
                        uint rgb = U32(d, j + 14);
                        m.BoundaryConditions.Add(new BoundaryCondition(nm, t, flux, tin, hin, hout, Rgb(rgb)));
                        j += 22;
                        break;
                    }
                    case MatPoly:
                    {
                        var (pts, after) = Points(d, j + 4);
                        // cavity data: the 04 BB 03 00 marker within 40 B after the points, then f32 values
                        Cavity? cav = null;
                        // The cavity marker must start within 40 bytes after the points; a later
                        // match belongs to another record.
                        int cstart = Find(d, new byte[] { 0x04, 0xbb, 0x03, 0x00 }, after, Math.Min(d.Length, after + 40));
                        if (cstart > 0)
                            cav = new Cavity(F(d, cstart + 4), F(d, cstart + 8), F(d, cstart + 12),
                                             F(d, cstart + 16), F(d, cstart + 24), F(d, cstart + 20), F(d, cstart + 34));
                        m.Polygons.Add(new MaterialPolygon(nm, pts, cav));
                        j = after;
                        break;
                    }
                    case BcPoly: // CString, 10 B, then the points
                    {
                        var conds = CString(d, j);
                        // Skipping with continue leaves o = i, so the search moves on past this
                        // marker.
                        if (conds is null) { o++; continue; }
                        var (cs, after) = conds.Value;
                        var (pts, after2) = Points(d, after + 10);
                        m.BcSegments.Add(new BcSegment(nm, cs, pts));
                        j = after2;
                        break;
                    }
                    case UValue: // f32 values: flux, projected x, projected y, total, custom, glass plane,
                                 // custom rotation, +28, temperature difference at +36
                    {
                        // The temperature difference is at +36 and the value at +28 is read
                        // separately; the six U-values lie at +4 to +24 with the total at +12.
                        float flux = F(d, j); double dt = F(d, j + 36); double du = F(d, j + 28);
                        var units = new Dictionary<string, double>
                        {
                            ["total"] = F(d, j + 12), ["projected_x"] = F(d, j + 4), ["projected_y"] = F(d, j + 8),
                            ["custom"] = F(d, j + 16), ["glass_plane"] = F(d, j + 20), ["custom_rotation"] = F(d, j + 24),
                        };
                        // The value per unit is |flux| / (dt × length / 1000), e.g. flux 10, dt
                        // 20, length 500 gives 10 / (20 × 0.5) = 1; a zero length or zero dt gives
                        // null instead of dividing by zero.
                        var per = units.ToDictionary(kv => kv.Key, kv => kv.Value == 0 || dt == 0 ? (double?)null :
                                                    Math.Abs(flux) / (dt * kv.Value / 1000.0));
                        m.UFactors.Add(new UFactor(nm, flux, dt, du, units, per));
                        j += 40;
                        break;
                    }
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // a false-positive tag near the end of the file; keep what we have
                break;
            }
            // Reading resumes after the parsed record, so bytes inside it are not scanned for
            // markers.
            o = j;
        }
        return m;
    }

    /// <summary>A QString: FF FE FF, length (u8, or FF + u16), the utf-16 string. The string and the NEXT index, or null.</summary>
    private static (string s, int next)? CString(byte[] d, int i)
    {
        // Four bytes are needed for the head and the one-byte length.
        if (i < 0 || i + 4 > d.Length || d[i] != 0xff || d[i + 1] != 0xfe || d[i + 2] != 0xff) return null;
        int len = d[i + 3], hdr = 4;
        if (len == 0xff)
        {
            if (i + 6 > d.Length) return null;
            len = U16(d, i + 4); hdr = 6;
        }
        // The length counts utf-16 code units, two bytes each.
        int end = i + hdr + 2 * len;
        if (end > d.Length) return null;
        // invalid utf-16 → not a string
        try { return (new UnicodeEncoding(false, false, true).GetString(d, i + hdr, 2 * len), end); } catch (ArgumentException) { return null; }
    }

    /// <summary>Points: u16 n, then n × (f32 X, f32 Y) in inches. The points and the NEXT index.</summary>
    private static (List<Pt> pts, int next) Points(byte[] d, int i)
    {
        int n = U16(d, i);
        var res = new List<Pt>(n);
        for (int k = 0; k < n; k++)
            res.Add(new Pt(F(d, i + 2 + 8 * k), F(d, i + 6 + 8 * k)));
        return (res, i + 2 + 8 * n);
    }

    /// <summary>The per-tag surface nodes after "FluxTagNodeData": 01 BB, u32 tag count; per tag 01 BB, CString name, u32 n, then n × 16 B (u16 node number, f32 at +4, +8, +12).</summary>
    private static void FluxTagNodes(byte[] d, ThmModel m)
    {
        byte[] tag = Encoding.Unicode.GetBytes("FluxTagNodeData");
        int i = Find(d, tag);
        if (i < 0) return;
        int p = i + tag.Length;
        // Without the expected 01 BB the block layout is unknown and no surface nodes are read.
        if (d[p] != 0x01 || d[p + 1] != 0xbb) return;
        uint nt = U32(d, p + 2); p += 6;
        for (uint t = 0; t < nt; t++)
        {
            if (d[p] != 0x01 || d[p + 1] != 0xbb) break;
            var nm = CString(d, p + 2); if (nm is null) break;
            var (name, after) = nm.Value;
            p = after;
            uint n = U32(d, p); p += 4;
            var list = new List<SurfaceNode>((int)n);
            for (uint k = 0; k < n; k++)
            {
                list.Add(new SurfaceNode(U16(d, p), F(d, p + 4), F(d, p + 8), F(d, p + 12)));
                p += 16;
            }
            m.SurfaceNodes[name] = list;
        }
    }

    /// <summary>The byte after the FluxTagNodeData block, or null.</summary>
    private static int? FluxTagEnd(byte[] d)
    {
        byte[] tag = Encoding.Unicode.GetBytes("FluxTagNodeData");
        int i = Find(d, tag);
        if (i < 0) return null;
        // Unlike FluxTagNodes, the 01 BB bytes are not checked here; the walk relies on the same
        // layout.
        int p = i + tag.Length + 2; // skip 01 BB
        uint nt = U32(d, p); p += 4;
        for (uint t = 0; t < nt; t++)
        {
            var nm = CString(d, p + 2);
            if (nm is null) return null;
            p = nm.Value.next;
            uint n = U32(d, p);
            p += 4 + 16 * (int)n;
        }
        return p;
    }

    /// <summary>The mesh after the FluxTagNodeData block: node count at +2 and element count at +14, a node table of 52 B records and an element table of 73 B records.</summary>
    private static Mesh? ReadMesh(byte[] d)
    {
        int? fl = FluxTagEnd(d); if (fl is null) return null;
        int start = fl.Value;
        uint nn = U32(d, start + 2);
        uint nt = U32(d, start + 14);
        // Zero or implausibly large counts mean the header was misread; the mesh is then left out.
        if (nn == 0 || nn >= 10_000_000 || nt == 0 || nt >= 10_000_000) return null;
        int p = Find(d, One, start);
        // the node table starts at a u32 1; the right one has u32 2 as the next record, nn as the last record's number, and the element count right after the table
        bool found = false;
        // The long product keeps 52 × nn from overflowing int before the bounds check.
        while (p >= 0 && p < d.Length - 52 * (long)nn - 8)
        {
            // Three checks must all hold: record 2 right after record 1, the last record numbered
            // nn and the element count right after the table; a stray u32 1 rarely passes all
            // three.
            if (U32(d, p + 52) == 2 && U32(d, p + 52 * (int)nn - 52) == nn && U32(d, p + 52 * (int)nn) == nt)
            {
                found = true;
                break;
            }
            p = Find(d, One, p + 1);
        }
        if (!found) return null;
        var mesh = new Mesh();
        for (int i = 0; i < nn; i++)
        {
            int o = p + 52 * i;
            // Nodes are keyed by their stored number, not their position in the table.
            mesh.Nodes[(int)U32(d, o)] = (D(d, o + 4), D(d, o + 12), D(d, o + 20));
        }
        // The 8 bytes skipped hold the element count checked above, plus four more bytes.
        int q = p + 52 * (int)nn + 8; // element table: node numbers 0-based (+1 here, repeats dropped), material at +21, flux at +25/+33, centroid at +41/+49
        for (int i = 0; i < nt; i++)
        {
            int o = q + 73 * i;
            var nodes = new List<int>(4);
            for (int k = 0; k < 4; k++)
            {
                // Stored numbers are 0-based; +1 matches the node-table keys. A triangle stored as
                // a quad with one repeated node gives three entries.
                int idx = (int)U32(d, o + 4 + 4 * k) + 1;
                if (!nodes.Contains(idx)) nodes.Add(idx);
            }
            mesh.Elements.Add(nodes.ToArray());
            mesh.ElementMaterial.Add((int)U32(d, o + 21));
            mesh.ElementFlux.Add((D(d, o + 25), D(d, o + 33)));
            mesh.ElementCentre.Add((D(d, o + 41), D(d, o + 49)));
        }
        // Boundary edges lie between the flux block and the node table, so the search is bounded
        // by the table start p.
        BoundaryEdges(d, start, p, mesh);
        return mesh;
    }

    /// <summary>The 1-D boundary elements between the FluxTagNodeData block and the node table: 44 B records preceded (8 B before) by their count; each gives two node numbers at +4/+8, two f64 at +12/+20 and a u32 at +36.</summary>
    private static void BoundaryEdges(byte[] d, int start, int end, Mesh mesh)
    {
        // search for a u32 1 whose count (8 B before) fits: the next record is numbered 2 and the last one the count
        int p = Find(d, One, start), count = 0;
        while (p >= 0 && p < end)
        {
            if (p >= 8)
            {
                count = (int)U32(d, p - 8);
                // A count over 3 and the same numbering checks as the node table reject a stray
                // u32 1; the long product keeps the bound test from overflowing.
                if (count > 3 && count < 1_000_000 && p + 44L * count <= d.Length && U32(d, p + 44) == 2 && (int)U32(d, p + 44 * (count - 1)) == count)
                    break;
            }
            p = Find(d, One, p + 1);
        }
        if (p < 0 || p >= end) return;
        for (int i = 0; i < count; i++)
        {
            int o = p + 44 * i;
            mesh.BoundaryEdges.Add(new BoundaryEdge((int)U32(d, o + 4), (int)U32(d, o + 8),
                D(d, o + 12), D(d, o + 20), (int)U32(d, o + 36)));
        }
    }

    /// <summary>THERM's colour number (0x00BBGGRR) as #rrggbb for the report.</summary>
    private static string Rgb(uint v) => $"#{v & 0xff:X2}{(v >> 8) & 0xff:X2}{(v >> 16) & 0xff:X2}";

    private static float F(byte[] d, int i) => BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(i, 4));
    private static double D(byte[] d, int i) => BinaryPrimitives.ReadDoubleLittleEndian(d.AsSpan(i, 8));
    private static uint U32(byte[] d, int i) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(i, 4));
    private static int U16(byte[] d, int i) => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(i, 2));

    private static int Find(byte[] d, byte[] pat, int from = 0, int to = -1)
    {
        int end = to < 0 ? d.Length : to;
        if (from < 0) from = 0;
        if (from >= end) return -1;
        int i = d.AsSpan(from, end - from).IndexOf((ReadOnlySpan<byte>)pat);
        return i < 0 ? -1 : i + from;
    }

    /// <summary>The last index of pat before <paramref name="before"/>, or -1.</summary>
    private static int FindLast(byte[] d, byte[] pat, int before)
    {
        // The span ends before the given index, so a match must lie wholly before it.
        return d.AsSpan(0, before).LastIndexOf((ReadOnlySpan<byte>)pat);
    }
}
