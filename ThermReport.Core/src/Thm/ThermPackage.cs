using System.Globalization; using System.Diagnostics; using System.IO; using System.IO.Compression;
using System.Text; using System.Text.Json; using System.Xml.Linq;
using ThermReport.Core.Drawing; using ThermReport.Core.Engine; using ThermReport.Core.Project;

namespace ThermReport.Core.Thm;

/// <summary>The envelope a customer's THERM drawings are sent in, and what comes back.
/// One processor runs the software, so the email address is fixed. Drawings can also be
/// solved locally with THERM (<see cref="SolveProjectAsync"/>); every working file is deleted
/// once the results are in.</summary>
public static class ThermPackage
{
    public const string ProcessorEmail = "processor@thermpackage.example";

    public const string PrivacyNote = "Your package is solved in THERM 7.8 and sent straight back. Nothing is kept: the files are deleted once the reply is sent.";

    public sealed class Manifest
    {
        public string Format { get; set; } = "LANVITOR Junction THERM package 1";
        public string Created { get; set; } = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        public string From { get; set; } = ""; // name and firm, so the processor knows who it's for
        public string Status { get; set; } = "to process"; // then "solved" or "partly solved"
        public string Processed { get; set; }
        public List<Item> Details { get; set; } = new();
    }

    public sealed class Item
    {
        public string Id { get; set; } = "";     // filenames inside: {Id}.thmx, {Id}.result.json
        public string Name { get; set; } = "";
        public string Result { get; set; }       // after processing: "solved", or why it wasn't solved
        public List<string> Notes { get; set; } = new(); // from writing the .thmx
    }

