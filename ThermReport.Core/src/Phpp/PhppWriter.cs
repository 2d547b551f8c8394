using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using XCell = DocumentFormat.OpenXml.Spreadsheet.Cell;

namespace ThermReport.Core.Phpp;

/// <summary>
/// Sends values back into a PHPP workbook: first a plan of what each cell holds now, then the
/// write, with a backup copy of the workbook beside it.
/// </summary>
public static class PhppWriter
{
    /// <summary>One value to send: sheet, cell ("V150"), value and the label the lists show.</summary>
    public sealed record Cell(string Sheet, string Ref, double Value, string Label);

    /// <summary>
    /// Where a value goes. Sheet!Ref is the cell written: the wanted cell itself, or, when that holds
    /// a plain link (=V145, =Areas!V145), the cell the link ends at; Via then names the wanted cell.
    /// Current is the workbook's value there now. Skip, when set, is why nothing is written.
    /// </summary>
    public sealed record Target(Cell Want, string Sheet, string Ref, double? Current, string? Skip, string? Via);

    public static List<Target> Plan(PhppProject p, List<Cell> cells) => Resolve(p.File, cells);

    public static List<Target> Resolve(string phppFile, List<Cell> cells)
    {
        // Read share, like Xlsx: the check may run while the workbook is open in Excel.
        using var fs = new FileStream(phppFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var doc = SpreadsheetDocument.Open(fs, false);
        var sheets = new Dictionary<string, Dictionary<string, (string? F, double? V)>?>();
        var targets = new List<Target>();
        foreach (var want in cells)
        {
            var t = Follow(doc.WorkbookPart!, sheets, want);
            // Two rows linked to one cell can only send one value into it.
            if (t.Skip == null && targets.FirstOrDefault(o => o.Skip == null && o.Sheet == t.Sheet && o.Ref == t.Ref) is { } first
                && Math.Abs(first.Want.Value - want.Value) >= 5e-05)
                t = t with { Skip = $"{t.Sheet}!{t.Ref} already takes {first.Want.Value:0.000} for {first.Want.Label}" };
            targets.Add(t);
        }
        return targets;
    }

    /// <summary>Writes every target without a skip reason and returns the backup's path. The
    /// workbook is copied first; Excel recalculates the formulas when it next opens it.</summary>
    public static string Apply(string phppFile, List<Target> targets, IProgress<string>? progress)
    {
        var pending = targets.Where(t => t.Skip == null).ToList();
        FileStream fs;
        try { fs = new FileStream(phppFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException x) when (x is not FileNotFoundException and not DirectoryNotFoundException)
        {
            throw new IOException($"{Path.GetFileName(phppFile)} is open in another program (Excel?): close it there and try again", x);
        }
        using (fs)
        {
            var backup = BackupPath(phppFile);
            using (var b = new FileStream(backup, FileMode.CreateNew)) fs.CopyTo(b);
            var saving = false;
            try
            {
                fs.Position = 0;
                // Not saved unless every cell is written, so a failure leaves the workbook as it was.
                using var doc = SpreadsheetDocument.Open(fs, true, new OpenSettings { AutoSave = false });
                var wb = doc.WorkbookPart!;
                foreach (var g in pending.GroupBy(t => t.Sheet))
                {
                    var data = SheetPart(wb, g.Key)?.Worksheet.GetFirstChild<SheetData>()
                               ?? throw new InvalidOperationException($"no sheet “{g.Key}” in the workbook");
                    foreach (var t in g)
                    {
                        var c = CellAt(data, t.Ref);
                        c.CellValue = new CellValue(t.Want.Value);
                        c.DataType = null;
                        c.InlineString = null;
                        progress?.Report($"{t.Want.Label}: {t.Want.Value:0.000} at {t.Sheet}!{t.Ref}");
                    }
                }
                // The cached results of the formulas that use these cells are stale until recalculated.
                var calc = wb.Workbook.CalculationProperties ??= new CalculationProperties();
                calc.FullCalculationOnLoad = true;
                saving = true;
                doc.Save();
            }
            catch when (!saving)
            {
                // Nothing was written, so the copy would only be clutter; once saving has begun it is kept.
                File.Delete(backup);
                throw;
            }
            return backup;
        }
    }

    // A formula that is only a reference to one cell, on this sheet or another.
    static readonly Regex Link = new(@"^\+?(?:(?:'(?<s>(?:[^']|'')+)'|(?<s>[A-Za-z_][\w.]*))!)?(?<ac>\$?)(?<c>[A-Z]{1,3})(?<ar>\$?)(?<r>\d+)$");

    static Target Follow(WorkbookPart wb, Dictionary<string, Dictionary<string, (string? F, double? V)>?> sheets, Cell want)
    {
        string sheet = want.Sheet, cref = want.Ref.ToUpperInvariant();
        string? via = null;
        for (var hop = 0; ; hop++)
        {
            if (!sheets.TryGetValue(sheet, out var cells)) sheets[sheet] = cells = Load(wb, sheet);
            if (cells == null) return new Target(want, sheet, cref, null, $"no sheet “{sheet}” in the workbook", via);
            cells.TryGetValue(cref, out var c);
            if (c.F == null) return new Target(want, sheet, cref, c.V, null, via);
            var m = Link.Match(c.F);
            if (!m.Success) return new Target(want, sheet, cref, c.V, $"{sheet}!{cref} holds a formula (={c.F})", via);
            if (hop == 10) return new Target(want, sheet, cref, c.V, $"{want.Sheet}!{want.Ref} links on through more than 10 cells", via);
            via ??= $"{want.Sheet}!{want.Ref}";
            if (m.Groups["s"].Success) sheet = m.Groups["s"].Value.Replace("''", "'");
            cref = m.Groups["c"].Value + m.Groups["r"].Value;
        }
    }

    /// <summary>Every cell of a sheet with a formula or a number: reference → (formula, number).
    /// Null when the sheet doesn't exist.</summary>
    static Dictionary<string, (string? F, double? V)>? Load(WorkbookPart wb, string sheet)
    {
        if (SheetPart(wb, sheet) is not { } part) return null;
        var cells = new Dictionary<string, (string? F, double? V)>(StringComparer.Ordinal);
        // Masters of shared formulas by index; the other cells of the range carry only the index.
        var shared = new Dictionary<uint, (string Ref, string F)>();
        using var reader = OpenXmlReader.Create(part);
        while (reader.Read())
        {
            if (reader.ElementType != typeof(XCell) || !reader.IsStartElement) continue;
            var c = (XCell)reader.LoadCurrentElement()!;
            if (c.CellReference?.Value is not { } r) continue;
            string? f = null;
            if (c.CellFormula is { } cf)
            {
                f = cf.Text;
                if (cf.FormulaType?.Value == CellFormulaValues.Shared && cf.SharedIndex?.Value is { } si)
                {
                    if (!string.IsNullOrEmpty(f)) shared[si] = (r, f);
                    else f = shared.TryGetValue(si, out var master) ? Shift(master.F, master.Ref, r) : "(shared formula)";
                }
            }
            double? v = c.DataType == null || c.DataType.Value == CellValues.Number
                ? double.TryParse(c.CellValue?.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null
                : null;
            if (f != null || v != null) cells[r] = (f, v);
        }
        return cells;
    }

    /// <summary>A shared formula as it reads in another cell of its range. Only a plain link is
    /// moved (that is all the writer follows); any other formula is returned as the master has it.</summary>
    static string Shift(string f, string from, string to)
    {
        var m = Link.Match(f);
        if (!m.Success) return f;
        var (c0, r0) = Split(from);
        var (c1, r1) = Split(to);
        var ci = ColumnNumber(m.Groups["c"].Value) + (m.Groups["ac"].Length > 0 ? 0 : c1 - c0);
        var ri = int.Parse(m.Groups["r"].Value, CultureInfo.InvariantCulture) + (m.Groups["ar"].Length > 0 ? 0 : r1 - r0);
        var sheet = m.Groups["s"].Success ? f[..(f.LastIndexOf('!') + 1)] : "";
        return $"{sheet}{m.Groups["ac"].Value}{ColumnName(ci)}{m.Groups["ar"].Value}{ri}";
    }

    internal static WorksheetPart? SheetPart(WorkbookPart wb, string sheet) =>
        wb.Workbook.Sheets?.Elements<Sheet>().FirstOrDefault(s => s.Name == sheet) is { Id.Value: { } id }
            ? (WorksheetPart)wb.GetPartById(id) : null;

    /// <summary>The cell at <paramref name="cref"/>, created with its row where missing, in order.</summary>
    static XCell CellAt(SheetData data, string cref)
    {
        var (col, r) = Split(cref);
        var row = data.Elements<Row>().FirstOrDefault(x => x.RowIndex?.Value >= r);
        if (row == null || row.RowIndex!.Value != r)
        {
            var added = new Row { RowIndex = (uint)r };
            if (row == null) data.Append(added); else data.InsertBefore(added, row);
            row = added;
        }
        var next = row.Elements<XCell>().FirstOrDefault(x => x.CellReference?.Value is { } v && Split(v).Col >= col);
        if (next != null && Split(next.CellReference!.Value!).Col == col) return next;
        var cell = new XCell { CellReference = cref };
        if (next == null) row.Append(cell); else row.InsertBefore(cell, next);
        return cell;
    }

    static string BackupPath(string file)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
        var stem = $"{Path.GetFileNameWithoutExtension(file)}_backup_{DateTime.Now:yyyyMMdd_HHmmss}";
        var path = Path.Combine(dir, stem + Path.GetExtension(file));
        for (var i = 2; File.Exists(path); i++) path = Path.Combine(dir, $"{stem}_{i}{Path.GetExtension(file)}");
        return path;
    }

    /// <summary>"AB12" → (28, 12).</summary>
    internal static (int Col, int Row) Split(string cref)
    {
        var i = 0;
        while (i < cref.Length && char.IsLetter(cref[i])) i++;
        return (ColumnNumber(cref[..i]), int.Parse(cref[i..].Replace("$", ""), CultureInfo.InvariantCulture));
    }

    internal static int ColumnNumber(string col) =>
        col.Replace("$", "").ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

    internal static string ColumnName(int n)
    {
        var s = "";
        for (; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
        return s;
    }
}
