using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ThermReport.Core.Calc;
using ThermReport.Core.Moisture;
using ThermReport.Core.Phpp;
using ThermReport.Core.Report;
using ThermReport.Core.Thm;

namespace ThermReport.Core.Project;

/// <summary>
/// One LANVITOR Junction study. <c>.junct</c> is exactly this object, written with
/// JsonSerializer and reloaded with JsonSerializer.Deserialize.
///
/// There is deliberately no version field and no migration step. A file that
/// no longer deserialises is reported as not being a project.
/// </summary>
public sealed class ReportProject
{
    /// <summary>The extension.</summary>
    public const string Extension = ".junct";
    /// <summary>
    /// Indented output keeps a saved study readable and its changes easy to compare line by line.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>A folder the user fills with their own files, rather than an
    /// export the tool wrote. Loose files sit straight in a chosen folder and
    /// pair up by name alone. A leading <c>@</c> marks that group without an
    /// extra field to carry.</summary>
    public const string LooseMark = "@";

    /// <summary>A study built from the user's own data rather than from a PHPP file.</summary>
    public OwnSetup? Own { get; set; }

    /// <summary>Where this study is saved: beside its PHPP, or wherever an own-data study was put.</summary>
    [JsonIgnore]
    public string FileOnDisk => Own == null ? PathFor(PhppFile) : FilePath;

    /// <summary>The folder the study file sits in.</summary>
    [JsonIgnore]
    public string Folder => Path.GetDirectoryName(Path.GetFullPath(FileOnDisk)) ?? ".";

    public string PhppFile { get; set; } = "";

    /// <summary>The <c>.junct</c> file itself, wherever the user saved it.</summary>
    [JsonIgnore]
    public string FilePath { get; set; } = "";

    public string ThermRoot { get; set; } = "";
    public string Author { get; set; } = "";
    public string? Organisation { get; set; }
    public List<DetailSetup> Details { get; set; } = [];

    /// <summary>Drawings not yet placed on a detail.</summary>
    public List<DetailDrawing> Drawings { get; set; } = [];

    public MoistureSettings Moisture { get; set; } = new();

    /// <summary>Which calculation supplies the ψ and fRsi for each jamb, head and
    /// sill, when the designer chose one by hand. Keyed by frame id, then side.
    /// An empty key means none; no entry means the frame's own calculation.</summary>
    public Dictionary<string, Dictionary<string, string>> FrameSources { get; set; } = [];

    /// <summary>Each frame side, its Components column and its label.</summary>
    public static readonly (string Side, string Cell, string Full)[] FrameSides =
    [
        ("Jambs", "JZ", "sides"),
        ("Head", "KA", "top"),
        ("Sill", "KB", "bottom"),
    ];

    /// <summary>THERM writes .THM, other tools .thm: names match in any case.</summary>
    static readonly EnumerationOptions ThmAll = new() { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = true },
        ThmTop = new() { MatchCasing = MatchCasing.CaseInsensitive };

    static readonly string[] Stop =
        ["the", "and", "with", "to", "mm", "of", "thm", "calc", "2d", "b"];

    /// <summary>Words in a file name that mark each side.</summary>
    static readonly (string Side, string[] Words)[] SideWords =
    [
        ("Sill", ["sill", "bottom"]),
        ("Head", ["top", "head"]),
        ("Jambs", ["-lr", "_lr", "left-right", "jamb"]),
    ];

    /// <summary>Which assembly fits each place a detail can be.</summary>
    static readonly Dictionary<string, string> AssemblyWords = new()
    {
        ["wall"] = "wall|blockwork|brick|masonry|stud|sip|clt|frame",
        ["ceiling"] = "roof|ceiling|soffit",
        ["floor"] = "floor|slab",
    };

    /// <summary>The PHPP-shaped project an own-data study stands for.</summary>
    public Phpp.PhppProject OwnPhpp() => Own!.ToPhpp(FilePath, UserPrefs.Load().OneD);

    /// <summary>
    /// Saves at once, so the new own-data study exists on disk as soon as it is created.
    /// </summary>
    public static ReportProject CreateOwn(string path, OwnSetup own)
    {
        var prefs = UserPrefs.Load();
        var p = new ReportProject { Own = own, FilePath = path, Author = prefs.Author, Organisation = prefs.Organisation };
        p.Save();
        return p;
    }

    public static ReportProject? OpenOwn(string path)
    {
        var p = Read(path);
        // A readable project built from a PHPP file has no Own and is refused here, so it is never
        // opened as an own-data study.
        if (p.Own is null) return null;     // not an own-data study
        // FilePath is not serialised, so it has to be set again after every read.
        p.FilePath = path;
        return p;
    }

    public DetailSetup SetupFor(TbGroup tb, Phpp.PhppProject p, IReadOnlyList<string> folders)
    {
        // The first setup with the group's key wins, so a row group keeps its existing setup and
        // is never given a second one.
        var existing = Details.FirstOrDefault(d => d.TbKey == tb.Key);
        if (existing is not null) return existing;
        var setup = NewSetup(tb, p, folders, Author, Organisation);
        Details.Add(setup);
        return setup;
    }

    /// <summary>Take a drawing off whatever owns it now, and onto the detail it
    /// was dropped on.</summary>
    public DetailSetup MatchDrawing(DetailDrawing dr, TbGroup tb, Phpp.PhppProject p,
        IReadOnlyList<string> folders)
    {
        // A drawing sits in only one place, so it is taken out of the loose list and every detail
        // before it is added.
        Drawings.Remove(dr);
        foreach (var s in Details) s.Drawings.Remove(dr);
        var setup = SetupFor(tb, p, folders);
        // A frame placement's drawing defaults to the sill.
        if (tb.Key.StartsWith("frame:")) dr.Side ??= "Sill"; else dr.Side = null;
        setup.Drawings.Add(dr);
        // Results move with the drawing onto the setup that now holds it.
        setup.TakeDrawingResults(dr);
        return setup;
    }

