// Part of the stand-in for THERM 7.8 (see Program.cs): its .thm files.
using System.Buffers.Binary;
using System.Text;

namespace ThermStandIn;

/// <summary>
/// The .thm binary, in the layout the project's ThmReader reads (little-endian):
/// strings are FF FE FF + length (u8, or FF + u16) + UTF-16; points u16 n + n × (f32 x, f32 y) in mm.
/// Header: the version string (it holds "Version"), the cross section and the title. Then, each list after
/// its u32 count, records tag + BB + name: materials (10, 97 B), boundary conditions (07, 22 B), polygons
/// (0E, u32 id + points, then a frame cavity's 04 BB 03 00 block), boundary polygons (09, U-factor tag,
/// 10 B + points). A solved file goes on with the U-factors (03, 40 B), "FluxTagNodeData" with the surface
/// nodes per tag, and the mesh: a header (node count at +2, element count at +14), the boundary edges (count,
/// 4 B, 44 B records), the nodes (52 B records), the element count, 4 B, and the elements (73 B records).
/// </summary>
public static class ThmFile
{
    const byte MatDef = 0x10, BcDef = 0x07, MatPoly = 0x0e, BcPolyTag = 0x09, UValue = 0x03;
    static readonly byte[] CavityMark = [0x04, 0xbb, 0x03, 0x00];

