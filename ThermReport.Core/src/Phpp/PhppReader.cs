/*
 * Builds a PhppProject by reading fixed cell addresses from several sheets of a PHPP workbook.
 * Read opens the file once and loads each sheet range into a cell dictionary. It then scans fixed
 * row ranges for thermal bridges, assemblies, window rows and frames, and joins them through
 * shared ud numbers: Areas cells mark which assemblies are used, and Windows rows are summed per
 * two-digit ud key that frames then look up. Missing cells mostly become null or zero; only the
 * monthly climate block is wrapped in a try.
 */
using System.Text.RegularExpressions;
using ThermReport.Core.Moisture;

namespace ThermReport.Core.Phpp;

public static class PhppReader
{
    /// <summary>
    /// Group number looked for in column BJ of the Areas sheet; the matching row's BK value becomes
    /// the climate's ftFsBc.
    /// </summary>
    public const int FsBcGroup = 17;

    public static PhppProject Read(string path)
    {
        using var wb = new Xlsx(path);
        var ver = wb.Read("Verification", 5, 46);
        var ventSheet = wb.Read("Ventilation", 8, 32);
        var fe = wb.Read("Climate", 13, 13);
        var area = wb.Read("Areas", 9, 280);
        var gro = wb.Read("Ground", 18, 114);

        MonthlyClimate? monthlyClimate = null;
        // Any exception here is swallowed and leaves monthlyClimate null; the block is read only
        // when D26 and D32 carry the temperature and dew point labels, taking the twelve month
        // columns E to P from rows 26 and 32.
        try
        {
            var cl = wb.Read("Climate", 12, 36);
            var months = new[] { "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P" };
            static double? n(Dictionary<string, object?> c, string cc) => Xlsx.Num(c, cc);
            if ((Xlsx.Str(cl, "D26") ?? "").Contains("temperature", StringComparison.OrdinalIgnoreCase)
                && (Xlsx.Str(cl, "D32") ?? "").Contains("Dew point", StringComparison.OrdinalIgnoreCase))
            {
                var name = Xlsx.Str(cl, "D12") ?? "PHPP climate";
                monthlyClimate = MonthlyClimate.From(name, $"PHPP Climate sheet, {Path.GetFileName(path)}",
                    Xlsx.Num(cl, "F25"), Xlsx.Num(cl, "H25"),
                    months.Select(c => n(cl, $"{c}26")).ToList(), months.Select(c => n(cl, $"{c}32")).ToList(),
                    (Xlsx.Str(cl, "M25") ?? "").Contains("ΔT") ? Xlsx.Num(cl, "N25") : null);
            }
        }
        catch { }

        // The Climate sheet's D13 is preferred and Verification K11 is the fallback.
        var posFlag = Xlsx.Str(fe, "D13") ?? Xlsx.Str(ver, "K11");
        // Only the first character counts: a flag starting "3" gives 3, while an empty flag or a
        // non-digit start gives null.
        int? pos = !string.IsNullOrEmpty(posFlag) && char.IsDigit(posFlag![0]) ? posFlag![0] - '0' : null;

        double? ftFsBc = null;
        // All rows from 9 to 27 are checked, so when several carry the group, the last one with a
        // number in BK wins.
        for (var r = 9; r <= 27; r++)
            if (Xlsx.Num(area, $"BJ{r}") == FsBcGroup)
                if (Xlsx.Num(area, $"BK{r}") is { } v) ftFsBc = v;

        var tb = new List<PhppThermalBridge>();
        // Blank, "-" and "<End" names are skipped before the TBend stop is tested, so the stop
        // fires only on a row that also has a name. M text like "12-Corner" splits into 12 and
        // "Corner", otherwise it is kept whole with no number; V and X fall back to AC and AD.
        for (var r = 145; r <= 280; r++)
        {
            var name = Xlsx.Str(area, $"L{r}")?.Trim();
            if (string.IsNullOrEmpty(name) || name == "-" || name.StartsWith("<End", StringComparison.Ordinal)) continue;
            if (Xlsx.Str(area, $"K{r}") == "TBend") break;
            var raw = Xlsx.Str(area, $"M{r}") ?? "";
            var m = Regex.Match(raw, @"^(\d+)-(.*)");
            tb.Add(new PhppThermalBridge(r,
                Xlsx.Num(area, $"K{r}") is { } q ? (int)q : null,
                name, m.Success ? int.Parse(m.Groups[1].Value) : null, m.Success ? m.Groups[2].Value.Trim() : raw,
                Xlsx.Num(area, $"N{r}") ?? 0, Xlsx.Num(area, $"T{r}") ?? 0,
                Xlsx.Num(area, $"V{r}") ?? Xlsx.Num(area, $"AC{r}"), Xlsx.Num(area, $"X{r}") ?? Xlsx.Num(area, $"AD{r}")));
        }

        var udWithAreas = new HashSet<int>();
        // The third key character must not be a letter, so only column AA counts, not AAx columns;
        // a value "5ud-..." marks assembly 5 as used.
        foreach (var (k, v) in wb.Read("Areas", 33, 340))
            if (k.StartsWith("AA", StringComparison.Ordinal) && !char.IsLetter(k[2]) && v is string s2)
                if (Regex.Match(s2, @"^(\d+)ud-") is { Success: true } mm) udWithAreas.Add(int.Parse(mm.Groups[1].Value));

        var uvalues = wb.Read("U-values", 7, 2107);
        var asm = new List<PhppAssembly>();
        for (var n = 1; n <= 100; n++)
        {
            // Each assembly takes a 21-row block: for n = 3 it starts at row 49, so its name is in
            // L50 and its U-value in R67. A block is kept when it has both a name and a U-value,
            // or whenever an area uses it.
            var r = 7 + 21 * (n - 1);
            var name = Xlsx.Str(uvalues, $"L{r + 1}")?.Trim();
            var u = Xlsx.Num(uvalues, $"R{r + 18}");
            if (string.IsNullOrEmpty(name) && !udWithAreas.Contains(n)) continue;
            if (u == null && !udWithAreas.Contains(n)) continue;
            var layers = new List<PhppLayer>();
            for (var i = 6; i <= 13; i++)
            {
                var j = r + i;
                var mat = Xlsx.Str(uvalues, $"L{j}");
                var lambda = Xlsx.Num(uvalues, $"M{j}");
                var material2 = Xlsx.Str(uvalues, $"N{j}");
                var thicknessMm = Xlsx.Num(uvalues, $"R{j}");
                // Layer rows 6 to 13 of the block; rows with no λ, thickness or second material are
                // skipped.
                if (lambda == null && thicknessMm == null && string.IsNullOrEmpty(material2)) continue;
                layers.Add(new PhppLayer(mat, lambda, material2, Xlsx.Num(uvalues, $"O{j}"), thicknessMm));
            }
            // This cell is stored multiplied by ten, while M at r+17 and r+18 are passed on as
            // read.
            var u0 = Xlsx.Num(uvalues, $"R{r + 16}");
            asm.Add(new PhppAssembly(n, $"{n:00}ud", name ?? $"{n:00}ud", u,
                Xlsx.Num(uvalues, $"M{r + 17}"), Xlsx.Num(uvalues, $"M{r + 18}"),
                u0 == null ? null : u0.Value * 10, layers, udWithAreas.Contains(n)));
        }

        // frames (Components) + frame rows (Windows: the total generating each ud's area)
        var components = wb.Read("Components", 13, 112);
        var win = wb.Read("Windows", 23, 400);
        var uwin = new Dictionary<string, (int n, double Area, double AU, double AL)>();
        // Rows with a positive quantity in L are summed per two-digit key, so "3ud..." becomes
        // "03ud". Area terms are weighted by the quantity, with blank cells counting as zero: h =
        // 2, W = 1.2, AN = 1.5 and X = 0 add 3.6.
        for (var r = 23; r <= 400; r++)
            if (Xlsx.Str(win, $"V{r}") is { } udc && Regex.Match(udc, @"^(\d+)ud") is { Success: true } md
                && Xlsx.Num(win, $"L{r}") is { } h && h > 0)
            {
                double cell(string c) => Xlsx.Num(win, $"{c}{r}") ?? 0.0;
                var key = $"{int.Parse(md.Groups[1].Value):00}ud";
                uwin.TryGetValue(key, out var t);
                uwin[key] = (t.n + (int)h, t.Area + h * (cell("W") * cell("AN") + cell("X") * cell("AO")),
                    t.AU + h * cell("Y") * cell("AP"), t.AL + h * cell("Z") * cell("AQ"));
            }
        var frames = new List<PhppFrame>();
        for (var r = 13; r <= 112; r++)
        {
            var name = Xlsx.Str(components, $"IO{r}");
            var ud = Xlsx.Str(components, $"IP{r}");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(ud)) continue;
            // A frame whose IO name matches no key gets the default tuple, so its count and sums
            // are zero.
            uwin.TryGetValue(name, out var uw);
            frames.Add(new PhppFrame(r, name, ud.Trim(), Xlsx.Num(components, $"IU{r}"), Xlsx.Num(components, $"IT{r}"),
                Xlsx.Num(components, $"IR{r}"), Xlsx.Num(components, $"IS{r}"),
                Xlsx.Num(components, $"JZ{r}"), Xlsx.Num(components, $"KA{r}"), Xlsx.Num(components, $"KB{r}"), Xlsx.Num(components, $"KC{r}"),
                uw.n, uw.Area, uw.AU, uw.AL));
        }

