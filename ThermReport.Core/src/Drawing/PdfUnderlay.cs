/*
 * Declares an immutable record naming a PDF file and page, with four coordinates and a scale,
 * compared by value.
 */
namespace ThermReport.Core.Drawing
{
    public sealed record PdfUnderlay(
        string Path, int Page,
        double X0, double Y0, double X1, double Y1,
        double MmPerPt);
}
