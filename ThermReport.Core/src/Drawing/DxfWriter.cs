/*
 * Writes 2D outlines or network regions to an ASCII DXF R12 file. WriteR12 and WriteRegionsR12
 * each build a list of polylines, made of vertices with bulges, a closed flag and a layer, and
 * hand it to Write. Write emits the header, the tables, the model and paper space blocks, and one
 * POLYLINE/VERTEX/SEQEND run per polyline. ToPoly turns a chain of segments into vertices, keeping
 * arcs as bulges or flattening them by sag. Handles come from a local counter that starts at
 * 0x100, and $HANDSEED is precomputed so that it lies above all of them.
 */
using System.Text;

namespace ThermReport.Core.Drawing;

public static class DxfWriter
{
    /// <summary>
    /// Without includeCurves, every outline goes on layer "0", arcs are flattened and overhangs are
    /// ignored. With it, each outline's layer comes from its first segment, so every outline needs
    /// at least one segment. Each overhang then becomes its own single-segment polyline.
    /// </summary>
    public static void WriteR12(string path, IEnumerable<Outline> outlines, bool includeCurves = false,
        double sag = 0.01, IEnumerable<Seg>? overhangs = null)
    {
        var polys = new List<(List<(Vec P, double Bulge)> Verts, bool Closed, string Layer)>();
        foreach (var o in outlines)
            polys.Add(ToPoly(o.Segs, includeCurves ? Layer(o.Segs[0].Layer) : "0", includeCurves, sag));
        if (includeCurves && overhangs != null)
            foreach (var sg in overhangs)
                polys.Add(ToPoly(new List<Seg> { sg }, "JUNCTION-OVERHANG", includeCurves, sag));
        Write(path, polys, "JUNCTION-OVERHANG");
    }

    public static void WriteRegionsR12(string path, NetworkResult net, bool toOrigin = true)
    {
        // The offset is the lower-left corner of the vertex bounding box. For example, vertices
        // (5,3) and (8,7) become (0,0) and (3,4). With no vertices, or with toOrigin false, the
        // shift is zero.
        var o = toOrigin && net.V.Count > 0
            ? new Vec(net.V.Min(p => p.X), net.V.Min(p => p.Y))
            : new Vec(0, 0);
        // Regions are closed polylines on layer "0".
        var polys = net.Regions.Select(f => (f.Outer.Select(v => (net.V[v] - o, 0.0)).ToList(), true, "0")).ToList();
        // No layer is named "", so no layer gets the gray overhang color here.
        Write(path, polys, "");
    }