        return new PhppProject
        {
            Frames = frames, MonthlyClimate = monthlyClimate,
            Ventilation = VentilationOf(ventSheet, ver),
            File = path, Building = Xlsx.Str(ver, "K5"), Street = Xlsx.Str(ver, "K6"), City = Xlsx.Str(ver, "L7"),
            Client = Xlsx.Str(ver, "K13"),
            Climate = new PhppClimate(pos, posFlag, Xlsx.Num(ver, "K46"), ftFsBc, Xlsx.Str(ver, "K10")),
            Ground = new PhppGround(Xlsx.Num(gro, "H18"), Xlsx.Num(gro, "H19"), Xlsx.Num(gro, "H20"),
                Xlsx.Num(gro, "P18"), Xlsx.Num(gro, "J114")),
            ThermalBridges = tb, Assemblies = asm
        };
    }

    /// <summary>
    /// Ventilation sheet: M8 the ventilated volume V_V (m³), J32 the ventilation system's average air
    /// change (1/h, the average airflow over M8), M27 the infiltration air change n_V,Res (1/h).
    /// Verification sheet: K28 and N28 the interior temperatures winter and summer (°C), F30 the
    /// number of occupants.
    /// </summary>
    static PhppVentilation VentilationOf(Dictionary<string, object?> vent, Dictionary<string, object?> ver)
    {
        var volume = Xlsx.Num(vent, "M8");
        // The airflow is the air change times the volume it was taken over; either missing gives null.
        var airflow = Xlsx.Num(vent, "J32") * volume;
        // The last three values come from the Verification sheet rather than the Ventilation
        // sheet.
        return new PhppVentilation(volume, airflow, Xlsx.Num(vent, "M27"),
            Xlsx.Num(ver, "K28"), Xlsx.Num(ver, "N28"), Xlsx.Num(ver, "F30"));
    }
}