    public static void Write(Model m, string path)
    {
        var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        Str(w, "|7.8.74.0|THERM Version 7.8 stand-in|"); Str(w, m.CrossSection); Str(w, m.Title);
        w.Write(m.Mats.Count);
        foreach (var x in m.Mats)
        {
            Head(w, MatDef, x.Name);
            var b = new byte[97];
            F(b, 0, x.K); U(b, 4, x.Cavity ? 1u : 0); F(b, 8, x.Eps1); U(b, 12, x.Rgb); F(b, 22, x.Eps2);
            w.Write(b);
        }
        w.Write(m.Bcs.Count);
        foreach (var c in m.Bcs)
        {
            Head(w, BcDef, c.Name);
            var b = new byte[22];
            BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)(c.H > 0 ? 0 : 1));
            F(b, 2, c.H); F(b, 6, 0); F(b, 10, c.T); U(b, 14, c.Rgb); F(b, 18, c.Tr);
            w.Write(b);
        }
        w.Write(m.Polys.Count);
        foreach (var p in m.Polys)
        {
            Head(w, MatPoly, p.Mat); w.Write(p.Id); Pts(w, p.Pts);
            if (p.Cavity is { } cv)
            {
                var b = new byte[38];
                CavityMark.CopyTo(b, 0);
                F(b, 4, cv.Eps1); F(b, 8, cv.Eps2); F(b, 12, cv.T1); F(b, 16, cv.T2); F(b, 20, cv.HeightMm); F(b, 24, cv.WidthMm); F(b, 34, cv.AreaM2);
                w.Write(b);
            }
        }
        w.Write(m.BcPolys.Count);
        foreach (var p in m.BcPolys)
        {
            Head(w, BcPolyTag, p.Bc); Str(w, p.Tag); w.Write(p.Id); w.Write(p.PolygonId); w.Write((ushort)0); Pts(w, p.Pts);
        }
        if (m.Res is { } r)
        {
            w.Write(r.UFactors.Count);
            foreach (var u in r.UFactors)
            {
                Head(w, UValue, u.Tag);
                var b = new byte[40];
                F(b, 0, u.Flow); F(b, 4, u.ProjX); F(b, 8, u.ProjY); F(b, 12, u.Total); F(b, 36, u.Dt);
                w.Write(b);
            }
            Str(w, "FluxTagNodeData");
            w.Write((byte)1); w.Write((byte)0xbb); w.Write(r.Surface.Count);
            foreach (var (tag, nodes) in r.Surface)
            {
                w.Write((byte)1); w.Write((byte)0xbb); Str(w, tag); w.Write(nodes.Count);
                foreach (var n in nodes) { w.Write((ushort)n.Node); w.Write((ushort)0); w.Write((float)n.X); w.Write((float)n.Y); w.Write((float)n.T); }
            }
            // mesh header
            w.Write((byte)1); w.Write((byte)0xbb); w.Write(r.Nodes.Count); w.Write(r.Edges.Count); w.Write(0); w.Write(r.Elements.Count);
            w.Write(r.Edges.Count); w.Write(0);
            for (int i = 0; i < r.Edges.Count; i++)
            {
                var e = r.Edges[i];
                w.Write(i + 1); w.Write(e.A); w.Write(e.B); w.Write(e.H); w.Write(e.T); w.Write(0.0); w.Write(e.BcPoly); w.Write(0);
            }
            for (int i = 0; i < r.Nodes.Count; i++)
            {
                var n = r.Nodes[i];
                w.Write(i + 1); w.Write(n.X); w.Write(n.Y); w.Write(n.T); w.Write(new byte[24]);
            }
            w.Write(r.Elements.Count); w.Write(0);
            for (int i = 0; i < r.Elements.Count; i++)
            {
                var e = r.Elements[i];
                w.Write(i + 1); foreach (int k in e.N) w.Write(k); w.Write((byte)e.N.Distinct().Count());
                w.Write(e.Mat); w.Write(e.Qx); w.Write(e.Qy); w.Write(e.Cx); w.Write(e.Cy); w.Write(new byte[16]);
            }
        }
        w.Flush();
        File.WriteAllBytes(path, ((MemoryStream)w.BaseStream).ToArray());
    }

    static void Head(BinaryWriter w, byte tag, string name) { w.Write(tag); w.Write((byte)0xbb); Str(w, name); }

    static void Str(BinaryWriter w, string s)
    {
        w.Write((byte)0xff); w.Write((byte)0xfe); w.Write((byte)0xff);
        if (s.Length < 0xff) w.Write((byte)s.Length); else { w.Write((byte)0xff); w.Write((ushort)s.Length); }
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static void Pts(BinaryWriter w, List<(double X, double Y)> pts)
    {
        w.Write((ushort)pts.Count);
        foreach (var (x, y) in pts) { w.Write((float)x); w.Write((float)y); }
    }

    static void F(byte[] b, int i, double v) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(i), (float)v);
    static void U(byte[] b, int i, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(i), v);

    /// <summary>Reads back what <see cref="Write"/> wrote, up to the U-factors (the model THERM's -calc and
    /// -writexml start from); the surface nodes and the mesh are not read.</summary>
    public static Model Read(string path)
    {
        var r = new BinaryReader(File.OpenRead(path), Encoding.Unicode);
        var m = new Model();
        Str(r); m.CrossSection = Str(r); m.Title = Str(r);
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            string name = Head(r, MatDef);
            var b = r.ReadBytes(97);
            m.Mats.Add(new Mat(name, Fl(b, 0), Fl(b, 8), Fl(b, 22), BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(12)), b[4] == 1));
        }
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            string name = Head(r, BcDef);
            var b = r.ReadBytes(22);
            m.Bcs.Add(new Cond(name, Fl(b, 2), Fl(b, 10), Fl(b, 18), BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(14))));
        }
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            string mat = Head(r, MatPoly);
            var p = new Poly(r.ReadInt32(), mat, Pts(r));
            long at = r.BaseStream.Position;
            if (at + 4 <= r.BaseStream.Length && r.ReadBytes(4).SequenceEqual(CavityMark))
            {
                var b = r.ReadBytes(34);
                p.Cavity = new CavityOut(Fl(b, 0), Fl(b, 4), Fl(b, 8), Fl(b, 12), Fl(b, 16), Fl(b, 20), Fl(b, 30));
            }
            else r.BaseStream.Position = at;
            m.Polys.Add(p);
        }
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            string bc = Head(r, BcPolyTag), tag = Str(r);
            int id = r.ReadInt32(), pid = r.ReadInt32(); r.ReadUInt16();
            m.BcPolys.Add(new BcPoly(id, bc, tag, pid, Pts(r)));
        }
        if (r.BaseStream.Position < r.BaseStream.Length)
        {
            m.Res = new Results();
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                string tag = Head(r, UValue);
                var b = r.ReadBytes(40);
                m.Res.UFactors.Add(new UFac(tag, Fl(b, 0), Fl(b, 4), Fl(b, 8), Fl(b, 12), Fl(b, 36)));
            }
        }
        return m;
    }

    static string Head(BinaryReader r, byte tag)
    {
        if (r.ReadByte() != tag || r.ReadByte() != 0xbb) throw new InvalidDataException("not a .thm this program wrote");
        return Str(r);
    }

    static string Str(BinaryReader r)
    {
        if (r.ReadByte() != 0xff || r.ReadByte() != 0xfe || r.ReadByte() != 0xff) throw new InvalidDataException("not a .thm string");
        int len = r.ReadByte();
        if (len == 0xff) len = r.ReadUInt16();
        return Encoding.Unicode.GetString(r.ReadBytes(2 * len));
    }

    static List<(double, double)> Pts(BinaryReader r)
    {
        int n = r.ReadUInt16();
        var res = new List<(double, double)>(n);
        for (int k = 0; k < n; k++) res.Add((r.ReadSingle(), r.ReadSingle()));
        return res;
    }

    static float Fl(byte[] b, int i) => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(i));
}
