/*
 * Builds a small spreadsheet with the OpenXML SDK and checks the workbook code against it: which
 * requested writes `PhppWriter.Plan` accepts, skips or redirects; that `Apply` refuses a file
 * another stream holds; the PNG size `GridClip.Render` produces; and the ventilation figures
 * `PhppReader` derives. Each test calls `Book()` to write `p.xlsx` into the instance's own temp
 * directory, and `Dispose` removes that directory. `Content` fixes what the workbook holds, and
 * `Cells` lists the writes, whose order the plan assertions index by position.
 */
using System.Buffers.Binary;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ThermReport.Core.Phpp;
using Xunit;
using XCell = DocumentFormat.OpenXml.Spreadsheet.Cell;

namespace ThermReport.Tests;

public class PhppWriterTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own directory, deleted
    /// recursively by `Dispose`.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("phpp").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Marks a formula cell. `Text` becomes the cell's formula and `Cached` its stored value, so a
    /// reader that doesn't evaluate formulas still sees a number.
    /// </summary>
    private sealed record F(string Text, double Cached);

    // A PHPP-shaped workbook: cells in row, then column order; F is a formula with its cached value.
    private static readonly (string Sheet, (string Ref, object Value)[] Cells)[] Content =
    {
        ("Areas", new (string, object)[] { ("V150", 0.05), ("X150", new F("V150*2", 0.1)), ("V151", new F("V150", 0.05)),
            ("V152", new F("Components!IR13", 0.04)), ("V154", new F("$V$150", 0.05)) }),
        ("Components", new (string, object)[] { ("IO13", "01ud"), ("IP13", "Frame"), ("IR13", 0.04) }),
        ("U-values", new (string, object)[] { ("L8", "Timber wall"), ("L13", "Stud"), ("M13", 0.13), ("R13", 140.0), ("R25", 0.18) }),
        ("Ventilation", new (string, object)[] { ("M8", 300.0), ("M27", 0.05), ("J32", 0.4) }),
        ("Verification", new (string, object)[] { ("K28", 20.0), ("N28", 25.0), ("F30", 4.0) }),
    };

    /// <summary>
    /// Each entry targets one case. `V150` is plain. `X150` is a computed formula. `V151` and
    /// `V152` are links. Sheet "Nope" doesn't exist. `V153` is an empty cell. `V154`, via `$V$150`,
    /// asks 0.07 of the cell `plan[0]` and `plan[2]` already set to 0.06.
    /// </summary>
    private static readonly List<PhppWriter.Cell> Cells = new()
    {
        new("Areas", "V150", 0.06, "TB1 ψ"), new("Areas", "X150", 0.7, "TB1 fRsi"), new("Areas", "V151", 0.06, "TB2 ψ"),
        new("Areas", "V152", 0.03, "TB3 ψ"), new("Nope", "A1", 1, "lost"), new("Areas", "V153", 0.02, "TB4 ψ"),
        new("Areas", "V154", 0.07, "TB5 ψ"),
    };

    /// <summary>
    /// Rows are grouped by the digits of each reference. Because `Content` lists cells in
    /// row-then-column order, rows and cells come out ascending, as the sheet XML expects.
    /// </summary>
    private string Book()
    {
        var path = Path.Combine(_dir, "p.xlsx");
        using var doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new Workbook(new Sheets());
        // Sheet ids count up from 1 in `Content` order.
        uint id = 1;
        foreach (var (name, cells) in Content)
        {
            var part = wb.AddNewPart<WorksheetPart>();
            var data = new SheetData();
            // For example, `"IR13"` keeps its digits `"13"` and becomes row 13. Strings go in as
            // inline strings, so no shared-string part is needed.
            foreach (var row in cells.GroupBy(c => uint.Parse(new string(c.Ref.Where(char.IsDigit).ToArray()))))
                data.Append(new Row(row.Select(c => c.Value switch
                {
                    double d => new XCell { CellReference = c.Ref, CellValue = new CellValue(d) },
                    F f => new XCell { CellReference = c.Ref, CellFormula = new CellFormula(f.Text), CellValue = new CellValue(f.Cached) },
                    _ => new XCell { CellReference = c.Ref, DataType = CellValues.InlineString, InlineString = new InlineString(new Text((string)c.Value)) },
                })) { RowIndex = row.Key });
            part.Worksheet = new Worksheet(data);
            // `Sheets` was created with the workbook above, so the null-forgiving operator holds.
            wb.Workbook.Sheets!.Append(new Sheet { Name = name, SheetId = id++, Id = wb.GetIdOfPart(part) });
        }
        return path;
    }

    [Fact]
    public void PlanShowsCurrentValuesFollowsLinksAndSkipsFormulas()
    {
        // `plan[2]` follows `V151`'s formula to `V150` and records the origin in `Via`. `plan[3]`
        // follows a cross-sheet link to `Components!IR13`.
        var plan = PhppWriter.Plan(PhppReader.Read(Book()), Cells);
        Assert.Equal((0.05, (string?)null, (string?)null), (plan[0].Current, plan[0].Skip, plan[0].Via));
        Assert.Contains("formula", plan[1].Skip);
        Assert.Equal(("Areas", "V150", 0.05, "Areas!V151"), (plan[2].Sheet, plan[2].Ref, plan[2].Current, plan[2].Via));
        Assert.Null(plan[2].Skip);
        Assert.Equal(("Components", "IR13", 0.04, (string?)null), (plan[3].Sheet, plan[3].Ref, plan[3].Current, plan[3].Skip));
        Assert.Contains("no sheet", plan[4].Skip);
        Assert.Equal((null, null), (plan[5].Current, plan[5].Skip));
        // A second link to V150 with another value can't be sent as well.
        Assert.Equal("V150", plan[6].Ref);
        Assert.Contains("already takes", plan[6].Skip);
    }

    [Fact]
    public void ApplyRefusesAWorkbookOpenElsewhere()
    {
        var path = Book();
        var plan = PhppWriter.Resolve(path, Cells);
        // The open read stream allows only other readers, so `Apply`'s attempt to write fails with
        // `IOException`.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.Throws<IOException>(() => PhppWriter.Apply(path, plan, null));
        // Only `p.xlsx` remains, so the failed `Apply` left no extra file in the directory.
        Assert.Single(Directory.GetFiles(_dir));
    }

    [Fact]
    public void RendersAnAssemblyBlockOfTheUValuesSheet()
    {
        var path = Book();
        var png = GridClip.Render(path, "U-values", GridClip.UValuesBlock(1), 2f);
        // The first four bytes are the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        // Columns L–S at the default 64 px and rows 6–25 at the default 20 px, doubled.
        Assert.Equal((8 * 64 * 2 + 1, 20 * 20 * 2 + 1),
            (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        // The second assembly block throws `InvalidOperationException` on this workbook.
        Assert.Throws<InvalidOperationException>(() => GridClip.Render(path, "U-values", GridClip.UValuesBlock(2), 2f));
    }

    [Fact]
    public void ReaderTakesVentilationFromTheWorkbooksCells()
    {
        var v = PhppReader.Read(Book()).Ventilation!;
        // The expected 120 equals `M8`'s 300 × `J32`'s 0.4.
        Assert.Equal(120, v.AirflowM3h!.Value, 9);
        // The total is (120 + `M27` 0.05 × `M8` 300) m³/h = 135 m³/h, divided by 3600 gives 0.0375
        // m³/s.
        Assert.Equal((120 + 0.05 * 300) / 3600, v.TotalAirM3s!.Value, 9);
    }
}
