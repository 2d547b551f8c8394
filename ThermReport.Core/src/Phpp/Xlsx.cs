/*
 * Opens a workbook file and turns the cached values of one sheet's rows into a map from cell
 * reference to value. The constructor loads the shared-string table once. Read then streams a
 * sheet's XML forward-only and converts each cell through Value using that table. Num and Str pull
 * typed values out of the returned map. The file stays open until Dispose.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace ThermReport.Core.Phpp;

/// <summary>Read-only PHPP workbook access: cached cell values as sparse cell maps.
/// Opened with read/write share, so Excel may keep the file open meanwhile.</summary>
public sealed class Xlsx : IDisposable
{
    private readonly SpreadsheetDocument _doc;
    private readonly FileStream _fs;
    private readonly string[] _shared;

    public Xlsx(string path)
    {
        var fs = _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        _doc = SpreadsheetDocument.Open(fs, false);
        // InnerText joins the rich-text runs of each item; without a table, every shared-string
        // cell reads as null.
        _shared = _doc.WorkbookPart.SharedStringTablePart?.SharedStringTable
                      .Elements<SharedStringItem>().Select(i => i.InnerText).ToArray()
                  ?? Array.Empty<string>();
    }

    public IEnumerable<string> SheetNames => _doc.WorkbookPart.Workbook.Sheets.Elements<Sheet>().Select(s => s.Name!.Value!);

    /// <summary>Loads rows <paramref name="rowFrom"/>..<paramref name="rowTo"/> of one sheet as
    /// cell-reference → value (strings, doubles, bools; missing cells absent).</summary>
    public Dictionary<string, object?> Read(string sheet, int rowFrom, int rowTo)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        var s = _doc.WorkbookPart.Workbook.Sheets.Elements<Sheet>().FirstOrDefault(x => x.Name == sheet);
        if (s == null)
            return result;

        using var reader = OpenXmlReader.Create((WorksheetPart)_doc.WorkbookPart.GetPartById(s.Id!));
        while (reader.Read())
        {
            if (reader.ElementType == typeof(Row) && reader.IsStartElement)
            {
                // A row whose r attribute is missing or non-numeric is not range-checked, so the
                // loop moves on into its cells.
                if (!int.TryParse(reader.Attributes.FirstOrDefault(a => a.LocalName == "r").Value, out var r))
                    continue;
                // Skip jumps past the row's children, so cells before the range are never loaded.
                if (r < rowFrom) { reader.Skip(); continue; }
                // Rows appear in ascending order, so no later row can fall inside the range.
                if (r > rowTo) break;
            }
            else if (reader.ElementType == typeof(Cell) && reader.IsStartElement)
            {
                var c = (Cell)reader.LoadCurrentElement()!;
                if (c.CellReference?.Value is { } cell)
                    result[cell] = Value(c, _shared);
            }
        }
        return result;
    }

    internal static object? Value(Cell c, string[] shared)
    {
        var raw = c.CellValue?.Text;
        var type = c.DataType?.Value;
        if (type == CellValues.SharedString)
            return int.TryParse(raw, out var i) && i < shared.Length ? shared[i] : null;
        if (type == CellValues.InlineString)
            return c.InlineString?.InnerText;
        if (type == CellValues.String)
            return raw;
        // Only the text "1" is true; any other text is false.
        if (type == CellValues.Boolean)
            return raw == "1";
        if (type == CellValues.Error)
            return null;
        if (raw == null)
            return null;
        // Untyped cells parse invariantly, so "1.5E3" gives 1500.0; text that isn't a number comes
        // back as the raw string.
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : raw;
    }

    // The document doesn't own the stream it was opened on, so both are closed here.
    public void Dispose() { _doc.Dispose(); _fs.Dispose(); }

    /// <summary>
    /// A missing cell or a non-double value gives null; a string "12" stays null.
    /// </summary>
    public static double? Num(Dictionary<string, object?> g, string cell) =>
        g.TryGetValue(cell, out var v) && v is double d ? d : null;

    /// <summary>
    /// Non-string values are formatted invariantly, so 2.5 becomes "2.5" and true becomes "True".
    /// </summary>
    public static string? Str(Dictionary<string, object?> g, string cell) =>
        g.TryGetValue(cell, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
}
