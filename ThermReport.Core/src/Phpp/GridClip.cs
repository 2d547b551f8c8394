/*
 * Renders a rectangular block of one worksheet in an xlsx file as a PNG. UValuesBlock works out
 * the block's corners for an assembly, and Render takes those corners. Render first streams the
 * sheet's XML and keeps only the sheet format, the column definitions, the rows inside the block
 * and the merges overlapping it. It then loads the shared strings and styles, turns widths and
 * heights into running pixel edges, and collects each cell's text and format. It paints in layers
 * (fills, grid, merged areas, text), and uses Solid, Colour, Number and Wrap to turn cell
 * formatting into Skia colours, strings and lines.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SkiaSharp;

namespace ThermReport.Core.Phpp;

/// <summary>A block of a workbook's cells drawn as the spreadsheet shows it: column widths, row
/// heights, fills, bold/italic, number formats, merged cells and grid lines.</summary>
public static class GridClip
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Rows and columns (1-based, inclusive) of assembly <paramref name="n"/> on the PHPP U-values
    /// sheet. The assemblies follow each other every 21 rows; assembly 1's name stands in L8, its
    /// layers in rows 13–20 (columns L–R: sections with their λ, thickness in R) and its U-value in
    /// R25 (see PhppReader). The block runs from the heading row above the name to the U-value row,
    /// over L to S (S holds the units).
    /// </summary>
    public static (int Row0, int Col0, int Row1, int Col1) UValuesBlock(int n)
    {
        // Rows step by 21 per assembly: n = 1 gives r = 7, so rows 6 to 25 and columns 12 (L) to
        // 19 (S). n = 2 gives rows 27 to 46.
        var r = 7 + 21 * (n - 1);
        return (r - 1, 12, r + 18, 19);
    }

    /// <summary>PNG of the block; <paramref name="scale"/> multiplies the screen pixels (2 = sharp in print).</summary>
    public static byte[] Render(string xlsx, string sheet, (int Row0, int Col0, int Row1, int Col1) block, float scale)
    {
        var (r0, c0, r1, c1) = block;
        // FileShare.ReadWrite lets the file open even while another program holds it open for
        // writing.
        using var fs = new FileStream(xlsx, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var doc = SpreadsheetDocument.Open(fs, false);
        var wb = doc.WorkbookPart!;
        var part = PhppWriter.SheetPart(wb, sheet) ?? throw new InvalidOperationException($"no sheet “{sheet}” in the workbook");

        SheetFormatProperties? format = null;
        Columns? columns = null;
        var rows = new Dictionary<int, Row>();
        var merges = new List<(int R0, int C0, int R1, int C1)>();
        // The reader streams the sheet part, so rows outside the block are skipped without their
        // cells ever being built.
        using (var reader = OpenXmlReader.Create(part))
            while (reader.Read())
            {
                // The reader reports end elements too; only start elements carry data here.
                if (!reader.IsStartElement) continue;
                if (reader.ElementType == typeof(SheetFormatProperties)) format = (SheetFormatProperties)reader.LoadCurrentElement()!;
                else if (reader.ElementType == typeof(Columns)) columns = (Columns)reader.LoadCurrentElement()!;
                else if (reader.ElementType == typeof(Row))
                {
                    // Rows outside the block are passed over whole; the merged cells come after them.
                    if (!int.TryParse(reader.Attributes.FirstOrDefault(a => a.LocalName == "r").Value, out var r) || r < r0 || r > r1)
                        reader.Skip();
                    else rows[r] = (Row)reader.LoadCurrentElement()!;
                }
                else if (reader.ElementType == typeof(MergeCell)
                         && ((MergeCell)reader.LoadCurrentElement()!).Reference?.Value?.Split(':') is [var a, var b])
                {
                    var (ma, mb) = (PhppWriter.Split(a), PhppWriter.Split(b));
                    // This keeps any merge overlapping the block, even one that starts above it or
                    // to its left. The parts outside are cut away later, when rectangles are
                    // built.
                    if (ma.Row <= r1 && mb.Row >= r0 && ma.Col <= c1 && mb.Col >= c0) merges.Add((ma.Row, ma.Col, mb.Row, mb.Col));
                }
            }

        // Shared strings are looked up by position. A workbook without the table gives an empty
        // array.
        var shared = wb.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(i => i.InnerText).ToArray() ?? [];
        var styles = wb.WorkbookStylesPart?.Stylesheet;
        // These lists are indexed by a cell's StyleIndex and by a format's FontId and FillId. An
        // index past the end gives no format.
        var xfs = styles?.CellFormats?.Elements<CellFormat>().ToList() ?? [];
        var fonts = styles?.Fonts?.Elements<Font>().ToList() ?? [];
        var fills = styles?.Fills?.Elements<Fill>().ToList() ?? [];
        var numFmts = styles?.NumberingFormats?.Elements<NumberingFormat>()
            .ToDictionary(x => x.NumberFormatId!.Value, x => x.FormatCode?.Value ?? "General") ?? new Dictionary<uint, string>();

        // Widths in characters become pixels at 7 px a character (Calibri 11), the default 8 giving
        // Excel's 64 px; heights in points at 96 dpi.
        var defWidth = format?.DefaultColumnWidth?.Value ?? ((format?.BaseColumnWidth?.Value ?? 8) * 7 + 8) / 7.0;
        var defHeight = format?.DefaultRowHeight?.Value ?? 15;
        // colX[k] is the right edge of the k-th column of the block and colX[0] = 0. For example,
        // two default columns at scale 2 give 0, 128, 256.
        var colX = new float[c1 - c0 + 2];
        for (var c = c0; c <= c1; c++)
        {
            // A column element covers the range Min to Max. With no match, the default width is
            // used.
            var col = columns?.Elements<Column>().FirstOrDefault(x => x.Min?.Value <= c && x.Max?.Value >= c);
            // A hidden column has zero width, so its left and right edges coincide.
            var w = col?.Hidden?.Value == true ? 0 : (col?.Width?.Value ?? defWidth) * 7;
            colX[c - c0 + 1] = colX[c - c0] + (float)w * scale;
        }
        var rowY = new float[r1 - r0 + 2];
        for (var r = r0; r <= r1; r++)
        {
            rows.TryGetValue(r, out var row);
            // Points become pixels by 96/72: the default 15 pt row is 20 px, then multiplied by
            // scale.
            var h = row?.Hidden?.Value == true ? 0 : (row?.Height?.Value ?? defHeight) * 96 / 72;
            rowY[r - r0 + 1] = rowY[r - r0] + (float)h * scale;
        }

        var cells = new Dictionary<(int R, int C), (string Text, bool Number, CellFormat? Xf)>();
        foreach (var (r, row) in rows)
            foreach (var cell in row.Elements<Cell>())
            {
                if (cell.CellReference?.Value is not { } cr) continue;
                var (c, _) = PhppWriter.Split(cr);
                if (c < c0 || c > c1) continue;
                var xf = cell.StyleIndex?.Value is { } si && si < xfs.Count ? xfs[(int)si] : null;
                (string Text, bool Number) v = Xlsx.Value(cell, shared) switch
                {
                    double d => (d.ToString("R", Inv), true),
                    bool b => (b ? "TRUE" : "FALSE", false),
                    var o => (o as string ?? "", false),
                };
                // A cell without text is kept only if it has a format, so its fill can still be
                // painted.
                if (v.Text.Length > 0) cells[(r, c)] = (v.Text, v.Number, xf);
                else if (xf != null) cells[(r, c)] = ("", false, xf);
            }
        // The block must hold at least one non-empty cell, otherwise Render throws.
        if (!cells.Values.Any(x => x.Text.Length > 0))
            throw new InvalidOperationException($"{sheet}!{PhppWriter.ColumnName(c0)}{r0}:{PhppWriter.ColumnName(c1)}{r1} is empty");

        // The +1 keeps the last grid line, drawn at the final edge, inside the bitmap. Math.Max
        // keeps a zero-sized block at 1 px.
        int width = Math.Max(1, (int)Math.Ceiling(colX[^1]) + 1), height = Math.Max(1, (int)Math.Ceiling(rowY[^1]) + 1);
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var cv = surface.Canvas;
        cv.Clear(SKColors.White);
        using var grid = new SKPaint { Color = SKColor.Parse("#C8CED6"), StrokeWidth = Math.Max(1f, scale * 0.75f), IsStroke = true };
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };

        // The far row and column are clamped to the block, so a merge running past it is cut at
        // the edge. Callers clamp the near side themselves.
        SKRect Rect(int ra, int ca, int rb, int cb) =>
            new(colX[ca - c0], rowY[ra - r0], colX[Math.Min(cb, c1) - c0 + 1], rowY[Math.Min(rb, r1) - r0 + 1]);
        (int R0, int C0, int R1, int C1)? MergeAt(int r, int c)
        {
            foreach (var m in merges)
                if (r >= m.R0 && r <= m.R1 && c >= m.C0 && c <= m.C1) return m;
            return null;
        }

        // Fills, then the grid, then merged areas painted over their inner lines, then the text.
        foreach (var ((r, c), x) in cells)
            if (Colour(Solid(fills, x.Xf)) is { } fill && MergeAt(r, c) == null)
                using (var p = new SKPaint { Color = fill }) cv.DrawRect(Rect(r, c, r, c), p);
        for (var i = 0; i < colX.Length; i++) cv.DrawLine(colX[i], 0, colX[i], rowY[^1], grid);
        for (var i = 0; i < rowY.Length; i++) cv.DrawLine(0, rowY[i], colX[^1], rowY[i], grid);
        foreach (var m in merges)
        {
            // The rectangle is filled over the grid lines inside it and then outlined. A top-left
            // cell missing from the map gives a null format and so a white fill.
            var rect = Rect(Math.Max(m.R0, r0), Math.Max(m.C0, c0), m.R1, m.C1);
            cells.TryGetValue((m.R0, m.C0), out var x);
            using (var p = new SKPaint { Color = Colour(Solid(fills, x.Xf)) ?? SKColors.White }) cv.DrawRect(rect, p);
            cv.DrawRect(rect, grid);
        }

        var pad = 2 * scale;
        foreach (var ((r, c), x) in cells)
        {
            if (x.Text.Length == 0) continue;
            var merge = MergeAt(r, c);
            // Only a merge's top-left cell draws text, across the whole merged rectangle.
            if (merge is { } mm && (mm.R0 != r || mm.C0 != c)) continue;
            var rect = merge is { } m ? Rect(r, c, m.R1, m.C1) : Rect(r, c, r, c);
            if (rect.Width <= 0 || rect.Height <= 0) continue;   // a hidden row or column
            var font = x.Xf?.FontId?.Value is { } fi && fi < fonts.Count ? fonts[(int)fi] : null;
            // A Bold or Italic element without a value counts as on. The size turns points into
            // pixels: 11 pt is about 14.7 px before scaling.
            using var f = new SKFont(Report.Fonts.SkiaFace(font?.Bold is { } b && (b.Val?.Value ?? true), font?.Italic is { } it && (it.Val?.Value ?? true)),
                (float)(font?.FontSize?.Val?.Value ?? 11) * 96 / 72 * scale);
            ink.Color = Colour(font?.Color?.Rgb?.Value) ?? SKColors.Black;
            var text = x.Number ? Number(double.Parse(x.Text, Inv), x.Xf?.NumberFormatId?.Value ?? 0, numFmts, f, rect.Width - 2 * pad) : x.Text;
            var align = x.Xf?.Alignment?.Horizontal?.Value;
            // Without an explicit alignment, numbers go right and text goes left.
            var ta = align == HorizontalAlignmentValues.Center || align == HorizontalAlignmentValues.CenterContinuous ? SKTextAlign.Center
                : align == HorizontalAlignmentValues.Right || (align == null && x.Number) ? SKTextAlign.Right : SKTextAlign.Left;
            // Left-aligned text runs on over the empty cells to its right, as in the spreadsheet.
            var clip = rect;
            // Only unmerged, left-aligned, unwrapped text runs on. The clip grows one column at a
            // time while the next cell is empty and unmerged and the text still doesn't fit,
            // stopping at the block's last column.
            if (merge == null && ta == SKTextAlign.Left && x.Xf?.Alignment?.WrapText?.Value != true)
                for (var cc = c + 1; cc <= c1 && !(cells.TryGetValue((r, cc), out var n) && n.Text.Length > 0) && MergeAt(r, cc) == null; cc++)
                {
                    if (f.MeasureText(text) + 2 * pad <= clip.Width) break;
                    clip.Right = colX[cc - c0 + 1];
                    // No grid line under the text that runs on: the cell is painted again over its left line.
                    var under = Rect(r, cc, r, cc);
                    // Shrinking by half a stroke keeps the row lines above and below. Reaching one
                    // stroke left covers the column line the text crosses.
                    under.Inflate(0, -grid.StrokeWidth / 2);
                    under.Left -= grid.StrokeWidth;
                    // n is the default when the cell isn't in the map, which leads to a white
                    // paint.
                    using var p = new SKPaint { Color = Colour(Solid(fills, n.Xf)) ?? SKColors.White };
                    cv.DrawRect(under, p);
                }
            var lines = x.Xf?.Alignment?.WrapText?.Value == true ? Wrap(text, f, rect.Width - 2 * pad) : [text];
            var lh = f.Spacing;
            var v = x.Xf?.Alignment?.Vertical?.Value;
            // Bottom alignment is the default when none is set. For example, a bottom of 40, pad 4
            // and one 20 px line put the top at 16.
            var top = v == VerticalAlignmentValues.Top ? rect.Top + pad
                : v == VerticalAlignmentValues.Center ? rect.MidY - lh * lines.Count / 2
                : rect.Bottom - pad - lh * lines.Count;
            var tx = ta == SKTextAlign.Left ? rect.Left + pad : ta == SKTextAlign.Right ? rect.Right - pad : rect.MidX;
            cv.Save();
            cv.ClipRect(clip);
            for (var i = 0; i < lines.Count; i++)
                cv.DrawText(lines[i], tx, top + lh * i - f.Metrics.Ascent, ta, f, ink);
            cv.Restore();
        }

        using var img = surface.Snapshot();
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Only a solid pattern fill with an explicit RGB foreground gives a colour; any other fill
    /// gives null.
    /// </summary>
    static string? Solid(List<Fill> fills, CellFormat? xf) =>
        xf?.FillId?.Value is { } id && id < fills.Count && fills[(int)id].PatternFill is { } p
        && p.PatternType?.Value == PatternValues.Solid ? p.ForegroundColor?.Rgb?.Value : null;

    /// <summary>"FFRRGGBB" (ARGB) as a colour; theme and indexed colours give null.</summary>
    static SKColor? Colour(string? argb) =>
        argb is { Length: 8 } && uint.TryParse(argb, NumberStyles.HexNumber, Inv, out var u) ? new SKColor(u | 0xFF000000) : null;

    /// <summary>A number as its cell's format shows it. "General" gives as many digits as fit the width.</summary>
    static string Number(double v, uint id, Dictionary<uint, string> custom, SKFont f, float width)
    {
        var code = custom.TryGetValue(id, out var cc) ? cc : id switch
        {
            1 => "0", 2 => "0.00", 3 => "#,##0", 4 => "#,##0.00", 9 => "0%", 10 => "0.00%", 11 => "0.00E+00", 12 or 13 => "0.##", _ => "General"
        };
        // The first section, without colours/conditions ([Red]), padding (_x) or fill (*x).
        var section = code.Split(';')[0];
        // For example, "0.00_);[Red](0.00)" keeps its first section "0.00_)", and the next step
        // turns that into "0.00 ".
        section = System.Text.RegularExpressions.Regex.Replace(section, @"\[[^\]]*\]|\*.", "");
        // '?' becomes '#' because .NET custom numeric formats have no '?' placeholder.
        section = System.Text.RegularExpressions.Regex.Replace(section, @"_.", " ").Replace('?', '#');
        if (!section.Contains("General", StringComparison.OrdinalIgnoreCase) && section.Trim().Length > 0)
            return v.ToString(section, Inv);
        // "General" tries 10 significant digits, then fewer one at a time, down to one, until the
        // text fits. Pi gives "3.141592654", then "3.14159265", and so on.
        var text = v.ToString("G10", Inv);
        for (var p = 9; p > 0 && f.MeasureText(text) > width; p--) text = v.ToString("G" + p, Inv);
        return text;
    }

    /// <summary>
    /// Wraps greedily at spaces, keeping each '\n' as a break. A word wider than the width stays
    /// whole on its own line, and an empty paragraph gives an empty line.
    /// </summary>
    static List<string> Wrap(string text, SKFont f, float width)
    {
        var lines = new List<string>();
        foreach (var para in text.Split('\n'))
        {
            var line = "";
            foreach (var word in para.Split(' '))
            {
                var next = line.Length == 0 ? word : line + " " + word;
                // The length check puts the first word on a line even when it alone is too wide.
                if (line.Length > 0 && f.MeasureText(next) > width) { lines.Add(line); line = word; }
                else line = next;
            }
            lines.Add(line);
        }
        return lines;
    }
}