    /// <summary>Pack a set of drawings (converted to .thmx) into a zip with its manifest.
    /// The junction json is kept inside too, so processing can measure our own solution.</summary>
    public static Manifest Create(string zipPath, IReadOnlyList<(string Name, DrawingDoc Doc)> details, string from = "")
    {
        var man = new Manifest { From = from };
        // Create mode can't open an existing file, so any earlier package at this path is
        // replaced.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        int n = 1;
        foreach (var (name, doc) in details)
        {
            // Ids are numbered in input order, and a drawing that fails still uses up its number.
            string id = $"d{n++}";
            string tmpx = Path.Combine(Path.GetTempPath(), $"junction-{Guid.NewGuid():N}.thmx");
            try
            {
                var w = ThmxWriter.Write(doc, tmpx, name);
                zip.CreateEntryFromFile(tmpx, id + ".thmx");
                using (var s = new StreamWriter(zip.CreateEntry(id + ".junction.json").Open())) s.Write(doc.ToText());
                man.Details.Add(new Item { Id = id, Name = name, Notes = w.Notes });
            }
            catch (InvalidOperationException e)
            {
                // Setting Result here is what makes ProcessAsync skip this detail.
                man.Details.Add(new Item { Id = id, Name = name, Result = "not sent: " + e.Message });
            }
            finally { try { File.Delete(tmpx); } catch { } }
        }
        // The manifest is written last so it lists every detail, including failed ones.
        using (var s = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
            s.Write(JsonSerializer.Serialize(man, new JsonSerializerOptions { WriteIndented = true }));
        return man;
    }

    /// <summary>Solve each of the report's drawings with THERM, one after another. Keeps the solved
    /// .thm (gzip base64) on the drawing, compares THERM's results with our own solver
    /// (<see cref="Compare"/>) and returns one comparison line per drawing.
    /// Throws OperationCanceledException if cancelled.</summary>
    public static async Task<List<string>> SolveProjectAsync(ReportProject p, Action<string> progress = null,
                                                             CancellationToken cancel = default)
    {
        // Detail drawings are named from the heading (or TbKey when the heading is empty), the
        // drawing name and the side, skipping empty parts. For example: "Sill — Section A — left".
        var all = p.Drawings.Select(dr => (name: dr.Name, dr))
            .Concat(p.Details.SelectMany(d => d.Drawings.Select(dr => (name: string.Join(" — ",
                new[] { d.Detail.Heading.Length > 0 ? d.Detail.Heading : d.TbKey, dr.Name, dr.Side ?? "" }
                    .Where(s => s.Length > 0)), dr)))).ToList();
        var lines = new List<string>();
        string work = Path.Combine(Path.GetTempPath(), "junction-therm-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            int n = 0;
            foreach (var (Name, dr) in all)
            {
                // Cancellation is checked between drawings, and the catch below lets it through.
                // It reaches the finally, which removes the work folder.
                cancel.ThrowIfCancellationRequested();
                n++;
                progress?.Invoke($"THERM {n} of {all.Count}: {Name}…");
                DrawingDoc doc = DrawingDoc.FromText(dr.Text, _ => { });
                // Empty drawings and drawings with unassigned materials get a line but are never
                // written or solved.
                if (doc.Count == 0) { lines.Add($"{Name}: nothing drawn"); continue; }
                if (doc.Undefined > 0) { lines.Add($"{Name}: not sent, {doc.Undefined} region(s) have no material yet"); continue; }
                // Names use the running count, so they stay unique within this run's own folder.
                string tmpx = Path.Combine(work, $"d{n}.thmx"), tmp = Path.Combine(work, $"d{n}.thm"), junction = Path.Combine(work, $"d{n}.junction.json");
                try
                {
                    ThmxWriter.Write(doc, tmpx, Name);
                    File.WriteAllText(junction, doc.ToText());
                    await ThermRunner.SolveAsync(tmpx, tmp, TimeSpan.FromMinutes(5), cancel);
                    var thm = ThmReader.Read(tmp);
                    var cmp = Compare(Name, thm, junction, tmp);
                    dr.Therm = cmp;
                    dr.ThermSolvedAt = DateTime.Now;
                    // Keeping the text lets a caller tell whether the drawing has changed since
                    // this solve.
                    dr.ThermOfText = dr.Text; // the drawing text the solve ran from
                    using (var ms = new MemoryStream())
                    {
                        // leaveOpen keeps ms usable after the gzip stream is disposed. Disposing
                        // it first writes the gzip trailer, so ToArray below returns a complete
                        // stream.
                        using (var gz = new GZipStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
                        using (var fs = File.OpenRead(tmp)) fs.CopyTo(gz);
                        dr.ThermThm = Convert.ToBase64String(ms.ToArray());
                    }
                    lines.Add(Summary(cmp));
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    lines.Add($"{Name}: THERM couldn't solve it: {e.Message}");
                }
            }
            return lines;
        }
        finally { try { Directory.Delete(work, true); } catch { } }
    }

    /// <summary>Extract a detail's stored solved .thm (gzip base64) to thmPath; false if it has none.</summary>
    public static bool ExtractThm(DetailDrawing dr, string thmPath)
    {
        // A drawing that was never solved has no stored .thm.
        if (dr.ThermThm == null) return false;
        using var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(dr.ThermThm)), CompressionMode.Decompress);
        using var fs = File.Create(thmPath);
        gz.CopyTo(fs);
        return true;
    }

