/*
 * Holds one junction drawing project: imported line segments plus the user's added, removed and
 * construction lines, the region network built from them, and per-region materials with per-edge
 * boundary conditions and membranes. The factories fill the import first; then ReadGeometry reads
 * saved edits, BuildNetwork turns the geometry segments into regions and resizes the per-region
 * arrays, and Restore maps saved materials, conditions and membranes back by point. Everything
 * keyed by region index or edge key is valid only for the current Net, so any rebuild must be
 * followed by Restore or by the carrying-over done in Rebuild. The state is written as JSON,
 * either to a file at DocPath or through SaveHook. Solve turns the live regions, their
 * conductivities (equivalent values for cavities) and the boundary edges into a HeatInput for
 * HeatEngine.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using ThermReport.Core.Engine;

namespace ThermReport.Core.Drawing;

public sealed class DrawingDoc
{
    /// <summary>
    /// Accepted gravity values. ReadGeometry replaces any other saved value with "down", and
    /// Snapshot stores null for "down".
    /// </summary>
    public static readonly string[] Gravities = { "down", "up", "left", "right", "into" };

    public PdfUnderlay? Underlay { get; set; }
    /// <summary>
    /// Source drawing path. Save compares its sidecar name with DocPath to decide whether the lines
    /// must be embedded.
    /// </summary>
    public string DxfPath { get; private set; } = "";
    /// <summary>
    /// Passed to Network.Build as its overlap argument on every network build.
    /// </summary>
    public double Overlap { get; private set; } = 0.5;
    public DxfImport Import { get; private set; } = new();
    public JoinResult Joined { get; private set; } = new();
    public NetworkResult Net { get; private set; } = new();
    /// <summary>
    /// Indexed like Net.Regions. A null entry means the region has no material yet; Undefined and
    /// Solve count these.
    /// </summary>
    public string[] Material { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// Indexed like Net.Regions. Deleted regions are skipped by EdgesUsed, so an edge next to a
    /// deleted region counts as outline.
    /// </summary>
    public bool[] Deleted { get; private set; } = Array.Empty<bool>();
    /// <summary>
    /// One inside point per region, taken when the network is built. Snapshot saves each assignment
    /// at this point, and Restore finds the region again by hit-testing it.
    /// </summary>
    Vec[] _samples = Array.Empty<Vec>();
    /// <summary>
    /// Cache for HintFor. BuildNetwork clears it, and HintFor also recomputes it when its length no
    /// longer matches Count.
    /// </summary>
    Hint[]? _hints;
    /// <summary>
    /// The last JSON text saved through the hook, or the text passed to FromText. Saved0 reads it
    /// in preference to the file at DocPath.
    /// </summary>
    string? _savedText;

    public string DocPath { get; private set; } = "";
    /// <summary>
    /// Lines the user added. ReadGeometry gives them layer "DRAWN", or "CONSTRUCTION" when the
    /// saved entry carries a sixth value of 1.
    /// </summary>
    public List<Seg> UserSegs { get; private set; } = new();
    /// <summary>
    /// Saved and restored with the document, but never part of SourceSegments, so these lines do
    /// not shape the network.
    /// </summary>
    public List<(Vec A, Vec B)> XLines { get; private set; } = new();
    /// <summary>
    /// SegKey strings of imported segments that the user removed. SourceSegments filters the import
    /// against this set.
    /// </summary>
    public HashSet<string> Removed { get; private set; } = new();
    /// <summary>
    /// Group root per region, filled by ComputeGroups; Group recomputes it when its length differs
    /// from Count.
    /// </summary>
    int[] _group = Array.Empty<int>();

    /// <summary>
    /// A new document starts with a three-year moisture setting unless a saved one replaces it.
    /// </summary>
    public Moisture.MoistureSettings MoistureSettings { get; set; } = new() { Years = 3 };
    public SavedReport ReportInfo { get; set; } = new("", "", new());
    public string Gravity { get; set; } = "down";
    /// <summary>
    /// Keys are the network's edge keys; elsewhere they are decoded as the vertex indices in the
    /// upper and lower 32 bits, so they only mean something for the current Net. BuildNetwork
    /// clears this map.
    /// </summary>
    public Dictionary<long, string> MembraneOf { get; } = new();
    /// <summary>
    /// Boundary condition name per outline edge, with the same key encoding and lifetime as
    /// MembraneOf. Edges with no entry go through BcNamed when solving.
    /// </summary>
    public Dictionary<long, string> BcOf { get; } = new();
    /// <summary>
    /// Filled by Solve: the region index, the size along and across the heat flow, and the region
    /// area for each cavity region.
    /// </summary>
    public List<(int, double, double, double)> Cavities { get; } = new();
    /// <summary>
    /// Filled by Solve only for cavities of kind "iso10077", holding the two wall emissivities
    /// taken from the neighbouring materials.
    /// </summary>
    public Dictionary<int, (double, double)> CavityEps { get; } = new();
    public List<string> SolveNotes { get; } = new();
    /// <summary>
    /// The live region indices used by the last Solve, in the order their regions and
    /// conductivities were sent to the engine.
    /// </summary>
    public List<int> LastRegions { get; private set; } = new();
    /// <summary>
    /// Conductivities from the last Solve, parallel to LastRegions: LastLambda[j] belongs to region
    /// LastRegions[j].
    /// </summary>
    public List<double> LastLambda { get; private set; } = new();

    public bool WasSolved { get; set; }
    /// <summary>
    /// When set, Save hands the JSON to this hook instead of writing a file.
    /// </summary>
    public Action<string>? SaveHook { get; private set; }
    /// <summary>
    /// Set by Solve to the centre of the warm boundary edges minus the centre of the cold ones.
    /// </summary>
    public Vec Flow { get; private set; }
    public GroundSetup? Ground { get; set; }

    public string? MoistureResultText { get; set; }
    public string? SurfaceResultText { get; set; }
    public string? QuickResultText { get; set; }
    public string? OneDResultText { get; set; }

    public int Count => Net.Regions.Count;
    /// <summary>
    /// Only live regions count; a deleted region with no material is not undefined.
    /// </summary>
    public int Undefined => Enumerable.Range(0, Count).Count(i => !Deleted[i] && Material[i] == null);

    public static DrawingDoc Load(string dxf, double overlap = 0.5)
    {
        // The order matters: ReadGeometry must put the user's lines and removals in place before
        // BuildNetwork, and Restore needs the new regions so it can hit-test the saved points.
        var d = new DrawingDoc { DxfPath = dxf, Overlap = overlap, DocPath = SidecarFor(dxf), Import = DxfReader.Read(dxf) };
        d.ReadGeometry();
        d.BuildNetwork();
        d.Restore();
        return d;
    }

    public static DrawingDoc New(string path, double overlap = 0.5)
    {
        // No import is read here, so the network comes only from user lines that ReadGeometry
        // finds in an existing file at the path.
        var d = new DrawingDoc { DocPath = path, Overlap = overlap };
        d.ReadGeometry();
        d.BuildNetwork();
        d.Restore();
        return d;
    }

    /// <summary>
    /// An untitled document has neither a path nor a hook, so Save does nothing for it.
    /// </summary>
    public bool IsUntitled => DocPath.Length == 0 && SaveHook == null;

    /// <summary>
    /// True when any edit or assignment would be lost: user lines, extra lines, a painted material
    /// or a boundary condition.
    /// </summary>
    public bool HasWork => UserSegs.Count > 0 || XLines.Count > 0 ||
        Material.Any(m => m != null) || BcOf.Count > 0;

    public void SaveAs(string path)
    {
        // The path is set first so that Save writes to the new file.
        DocPath = path;
        Save();
    }

    /// <summary>Open a .junction.json. A file that points at its own DXF reloads from it;
    /// one that embeds the drawing is rebuilt from the embedded lines.</summary>
    public static DrawingDoc Open(string junctionJson)
    {
        try
        {
            // The file is read once as text; the same text can then be handed to FromText without
            // a second read.
            string text = File.ReadAllText(junctionJson);
            var saved = JsonSerializer.Deserialize<SavedDoc>(text);
            // Only a file that is the sidecar of an existing DXF reloads through Load; Load reads
            // the same sidecar again for the edits.
            if (saved is { Dxf: { Length: > 0 } dp } && IsOwnSidecar(saved.Dxf, junctionJson))
                return Load(saved.Dxf, saved.Overlap);
            if (saved?.Imported is { Count: > 0 })
            {
                // FromText parses the embedded lines using a no-op hook. The hook is then cleared
                // and the path set, so later saves write back to this file.
                var d = FromText(text, _ => { }, saved.Overlap);
                d.SaveHook = null;
                d.DocPath = junctionJson;
                return d;
            }
        }
        catch { }
        // Any read or parse failure, or a file holding neither a DXF link nor embedded lines, ends
        // up here. New still tries to read the edits from the same path.
        return New(junctionJson);
    }

    /// <summary>A direction-free key for a segment, its end points rounded.</summary>
    public static string SegKey(Seg s)
    {
        // Rounding to 4 decimals lets nearly equal points match. The segment (0,0)–(10.00004,5)
        // gives "0,0" and "10,5" in either direction.
        string P(Vec v) => $"{Math.Round(v.X, 4)},{Math.Round(v.Y, 4)}";
        string a = P(s.A);
        string b = P(s.B);
        // The ordinal comparison puts the smaller point string first, so a segment and its reverse
        // produce the same key, such as "0,0;10,5".
        return string.CompareOrdinal(a, b) >= 0 ? b + ";" + a : a + ";" + b;
    }

    public void Apply(Edit.Change c)
    {
        // A segment found among the user's lines is removed from that list; otherwise it is taken
        // as imported, and its key is recorded so SourceSegments hides it.
        foreach (var s in c.Remove)
            if (!UserSegs.Remove(s)) Removed.Add(SegKey(s));
        // Zero-length additions, with ends closer than 1e-9, are dropped.
        UserSegs.AddRange(c.Add.Where(s => Vec.Dist(s.A, s.B) > 1e-9));
    }

    /// <summary>
    /// The imported segments minus the removed ones, followed by the user's lines.
    /// </summary>
    public List<Seg> SourceSegments() =>
        Import.Segments.Where(x => !Removed.Contains(SegKey(x))).Concat(UserSegs).ToList();

    /// <summary>
    /// Construction lines are kept for display and saving but never shape regions.
    /// </summary>
    public List<Seg> GeometrySegments() =>
        SourceSegments().Where(x => x.Layer != "CONSTRUCTION").ToList();

    void BuildNetwork()
    {
        var segs = GeometrySegments();
        if (segs.Count == 0)
        {
            // With no segments the join and network are empty, so Count is zero and every
            // per-region array below becomes empty.
            Joined = new JoinResult();
            Net = new NetworkResult();
        }
        else
        {
            // Parts are labelled and joined into outlines using the fixed tolerances given here,
            // and the network is built only from the outline segments.
            Joined = Join.Run(Network.LabelParts(segs, 0.01), 0.01, 0.5);
            var outlines = Joined.Outlines.SelectMany(o => o.Segs).ToList();
            Net = outlines.Count == 0 ? new NetworkResult() : Network.Build(outlines, Overlap, 0.01, 0.005, 0.05);
        }
        // Fresh arrays drop every material and deletion. Callers reapply them afterwards through
        // Restore or through the carrying-over in Rebuild.
        Material = new string[Count];
        Deleted = new bool[Count];
        // Sample points are taken now, while the regions match the arrays, so Snapshot later saves
        // assignments at these points.
        _samples = Enumerable.Range(0, Count).Select(InsidePoint).ToArray();
        // Old edge keys refer to the previous vertex list, so they are cleared together with the
        // membranes.
        BcOf.Clear();
        MembraneOf.Clear();
        ComputeGroups();
        _hints = null;
    }

    public Hint HintFor(int i)
    {
        // Hints are computed lazily and once per network, because the computation walks every
        // region edge.
        if (_hints == null || _hints.Length != Count) _hints = ComputeHints();
        return _hints[i];
    }

    /// <summary>
    /// Keeps the text after the last '$'. "BLOCK$ALU" gives "ALU", and "A$B$C" gives "C".
    /// </summary>
    static string BaseLayer(string layer) =>
        layer.Contains('$') ? layer.Substring(layer.LastIndexOf('$') + 1) : layer;

    Hint[] ComputeHints()
    {
        // A spatial grid with cells 2 units wide. Each straight piece goes into every cell of its
        // bounding box widened by one cell on each side, so the 0.6-unit search in Nearest only
        // needs the point's own cell.
        var grid = new Dictionary<(long, long), List<(Vec A, Vec B, Seg S)>>();
        foreach (var seg in GeometrySegments())
        {
            // The segment is used as the run of straight pieces between consecutive points
            // returned by Points(0.05).
            var pts = seg.Points(0.05);
            for (int j = 0; j + 1 < pts.Count; j++)
            {
                Vec a = pts[j], b = pts[j + 1];
                // For a piece from (3,1) to (5,1), x cells run from floor(1.5)-1 = 0 to
                // floor(2.5)+1 = 3, and y cells from -1 to 1.
                for (long gx = (long)Math.Floor(Math.Min(a.X, b.X) / 2) - 1; gx <= (long)Math.Floor(Math.Max(a.X, b.X) / 2) + 1; gx++)
                    for (long gy = (long)Math.Floor(Math.Min(a.Y, b.Y) / 2) - 1; gy <= (long)Math.Floor(Math.Max(a.Y, b.Y) / 2) + 1; gy++)
                    {
                        if (!grid.TryGetValue((gx, gy), out var cell)) grid[(gx, gy)] = cell = new();
                        cell.Add((a, b, seg));
                    }
            }
        }
        // Keys of outline edges. A region touching any of them is marked Outside.
        var outside = BoundaryEdges().Select(e => e.Key).ToHashSet();
        // Hatches are sorted by area, smallest first, so the first one that fits is the tightest.
        var hatches = Import.Hatches
            .Select(h => (Layer: h.Item1, Poly: h.Item3, Area: Math.Abs(PolyArea(h.Item3))))
            .OrderBy(h => h.Area)
            .ToList();

        var hints = new Hint[Count];
        for (int p = 0; p < Count; p++)
        {
            var q = InsidePoint(p);
            string? hatch = null;
            foreach (var h in hatches)
                if (h.Area >= Net.Regions[p].Area * 0.5 && InPoly(h.Poly, q))
                {
                    hatch = BaseLayer(h.Layer);
                    break;
                }
            var byLayer = new Dictionary<string, double>();
            var byPart = new Dictionary<string, double>();
            bool isOutside = false;
            var loop = Net.Regions[p].Outer;
            // Each outer edge votes with its length for the layer and part of the source segment
            // nearest its midpoint. The layer and part with the most length win.
            for (int y = 0; y < loop.Count; y++)
            {
                Vec a = Net.V[loop[y]];
                Vec b = Net.V[loop[(y + 1) % loop.Count]];
                // The same key function as BoundaryEdges, so the key matches the one in the
                // outside set.
                if (outside.Contains(TriMesh.Key(loop[y], loop[(y + 1) % loop.Count]))) isOutside = true;
                var near = Nearest((a + b) * 0.5);
                if (near != null)
                {
                    double len = Vec.Dist(a, b);
                    string layer = BaseLayer(near.Layer);
                    byLayer[layer] = byLayer.GetValueOrDefault(layer) + len;
                    if (near.Part.Length > 0) byPart[near.Part] = byPart.GetValueOrDefault(near.Part) + len;
                }
            }
            // Fields with no votes stay null.
            hints[p] = new Hint(hatch,
                byLayer.Count > 0 ? byLayer.MaxBy(kv => kv.Value).Key : null,
                byPart.Count > 0 ? byPart.MaxBy(kv => kv.Value).Key : null,
                isOutside);
        }
        return hints;

        Seg? Nearest(Vec p)
        {
            // Only the point's own cell is searched; a segment further than 0.6 away counts as no
            // match.
            if (!grid.TryGetValue(((long)Math.Floor(p.X / 2), (long)Math.Floor(p.Y / 2)), out var cell)) return null;
            Seg? best = null;
            double bestDist = 0.6;
            foreach (var (a, b, s) in cell)
            {
                var d = b - a;
                // The projection onto the piece is clamped to 0..1, so the distance is to the
                // nearest point of the piece, ends included. The 1e-30 floor avoids a division by
                // zero for a zero-length piece.
                double t = Math.Clamp(Vec.Dot(p - a, d) / Math.Max(Vec.Dot(d, d), 1e-30), 0, 1);
                double dist = Vec.Dist(p, a + d * t);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = s;
                }
            }
            return best;
        }
    }

    static double PolyArea(List<Vec> l)
    {
        double a = 0;
        for (int k = 0; k < l.Count; k++)
        {
            Vec c = l[k], d = l[(k + 1) % l.Count];
            a += c.X * d.Y - d.X * c.Y;
        }
        return a / 2;
    }

    static bool InPoly(List<Vec> poly, Vec p)
    {
        bool inside = false;
        // Even-odd ray casting: each edge crossing the horizontal line through p, to the right of
        // p, flips the result.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            Vec a = poly[i], b = poly[j];
            if (a.Y > p.Y != b.Y > p.Y && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>A material name suggested by a layer name, or null.</summary>
    public static string? GuessMaterial(string layer)
    {
        // The first matching rule wins, so order matters. "ALU-PA" ends with "-PA" and gives
        // polyamide before the aluminium rule sees "ALU". "INSULATING GLASS" gives glass because
        // GLASS is tested before INSUL.
        string u = layer.ToUpperInvariant();
        if (u.Contains("POLYAMID") || u.Contains("HATCH-PI") || u.EndsWith("-PA") || u.Contains("THERMAL BREAK") || u.Contains("ISOLATOR"))
            return "Polyamide 6.6 + 25% glass fibre";
        if (u.Contains("GASKET") || u.Contains("EPDM") || u.Contains("SEAL") || u.Contains("HATCH-I") || u.Contains("HATCH-G"))
            return "EPDM";
        if (u.Contains("GLASS") || u.Contains("FILLING") || u.Contains("GLAZ"))
            return "Glass (soda-lime)";
        if (u.Contains("ALU") || u.Contains("PROFILE") || u.Contains("HATCH-P"))
            return "Aluminium alloy";
        if (u.Contains("STEEL"))
            return "Steel";
        if (u.Contains("PVC"))
            return "PVC-U (rigid)";
        if (u.Contains("TIMBER") || u.Contains("WOOD") || u.Contains("HOLZ"))
            return "Softwood";
        if (u.Contains("INSUL") || u.Contains("FOAM") || u.Contains("EPS") || u.Contains("XPS") || u.Contains("PUR"))
            return "EPS";
        if (u.Contains("WOOL"))
            return "Mineral wool";
        return null;
    }

    /// <summary>The regions joined to region i across shared edges that no drawn line covers.</summary>
    public IEnumerable<int> Group(int i)
    {
        // The cache is rebuilt when the region count no longer matches it.
        if (_group.Length != Count) ComputeGroups();
        int g = _group[i];
        return Enumerable.Range(0, Count).Where(k => _group[k] == g);
    }

    void ComputeGroups()
    {
        // Union-find over regions: two regions are merged when they share an edge that no drawn
        // line lies along.
        var parent = Enumerable.Range(0, Count).ToArray();
        var grid = new Dictionary<(long, long), List<(Vec A, Vec B)>>();
        // The same 2-unit grid as ComputeHints, holding only the straight pieces.
        foreach (var seg in GeometrySegments())
        {
            var pts = seg.Points(0.05);
            for (int j = 0; j + 1 < pts.Count; j++)
            {
                Vec a = pts[j], b = pts[j + 1];
                for (long gx = (long)Math.Floor(Math.Min(a.X, b.X) / 2) - 1; gx <= (long)Math.Floor(Math.Max(a.X, b.X) / 2) + 1; gx++)
                    for (long gy = (long)Math.Floor(Math.Min(a.Y, b.Y) / 2) - 1; gy <= (long)Math.Floor(Math.Max(a.Y, b.Y) / 2) + 1; gy++)
                    {
                        if (!grid.TryGetValue((gx, gy), out var cell)) grid[(gx, gy)] = cell = new();
                        cell.Add((a, b));
                    }
            }
        }
        // Maps each outer-loop edge key to the regions whose outer loop uses it.
        var owners = new Dictionary<long, List<int>>();
        for (int k = 0; k < Count; k++)
        {
            var loop = Net.Regions[k].Outer;
            for (int m = 0; m < loop.Count; m++)
            {
                long key = TriMesh.Key(loop[m], loop[(m + 1) % loop.Count]);
                if (!owners.TryGetValue(key, out var list)) owners[key] = list = new();
                list.Add(k);
            }
        }
        foreach (var (key, regions) in owners)
        {
            // Only edges with exactly two owners can join regions; outline edges and edges with
            // more owners are skipped.
            if (regions.Count != 2) continue;
            // The key's upper 32 bits and lower 32 bits are the two vertex indices; the test uses
            // the edge midpoint.
            var mid = (Net.V[(int)(key >> 32)] + Net.V[(int)(key & 0xFFFFFFFFL)]) * 0.5;
            // The midpoint is tested against the drawn lines. If none lies within 0.6, the edge is
            // only a seam of the network, so the two regions join.
            if (!OnLine(mid)) parent[Find(regions[0])] = Find(regions[1]);
        }
        // Every region stores its final root, so Group only compares integers.
        _group = Enumerable.Range(0, Count).Select(Find).ToArray();

        int Find(int x)
        {
            while (parent[x] != x) x = parent[x] = parent[parent[x]];
            return x;
        }

        bool OnLine(Vec p)
        {
            // Like Nearest in ComputeHints: only the point's own cell, with a 0.6 tolerance.
            if (!grid.TryGetValue(((long)Math.Floor(p.X / 2), (long)Math.Floor(p.Y / 2)), out var cell)) return false;
            foreach (var (a, b) in cell)
            {
                var d = b - a;
                double t = Math.Clamp(Vec.Dot(p - a, d) / Math.Max(Vec.Dot(d, d), 1e-30), 0, 1);
                if (Vec.Dist(p, a + d * t) <= 0.6) return true;
            }
            return false;
        }
    }

    /// <summary>Rebuild the network after the lines changed, carrying materials,
    /// boundary conditions and membranes across to the new regions and edges.</summary>
    public void Rebuild()
    {
        // The old network, arrays and edge coordinates are captured first, because BuildNetwork
        // replaces them and edge keys are vertex indices into the old vertex list.
        var oldNet = Net;
        var oldMaterial = Material;
        var oldDeleted = Deleted;
        // Conditions and membranes are kept as segment end points, so they can be matched by
        // position on the new network.
        var bcs = BcOf.Select(kv => (A: oldNet.V[(int)(kv.Key >> 32)], B: oldNet.V[(int)(kv.Key & 0xFFFFFFFFL)], Name: kv.Value)).ToList();
        var membranes = MembraneOf.Select(kv => (A: oldNet.V[(int)(kv.Key >> 32)], B: oldNet.V[(int)(kv.Key & 0xFFFFFFFFL)], Name: kv.Value)).ToList();
        // A bare document over the old network, used only for its HitTest.
        var old = FromNetwork(oldNet);
        BuildNetwork();
        // Each new region takes the material and deleted flag of the smallest old region
        // containing its inside point. Regions with no old match stay undefined.
        for (int g = 0; g < Count; g++)
            if (old.HitTest(InsidePoint(g)) is int h)
            {
                Material[g] = oldMaterial[h];
                Deleted[g] = oldDeleted[h];
            }
        // A new outline edge takes the first old condition whose segment passes within 0.001 of
        // its midpoint. When an old edge is split in two, both halves' midpoints lie on it, so
        // both keep the name.
        foreach (var (key, a, b) in BoundaryEdges())
        {
            var mid = (Net.V[a] + Net.V[b]) * 0.5;
            foreach (var e in bcs)
            {
                var d = e.B - e.A;
                double t = Math.Clamp(Vec.Dot(mid - e.A, d) / Math.Max(Vec.Dot(d, d), 1e-30), 0, 1);
                if (Vec.Dist(mid, e.A + d * t) < 0.001)
                {
                    BcOf[key] = e.Name;
                    break;
                }
            }
        }
        // Membranes are carried onto internal edges by the same midpoint test.
        foreach (var (key, a, b) in InternalEdges())
        {
            var mid = (Net.V[a] + Net.V[b]) * 0.5;
            foreach (var e in membranes)
            {
                var d = e.B - e.A;
                double t = Math.Clamp(Vec.Dot(mid - e.A, d) / Math.Max(Vec.Dot(d, d), 1e-30), 0, 1);
                if (Vec.Dist(mid, e.A + d * t) < 0.001)
                {
                    MembraneOf[key] = e.Name;
                    break;
                }
            }
        }
    }

    public static DrawingDoc FromNetwork(NetworkResult net)
    {
        // A bare document with no import, path or hook, used to hit-test against a given network.
        var d = new DrawingDoc { Net = net, Material = new string[net.Regions.Count], Deleted = new bool[net.Regions.Count] };
        d._samples = Enumerable.Range(0, d.Count).Select(d.InsidePoint).ToArray();
        return d;
    }

    /// <summary>
    /// For example, "wall.dxf" gives "wall.dxf.junction.json".
    /// </summary>
    public static string SidecarFor(string dxf) => dxf + ".junction.json";

    /// <summary>Whether <paramref name="path"/> is the sidecar of a DXF that exists: the one file
    /// Open reloads from the DXF, and so the one Save writes without the lines.</summary>
    static bool IsOwnSidecar(string dxf, string path) =>
        File.Exists(dxf) && string.Equals(SidecarFor(dxf), path, StringComparison.OrdinalIgnoreCase);

    /// <summary>A point just inside region i, found beside one of its longest edges.</summary>
    public Vec InsidePoint(int i)
    {
        // Up to eight of the longest outer edges are tried, longest first.
        var region = Net.Regions[i];
        var V = Net.V;
        var loop = region.Outer;
        foreach (int k in Enumerable.Range(0, loop.Count)
                     .OrderByDescending(k => Vec.Dist(V[loop[k]], V[loop[(k + 1) % loop.Count]]))
                     .Take(8))
        {
            Vec a = V[loop[k]];
            Vec b = V[loop[(k + 1) % loop.Count]];
            var d = b - a;
            double len = d.Len;
            // Zero-length edges give no direction and are skipped.
            if (len < 1e-9) continue;
            // Offsets grow from 0.01 to 1.0 units to the left of the edge direction, so thin
            // regions are found with a small step and wide ones with a large one. For the edge
            // (0,0)→(10,0) the first trial point is (5,0.01).
            foreach (double off in new[] { 0.01, 0.05, 0.2, 1.0 })
            {
                var p = (a + b) * 0.5 + new Vec(-d.Y, d.X) * (off / len);
                if (Contains(i, p)) return p;
            }
        }
        // If no trial point lands inside, the first outer vertex is returned; it lies on the
        // region's own outline.
        return V[loop[0]];
    }

    public bool Contains(int i, Vec p)
    {
        var region = Net.Regions[i];
        // A point is inside when it is inside the outer loop and outside every hole.
        if (!InLoop(region.Outer, p)) return false;
        foreach (var hole in region.Holes)
            if (InLoop(hole, p)) return false;
        return true;
    }

    bool InLoop(List<int> loop, Vec p)
    {
        bool inside = false;
        var V = Net.V;
        for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
        {
            Vec a = V[loop[i]], b = V[loop[j]];
            // The same even-odd ray cast as InPoly, reading the vertices through the loop's
            // indices.
            if (a.Y > p.Y != b.Y > p.Y && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>The smallest region that contains p, or null.</summary>
    public int? HitTest(Vec p)
    {
        // The smallest containing region wins, so a point inside a region nested in a larger one
        // returns the inner region.
        int? hit = null;
        double best = double.MaxValue;
        for (int c = 0; c < Count; c++)
            if (Net.Regions[c].Area < best && Contains(c, p))
            {
                hit = c;
                best = Net.Regions[c].Area;
            }
        return hit;
    }

    SavedDoc? Saved0()
    {
        try
        {
            // The in-memory text takes priority; otherwise the file at DocPath is read if it
            // exists.
            if (_savedText != null) return JsonSerializer.Deserialize<SavedDoc>(_savedText);
            return File.Exists(DocPath) ? JsonSerializer.Deserialize<SavedDoc>(File.ReadAllText(DocPath)) : null;
        }
        catch
        {
            // Unreadable or invalid JSON gives null, and callers treat that like an empty
            // document.
            return null;
        }
    }

    public static DrawingDoc FromText(string text, Action<string> saveHook, double overlap = 0.5)
    {
        // Blank text is stored as null, so Saved0 falls back to the file at DocPath, which is
        // empty for this document.
        var d = new DrawingDoc { Overlap = overlap, SaveHook = saveHook, _savedText = string.IsNullOrWhiteSpace(text) ? null : text };
        var saved = d.Saved0();
        if (saved?.Imported is { Count: > 0 } imported)
        {
            d.DxfPath = saved.Dxf;
            // Embedded lines are rebuilt from P: x1, y1, x2, y2 and an optional bulge, with layer
            // L and part Pt.
            d.Import = new DxfImport { Version = "kept in the project", Units = "mm" };
            foreach (var s in imported)
                d.Import.Segments.Add(new Seg(new Vec(s.P[0], s.P[1]), new Vec(s.P[2], s.P[3]), s.P.Length > 4 ? s.P[4] : 0, s.L, s.Pt));
        }
        else if (saved is { Dxf: { Length: > 0 } } && File.Exists(saved.Dxf) &&
                 saved.Dxf.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase))
        {
            d.DxfPath = saved.Dxf;
            d.Import = DxfReader.Read(saved.Dxf);
        }
        // The same order as Load: edits, then the network, then the saved assignments.
        d.ReadGeometry();
        d.BuildNetwork();
        d.Restore();
        return d;
    }

    public static DrawingDoc FromImport(DxfImport imp, string source, PdfUnderlay? underlay, Action<string>? saveHook = null, double overlap = 0.5)
    {
        // Neither ReadGeometry nor Restore is called, so the document starts with no edits or
        // assignments.
        var d = new DrawingDoc { DxfPath = source, Overlap = overlap, SaveHook = saveHook, Underlay = underlay, Import = imp };
        d.BuildNetwork();
        return d;
    }

    public static DrawingDoc FromDxf(string dxf, Action<string> saveHook, double overlap = 0.5)
    {
        // Like FromImport but reading the DXF from disk; also starts with no edits or assignments.
        var d = new DrawingDoc { DxfPath = dxf, Overlap = overlap, SaveHook = saveHook, Import = DxfReader.Read(dxf) };
        d.BuildNetwork();
        return d;
    }

    /// <summary>A project from a THERM model: its polygons become the lines, its materials
    /// and boundary conditions are matched or brought in, and what happened goes to notes.</summary>
    public static DrawingDoc FromThm(Thm.ThmModel m, Action<string> saveHook, List<string> notes, double overlap = 0.5)
    {
        // The Thm model's file name stands in as DxfPath.
        var d = new DrawingDoc { Overlap = overlap, SaveHook = saveHook, DxfPath = m.File };
        d.Import = new DxfImport { Version = ("THERM " + m.Version).Trim(), Units = "mm" };
        // Every polygon edge becomes a segment on a layer named after the polygon's material, with
        // part "P" plus the polygon's index. Edges whose ends differ by 1e-9 or less in total are
        // skipped.
        for (int j = 0; j < m.Polygons.Count; j++)
        {
            var pts = m.Polygons[j].Points;
            for (int n = 0; n < pts.Count; n++)
            {
                var a = pts[n];
                var b = pts[(n + 1) % pts.Count];
                if (Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) > 1e-9)
                    d.Import.Segments.Add(new Seg(new Vec(a.X, a.Y), new Vec(b.X, b.Y), 0, m.Polygons[j].Material, $"P{j}"));
            }
        }
        d.Gravity = m.GravityDir;
        d.BuildNetwork();

        // Materials are looked up by name; with duplicate names the first one is used.
        var mats = m.Materials.GroupBy(x => x.Name).ToDictionary(g => g.Key, g => g.First());
        var added = new List<string>();
        int cavities = 0, undefined = 0;
        for (int t = 0; t < d.Count; t++)
        {
            var p = d.InsidePoint(t);
            // A region takes the smallest Thm polygon that contains its inside point, which
            // mirrors HitTest.
            var poly = m.Polygons.Where(x => InThmPoly(p, x.Points)).OrderBy(x => ThmArea(x.Points)).FirstOrDefault();
            if (poly == null)
            {
                undefined++;
            }
            else if (poly.Cavity != null || poly.Material.StartsWith("frame cavity", StringComparison.OrdinalIgnoreCase))
            {
                d.Material[t] = "Air cavity";
                cavities++;
            }
            else
            {
                // A built-in material with the same name, ignoring case, is used first. Otherwise
                // a plasterboard or gypsum name whose conductivity is within 0.005 of 0.25 maps to
                // the built-in "Plasterboard".
                var known = Materials.Builtin.FirstOrDefault(b => string.Equals(b.Name, poly.Material, StringComparison.OrdinalIgnoreCase))
                    ?? (Regex.IsMatch(poly.Material, "plasterboard|gypsum", RegexOptions.IgnoreCase) &&
                        mats.TryGetValue(poly.Material, out var board) && Math.Abs(board.Conductivity - 0.25) < 0.005
                        ? Materials.Find("Plasterboard")
                        : null);
                if (known != null)
                {
                    d.Material[t] = known.Name;
                }
                else
                {
                    // Unknown materials with a positive conductivity are registered as the user's
                    // own, with emissivities of 0.9 and the moisture class returned by
                    // Moisture.Ncc.MatchMaterial, or "tight" when it returns none.
                    if (Materials.Find(poly.Material) == null && mats.TryGetValue(poly.Material, out var tm) && tm.Conductivity > 0)
                    {
                        Materials.Register(new[]
                        {
                            new JMaterial(tm.Name, tm.Conductivity, tm.Colour, "THERM file " + Path.GetFileName(m.File), "",
                                0.9, 0.9, Moisture.Ncc.MatchMaterial(tm.Name) ?? "tight", false, null)
                        });
                        added.Add($"{tm.Name} (λ {tm.Conductivity:0.###})");
                    }
                    // Looked up again, since a registration above may have just added the name;
                    // otherwise the region stays undefined.
                    if (Materials.Find(poly.Material) != null) d.Material[t] = poly.Material;
                    else undefined++;
                }
            }
        }
        notes.Add($"{m.Polygons.Count} THERM polygons → {d.Count} regions"
            + (cavities > 0 ? $"; {cavities} frame cavit{(cavities == 1 ? "y" : "ies")} → Air cavity (λ from its size, EN ISO 10077-2; THERM's own cavity model may differ)" : "")
            + (undefined > 0 ? $"; {undefined} region(s) left undefined (no THERM material found): paint them" : "")
            + ".");
        if (added.Count > 0)
            notes.Add("THERM materials added as your materials: " + string.Join(", ", added) + ".");

        // Conditions are looked up by name; with duplicate names the first one is used.
        var conditions = m.BoundaryConditions.GroupBy(x => x.Name).ToDictionary(g => g.Key, g => g.First());
        var mapped = new Dictionary<string, string>();
        foreach (var (key, a, b) in d.BoundaryEdges())
        {
            var mid = (d.Net.V[a] + d.Net.V[b]) * 0.5;
            // An outline edge takes the first Thm condition segment that passes within 0.05 of its
            // midpoint.
            var seg = m.BcSegments.FirstOrDefault(s => Enumerable.Range(0, s.Points.Count - 1).Any(k => DistToThm(mid, s.Points[k], s.Points[k + 1]) < 0.05));
            if (seg == null || !conditions.TryGetValue(seg.Bc, out var bc) || bc.FilmCoefficient <= 0) continue;
            // The surface resistance from the film coefficient. For h = 7.69, r ≈ 0.130, which
            // matches 0.13 in the list below.
            double r = 1 / bc.FilmCoefficient;
            // A resistance more than 0.005 from every listed value is registered as its own
            // condition, with the film coefficient capped at 100000.
            if (!new[] { 0.13, 0.2, 0.25, 0.1, 0.17, 0.04 }.Any(x => Math.Abs(x - r) < 0.005))
            {
                var own = new Bc($"{bc.Name} (THERM: {bc.Temperature:0.#} °C, R {r:0.###})", bc.Temperature, Math.Min(bc.FilmCoefficient, 100000));
                Bc.Register(new[] { own });
                d.BcOf[key] = own.Name;
                if (!mapped.ContainsKey(bc.Name))
                    mapped[bc.Name] = $"{bc.Name} brought in as it is (θ {bc.Temperature:0.#} °C, R {r:0.###})";
            }
            else
            {
                // Above 10 °C the interior preset with the closest resistance is chosen; at or
                // below 10 °C the exterior preset is used.
                var std = bc.Temperature > 10
                    ? new[] { Bc.Interior, Bc.InteriorReduced, Bc.InteriorMould, Bc.InteriorUp, Bc.InteriorDown }.OrderBy(x => Math.Abs(1 / x.H - r)).First()
                    : Bc.Exterior;
                d.BcOf[key] = std.Name;
                // One note per source condition name, however many edges use it.
                if (!mapped.ContainsKey(bc.Name))
                    mapped[bc.Name] = Math.Abs(1 / std.H - r) >= 0.005
                        ? $"{bc.Name} (R {r:0.###}) → {std.Name}: a different surface resistance, check it"
                        : Math.Abs(std.TempC - bc.Temperature) >= 0.05
                            ? $"{bc.Name} (θ {bc.Temperature:0.#} °C) → {std.Name} at {std.TempC:0} °C (L2D, ψ and fRsi are per kelvin, so they don't change; only the temperatures shown do)"
                            : bc.Name + " → " + std.Name;
            }
        }
        if (mapped.Count > 0)
            notes.Add("Boundary conditions: " + string.Join("; ", mapped.Values) + ". U-factor tags aren't brought across.");
        else
            notes.Add("No boundary conditions came across: set the interior and exterior faces (Boundaries).");
        return d;

        static bool InThmPoly(Vec p, IReadOnlyList<Thm.Pt> poly)
        {
            // Even-odd ray cast over the Thm points, the same test as InPoly.
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if (poly[i].Y > p.Y != poly[j].Y > p.Y &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        static double ThmArea(IReadOnlyList<Thm.Pt> poly)
        {
            // Trapezoid form of the shoelace sum; the absolute value gives the area whatever the
            // winding.
            double a = 0;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                a += (poly[j].X + poly[i].X) * (poly[j].Y - poly[i].Y);
            return Math.Abs(a / 2);
        }

        static double DistToThm(Vec p, Thm.Pt a, Thm.Pt b)
        {
            // The distance from p to the nearest point of segment a–b, with the same clamped
            // projection used elsewhere.
            var c = new Vec(a.X, a.Y);
            var d = new Vec(b.X, b.Y) - c;
            double t = Math.Clamp(Vec.Dot(p - c, d) / Math.Max(Vec.Dot(d, d), 1e-30), 0, 1);
            return Vec.Dist(p, c + d * t);
        }
    }

    public void AttachToStore(Action<string> hook)
    {
        // The path is cleared, so the document is stored only through the hook, and it is saved at
        // once.
        SaveHook = hook;
        DocPath = "";
        Save();
    }

    /// <summary>
    /// Always embeds the imported lines, so the text rebuilds without the DXF.
    /// </summary>
    public string ToText() => JsonSerializer.Serialize(Snapshot(true));

    public void Save()
    {
        if (SaveHook is { } hook)
        {
            string text = ToText();
            // Stored before the hook runs, so Saved0 reads this text from now on.
            _savedText = text;
            hook(text);
            return;
        }
        // Neither a hook nor a path: nothing to write to.
        if (IsUntitled) return;
        // Lines are embedded unless this file is its DXF's own sidecar, the one file Open reloads
        // from the DXF; any other (THERM, PDF, a copy elsewhere) has no drawing file to reload from.
        File.WriteAllText(DocPath, JsonSerializer.Serialize(
            Snapshot(!IsOwnSidecar(DxfPath, DocPath)),
            new JsonSerializerOptions { WriteIndented = true }));
    }

    SavedDoc Snapshot(bool embed)
    {
        SavedBc At(KeyValuePair<long, string> kv)
        {
            // Edges are saved by their midpoint, rounded to 5 decimals, because keys change from
            // one build to the next. Restore matches a saved midpoint within 0.001.
            var mid = (Net.V[(int)(kv.Key >> 32)] + Net.V[(int)(kv.Key & 0xFFFFFFFFL)]) * 0.5;
            return new SavedBc(Math.Round(mid.X, 5), Math.Round(mid.Y, 5), kv.Value);
        }

        // Only regions with a material or a deletion are saved, each at its sample point rounded
        // to 4 decimals.
        return new SavedDoc(DxfPath, Overlap,
            Enumerable.Range(0, Count).Where(i => Material[i] != null || Deleted[i])
                .Select(i => new Saved(Math.Round(_samples[i].X, 4), Math.Round(_samples[i].Y, 4), Material[i], Deleted[i])).ToList(),
            BcOf.Select(At).ToList(),
            UserSegs.Select(u => u.Layer == "CONSTRUCTION"
                ? new[] { u.A.X, u.A.Y, u.B.X, u.B.Y, u.Bulge, 1.0 }
                : new[] { u.A.X, u.A.Y, u.B.X, u.B.Y, u.Bulge }).ToList(),
            Removed.ToList(),
            XLines.Select(x => new[] { x.A.X, x.A.Y, x.B.X, x.B.Y }).ToList(),
            ReportInfo,
            MoistureSettings,
            embed ? Import.Segments.Select(x => new SavedSeg(new[] { x.A.X, x.A.Y, x.B.X, x.B.Y, x.Bulge }, x.Layer, x.Part)).ToList() : null,
            Material.Where(m => m != null).Distinct().Select(m => Materials.Find(m)).Where(m => m != null && m.Custom).Cast<JMaterial>().ToList(),
            BcOf.Values.Distinct().Select(n => Bc.Custom.FirstOrDefault(c => c.Name == n)).Where(c => c != null).Cast<Bc>().ToList(),
            WasSolved,
            Ground,
            MembraneOf.Select(At).ToList(),
            MoistureResultText, SurfaceResultText, QuickResultText, OneDResultText,
            Gravity == "down" ? null : Gravity,
            Underlay);
    }

    /// <summary>
    /// Unknown values read as "down the page", which matches the fallback in ReadGeometry.
    /// </summary>
    public static string GravityText(string g) => g switch
    {
        "up" => "up the page",
        "left" => "to the left",
        "right" => "to the right",
        "into" => "into the page (a plan section: heat flows horizontally)",
        _ => "down the page",
    };

    void ReadGeometry(SavedDoc? from = null, bool geometryOnly = false)
    {
        try
        {
            // A state passed in by SetState takes priority over the stored text or file.
            var saved = from ?? Saved0();
            // Entries with fewer than four numbers are dropped; the fifth number is the bulge, and
            // a sixth equal to 1 marks a construction line.
            if (saved?.Lines is { } lines)
                UserSegs = lines.Where(l => l.Length >= 4)
                    .Select(l => new Seg(new Vec(l[0], l[1]), new Vec(l[2], l[3]), l.Length > 4 ? l[4] : 0,
                        l.Length > 5 && l[5] == 1 ? "CONSTRUCTION" : "DRAWN", ""))
                    .ToList();
            if (saved?.Removed is { } removed)
                Removed = removed.ToHashSet();
            if (saved?.XLines is { } xlines)
                XLines = xlines.Where(x => x.Length >= 4).Select(x => (new Vec(x[0], x[1]), new Vec(x[2], x[3]))).ToList();
            Ground = saved?.Ground;
            string? gravity = saved?.Gravity;
            // An unknown or missing gravity falls back to "down".
            Gravity = gravity != null && Gravities.Contains(gravity) ? gravity : "down";
            Underlay = saved?.Underlay;
            // SetState stops here and keeps the current results, report, settings and
            // registrations.
            if (geometryOnly) return;
            MoistureResultText = saved?.MoistResult;
            SurfaceResultText = saved?.SurfaceResult;
            QuickResultText = saved?.QuickResult;
            OneDResultText = saved?.OneDResult;
            if (saved?.Report is { } report)
                ReportInfo = report with { Flanks = report.Flanks ?? new() };
            if (saved?.Moisture is { } moisture)
                MoistureSettings = moisture;
            // Registered here, before Restore, so later Materials.Find and Bc lookups of the saved
            // names succeed.
            Materials.Register(saved?.Materials);
            Bc.Register(saved?.Bcs);
            WasSolved = saved?.Solved ?? false;
        }
        catch { }
    }

    /// <summary>
    /// Without embedded lines, so the text describes the edits rather than the whole drawing.
    /// </summary>
    public string State() => JsonSerializer.Serialize(Snapshot(false));

    /// <summary>The state without report, extra lines and results: what decides the model itself.</summary>
    public string ModelState() => JsonSerializer.Serialize(Snapshot(false) with
    {
        Report = null, XLines = null, Solved = false, MoistResult = null, SurfaceResult = null, QuickResult = null, OneDResult = null
    });

    public static string? ModelStateOf(string text)
    {
        try
        {
            // A temporary document is built with a no-op hook; text that cannot be loaded gives
            // null.
            return FromText(text, _ => { }).ModelState();
        }
        catch
        {
            return null;
        }
    }

    public void SetState(string state)
    {
        // Text that deserializes to null is rejected with an exception before any state changes.
        var saved = JsonSerializer.Deserialize<SavedDoc>(state) ?? throw new InvalidDataException("Not a drawing state");
        // The edits are cleared first, so lists missing from the state end up empty instead of
        // keeping the old ones.
        UserSegs = new();
        Removed = new();
        XLines = new();
        ReadGeometry(saved, true);
        BuildNetwork();
        Restore(saved);
        if (saved.Report is { } report)
            ReportInfo = ReportInfo with { Flanks = report.Flanks ?? new() };
        // Any earlier result no longer matches the restored model.
        WasSolved = false;
    }

    void Restore(SavedDoc? from = null)
    {
        try
        {
            var saved = from ?? Saved0();
            if (saved == null) return;
            // Each saved point is hit-tested against the current network. If two points land in
            // one region, the later entry wins, and points that hit nothing are dropped.
            foreach (var r in saved.Regions)
                if (HitTest(new Vec(r.X, r.Y)) is int i)
                {
                    Material[i] = r.Material;
                    Deleted[i] = r.Deleted;
                }
            if (saved.Boundaries is { Count: > 0 })
            {
                // Outline edge midpoints, searched for the first one within 0.001 of each saved
                // point.
                var mids = BoundaryEdges().ToDictionary(e => e.Key, e => (Net.V[e.A] + Net.V[e.B]) * 0.5);
                foreach (var b in saved.Boundaries)
                {
                    var p = new Vec(b.X, b.Y);
                    long? key = mids.Where(kv => Vec.Dist(kv.Value, p) < 0.001).Select(kv => (long?)kv.Key).FirstOrDefault();
                    // Saved names go through Bc.Canonical before they are stored.
                    if (key is long k) BcOf[k] = Bc.Canonical(b.Bc);
                }
            }
            if (saved.Membranes is { Count: > 0 })
            {
                // Membranes are matched the same way, but against internal edges, and stored under
                // the saved name.
                var mids = InternalEdges().ToDictionary(e => e.Key, e => (Net.V[e.A] + Net.V[e.B]) * 0.5);
                foreach (var mb in saved.Membranes)
                {
                    var p = new Vec(mb.X, mb.Y);
                    long? key = mids.Where(kv => Vec.Dist(kv.Value, p) < 0.001).Select(kv => (long?)kv.Key).FirstOrDefault();
                    if (key is long k) MembraneOf[k] = mb.Bc;
                }
            }
        }
        catch { }
    }

    /// <summary>Edges shared by two live regions.</summary>
    public List<(long Key, int A, int B)> InternalEdges() => EdgesUsed(2);

    /// <summary>Edges of exactly one live region: the outline of the model.</summary>
    public List<(long Key, int A, int B)> BoundaryEdges() => EdgesUsed(1);

    List<(long Key, int A, int B)> EdgesUsed(int times)
    {
        // Counts how many live regions use each outer-loop edge, keeping the vertex order of the
        // first region seen. Holes and deleted regions are not counted.
        var seen = new Dictionary<long, (int A, int B, int N)>();
        for (int r = 0; r < Count; r++)
        {
            if (Deleted[r]) continue;
            var loop = Net.Regions[r].Outer;
            for (int k = 0; k < loop.Count; k++)
            {
                int a = loop[k], b = loop[(k + 1) % loop.Count];
                long key = TriMesh.Key(a, b);
                var e = seen.TryGetValue(key, out var had) ? had : (A: a, B: b, N: 0);
                seen[key] = (e.A, e.B, e.N + 1);
            }
        }
        // times 1 gives the outline, times 2 gives edges shared by two live regions.
        return seen.Where(kv => kv.Value.N == times).Select(kv => (kv.Key, kv.Value.A, kv.Value.B)).ToList();
    }

    /// <summary>The internal edges continuing the given one in both directions,
    /// straightest first, up to a bend of cornerDeg.</summary>
    public List<long> InternalRun(long key, double cornerDeg = 30)
    {
        var edges = InternalEdges();
        // For each vertex, the internal edges that meet there and the vertex at their other end.
        var at = new Dictionary<int, List<(long Key, int Other)>>();
        foreach (var (k, a, b) in edges)
        {
            if (!at.TryGetValue(a, out var la)) at[a] = la = new();
            la.Add((k, b));
            if (!at.TryGetValue(b, out var lb)) at[b] = lb = new();
            lb.Add((k, a));
        }
        var start = edges.FirstOrDefault(e => e.Key == key);
        // A key that is not an internal edge gives an empty run.
        if (start.Key != key) return new List<long>();
        var run = new List<long> { key };
        // The run is extended from both ends of the starting edge, first past B, then past A.
        foreach (var (from0, to0) in new[] { (start.A, start.B), (start.B, start.A) })
        {
            int prev = from0, cur = to0;
            for (int step = 0; step < 100000; step++)
            {
                if (!at.TryGetValue(cur, out var next)) break;
                var dir = Net.V[cur] - Net.V[prev];
                (long Key, int Other)? best = null;
                double bestAngle = cornerDeg;
                foreach (var n in next)
                {
                    // Edges already in the run are skipped, which stops the walk from circling a
                    // closed loop.
                    if (n.Other == prev || run.Contains(n.Key)) continue;
                    var d = Net.V[n.Other] - Net.V[cur];
                    // The turn angle between the incoming and outgoing directions, from 0 to 180
                    // degrees. Going from (1,0) to (1,1) gives 45°, which is more than the default
                    // 30°, so the walk stops there.
                    double angle = Math.Abs(Math.Atan2(Vec.Cross(dir, d), Vec.Dot(dir, d))) * 180 / Math.PI;
                    // The straightest candidate within cornerDeg is chosen; when none is left,
                    // that direction ends.
                    if (angle <= bestAngle)
                    {
                        bestAngle = angle;
                        best = n;
                    }
                }
                if (best is not { } chosen) break;
                run.Add(chosen.Key);
                prev = cur;
                cur = chosen.Other;
            }
        }
        return run;
    }

    public static Bc BcNamed(string name)
    {
        // A name missing from Bc.All gives Bc.Adiabatic0.
        string n = Bc.Canonical(name);
        return Bc.All.FirstOrDefault(b => b.Name == n) ?? Bc.Adiabatic0;
    }

    /// <summary>The boundary edges from one edge to another, walking the outline in
    /// its own direction; a straight run of the target edge when there is no such path.</summary>
    public List<long> BoundaryPath(long fromKey, long toKey)
    {
        var edges = BoundaryEdges();
        if (edges.Count == 0) return new List<long>();
        double area = 0;
        // The sum of cross products over the outline edges is twice the signed area they enclose;
        // its sign gives the winding of the stored edge order.
        foreach (var (_, a, b) in edges) area += Vec.Cross(Net.V[a], Net.V[b]);
        bool ccw = area > 0;
        var next = new Dictionary<int, List<(long Key, int To)>>();
        foreach (var (k, a, b) in edges)
        {
            // Edges are turned, where needed, so the walk follows the outline counterclockwise.
            var (from, to) = ccw ? (a, b) : (b, a);
            if (!next.TryGetValue(from, out var list)) next[from] = list = new();
            list.Add((k, to));
        }
        var start = edges.FirstOrDefault(e => e.Key == fromKey);
        // An unknown start edge gives the straight run of the target edge instead.
        if (start.Key != fromKey) return BoundaryRun(toKey);
        var path = new List<long> { fromKey };
        // The walk starts at the end of the start edge in the walking direction.
        int at = ccw ? start.B : start.A;
        // At most one step more than the number of edges, so the walk cannot loop forever.
        for (int s = 0; s < edges.Count + 1; s++)
        {
            if (!next.TryGetValue(at, out var outs) || outs.Count == 0) break;
            // Where several outline edges leave one vertex, the first one listed is taken.
            var (k, to) = outs[0];
            // Returning to the start edge means the target was never reached, so the straight run
            // of the target is returned instead.
            if (k == fromKey) break;
            path.Add(k);
            if (k == toKey) return path;
            at = to;
        }
        return BoundaryRun(toKey);
    }

    /// <summary>The boundary edges continuing the given one in both directions
    /// until a corner sharper than cornerDeg.</summary>
    public List<long> BoundaryRun(long key, double cornerDeg = 30)
    {
        var edges = BoundaryEdges();
        var at = new Dictionary<int, List<(long Key, int Other)>>();
        foreach (var (k, a, b) in edges)
        {
            if (!at.TryGetValue(a, out var la)) at[a] = la = new();
            la.Add((k, b));
            if (!at.TryGetValue(b, out var lb)) at[b] = lb = new();
            lb.Add((k, a));
        }
        var start = edges.FirstOrDefault(e => e.Key == key);
        if (start.Key != key) return new List<long>();
        var run = new List<long> { key };
        foreach (var (from0, to0) in new[] { (start.A, start.B), (start.B, start.A) })
        {
            int prev = from0, cur = to0;
            long curKey = key;
            for (int step = 0; step < 100000; step++)
            {
                // The run only passes vertices with exactly two outline edges; a vertex where
                // three or more meet ends it.
                if (!at.TryGetValue(cur, out var touching) || touching.Count != 2) break;
                var next = touching.First(x => x.Key != curKey);
                var u = Net.V[cur] - Net.V[prev];
                var v = Net.V[next.Other] - Net.V[cur];
                // It stops at a turn sharper than cornerDeg, or on an edge already in the run, as
                // when a closed outline comes round.
                if (Math.Abs(Math.Atan2(Vec.Cross(u, v), Vec.Dot(u, v))) * 180 / Math.PI > cornerDeg || run.Contains(next.Key)) break;
                run.Add(next.Key);
                prev = cur;
                cur = next.Other;
                curKey = next.Key;
            }
        }
        return run;
    }

    public HeatResult Solve(double fineness = 1, Func<Bc, Bc>? map = null)
    {
        SolveNotes.Clear();
        Cavities.Clear();
        // Deleted regions take no part in the solve.
        var live = Enumerable.Range(0, Count).Where(i => !Deleted[i]).ToList();
        int undefined = live.Count(i => Material[i] == null);
        if (undefined > 0)
            throw new InvalidOperationException($"{undefined} region{(undefined == 1 ? " has" : "s have")} no material yet (Select undefined, then paint).");
        // Regions with holes are rejected, because only outer loops are sent to the engine.
        if (live.Any(i => Net.Regions[i].Holes.Count > 0))
            throw new InvalidOperationException("A region still has a hole: re-import the DXF.");

        // Edges with no condition resolve through BcNamed; adiabatic edges are then left out of
        // the boundary list.
        var edges = BoundaryEdges().Select(e => (e.A, e.B, Cond: BcFor(e.Key))).Where(e => !e.Cond.Adiabatic).ToList();
        // A condition above 10 °C counts as warm and one at or below 10 °C as cold; both sides are
        // needed.
        var warm = edges.Where(e => e.Cond.TempC > 10).ToList();
        var cold = edges.Where(e => e.Cond.TempC <= 10).ToList();
        if (warm.Count == 0 || cold.Count == 0)
            throw new InvalidOperationException("Set at least one interior and one exterior boundary (Boundaries mode) before solving.");
        // Points from the centre of the cold edges to the centre of the warm edges. Warm edges
        // centred at (0,100) and cold at (0,0) give (0,100).
        var flow = Centre(warm) - Centre(cold);
        Flow = flow;

        var input = new HeatInput { V = Net.V, Fineness = fineness };
        CavityEps.Clear();
        // Edge key to the live regions using it, so WallEmissivity can find the region across each
        // cavity wall.
        var owner = new Dictionary<long, List<int>>();
        foreach (int k in live)
        {
            var loop = Net.Regions[k].Outer;
            for (int m = 0; m < loop.Count; m++)
            {
                long key = TriMesh.Key(loop[m], loop[(m + 1) % loop.Count]);
                if (!owner.TryGetValue(key, out var list)) owner[key] = list = new();
                list.Add(k);
            }
        }
        foreach (int p in live)
        {
            // input.Regions and input.Lambda grow together in live order, matching LastRegions.
            input.Regions.Add(Net.Regions[p].Outer);
            var mat = Materials.Find(Material[p]);
            // A positive conductivity is used as it is; anything else is treated as a cavity.
            if (mat.Lambda > 0)
            {
                input.Lambda.Add(mat.Lambda);
            }
            else
            {
                var poly = Net.Regions[p].Outer.Select(v => Net.V[v]).ToList();
                double eps1, eps2;
                // "iso10077" cavities take their wall emissivities from the neighbouring
                // materials; other cavities use the material's own.
                if (mat.Cavity == "iso10077") (eps1, eps2) = WallEmissivity(p);
                else (eps1, eps2) = (mat.Eps1, mat.Eps2);
                if (mat.Cavity == "iso10077") CavityEps[p] = (eps1, eps2);
                // Returns the equivalent conductivity and the cavity's size along and across the
                // flow direction.
                var (lambda, along, across) = AirCavity.Equivalent(poly, flow, eps1, eps2);
                if (mat.Cavity == "phpp")
                {
                    string dir = AirLayerPhpp.Direction(flow, Gravity);
                    // "phpp" cavities replace that conductivity with the value from AirLayerPhpp,
                    // based on the thickness along the flow and a direction from the flow and the
                    // gravity setting, using the material's own emissivities.
                    lambda = AirLayerPhpp.Parts(along, dir, mat.Eps1, mat.Eps2).Item3;
                    SolveNotes.Add($"{mat.Name} (region {p + 1}): {along:0.0} mm thick along the heat flow ({dir}; gravity {GravityText(Gravity)}) → λ {lambda:0.000} W/(m·K)");
                }
                else
                {
                    SolveNotes.Add($"Air cavity (region {p + 1}): {along:0.0} × {across:0.0} mm (along × across the heat flow), walls ε {eps1:0.##} / {eps2:0.##} → λeq {lambda:0.000} W/(m·K)");
                }
                input.Lambda.Add(lambda);
                // Recorded for every cavity region, of either kind.
                Cavities.Add((p, along, across, Net.Regions[p].Area));
            }
        }
        foreach (var (a, b, cond) in edges)
            input.Boundary.Add((a, b, cond, cond.Name));
        // Kept so results can be mapped back to regions and conductivities after the call.
        LastRegions = live;
        LastLambda = input.Lambda.ToList();
        return HeatEngine.Solve(input);

        Bc BcFor(long key)
        {
            // The optional map may swap in a different condition for each edge before it is used.
            var bc = BcNamed(BcOf.GetValueOrDefault(key)!);
            return map?.Invoke(bc) ?? bc;
        }

        Vec Centre(List<(int A, int B, Bc Cond)> es)
        {
            // A plain average of edge midpoints, not weighted by edge length.
            var mids = es.Select(e => (Net.V[e.A] + Net.V[e.B]) * 0.5).ToList();
            return new Vec(mids.Average(q => q.X), mids.Average(q => q.Y));
        }

        // Emissivity of the cavity's walls facing against and along the heat flow,
        // length-weighted from the neighbouring regions' materials.
        (double, double) WallEmissivity(int i)
        {
            var loop = Net.Regions[i].Outer;
            double backSum = 0, backLen = 0, frontSum = 0, frontLen = 0;
            // A zero flow falls back to the x direction.
            var dir = flow.Len > 1e-12 ? flow * (1 / flow.Len) : new Vec(1, 0);
            double twice = 0;
            for (int k = 0; k < loop.Count; k++)
            {
                Vec a = Net.V[loop[k]], b = Net.V[loop[(k + 1) % loop.Count]];
                // Twice the signed area; its sign turns the right-hand normal below outward for
                // either winding.
                twice += a.X * b.Y - b.X * a.Y;
            }
            double sign = twice >= 0 ? 1 : -1;
            for (int n = 0; n < loop.Count; n++)
            {
                var a = Net.V[loop[n]];
                var d = Net.V[loop[(n + 1) % loop.Count]] - a;
                double len = d.Len;
                if (len < 1e-12) continue;
                var normal = new Vec(d.Y, -d.X) * (sign / len);
                var owners = owner.GetValueOrDefault(TriMesh.Key(loop[n], loop[(n + 1) % loop.Count]));
                // The region on the other side of the wall. On the outline there is none, and a
                // neighbour that is not solid also falls back to 0.9.
                int? other = owners?.Where(x => x != i).Select(x => (int?)x).FirstOrDefault();
                var wall = other is int o ? Materials.Find(Material[o]) : null;
                double eps = wall != null && wall.Lambda > 0 ? wall.Eps1 : 0.9;
                double facing = Vec.Dot(normal, dir);
                // Walls within 0.2 of parallel to the flow are ignored. The others are weighted by
                // their length times how squarely they face, so for a rectangle with flow (1,0)
                // only the left and right walls count.
                if (facing < -0.2)
                {
                    backSum += eps * len * -facing;
                    backLen += len * -facing;
                }
                else if (facing > 0.2)
                {
                    frontSum += eps * len * facing;
                    frontLen += len * facing;
                }
            }
            // A side with no counted walls gets 0.9.
            return (backLen > 0 ? backSum / backLen : 0.9, frontLen > 0 ? frontSum / frontLen : 0.9);
        }
    }

    /// <summary>Write the simplified regions, without deleted ones, as an R12 DXF for THERM.</summary>
    public int ExportTherm(string path, double tolerance = 0.3)
    {
        // Simplified with tolerance and the fixed limits given here, before writing.
        var simple = Network.Simplify(Net, tolerance, 0.02, 15);
        var kept = new NetworkResult { V = simple.V, E = simple.E };
        // A bare document over the simplified network, used only for InsidePoint.
        var probe = new DrawingDoc { Net = simple, Material = new string[simple.Regions.Count], Deleted = new bool[simple.Regions.Count] };
        // Each simplified region is hit-tested against the current network; regions landing in a
        // deleted region are dropped, and those hitting nothing are kept.
        kept.Regions = simple.Regions.Where((_, k) => HitTest(probe.InsidePoint(k)) is not int hit || !Deleted[hit]).ToList();
        DxfWriter.WriteRegionsR12(path, kept, true);
        // Returns how many regions were written.
        return kept.Regions.Count;
    }

    /// <summary>
    /// What ComputeHints found for a region: the covering hatch layer, the dominant edge layer and
    /// part, and whether it touches the outline.
    /// </summary>
    public sealed record Hint(string? HatchLayer, string? EdgeLayer, string? Part, bool Outside);

    /// <summary>
    /// A region assignment saved by position rather than by index, which changes between builds.
    /// </summary>
    sealed record Saved(double X, double Y, string? Material, bool Deleted);

    /// <summary>
    /// Also used for membranes, where Bc holds the membrane name.
    /// </summary>
    sealed record SavedBc(double X, double Y, string Bc);

    /// <summary>
    /// P holds x1, y1, x2, y2 and the bulge; L is the layer and Pt the part.
    /// </summary>
    sealed record SavedSeg(double[] P, string L, string Pt);

    public sealed record SavedReport(string Title, string Project, List<ThermReport.Core.Report.FlankElement> Flanks);

    /// <summary>
    /// The JSON shape of a saved document. Optional members default to null or false, so text that
    /// lacks them still deserializes.
    /// </summary>
    sealed record SavedDoc(string Dxf, double Overlap, List<Saved> Regions,
        List<SavedBc>? Boundaries = null, List<double[]>? Lines = null, List<string>? Removed = null,
        List<double[]>? XLines = null, SavedReport? Report = null, Moisture.MoistureSettings? Moisture = null,
        List<SavedSeg>? Imported = null, List<JMaterial>? Materials = null, List<Bc>? Bcs = null,
        bool Solved = false, GroundSetup? Ground = null,
        List<SavedBc>? Membranes = null, string? MoistResult = null,
        string? SurfaceResult = null, string? QuickResult = null, string? OneDResult = null,
        string? Gravity = null, PdfUnderlay? Underlay = null);
}