    private static void Write(string path,
        List<(List<(Vec P, double Bulge)> Verts, bool Closed, string Layer)> polys, string OverhangLayer)
    {
        // ---- layer table: "0" first, the rest in ordinal order ----
        var layers = new List<string> { "0" };
        // Distinct keeps each layer name once, whichever polyline it first appeared on.
        layers.AddRange(polys.Select(p => p.Layer).Where(l => l != "0").Distinct().OrderBy(l => l, StringComparer.Ordinal));

        var allPts = polys.SelectMany(p => p.Verts.Select(v => v.P)).ToList();
        // With no points, all extents fall back to 0.
        double xmin = allPts.Count > 0 ? allPts.Min(p => p.X) : 0, ymin = allPts.Count > 0 ? allPts.Min(p => p.Y) : 0;
        double xmax = allPts.Count > 0 ? allPts.Max(p => p.X) : 0, ymax = allPts.Count > 0 ? allPts.Max(p => p.Y) : 0;

        var sb = new StringBuilder();
        int handle = 0x100;
        void G(int code, string v) => sb.Append(code.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n").Append(v).Append("\r\n");
        void I(int code, int v) => G(code, v.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(6));
        void N(int code, double v) => G(code, Num(v));
        void H() => G(5, (handle++).ToString("X"));

        // ---- HEADER ----
        G(0, "SECTION"); G(2, "HEADER");
        G(9, "$ACADVER"); G(1, "AC1009");
        G(9, "$INSBASE"); N(10, 0); N(20, 0); N(30, 0);
        G(9, "$EXTMIN"); N(10, xmin); N(20, ymin); N(30, 0);
        G(9, "$EXTMAX"); N(10, xmax); N(20, ymax); N(30, 0);
        G(9, "$LIMMIN"); N(10, xmin); N(20, ymin);
        G(9, "$LIMMAX"); N(10, xmax); N(20, ymax);
        G(9, "$LTSCALE"); N(40, 1);
        G(9, "$CLAYER"); G(8, "0");
        G(9, "$CELTYPE"); G(6, "BYLAYER");
        G(9, "$CECOLOR"); I(62, 256);
        G(9, "$HANDLING"); I(70, 1);
        // HANDSEED lies above every handle assigned below
        int maxEnt = 16 + polys.Sum(p => p.Verts.Count + 2);
        G(9, "$HANDSEED"); G(5, (0x100 + maxEnt).ToString("X"));
        G(0, "ENDSEC");

        // ---- TABLES ----
        G(0, "SECTION"); G(2, "TABLES");

        G(0, "TABLE"); G(2, "VPORT"); I(70, 1);
        G(0, "VPORT"); G(2, "*ACTIVE"); I(70, 0);
        N(10, 0); N(20, 0); N(11, 1); N(21, 1);
        N(12, (xmin + xmax) / 2); N(22, (ymin + ymax) / 2);
        N(13, 0); N(23, 0); N(14, 10); N(24, 10); N(15, 10); N(25, 10);
        N(16, 0); N(26, 0); N(36, 1); N(17, 0); N(27, 0); N(37, 0);
        // View height is 1.1 times the drawing height, floored at 1. For example, a height of 20
        // gives 22. The aspect ratio uses a 1e-9 floor on height to avoid dividing by zero, and
        // the ratio itself is floored at 0.1.
        N(40, Math.Max(ymax - ymin, 1) * 1.1);
        N(41, Math.Max((xmax - xmin) / Math.Max(ymax - ymin, 1e-9), 0.1));
        N(42, 50); N(43, 0); N(44, 0); N(50, 0); N(51, 0);
        I(71, 0); I(72, 100); I(73, 1); I(74, 3); I(75, 0); I(76, 0); I(77, 0); I(78, 0);
        G(0, "ENDTAB");

        G(0, "TABLE"); G(2, "LTYPE"); I(70, 1);
        G(0, "LTYPE"); G(2, "CONTINUOUS"); I(70, 0); G(3, "Solid line"); I(72, 65); I(73, 0); N(40, 0);
        G(0, "ENDTAB");

        G(0, "TABLE"); G(2, "LAYER"); I(70, layers.Count);
        foreach (var l in layers)
        {
            G(0, "LAYER"); G(2, l); I(70, 0);
            I(62, l == OverhangLayer ? 8 : 7);   // junction-overhang is gray
            G(6, "CONTINUOUS");
        }
        G(0, "ENDTAB");

        G(0, "TABLE"); G(2, "STYLE"); I(70, 1);
        G(0, "STYLE"); G(2, "STANDARD"); I(70, 0); N(40, 0); N(41, 1); N(50, 0); I(71, 0); N(42, 2.5); G(3, "txt"); G(4, "");
        G(0, "ENDTAB");

        G(0, "TABLE"); G(2, "VIEW"); I(70, 0); G(0, "ENDTAB");
        G(0, "TABLE"); G(2, "UCS"); I(70, 0); G(0, "ENDTAB");
        G(0, "TABLE"); G(2, "APPID"); I(70, 1);
        G(0, "APPID"); G(2, "ACAD"); I(70, 0);
        G(0, "ENDTAB");
        G(0, "TABLE"); G(2, "DIMSTYLE"); I(70, 1);
        G(0, "DIMSTYLE"); G(2, "STANDARD"); I(70, 0);
        G(0, "ENDTAB");

        G(0, "ENDSEC");

        // ---- BLOCKS ----
        G(0, "SECTION"); G(2, "BLOCKS");
        G(0, "BLOCK"); G(8, "0"); G(2, "$MODEL_SPACE"); I(70, 0); N(10, 0); N(20, 0); N(30, 0); G(3, "$MODEL_SPACE"); G(1, "");
        G(0, "ENDBLK"); H(); G(8, "0");
        G(0, "BLOCK"); I(67, 1); G(8, "0"); G(2, "$PAPER_SPACE"); I(70, 0); N(10, 0); N(20, 0); N(30, 0); G(3, "$PAPER_SPACE"); G(1, "");
        G(0, "ENDBLK"); H(); I(67, 1); G(8, "0");
        G(0, "ENDSEC");

        // ---- ENTITIES ----
        G(0, "SECTION"); G(2, "ENTITIES");
        foreach (var (verts, closed, layer) in polys)
        {
            G(0, "POLYLINE"); H(); G(8, layer);
            // Code 66=1 says vertices follow, and bit 1 of code 70 marks the polyline closed.
            I(66, 1); N(10, 0); N(20, 0); N(30, 0); I(70, closed ? 1 : 0);
            foreach (var (P, bulge) in verts)
            {
                G(0, "VERTEX"); H(); G(8, layer); N(10, P.X); N(20, P.Y); N(30, 0);
                if (Math.Abs(bulge) > 1e-12) N(42, bulge);   // group code 42 = bulge; bulge>0 = CCW
            }
            G(0, "SEQEND"); H(); G(8, layer);
        }
        G(0, "ENDSEC");
        G(0, "EOF");
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
    }

    private static string Num(double v)
    {
        // Rounds to 10 decimals and always prints at least one decimal, with no exponent. For
        // example, -1e-12 rounds to "-0.0", which is then normalized to "0.0".
        var s = Math.Round(v, 10).ToString("0.0#########", System.Globalization.CultureInfo.InvariantCulture);
        return s == "-0.0" ? "0.0" : s;
    }

    private static string Layer(string name)
    {
        // Keeps only the text after the last '$', uppercases it and replaces every character
        // outside A-Z, 0-9, '$', '-' and '_' with '_'. For example, "wall$ext wall" becomes
        // "EXT_WALL".
        var n = name.Contains('$') ? name[(name.LastIndexOf('$') + 1)..] : name;
        n = System.Text.RegularExpressions.Regex.Replace(n.ToUpperInvariant(), @"[^A-Z0-9$\-_]", "_");
        if (n.Length == 0) n = "0";
        return n.Length > 31 ? n[..31] : n;
    }

    private static (List<(Vec P, double Bulge)> Verts, bool Closed, string Layer) ToPoly(List<Seg> segs, string layer,
        bool includeCurves, double sag)
    {
        var verts = new List<(Vec P, double Bulge)>();
        foreach (var s in segs)
        {
            // Each segment contributes only its start point. The end point comes from the next
            // segment's start, or from the closing or trailing logic below.
            if (includeCurves || !s.IsArc)
                verts.Add((s.A, includeCurves ? s.Bulge : 0));   // line or bulge arc
            else
            {
                var pts = s.Points(sag);  // polyline approximation
                // The last approximation point is dropped for the same reason.
                for (int k = 0; k + 1 < pts.Count; k++) verts.Add((pts[k], 0));
            }
        }
        // The chain counts as closed when the last end meets the first start within 1e-9;
        // otherwise the final end point is appended as an open vertex.
        var last = segs[^1].B;
        bool closed = Vec.Dist(last, segs[0].A) < 1e-9;
        if (!closed) verts.Add((last, 0));
        return (verts, closed, layer);
    }
}