    /// <summary>The <c>.junct</c> path for a PHPP file: same folder, same stem, new extension.</summary>
    public static string PathFor(string phpp) =>
        Path.Combine(Path.GetDirectoryName(phpp) ?? ".",
                     Path.GetFileNameWithoutExtension(phpp) + Extension);

    /// <summary>The <c>.thermreport.json</c> path for a PHPP file: same folder, same stem, one fixed extension.</summary>
    public static string LegacyPathFor(string phpp) =>
        Path.Combine(Path.GetDirectoryName(phpp) ?? ".",
                     Path.GetFileNameWithoutExtension(phpp) + ".thermreport.json");

    /// <summary>The path of the <c>.junct</c> for this PHPP, or the legacy name if that is the only one present.</summary>
    public static string? ExistingFor(string phpp) =>
        File.Exists(PathFor(phpp)) ? PathFor(phpp)
        : File.Exists(LegacyPathFor(phpp)) ? LegacyPathFor(phpp)
        : null;

    /// <summary>The saved study's own name, without <c>.junct</c> or the longer
    /// <c>.thermreport.json</c>.</summary>
    public static string NameOf(string projectFile)
    {
        var n = Path.GetFileName(projectFile);
        return n.EndsWith(".thermreport.json", StringComparison.OrdinalIgnoreCase)
            ? n[..^".thermreport.json".Length] : Path.GetFileNameWithoutExtension(n);
    }

    /// <summary>Read a project file and nothing else. A file that does not
    /// deserialise is reported as not being a project.</summary>
    public static ReportProject Read(string projectFile) =>
        JsonSerializer.Deserialize<ReportProject>(File.ReadAllText(projectFile))
            ?? throw new InvalidDataException("Not a LANVITOR Junction project file");

    public static ReportProject LoadOrNew(string phpp)
    {
        var f = ExistingFor(phpp);
        var existed = f is not null;
        // A file that deserialises to null starts a fresh study instead of failing.
        var p = f is null ? new() : JsonSerializer.Deserialize<ReportProject>(File.ReadAllText(f)) ?? new();
        p.PhppFile = phpp;
        // Author and organisation come from preferences only for a new study. A reloaded one keeps
        // what it saved.
        if (!existed)
        {
            var prefs = UserPrefs.Load();
            p.Author = prefs.Author;
            p.Organisation = prefs.Organisation;
        }
        return p;
    }

    public void Save() => File.WriteAllText(FileOnDisk, JsonSerializer.Serialize(this, Json));