    /// <summary>Take a client's package zip, solve every drawing in it with THERM, write results
    /// into the output zip, and patch the manifest. Calls progress with a line per drawing.
    /// Throws if THERM can't be run at all.</summary>
    public static async Task<Manifest> ProcessAsync(string inZip, string outZip, Action<string> progress = null, bool deleteInput = false,
                                                    CancellationToken cancel = default)
    {
        string work = Path.Combine(Path.GetTempPath(), "junction-package-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            ZipFile.ExtractToDirectory(inZip, work);
            // A missing manifest.json makes ReadAllText throw before this check.
            var man = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(work, "manifest.json"))) ?? throw new InvalidDataException("no manifest in the package");
            // Only details with no Result are solved. Those that Create marked "not sent" are
            // skipped, and they keep the status at "partly solved".
            foreach (var d in man.Details.Where(d => d.Result == null))
            {
                cancel.ThrowIfCancellationRequested();
                progress?.Invoke("THERM: " + d.Name + "…");
                try
                {
                    string thmx = InFolder(work, d.Id + ".thmx"), out_ = InFolder(work, d.Id + ".thm");
                    await ThermRunner.SolveAsync(thmx, out_, TimeSpan.FromMinutes(5), cancel);
                    var thm = ThmReader.Read(out_);
                    var res = Compare(d.Name, thm, InFolder(work, d.Id + ".junction.json"), out_);
                    File.WriteAllText(InFolder(work, d.Id + ".result.json"), JsonSerializer.Serialize(res, new JsonSerializerOptions { WriteIndented = true }));
                    d.Result = "solved";
                    progress?.Invoke("THERM: " + d.Name + " solved");
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    d.Result = "THERM couldn't solve it: " + e.Message;
                    progress?.Invoke("THERM: " + d.Name + " failed: " + e.Message);
                }
            }
            // With an empty Details list, All is true and the status becomes "solved".
            man.Status = man.Details.All(d => d.Result == "solved") ? "solved" : "partly solved";
            man.Processed = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            File.WriteAllText(Path.Combine(work, "manifest.json"), JsonSerializer.Serialize(man, new JsonSerializerOptions { WriteIndented = true }));
            if (File.Exists(outZip)) File.Delete(outZip);
            // Pack the output before the input is deleted: if packing throws, the customer keeps their input.
            ZipFile.CreateFromDirectory(work, outZip);
            // This runs only after the output zip exists, so a failure anywhere earlier leaves the
            // input in place.
            if (deleteInput) File.Delete(inZip);
            return man;
        }
        finally { try { Directory.Delete(work, true); } catch { } }
    }

    private static string InFolder(string folder, string name)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, name));
        // The root ends in a separator so that a sibling folder whose name merely starts with the
        // work folder's name fails the check. Manifest ids come from the package, so an id like
        // "../x" resolves outside the folder and is refused here.
        if (!full.StartsWith(root, StringComparison.Ordinal))
            throw new InvalidDataException($"\"{name}\" isn't a file name inside the package");
        return full;
    }

    /// <summary>What the customer receives back: THERM's results beside our own solver's.</summary>
    /// <param name="ThermInteriorFlow">THERM's heat flow across the interior boundary, W/m.</param>
    /// <param name="ThermExteriorFlow">THERM's heat flow across the exterior boundary, W/m.</param>
    /// <param name="ThermMinInteriorT">Min surface temperature on the interior boundary, °C.</param>
    /// <param name="ThermUByTag">U-factor tag → THERM's total U-value, W/m²K.</param>
    /// <param name="ThermCavityLambda">Frame cavity name → THERM's conductivity, W/mK, read from the solved .thmx when it exists.</param>
    public sealed record DetailResult(string Name, double ThermInteriorFlow, double ThermExteriorFlow, double ThermMinInteriorT,
        Dictionary<string, double> ThermUByTag, Dictionary<string, double> ThermCavityLambda,
        double JunctionInteriorFlow, double JunctionMinInteriorT)
    { }

    private static DetailResult Compare(string name, ThmModel th, string junctionJson, string thmPath)
    {
        // Absolute values are summed, so the direction of flow doesn't matter. Several "Internal"
        // entries add up, for example 4.1 and 1.9 giving 6.0 W/m.
        double inFlow = th.UFactors.Where(u => u.Tag == "Internal").Sum(u => Math.Abs(u.HeatFlow));
        double exFlow = th.UFactors.Where(u => u.Tag == "External").Sum(u => Math.Abs(u.HeatFlow));
        // NaN marks a solve with no "Internal" surface temperature; it prints as "NaN" in Summary.
        double minIn = th.MinSurfaceTemp.TryGetValue("Internal", out var mi) ? mi : double.NaN;
        // When a tag appears more than once, the first entry's U-value is kept.
        var utag = th.UFactors.Where(u => u.Tag != null).GroupBy(x => x.Tag).ToDictionary(g => g.Key, g => g.First().UTotal.Value);
        // Conductivity per frame cavity, keyed by the cavity's name (or its position when unnamed).
        var lam = new Dictionary<string, double>();
        // For "d3.thm" this is "d3.solved.thmx" in the same folder. Without that file, the cavity
        // map stays empty.
        string solvedThmx = Path.ChangeExtension(thmPath, ".solved.thmx");
        if (File.Exists(solvedThmx))
            foreach (var e in System.Xml.Linq.XDocument.Load(solvedThmx).Descendants().Where(e => e.Name.LocalName == "FrameCavity"))
                if (double.TryParse((string)e.Attribute("Conductivity"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double cond))
                    lam[(string)e.Attribute("Name") ?? $"cavity {lam.Count + 1}"] = cond;
        var sol = DrawingDoc.FromText(File.ReadAllText(junctionJson), _ => { }).Solve();
        // Our interior flow is the sum over non-adiabatic boundaries warmer than 10 °C. It is
        // compared with THERM's flow over boundaries tagged "Internal".
        double jFlow = sol.FlowByBc.Where(kv => DrawingDoc.BcNamed(kv.Key) is var bc && bc != null && !bc.Adiabatic && bc.TempC > 10)
            .Sum(kv => Math.Abs(kv.Value));
        // Minimum interior-surface temperature from our own solution.
        double jMinT = sol.MinInteriorT;
        return new DetailResult(name, inFlow, exFlow, minIn, utag, lam, jFlow, jMinT);
    }

    /// <summary>Read a returned package: its manifest and the result of each detail marked solved
    /// that has a result file.</summary>
    public static (Manifest manifest, List<DetailResult> results) ReadResults(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // A missing entry throws, so a package without manifest.json can't be read.
        Stream Entry(string name) => zip.GetEntry(name)?.Open() ?? throw new InvalidDataException(name + " isn't in the package");
        T Json<T>(string name) { using var s = Entry(name); return JsonSerializer.Deserialize<T>(s)!; }
        var man = Json<Manifest>("manifest.json");
        // Details marked solved but lacking a result file are left out rather than failing the
        // read.
        var results = man.Details.Where(d => d.Result == "solved" && zip.GetEntry(d.Id + ".result.json") != null)
            .Select(d => Json<DetailResult>(d.Id + ".result.json")).ToList();
        return (man, results);
    }

    public static string Summary(DetailResult r) =>
        $"{r.Name}: interior heat flow THERM {r.ThermInteriorFlow:0.0000} W/m, Junction solver {r.JunctionInteriorFlow:0.0000} W/m " +
        $"({(r.JunctionInteriorFlow / r.ThermInteriorFlow - 1) * 100:+0.00;-0.00;+0.00} %); " +
        $"lowest interior surface THERM {r.ThermMinInteriorT:0.00} °C, Junction solver {r.JunctionMinInteriorT:0.00} °C " +
        $"({r.JunctionMinInteriorT - r.ThermMinInteriorT:+0.00;-0.00;+0.00} K)";

    /// <summary>The mail link: please-solve-this, with the privacy words bundled.</summary>
    /// <param name="zipName">Suggested filename shown in the mail; the attachment is the zip, wherever it is.</param>
    public static string MailtoUrl(string zipName)
    {
        string subject = "THERM package: " + zipName;
        string body = $"Please solve the attached THERM package ({zipName}) and send it back.\n\n{PrivacyNote}\n\n(Attach the file {zipName} from the Finder window that just opened.)";
        // EscapeDataString also encodes the newlines in the body, as %0A, so they survive in the
        // link.
        return $"mailto:{ProcessorEmail}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
    }
}
