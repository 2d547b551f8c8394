/*
 * Writes one drawn, solved pattern as a THERM model file and reports what went in and what was
 * left out. Write solves the drawing if it has no results yet and refuses any painted region that
 * still has a hole. It then numbers the painted regions as polygons and builds one material list
 * and one boundary-condition list. Next it finds the region that owns each boundary edge so that
 * edge can be written as a BC polygon on that region's side. The XML is assembled in a
 * StringBuilder and saved in a single write, and the counts and caveat notes are returned as a
 * Written record.
 */
using System.Globalization;
using System.Text;
using ThermReport.Core.Drawing;
using ThermReport.Core.Engine;

namespace ThermReport.Core.Thm;

/// <summary>
/// THERM 7.8 model file (.thmx) from one drawn pattern: a polygon per painted region and a
/// boundary-condition polygon over every region edge that carries a boundary.
/// The lambdas the solve used are stored in the file so THERM 7 computes with the same material
/// properties.
/// </summary>
public static class ThmxWriter
{
    public const string CavityMaterial = "Frame Cavity - CEN Simplified"; // THERM's own material for the unventilated cavity model
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <param name="title">the drawing's name</param>
    public static Written Write(DrawingDoc doc, string path, string title = "")
    {
        // lambdas come from solving the drawing, which is solved first if it hasn't been
        if (doc.LastRegions.Count == 0) doc.Solve();
        var lambdaOf = new Dictionary<int, double>();
        // LastRegions and LastLambda are parallel lists, so index i pairs a region with the lambda
        // the solve gave it.
        for (int i = 0; i < doc.LastRegions.Count; i++) lambdaOf[doc.LastRegions[i]] = doc.LastLambda[i];
        // only regions that are not deleted and have a material are written; unpainted regions are
        // dropped here.
        var sized = Enumerable.Range(0, doc.Count).Where(i => !doc.Deleted[i] && doc.Material[i] != null).ToList();
        // -1 is the "none" default because 0 is a valid region index.
        int holed = sized.FirstOrDefault(i => doc.Net.Regions[i].Holes.Count > 0, -1);
        if (holed >= 0)
        {
            var at = doc.InsidePoint(holed);
            throw new InvalidOperationException(
                $"the {doc.Material[holed]} region near ({at.X:0}, {at.Y:0}) mm surrounds another part and couldn't be cut open " +
                "automatically (THERM can't take a region with a hole): draw a line from the inner part to the region's outline and try again");
        }
        var notes = new List<string>();
        // compares painted regions against all non-deleted ones, e.g. 5 regions with 1 deleted and
        // 3 painted gives 3 < 4, so the note is added.
        if (sized.Count < doc.Count - doc.Deleted.Count(d => d)) notes.Add($"{doc.Undefined} undefined region(s) left out: paint them first");
        int nextId = 1;
        // polygon ids run from 1 in the order of sized; nextId ends one past the last id (3
        // regions give ids 1..3 and nextId 4), and the BC polygons continue from there so no two
        // ids collide.
        var polyOf = sized.ToDictionary(i => i, _ => nextId++);
        // a cavity takes part as THERM's frame cavity material (CavityModel 1);
        // each cavity gets its own material, named after its region's polygon
        var mats = new List<(string name, string xml)>();
        var matOf = new Dictionary<int, string>();
        int cavities = 0;
        foreach (int i in sized)
        {
            string name;
            var m = Materials.Find(doc.Material[i]);
            if (m.Cavity == "iso10077")
            {
                cavities++;
                // the polygon id in the name gives every cavity its own material entry, even when
                // two cavities have the same emissivities.
                name = $"{CavityMaterial}_Cavity_{polyOf[i]}";
                // Index is mats.Count + 1 taken before the Add, so material indexes run 1, 2, 3…
                // in insertion order.
                mats.Add((name, $"<Material Name=\"{X(name)}\" Index=\"{mats.Count + 1}\" Type=\"1\" Conductivity=\"0.024000\" Tir=\"1.000000\" Absorptivity=\"0.500000\" " +
                                 $"EmissivityFront=\"{F(m.Eps1)}\" EmissivityBack=\"{F(m.Eps2)}\" RGBColor=\"0xB3FFB3\" CavityModel=\"1\" />"));
                // the Contains check keeps this note from repeating once per ventilated cavity.
                if (m.Name == Materials.VentilatedCavity && !notes.Contains("ventilated cavities written as unventilated frame cavities (THERM's CEN simplified model)"))
                    notes.Add("ventilated cavities written as unventilated frame cavities (THERM's CEN simplified model)");
            }
            else if (m.Lambda <= 0)
            {
                // a material without a fixed lambda takes the solved one, or 0.025 if the solve
                // has none for this region. Four decimals go into the name, so regions whose
                // solved lambdas differ become separate materials, while equal rounded values
                // share one.
                double lambda = lambdaOf.TryGetValue(i, out double l) ? l : 0.025;
                name = m.Name + " " + lambda.ToString("0.0000", Inv);
                // materials are deduplicated by name, so the first region to use a name fixes its
                // properties.
                if (!mats.Any(x => x.name == name)) mats.Add((name, SolidXml(name, mats.Count + 1, lambda, m.Eps1, m.Eps2, m.Colour)));
            }
            else
            {
                name = m.Name;
                if (!mats.Any(x => x.name == name)) mats.Add((name, SolidXml(name, mats.Count + 1, m.Lambda, m.Eps1, m.Eps2, m.Colour)));
            }
            matOf[i] = name;
        }
        // which region each boundary edge belongs to, so the bc polygon carries THERM's material side
        var edgeOwner = new Dictionary<long, int>();
        foreach (int i in sized)
        {
            var r = doc.Net.Regions[i].Outer;
            // if two regions yield the same edge key, the later region in sized becomes the owner.
            for (int k = 0; k < r.Count; k++) edgeOwner[TriMesh.Key(r[k], r[(k + 1) % r.Count])] = i;
        }
        // Item1 is the edge key, and Item2 and Item3 are its vertex indices; edges whose owner was
        // not written are skipped.
        var edges = doc.BoundaryEdges().Where(e => edgeOwner.ContainsKey(e.Item1)).ToList();
        // the adiabatic condition is always listed first, whether or not an edge uses it.
        var bcs = new List<Bc> { Bc.Adiabatic0 };
        foreach (var e in edges)
        {
            var b = DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(e.Item1));
            if (!bcs.Any(x => x.Name == b.Name)) bcs.Add(b);
        }
        var sb = new StringBuilder();
        // every line ends in CRLF.
        void L(string s) => sb.Append(s).Append("\r\n");
        L("<?xml version=\"1.0\"?>");
        L("<THERM-XML xmlns=\"http://windows.lbl.gov\">");
        L("<ThermVersion>Version 7.8.74.0</ThermVersion>");
        L("<FileVersion>1</FileVersion>");
        L($"<SaveDate>{DateTime.Now:yyyy-MM-ddTHH:mm:ss}</SaveDate>");
        L("");
        L("<Title>" + X(title) + "</Title>");
        L("<CreatedBy>LANVITOR Junction</CreatedBy>");
        L("<Company></Company>");
        L("<Client></Client>");
        // only gravity "into" maps to Jamb; everything else becomes Sill, and the caveat note for
        // up, left and right is added after writing.
        L("<CrossSectionType>" + (doc.Gravity == "into" ? "Jamb" : "Sill") + "</CrossSectionType>");
        L("<Notes>Written by LANVITOR Junction</Notes>");
        L("<Units>SI</Units>");
        L("<MeshControl MeshLevel=\"8\" ErrorCheckFlag=\"1\" ErrorLimit=\"10.000000\" MaxIterations=\"5\" CMAflag=\"0\" />");
        L("<Materials>");
        foreach (var m in mats) L("\t" + m.xml);
        L("</Materials>");
        L("<BoundaryConditions>");
        foreach (var bc in bcs)
        {
            bool adia = bc.Adiabatic;
            // an adiabatic condition gets zero H and temperature and flux flag 1 instead of
            // convection; the colour is red above 10 °C and cyan otherwise.
            L($"\t<BoundaryCondition Name=\"{X(bc.Name)}\" Type=\"0\" H=\"{F(adia ? 0 : bc.H)}\" HeatFLux=\"0.000000\" Temperature=\"{F(adia ? 0 : bc.TempC)}\" RGBColor=\"{(adia ? "0x000000" : bc.TempC > 10 ? "0xFF0000" : "0x00FFFF")}\" ");
            L($"\t\tTr=\"{F(adia ? 0 : bc.TempC)}\" Hr=\"0.000000\" Ei=\"1.000000\" Viewfactor=\"1.000000\" RadiationModel=\"0\"");
            L($"\t\tConvectionFlag=\"{(adia ? 0 : 1)}\" FluxFlag=\"{(adia ? 1 : 0)}\" RadiationFlag=\"0\" ConstantTemperatureFlag=\"0\" EmisModifier=\"1.000000\" />");
        }
        L("</BoundaryConditions>");
        L("<Polygons>");
        foreach (int i in sized)
        {
            var r = doc.Net.Regions[i].Outer;
            L($"\t<Polygon ID=\"{polyOf[i]}\" Material=\"{X(matOf[i])}\" NSides=\"{r.Count}\" Type=\"1\" units=\"mm\">");
            for (int k = 0; k < r.Count; k++)
            {
                var v = doc.Net.V[r[k]];
                L($"\t\t<Point index=\"{k}\" x=\"{F(v.X)}\" y=\"{F(v.Y)}\" />");
            }
            L("\t</Polygon>");
        }
        L("</Polygons>");
        L("<Boundaries>");
        // BC polygon ids carry on from the last polygon id.
        int pid = nextId;
        foreach (var e in edges)
        {
            var bc = DrawingDoc.BcNamed(doc.BcOf.GetValueOrDefault(e.Item1));
            int owner = edgeOwner[e.Item1];
            // the same 10 °C split labels a boundary Internal or External; adiabatic edges get an
            // empty tag.
            string tag = bc.Adiabatic ? "" : bc.TempC > 10 ? "Internal" : "External";
            var mat = Materials.Find(doc.Material[owner]);
            // cavity edges name the shared cavity material rather than the per-polygon material
            // the region was given.
            string name = mat.Cavity == "iso10077" ? CavityMaterial : matOf[owner];
            var r = doc.Net.Regions[owner].Outer;
            // the two points are ordered to follow the owning region's winding. If Item2 is
            // followed by Item3 in Outer they stay as they are; otherwise, including when Item2 is
            // not found, they are swapped.
            int at = r.IndexOf(e.Item2);
            int from, to;
            if (at >= 0 && r[(at + 1) % r.Count] == e.Item3) (from, to) = (e.Item2, e.Item3);
            else (from, to) = (e.Item3, e.Item2); // the region winds the other way
            L($"\t<BCPolygon ID=\"{pid++}\" BC=\"{X(bc.Name)}\" units=\"mm\" MaterialName=\"{X(name)}\" PolygonID=\"{polyOf[owner]}\" EnclosureID=\"0\" UFactorTag=\"{tag}\" Emissivity=\"{F(mat.Eps1)}\" MaterialSide=\"Front\" IlluminatedSurface=\"FALSE\">");
            L($"\t\t<Point index=\"0\" x=\"{F(doc.Net.V[from].X)}\" y=\"{F(doc.Net.V[from].Y)}\" />");
            L($"\t\t<Point index=\"1\" x=\"{F(doc.Net.V[to].X)}\" y=\"{F(doc.Net.V[to].Y)}\" />");
            L("\t</BCPolygon>");
        }
        L("</Boundaries>");
        L("</THERM-XML>");
        // UTF-8 without a byte-order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        if (doc.Gravity is "up" or "left" or "right")
            notes.Add("gravity '" + DrawingDoc.GravityText(doc.Gravity) + "' has no THERM cross-section type: written as a vertical section (Sill)");
        return new Written(sized.Count, cavities, edges.Count, notes);
    }

    /// <summary>monochrome solid material with its lambda property and all eight property rows THERM writes</summary>
    static string SolidXml(string name, int index, double lambda, double e1, double e2, string colour)
    {
        var sb = new StringBuilder();
        // a colour such as "#a0b0c0" becomes "0xA0B0C0".
        sb.Append($"<Material Name=\"{X(name)}\" Index=\"{index}\" Type=\"0\" Conductivity=\"{F(lambda)}\" Tir=\"0.000000\" EmissivityFront=\"{F(e1)}\" EmissivityBack=\"{F(e2)}\" RGBColor=\"0x{colour.TrimStart('#').ToUpperInvariant()}\">");
        // 2 sides × 2 ranges × 2 specularities give the eight rows, each with zero transmittance
        // and reflectance.
        foreach (string side in new[] { "Front", "Back" })
            foreach (string range in new[] { "Visible", "Solar" })
                foreach (string spec in new[] { "Direct", "Diffuse" })
                    sb.Append($"\r\n\t\t<Property Side=\"{side}\" Range=\"{range}\" Specularity=\"{spec}\" T=\"0.000000\" R=\"0.000000\"/>");
        sb.Append("\r\n\t</Material>");
        return sb.ToString();
    }

    /// <summary>
    /// fixed six decimals in invariant culture, e.g. 0.5 gives "0.500000" whatever the machine's
    /// locale.
    /// </summary>
    static string F(double v) => v.ToString("0.000000", Inv);

    static string X(string s) => SecurityElement(s);

    static string SecurityElement(string s) =>
        s.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <param name="Polygons">regions written</param>
    /// <param name="Cavities">cavities written as THERM's frame cavity material</param>
    /// <param name="Edges">region edges that carry a boundary</param>
    /// <param name="Notes">honest caveats</param>
    public sealed record Written(int Polygons, int Cavities, int Edges, List<string> Notes);
}