    /// <summary>Write this study somewhere other than where it was last saved.</summary>
    public void SaveTo(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    /// <summary>Earlier studies filed beside or above this PHPP.
    ///
    /// One level out and then everything directly under from there, so studies
    /// split by sheet sit next to each other. The six most recent are kept.</summary>
    public static List<string> FindPrevious(string phpp)
    {
        var here = Path.GetDirectoryName(phpp) ?? ".";
        var up = Path.GetDirectoryName(here);
        var dirs = new List<string> { here };
        // An unreadable parent folder still leaves this folder and its parent to search.
        if (up is not null) { dirs.Add(up); try { dirs.AddRange(Directory.GetDirectories(up)); } catch { } }
        // This PHPP's own study, under either name, is not an earlier study of itself.
        var mine = new[] { PathFor(phpp), LegacyPathFor(phpp) };
        return dirs.Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(d => { try { return Directory.GetFiles(d, "*" + Extension).Concat(Directory.GetFiles(d, "*.thermreport.json")); } catch { return []; } })
            .Where(f => !mine.Any(m => string.Equals(f, m, StringComparison.OrdinalIgnoreCase)))
            // A .junct beside its own .thermreport.json is one study, not two.
            .Where(f => !f.EndsWith(".thermreport.json", StringComparison.OrdinalIgnoreCase) ||
                        !File.Exists(Path.Combine(Path.GetDirectoryName(f)!, NameOf(f) + Extension)))
            .OrderByDescending(File.GetLastWriteTimeUtc).Take(6).ToList();
    }

    /// <summary>The previous study's details, applied to the current PHPP's rows.
    /// Details whose row no longer exists are returned by title.</summary>
    public static (ReportProject Carried, List<string> Unmatched) CarryOver(string previousJson, string phpp, Phpp.PhppProject p)
    {
        var old = Read(previousJson);
        old.PhppFile = phpp;
        var byKey = Group(p).ToDictionary(g => g.Key);
        var unmatched = new List<string>();
        foreach (var d in old.Details)
        {
            // A detail whose key no longer matches a current row group is reported by title and
            // left as it was.
            if (!byKey.TryGetValue(d.TbKey, out var tb)) { unmatched.Add(d.Detail.Title); continue; }
            ApplyPhpp(d.Detail, tb, p);
            // The length always comes from the new PHPP's summed rows, rounded to millimetres, not
            // from the old study.
            d.Detail.BridgeLength = Math.Round(tb.Length, 3);   // the PHPP row's total is never re-entered
            // The old PDF belongs to the old workbook, so it is dropped.
            d.LastPdf = null;
        }
        return (old, unmatched);
    }

    /// <summary>The detail setup whose calculation supplies one side of a frame
    /// placement, or null when none does.</summary>
    public DetailSetup? FrameSource(Phpp.PhppFrame f, string side)
    {
        // A hand-chosen source wins. With none chosen, the frame's own "frame:" setup is used.
        var key = FrameSources.TryGetValue(f.Id, out var bySide) && bySide.TryGetValue(side, out var chosen)
            ? chosen : "frame:" + f.Id;
        // An empty chosen key means the designer picked no source for this side.
        if (key == "") return null;
        // Only a setup with a ψ for this side counts, so LastSidePsi[side] can be read without
        // checking again.
        return Details.FirstOrDefault(d => d.TbKey == key && d.LastSidePsi.ContainsKey(side));
    }

    /// <summary>Every known ψ (and optionally fRsi) as a workbook cell: the
    /// thermal-bridge rows on Areas, then the frame sides on Components.</summary>
    public List<PhppWriter.Cell> PhppCells(Phpp.PhppProject p, bool includeFrsi)
    {
        var cells = new List<PhppWriter.Cell>();
        var byKey = Details.Where(d => !d.TbKey.StartsWith("frame:"))
            .GroupBy(d => d.TbKey).ToDictionary(g => g.Key, g => g.First());
        foreach (var t in p.ThermalBridges.OrderBy(t => t.Row))
        {
            if (!byKey.TryGetValue(KeyOf(t.Name), out var d)) continue;
            // The external ψ is preferred. The internal one is used only when there is no external
            // value.
            if ((d.LastPsiExternal ?? d.LastPsiInternal) is { } psi)
                cells.Add(new PhppWriter.Cell("Areas", $"V{t.Row}", Math.Round(psi, 4), $"{t.Name} (Areas row {t.Row}) ψ"));
            if (includeFrsi && d.LastFrsi is { } frsi)
                cells.Add(new PhppWriter.Cell("Areas", $"X{t.Row}", Math.Round(frsi, 3), $"{t.Name} (Areas row {t.Row}) fRsi"));
        }
        foreach (var f in p.Frames.OrderBy(x => x.Row))
        {
            foreach (var (side, cell, full) in FrameSides)
                if (FrameSource(f, side) is { } s)
                    cells.Add(new PhppWriter.Cell("Components", $"{cell}{f.Row}", Math.Round(s.LastSidePsi[side], 4),
                        $"{f.Name} ({f.Id}) installation ψ {full}"));
            if (!includeFrsi) continue;
            // One fRsi cell per frame takes the lowest of its sides. NaN marks the case where no
            // side has a value, so no cell is written then.
            var lowest = FrameSides.Select(x => FrameSource(f, x.Side)?.LastFrsi)
                .Where(v => v.HasValue).Select(v => v!.Value).DefaultIfEmpty(double.NaN).Min();
            if (!double.IsNaN(lowest))
                cells.Add(new PhppWriter.Cell("Components", $"IS{f.Row}", Math.Round(lowest, 3), f.Name + " (" + f.Id + ") lowest fRsi"));
        }
        return cells;
    }

    /// <summary>Import one row at a time, or several at once: <paramref name="picks"/> is
    /// every (setup, PHPP row group) to copy. Each setup is cloned onto its row,
    /// with its earlier outputs cleared, and replaces whatever that row had.</summary>
    public int ImportDetails(IEnumerable<(DetailSetup Setup, TbGroup Tb)> picks, Phpp.PhppProject p)
    {
        var n = 0;
        foreach (var (d, tb) in picks)
        {
            // A JSON round trip gives an object separate from the source, so later edits do not
            // change the setup it was copied from.
            var setup = System.Text.Json.JsonSerializer.Deserialize<DetailSetup>(
                System.Text.Json.JsonSerializer.Serialize(d, Json))!;
            setup.TbKey = tb.Key;
            setup.LastPdf = null;
            // Earlier PDFs and catalogue outputs belong to the source row, so the copy starts
            // without them.
            setup.LastCataloguePdf = null; setup.LastCatalogueMeta = null;
            setup.CatalogueSubmission = null;
            setup.CatalogueSentAt = null;
            ApplyPhpp(setup.Detail, tb, p);
            setup.Detail.BridgeLength = Math.Round(tb.Length, 3);
            // Whatever setup the target row had is replaced, not merged.
            Details.RemoveAll(x => x.TbKey == tb.Key);
            Details.Add(setup);
            n++;
        }
        return n;
    }

    /// <summary>Analyse a detail and write its report PDF. With <paramref name="catalogue"/> the
    /// anonymised copy is written too, into a <c>catalogue</c> folder, with its summary beside it
    /// (same name, <c>.json</c>). Returns the analysed sides and the copy, or null without one.</summary>
    public static (List<SideResult> Sides, string? CataloguePdf) Generate(string outDir, Detail d, bool catalogue, string pdf,
        MoistureSettings? ms = null, List<MoistureResult>? moisture = null)
    {
        var sides = Analysis.Analyse(d);
        PdfReport.Write(d, sides, pdf, moisture, ms);
        if (!catalogue) return (sides, null);
        var anon = Catalogue.CatalogueCopy.Anonymise(d);
        var dir = Path.Combine(outDir, "catalogue");
        Directory.CreateDirectory(dir);
        var copy = Path.Combine(dir, Catalogue.CatalogueCopy.SafeTitle(anon.Title) + ".pdf");
        PdfReport.Write(anon, sides, copy, moisture, ms);
        double? mould = moisture is { Count: > 0 } ? moisture.Max(m => m.HighestMould) : null;
        File.WriteAllText(Path.ChangeExtension(copy, ".json"), Catalogue.CatalogueCopy.Metadata(anon, sides, mould,
            typeof(ReportProject).Assembly.GetName().Version?.ToString(3) ?? "").ToJsonString());
        return (sides, copy);
    }

    /// <summary>Group a project's table by detail name, with the frames sheet's
    /// placements as their own groups after the bridges.</summary>
    public static string KeyOf(string name) => Regex.Replace(name.Trim(), @"[_\s-]*\d{3}$", "");
    public static List<TbGroup> Group(Phpp.PhppProject p)
    {
        // Rows with zero length or zero quantity are left out. Lengths are summed across a group,
        // and name, group, ψ and fRsi come from its first row.
        var groups = p.ThermalBridges.Where(t => t.Length > 0 && t.Quantity > 0)
            .GroupBy(t => KeyOf(t.Name))
            .Select(g => new TbGroup(
                g.Key, g.First().Name, g.First().Group, g.First().GroupName,
                g.Sum(t => t.Length), g.Count(),
                g.First().Psi, g.First().Frsi,
                g.Select(t => t.Row).ToList(), g.Any(t => t.Length > 0 && t.Quantity > 0), null)).ToList();
        // Only frames with at least one window become groups. Their length is the sum of the side,
        // top and bottom lengths.
        foreach (var f in p.Frames.Where(f => f.Windows > 0))
            groups.Add(new TbGroup("frame:" + f.Id, $"Install: {f.Name} ({f.Id})",
                null, $"Window/door installation · {f.Windows} window(s)",
                f.SidesLength + f.TopLength + f.BottomLength, f.Windows,
                null, f.MinFrsi, [], true, f));
        return groups;
    }

    /// <summary>A new setup for a PHPP row group, linked to the best-matching folder if there is one.</summary>
    public static DetailSetup NewSetup(TbGroup tb, Phpp.PhppProject p,
        IReadOnlyList<string> folders, string author, string? organisation = null)
    {
        var setup = new DetailSetup
        {
            TbKey = tb.Key,
            Detail = new Detail
            {
                Project = string.Join(" – ", new[] { p.Building, p.City }.Where(s => !string.IsNullOrWhiteSpace(s))),
                Title = tb.Name, Date = DateTime.Today.ToString("dd/MM/yyyy"), Author = author,
                Organisation = organisation, BridgeLength = Math.Round(tb.Length, 3),
            },
        };
        // The folder is linked before the PHPP values are applied, so the PHPP's climate and slab
        // data overwrite what the model supplied.
        if (SuggestFolder(tb, folders) is { } match) LinkFolder(setup, match, p, tb.Frame?.WidthMm);
        ApplyPhpp(setup.Detail, tb, p);
        return setup;
    }

    /// <summary>Point a detail at a folder: its number, its sides, suggested
    /// 1D assemblies, a window component, and an area conversion with starting values.</summary>
    public static void LinkFolder(DetailSetup setup, string folder, Phpp.PhppProject p, double? frameWidthMm = null)
    {
        setup.Folder = folder;
        // The detail number is the leading number token when there is one. Otherwise it is the
        // text before the first "_" or "-".
        setup.Detail.Number = NumberToken(MatchName(folder)) ?? MatchName(folder).Split('_', '-')[0];
        setup.Detail.Sides = DetectSides(folder);
        foreach (var s in setup.Detail.Sides)
        {
            try
            {
                // A model that fails to read leaves this side without 1D suggestions or a window
                // component. The other sides are still linked.
                var calc = ThmReader.Read(s.CalcFile);
                s.OneD = SuggestOneD(calc, p.Assemblies);
                // An existing window component is kept. The value 0.17 is the combined surface
                // resistance used for glazing and frame layers.
                s.WindowComponent ??= WindowComponent(calc, frameWidthMm, 0.17);
                if (s.WindowComponent is not null) s.FrameWidthMm = frameWidthMm;
            }
            catch { }
            // Ground wall thickness comes from the first 1D use whose name, as "Id Name", matches
            // a project assembly with a thickness.
            if (s.Ground is { } g && g.WallThicknessMm is null)
                g.WallThicknessMm = s.OneD
                    .Select(e => p.Assemblies.FirstOrDefault(a => a.Id + " " + a.Name == e.Name))
                    .FirstOrDefault(a => a is not null)?.ThicknessMm;
            // Only ground sides without glazing get an area conversion, and an existing one is
            // kept.
            if (s.Ground is not null && s.WindowComponent is null)
                s.Conversion ??= DefaultConversion(s, p);
        }
    }

    /// <summary>The slab-edge detail a door most likely sits on: the only other
    /// slab detail sharing one of its walls, or failing that the only slab detail.</summary>
    public DetailSetup? SuggestSlabEdge(DetailSetup door)
    {
        var slabs = Details.Where(x => !ReferenceEquals(x, door)
            && x.Detail.Sides.Any(s => s.Ground is not null && s.WindowComponent is null)).ToList();
        var walls = door.Detail.Sides.SelectMany(s => s.OneD).Select(e => e.Name).ToHashSet();
        var sharing = slabs.Where(x => x.Detail.Sides.SelectMany(s => s.OneD).Any(e => walls.Contains(e.Name))).ToList();
        // A single slab detail that shares a wall is chosen first. Without one, a lone slab detail
        // is used. Ties or nothing give null.
        return sharing.Count == 1 ? sharing[0] : slabs.Count == 1 ? slabs[0] : null;
    }

    /// <summary>The assemblies a detail's 1D uses name that can be run for moisture,
    /// each once as built and once more with its mixed layer where it has one.</summary>
    public static List<(PhppAssembly, bool)> MoistureRuns(Detail d, Phpp.PhppProject p)
    {
        // A 1D use is named "Id Name", so its first word is the assembly id.
        var ids = d.Sides.SelectMany(s => s.OneD).Select(e => e.Name.Split(' ')[0]).Distinct().ToList();
        var runs = new List<(PhppAssembly, bool)>();
        foreach (var a in p.Assemblies.Where(a => a.Layers.Count > 0 && ids.Contains(a.Id) && !MoistureRun.IsGroundContact(a)))
        {
            // Every assembly runs once as built, and again with the mixed layer where it has one.
            runs.Add((a, false));
            if (MoistureRun.HasMixedLayer(a)) runs.Add((a, true));
        }
        return runs;
    }

    /// <summary>
    /// The area conversion a freshly linked detail starts with: one 1D use per side, each
    /// carrying its assembly's U value, and a slab-on-ground row when the side has ground inputs.
    /// </summary>
    public static PhppConversion DefaultConversion(Side s, Phpp.PhppProject? p) => new()
    {
        Areas = s.OneD.Select(e => new ConversionArea { Name = e.Name, U = e.U })
            // The slab's U falls back to the model's own when the project has none.
            .Concat(s.Ground is null ? [] :
            [
                new ConversionArea
                {
                    // The slab's U comes from the project when it has one. Otherwise it falls back
                    // to the model's value, and to 0 when neither exists.
                    Name = "Slab on ground", Ground = true,
                    U = p is null ? s.Ground.SlabU.GetValueOrDefault()
                                  : p.Ground.SlabU ?? s.Ground.SlabU.GetValueOrDefault(),
                    DT = p?.Ground.SlabDeltaT,
                },
            ]).ToList(),
    };

    /// <summary>
    /// This is run again whenever the PHPP changes, so everything it sets must come from the
    /// project alone.
    /// </summary>
    public static void ApplyPhpp(Detail d, TbGroup tb, Phpp.PhppProject p)
    {
        d.Climate = new()
        {
            PhppLimit = p.Climate.FrsiLimit,
            PhppLimitSource = p.File.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) && p.Climate.FrsiLimit is not null
                ? p.Climate.ClimateDataSet : null,
            Zone = p.Climate.Zone,
            FtFsBc = p.Climate.FtFsBc,
        };
        foreach (var s in d.Sides)
        {
            // Group 17 applies to a single-sided detail or the sill of a group-17 row, and to a
            // door's sill. All other sides get null.
            s.PhppGroup = tb.Group == FrsiLimits.FsBcGroup && (d.Sides.Count == 1 || s.Name == "Sill") || tb.IsDoor && s.Name == "Sill"
                ? FrsiLimits.FsBcGroup : null;
            (s.PhppPsi, s.PhppWhere) = tb.PhppFor(s.Name);
            if (s.Ground is { } g) // climate and slab come from the project, never the calc
            {
                g.Area = p.Ground.Area;
                g.Perimeter = p.Ground.Perimeter;
                // A slab U already on the side is kept. The project's value only fills an empty
                // one.
                g.SlabU ??= p.Ground.SlabU;
            }
            // What the project says about the floor wins over what the model carried.
            if (s.Conversion is { } c)
                foreach (var a in c.Areas.Where(a => a.Ground))
                {
                    // Project values win wherever they exist. Otherwise the conversion row keeps
                    // its own.
                    a.DT = p.Ground.SlabDeltaT ?? a.DT;
                    a.U = p.Ground.SlabU ?? a.U;
                }
        }
    }

