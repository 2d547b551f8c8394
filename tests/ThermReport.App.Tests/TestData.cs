/*
 * Builds test input files on disk and returns each path, so a call can be passed straight to the
 * code that opens it. Phpp writes a spreadsheet package with one worksheet per PhppCells entry,
 * each cell a number or an inline string. Epw writes a weather text file: a location line and
 * seven header lines, then 8760 comma-separated hourly records.
 */
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using XCell = DocumentFormat.OpenXml.Spreadsheet.Cell;

namespace ThermReport.App.Tests;

/// <summary>Files the project page opens: a PHPP-shaped workbook with the sheets and cells
/// PhppReader reads, and an hourly weather year.</summary>
public static class TestData
{
    /// <summary>Two thermal bridges on Areas rows 145 and 146 (the first with a ψ already in V),
    /// one wall assembly (01ud) on U-values, and the climate, ground and ventilation cells.</summary>
    public static readonly (string Sheet, (string Ref, object Value)[] Cells)[] PhppCells =
    {
        ("Verification", new (string, object)[] { ("K5", "Test house"), ("L7", "Berlin"), ("K10", "DE0001 Berlin"),
            ("K11", "3: Cool-temperate"), ("K28", 20.0), ("N28", 25.0), ("F30", 4.0), ("K46", 0.70) }),
        ("Ventilation", new (string, object)[] { ("M8", 300.0), ("M27", 0.05), ("J32", 0.4) }),
        ("Climate", new (string, object)[] { ("D13", "3: Cool-temperate") }),
        ("Areas", new (string, object)[] {
            ("K145", 1.0), ("L145", "1 Wall corner"), ("M145", "15-Ambient"), ("N145", 1.0), ("T145", 10.0), ("V145", 0.05),
            ("K146", 2.0), ("L146", "2 Roof eaves"), ("M146", "15-Ambient"), ("N146", 1.0), ("T146", 20.0) }),
        ("Ground", new (string, object)[] { ("H18", 100.0), ("H19", 40.0), ("H20", 5.0), ("P18", 0.15) }),
        ("U-values", new (string, object)[] { ("L8", "Timber wall"), ("L13", "Stud"), ("M13", 0.13), ("R13", 140.0),
            ("M24", 0.13), ("M25", 0.04), ("R25", 0.18) }),
        ("Components", new (string, object)[] { ("A13", 0.0) }),
        ("Windows", new (string, object)[] { ("A23", 0.0) }),
    };

    /// <summary>Writes the workbook (cells in row, then column order, as Excel keeps them).</summary>
    public static string Phpp(string path)
    {
        using var doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new Workbook(new Sheets());
        uint id = 1;
        foreach (var (name, cells) in PhppCells)
        {
            var part = wb.AddNewPart<WorksheetPart>();
            var data = new SheetData();
            // Rows are keyed by the digits of each reference, "K145" giving 145; groups keep
            // first-appearance order, so PhppCells must list cells row by row. Any value that is
            // neither double nor string fails the string cast.
            foreach (var row in cells.GroupBy(c => uint.Parse(new string(c.Ref.Where(char.IsDigit).ToArray()))))
                data.Append(new Row(row.Select(c => c.Value is double d
                    ? new XCell { CellReference = c.Ref, CellValue = new CellValue(d) }
                    : new XCell { CellReference = c.Ref, DataType = CellValues.InlineString, InlineString = new InlineString(new Text((string)c.Value)) }))
                    { RowIndex = row.Key });
            part.Worksheet = new Worksheet(data);
            // Sheet ids count up from 1, and the relationship id ties each sheet entry to the part
            // that holds its data.
            wb.Workbook.Sheets!.Append(new Sheet { Name = name, SheetId = id++, Id = wb.GetIdOfPart(part) });
        }
        return path;
    }

    /// <summary>A whole year (8760 hours) of EPW weather: a yearly and daily temperature swing,
    /// sun by day and a little rain every fifth hour.</summary>
    public static string Epw(string path, double lat = 52.5, double lon = 13.4)
    {
        var sb = new StringBuilder();
        // Invariant formatting keeps a dot as the decimal sign, since a comma would split the
        // field.
        sb.Append(FormattableString.Invariant($"LOCATION,Test place,-,DEU,test,999999,{lat},{lon},1.0,34.0\n"));
        foreach (var h in new[] { "DESIGN CONDITIONS,0", "TYPICAL/EXTREME PERIODS,0", "GROUND TEMPERATURES,0",
                     "HOLIDAYS/DAYLIGHT SAVINGS,No,0,0,0", "COMMENTS 1,test year", "COMMENTS 2,", "DATA PERIODS,1,1,Data,Monday,1/1,12/31" })
            sb.Append(h).Append('\n');
        // 2023 has 365 days, so 8760 hours run exactly from 1 January to 31 December.
        var day = new DateTime(2023, 1, 1);
        for (int i = 0; i < 8760; i++)
        {
            var t = day.AddHours(i);
            // The yearly term peaks at 1 on day 200; the daily sine is 1 at noon, 0 at 6 and 18,
            // and negative by night. At noon on day 200 this gives θ 22 °C and sun 750; with the
            // yearly term near −1 in mid January, noon gives 4 °C and 150.
            double year = Math.Cos(2 * Math.PI * (t.DayOfYear - 200) / 365.0), hour = Math.Sin(Math.PI * (t.Hour - 6) / 12.0);
            double theta = 9 + 9 * year + 4 * hour, sun = Math.Max(0, hour) * (450 + 300 * year);
            // Every field not set below stays "0".
            var c = new string[35];
            Array.Fill(c, "0");
            (c[0], c[1], c[2], c[3], c[4]) = ("2023", t.Month.ToString(), t.Day.ToString(), (t.Hour + 1).ToString(), "0");
            c[5] = "?9?9?9?9E0?9?9?9?9?9?9?9?9?9?9?9?9?9?9?9*9*9?9*9";
            c[6] = theta.ToString("0.0", CultureInfo.InvariantCulture);
            c[7] = (theta - 4).ToString("0.0", CultureInfo.InvariantCulture);
            // Relative humidity is 70 % at noon and 90 % at midnight.
            c[8] = (80 - 10 * hour).ToString("0", CultureInfo.InvariantCulture);
            c[9] = "101325";
            // Global horizontal radiation, split 60/40 into the direct and diffuse fields that
            // follow.
            c[13] = sun.ToString("0", CultureInfo.InvariantCulture);
            c[14] = (sun * 0.6).ToString("0", CultureInfo.InvariantCulture);
            c[15] = (sun * 0.4).ToString("0", CultureInfo.InvariantCulture);
            (c[20], c[21]) = ("240", "3.5");
            // Liquid precipitation depth, on hours 0, 5, 10 and so on.
            c[33] = i % 5 == 0 ? "0.4" : "0";
            sb.Append(string.Join(',', c)).Append('\n');
        }
        File.WriteAllText(path, sb.ToString(), Encoding.Latin1);
        return path;
    }
}