    /// <summary>The text lowercased, kept to the words that say something, so
    /// "Bridge to sill – ground floor" comes out as bridge/sill/ground/floor.</summary>
    static HashSet<string> Words(string s) => Regex.Split(s.ToLowerInvariant(), @"[^a-z0-9]+")
        .Where(w => w.Length > 1 && !Stop.Contains(w) && !Regex.IsMatch(w, @"^\d{6}$")).ToHashSet();

    /// <summary>The detail sources under a study folder: every sub-folder that
    /// holds THM files, and every group of loose THM files at the top.
    ///
    /// A newer export of the same detail adds a timestamp suffix
    /// (<c>-053600</c>) rather than replacing the old one, so both kinds are
    /// grouped with the suffix stripped and only the newest name is kept.</summary>
    public static List<string> Folders(string root)
    {
        if (!Directory.Exists(root)) return [];
        var fromDirs = Directory.GetDirectories(root)
            .Where(d => Directory.EnumerateFiles(d, "*.THM", ThmAll).Any())
            .GroupBy(d => Regex.Replace(Path.GetFileName(d), @"-\d{6}$", ""), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(d => Path.GetFileName(d), StringComparer.OrdinalIgnoreCase).First());
        var files = Directory.GetFiles(root, "*.THM", ThmTop)
            .Select(f => StemOf(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .GroupBy(st => Regex.Replace(st, @"-\d{6}$", ""), StringComparer.OrdinalIgnoreCase)
            .Select(g => Path.Combine(root, LooseMark + g.OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase).First()));
        return fromDirs.Concat(files).OrderBy(d => DisplayName(d), StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Whether a source is the loose-files form the group marker names.</summary>
    public static bool IsLoose(string source) => Path.GetFileName(source).StartsWith(LooseMark, StringComparison.Ordinal);

    /// <summary>What a source is called on the overview screen. A loose group
    /// is shown without the <see cref="LooseMark"/> that makes it one.</summary>
    public static string DisplayName(string source) =>
        IsLoose(source)
            ? Path.GetFileName(source)[LooseMark.Length..] + " (loose files)"
            : Path.GetFileName(source);

    /// <summary>The name a source is matched on: the folder name, or a loose
    /// group's stem without the mark.</summary>
    static string MatchName(string source) =>
        IsLoose(source) ? Path.GetFileName(source)[LooseMark.Length..] : Path.GetFileName(source);

    /// <summary>A THM file's name without the side, calc, mould or ground word
    /// that follows the detail's own name.</summary>
    public static string StemOf(string file)
    {
        var stem = Path.GetFileNameWithoutExtension(file);
        var m = Regex.Match(stem,
            @"[-_ ](sill|head|top|bottom|lr|left-right|jambs?|2d|calc|mould|ground)" +
            @"(?=[-_ .]|$)", RegexOptions.IgnoreCase);
        // A side word at the very start is not stripped, so a name that begins with "sill" stays
        // whole. For example, "3a_Sill_2D" becomes "3a".
        return (m.Success && m.Index > 0 ? stem[..m.Index] : stem).TrimEnd('-', '_', ' ');
    }

    /// <summary>The THM files a source contributes: everything under a
    /// folder, or the top-level files of a loose group that share its stem.</summary>
    public static string[] ThmFiles(string source)
    {
        if (!IsLoose(source))
            return !Directory.Exists(source) ? [] : Directory.GetFiles(source, "*.THM", ThmAll);
        var parent = Path.GetDirectoryName(source);
        var stem = Path.GetFileName(source)[LooseMark.Length..];
        return !Directory.Exists(parent) ? [] : Directory.GetFiles(parent, "*.THM", ThmTop)
            .Where(f => string.Equals(StemOf(f), stem, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>The leading number a name carries, if it has one: <c>3</c>,
    /// <c>1a</c>, <c>10c</c>. A name that does not begin with one is matched on
    /// its words.</summary>
    static string? NumberToken(string s)
    {
        // The number must be followed by a separator or the end of the name, so "3_Wall" gives "3"
        // but "3rd" gives nothing.
        var m = Regex.Match(s.Trim(), @"^(\d+[a-z]?)(?=[\s_:\-.]|$)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
    }

    /// <summary>The folder that most likely holds a row group's models.
    ///
    /// A group whose name leads with a number takes the folder with the same
    /// number, and takes none when folders are numbered but none matches.
    /// Otherwise the shared words decide, each weighted by how few folders
    /// carry it.</summary>
    public static string? SuggestFolder(TbGroup tb, IEnumerable<string> folders)
    {
        var num = NumberToken(tb.Name);
        if (num is not null)
        {
            // The first folder with the same number wins, and words are never consulted for it.
            var byNumber = folders.FirstOrDefault(f => NumberToken(MatchName(f)) == num);
            if (byNumber is not null) return byNumber;
            // When folders carry numbers but none matches, word matching is not tried, so a
            // numbered row is never linked to the wrong number.
            if (folders.Any(f => NumberToken(MatchName(f)) is not null)) return null;
        }
        var w = Words(tb.Name);
        var list = folders.Select(f => (Folder: f, Words: Words(MatchName(f)))).ToList();
        return list
            .Select(x => (x.Folder, Score: x.Words.Intersect(w)
                .Sum(word => 1d / Math.Max(1, list.Count(a => a.Words.Contains(word))))))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => MatchName(x.Folder))
            .FirstOrDefault().Folder;
    }

    /// <summary>The sides a source's files describe, each with its calculation,
    /// mould and ground files. A source with no side words yields one 2D model.</summary>
    public static List<Side> DetectSides(string folder)
    {
        // Shorter paths come first, so the shallowest matching calculation file wins for each
        // side.
        var files = ThmFiles(folder).OrderBy(f => f.Length).ToList();
        var sides = new List<Side>();
        var root = IsLoose(folder) ? Path.GetDirectoryName(folder) ?? "." : folder;
        foreach (var (name, words) in SideWords)
        {
            // The test runs on the lowercased path below the source, so a side word in a
            // sub-folder name counts too.
            bool named(string f) => words.Any(w => Path.GetRelativePath(root, f).ToLowerInvariant().Replace('\\', '/').Contains(w));
            var calc = files.FirstOrDefault(f => IsCalc(f) && named(f));
            if (calc is null) continue;
            var side = new Side { Name = name, CalcFile = calc, MouldFile = MouldFor(calc, files.Where(named)) };
            var ground = GroundFor(calc);
            side.Ground = ground is null ? null : new GroundInputs { ThermGroundFile = ground };
            sides.Add(side);
        }
        if (sides.Count == 0)
        {
            // With no side words, the calculation whose file name begins with the source's number
            // is preferred, and otherwise the first one is used.
            var num = MatchName(folder).Split('_', '-')[0];
            var calcs = files.Where(IsCalc).ToList();
            var calc = calcs.FirstOrDefault(f => Path.GetFileName(f).StartsWith(num, StringComparison.OrdinalIgnoreCase))
                ?? calcs.FirstOrDefault();
            if (calc is not null)
            {
                var side = new Side { Name = "2D model", CalcFile = calc, MouldFile = MouldFor(calc, files) };
                var ground = GroundFor(calc);
                side.Ground = ground is null ? null : new GroundInputs { ThermGroundFile = ground };
                sides.Add(side);
            }
        }
        foreach (var s in sides.Where(s => s.Ground is not null))
        {
            try
            {
                // Ground inputs are kept only when the calculation models a slab. A file that
                // fails to read also drops them.
                if (!Analysis.SlabIsModelled(ThmReader.Read(s.CalcFile))) s.Ground = null;
            }
            catch { s.Ground = null; }
        }
        return sides;

        static bool IsCalc(string f) =>
            !Path.GetFileName(f).Contains("mould", StringComparison.OrdinalIgnoreCase)
            && !Path.GetFileName(f).Contains("ground", StringComparison.OrdinalIgnoreCase);

        static string? MouldFor(string calc, IEnumerable<string> pool)
        {
            // Calculation suffixes are stripped so the mould file can be matched on the shared
            // stem.
            var stem = Regex.Replace(Path.GetFileNameWithoutExtension(calc), @"(_?2D[-_]Calc(_B)?|-Calc|_2D)$", "",
                RegexOptions.IgnoreCase);
            return pool.Where(f => Path.GetFileName(f).Contains("mould", StringComparison.OrdinalIgnoreCase)
                                   && Path.GetDirectoryName(f) == Path.GetDirectoryName(calc))
                .OrderByDescending(f => Path.GetFileName(f).StartsWith(stem, StringComparison.OrdinalIgnoreCase))
                .ThenBy(f => f.Length)
                .FirstOrDefault();
        }

        string? GroundFor(string calc) =>
            files.FirstOrDefault(f => Path.GetFileName(f).Contains("ground", StringComparison.OrdinalIgnoreCase)
                                      && Path.GetDirectoryName(f) == Path.GetDirectoryName(calc));
    }

    /// <summary>The glazing and window-frame materials in a model.</summary>
    static HashSet<string> WindowMaterials(ThmModel m) =>
        m.Polygons.Select(p => p.Material)
            .Where(n => n.StartsWith("igu", StringComparison.OrdinalIgnoreCase)
                        || n.StartsWith("win frame", StringComparison.OrdinalIgnoreCase))
            .ToHashSet();

    /// <summary>Whether an interior leg is a wall, a ceiling or a floor, read off
    /// the longest interior boundary along it: by its name, or else by its film
    /// coefficient.</summary>
    static string Orientation(ThmModel m, Leg lg)
    {
        var best = double.MaxValue;
        BcSegment? hit = null;
        foreach (var s in m.BcSegments.Where(s => s.UFactorTag.Contains("int", StringComparison.OrdinalIgnoreCase)))
        {
            Pt a = s.Points[0], b = s.Points[^1];
            var mid = new Pt((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            double dx = lg.B.X - lg.A.X, dy = lg.B.Y - lg.A.Y, len2 = dx * dx + dy * dy;
            // The fraction along the leg, from 0 at A to 1 at B, with 1% allowed past each end.
            var along = ((mid.X - lg.A.X) * dx + (mid.Y - lg.A.Y) * dy) / len2;
            // The perpendicular distance from the boundary's midpoint to the leg's line. More than
            // 1 model unit means the boundary is not on this leg.
            var off = Math.Abs((mid.X - lg.A.X) * dy - (mid.Y - lg.A.Y) * dx) / Math.Sqrt(len2);
            if (along < -0.01 || along > 1.01 || off > 1) continue;
            // Negating the length makes the longest boundary the minimum.
            var score = -Leg.Dist(a, b);
            if (score < best) { best = score; hit = s; }
        }
        var bc = hit is null ? null : m.BoundaryConditions.FirstOrDefault(x => x.Name == hit.Bc);
        var name = (hit?.Bc ?? "").ToLowerInvariant();
        // The name is checked first, then the film coefficient: between 9 and 11 reads as a
        // ceiling, and between 5 and 6.5 as a floor. Anything else is a wall.
        if (name.Contains("up") || bc is { FilmCoefficient: > 9 and < 11 }) return "ceiling";
        if (name.Contains("down") || bc is { FilmCoefficient: > 5 and < 6.5 }) return "floor";
        return "wall";
    }

    /// <summary>One 1D use for each interior leg that runs to a cut plane, with
    /// the assembly closest in thickness and orientation and its length in metres.</summary>
    public static List<OneDUse> SuggestOneD(ThmModel calc, IReadOnlyList<PhppAssembly> assemblies)
    {
        var window = WindowMaterials(calc);
        var inner = Dims.Legs(calc, "int");
        var outer = Dims.Legs(calc, "ext");
        var cutEnds = Dims.CutPlanes(calc).SelectMany(c => new[] { c.A, c.B }).ToList();
        // A leg counts as reaching a cut plane when either end lies within 1 model unit of a
        // cut-plane end.
        bool atCut(Leg l) => cutEnds.Any(q => Leg.Dist(l.A, q) < 1 || Leg.Dist(l.B, q) < 1);
        bool isCutEnd(Pt q) => cutEnds.Any(c => Leg.Dist(q, c) < 1);
        var uses = new List<OneDUse>();
        var slab = Analysis.SlabIsModelled(calc);
        foreach (var lg in inner.Where(atCut))
        {
            var mats = Calcs.MaterialsAt(calc, new Pt((lg.A.X + lg.B.X) / 2, (lg.A.Y + lg.B.Y) / 2));
            // A leg lying wholly in glazing or frame materials is the window, not an assembly.
            if (mats.Count > 0 && mats.All(window.Contains)) continue;
            var th = Dims.ThicknessBehind(lg, outer, 3000);
            var orient = Orientation(calc, lg);
            // When the slab is modelled, floor legs and legs with nothing measurable behind them
            // are left to the ground calculation.
            if (slab && (th is null || orient == "floor")) continue;
            var length = lg.Length;
            if (!slab)
            {
                double dx = lg.B.X - lg.A.X, dy = lg.B.Y - lg.A.Y;
                var facing = outer
                    .Where(e => atCut(e) && Math.Abs(dx * (e.B.Y - e.A.Y) - dy * (e.B.X - e.A.X)) < 0.001 * lg.Length * e.Length)
                    .OrderBy(e => Math.Abs(Dims.ThicknessBehind(lg, new[] { e }, 3000).GetValueOrDefault(1e9)))
                    .FirstOrDefault();
                if (facing is not null) length = Dims.ExtendedLength(facing, outer.Where(atCut), isCutEnd);
            }
            var pool = assemblies.Where(x => x.ThicknessMm is not null).ToList();
            var matching = pool.Where(x => Regex.IsMatch(x.Name, AssemblyWords[orient], RegexOptions.IgnoreCase)).ToList();
            // Assemblies whose names fit the orientation are preferred. When none fit, every
            // assembly with a thickness is eligible.
            if (matching.Count > 0) pool = matching;
            // With a thickness, the assembly nearest to it is chosen, with ties going to the one
            // used most in Areas. Without a thickness, only a sole candidate is taken.
            var a = th is { } t
                ? pool.OrderBy(x => Math.Abs(x.ThicknessMm!.Value - t)).ThenByDescending(x => x.UsedInAreas).FirstOrDefault()
                : pool.Count == 1 ? pool[0] : null;
            uses.Add(new OneDUse
            {
                Name = a is null ? "1D (choose assembly)" : a.Id + " " + a.Name,
                U = a?.U ?? 0,
                Length = Math.Round(length / 1000, 3),
            });
        }
        return uses;
    }

    /// <summary>The heat loss through the glazing and frame drawn in a model, per
    /// metre, from each interior boundary's material depth and conductivity. With
    /// a frame width the frame part uses the first frame U over that width.
    /// Null when the model has no glazing.</summary>
    public static double? WindowComponent(ThmModel calc, double? frameWidthMm = null, double rsiRse = 0.17)
    {
        var window = WindowMaterials(calc);
        if (!window.Any(n => n.StartsWith("igu", StringComparison.OrdinalIgnoreCase))) return null;
        double glazing = 0, frame = 0;
        double? frameU = null;
        foreach (var w in calc.BcSegments.Where(s => s.UFactorTag.Contains("int", StringComparison.OrdinalIgnoreCase)))
        {
            Pt a = w.Points[0], b = w.Points[^1];
            var len = Leg.Dist(a, b);
            if (len < 0.01) continue;
            var mid = new Pt((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var mats = Calcs.MaterialsAt(calc, mid);
            // Only boundaries over exactly one glazing or frame material are counted.
            if (mats.Count != 1 || !window.Contains(mats.First())) continue;
            // This is the unit normal to the boundary, which sets the direction across the layer.
            double nx = -(b.Y - a.Y) / len, ny = (b.X - a.X) / len;
            var poly = calc.Polygons.Where(p => mats.Contains(p.Material))
                .FirstOrDefault(p => Calcs.MaterialsAt(Single(calc, p), mid).Count > 0);
            if (poly is null) continue;
            // Depth is the polygon's extent along the normal, in millimetres.
            var depth = poly.Points.Max(q => q.X * nx + q.Y * ny) - poly.Points.Min(q => q.X * nx + q.Y * ny);
            var k = calc.Materials.FirstOrDefault(m => m.Name == poly.Material)?.Conductivity ?? 0;
            if (k <= 0 || depth <= 0) continue;
            // For example, a depth of 24 mm with k of 0.024 gives a resistance of 1.0. Adding 0.17
            // gives 1.17, so U is about 0.855. Over a 1000 mm boundary this adds 0.855 W/mK.
            var u = 1 / (rsiRse + depth / 1000 / k);
            if (poly.Material.StartsWith("igu", StringComparison.OrdinalIgnoreCase)) glazing += u * len / 1000;
            else
            {
                // The first frame U seen is the one that scales with a given frame width.
                frameU ??= u;
                frame += u * len / 1000;
            }
        }
        // With a frame width, the frame term is U times width. For example, 1.2 × 100 / 1000 gives
        // 0.12. Without a width, the drawn frame lengths are summed.
        var frameTerm = frameWidthMm is { } fw && frameU is { } fu ? fu * fw / 1000 : frame;
        return Math.Round(glazing + frameTerm, 4);
    }

    /// <summary>The width of window frame drawn in a model: the interior frame
    /// boundaries running parallel to the glazing. Null when there is none.</summary>
    public static double? ModelFrameWidthMm(ThmModel calc)
    {
        var win = WindowMaterials(calc);
        var segs = calc.BcSegments.Where(s => s.UFactorTag.Contains("int", StringComparison.OrdinalIgnoreCase))
            .Select(s => (A: s.Points[0], B: s.Points[^1]))
            .Where(f => Leg.Dist(f.A, f.B) > 0.01)
            .Select(f => (f.A, f.B, Mats: Calcs.MaterialsAt(calc, new Pt((f.A.X + f.B.X) / 2, (f.A.Y + f.B.Y) / 2))))
            .Where(f => f.Mats.Count == 1 && win.Contains(f.Mats.First()))
            .ToList();
        var glass = segs.FirstOrDefault(f => f.Mats.First().StartsWith("igu", StringComparison.OrdinalIgnoreCase));
        // The default tuple has null Mats, which means no glazing boundary was found.
        if (glass.Mats is null) return null;
        double gx = glass.B.X - glass.A.X, gy = glass.B.Y - glass.A.Y;
        var gl = Math.Sqrt(gx * gx + gy * gy);
        var width = segs.Where(f => !f.Mats.First().StartsWith("igu", StringComparison.OrdinalIgnoreCase))
            .Where(f => Math.Abs(gx * (f.B.Y - f.A.Y) - gy * (f.B.X - f.A.X)) < 0.02 * gl * Leg.Dist(f.A, f.B))
            .Sum(f => Leg.Dist(f.A, f.B));
        return width > 0 ? width : null;
    }

    /// <summary>A model holding one polygon of another.</summary>
    static ThmModel Single(ThmModel src, MaterialPolygon p) => new() { File = src.File, Polygons = { p } };

    /// <summary>The frames' jamb, head and sill ψ as tab-separated rows, from
    /// the first frame row with a result to the last, and that first row.</summary>
    public (string Rows, int FirstRow) FrameRowsForPhpp(Phpp.PhppProject p)
    {
        var rows = p.Frames.Select(f => (Frame: f, Setup: Details.FirstOrDefault(d => d.TbKey == "frame:" + f.Id && d.LastSidePsi.Count > 0)))
            .Where(x => x.Setup is not null).ToList();
        if (rows.Count == 0) return ("", 0);
        // Lines run without gaps from the first to the last frame row that has results, so a paste
        // lines up with the sheet.
        var first = rows.Min(x => x.Frame.Row);
        var last = rows.Max(x => x.Frame.Row);
        var lines = new List<string>();
        for (var r = first; r <= last; r++)
        {
            var hit = rows.FirstOrDefault(x => x.Frame.Row == r);
            // Two tabs keep a row with no result three cells wide.
            lines.Add(hit.Setup is null ? "\t\t"
                : $"{side(hit.Setup, "Jambs")}\t{side(hit.Setup, "Head")}\t{side(hit.Setup, "Sill")}");
        }
        // The first row is returned so the caller knows where the paste starts.
        return (string.Join(Environment.NewLine, lines), first);

        static string side(DetailSetup? s, string name) =>
            s is not null && s.LastSidePsi.TryGetValue(name, out var v)
                ? v.ToString("0.000", CultureInfo.InvariantCulture) : "";
    }

    /// <summary>The thermal-bridge rows' ψ, one line per row from the first to
    /// the last, blank where there is none.</summary>
    public string PsiColumnForPhpp(Phpp.PhppProject p, bool external)
    {
        var byKey = Details.Where(d => !d.TbKey.StartsWith("frame:"))
            .ToDictionary(d => d.TbKey);
        var rows = p.ThermalBridges.OrderBy(t => t.Row).ToList();
        if (rows.Count == 0) return "";
        var lines = new List<string>();
        // Rows missing between the first and last still give a blank line, keeping the column
        // aligned with the sheet.
        var first = rows[0].Row; var last = rows[^1].Row;
        var byRow = rows.ToDictionary(t => t.Row);
        for (var r = first; r <= last; r++)
        {
            var cell = "";
            if (byRow.TryGetValue(r, out var t) && byKey.TryGetValue(ReportProject.KeyOf(t.Name), out var d))
            {
                // External falls back to internal. Internal never falls back.
                var v = external ? d.LastPsiExternal ?? d.LastPsiInternal : d.LastPsiInternal;
                cell = v?.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            }
            lines.Add(cell);
        }
        return string.Join(Environment.NewLine, lines);
    }
}
