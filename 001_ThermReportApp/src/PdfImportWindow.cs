using Avalonia.Controls;
using Avalonia.Media.Imaging;
using ThermReport.Core.Drawing;

namespace ThermReport.App;

// PLACEHOLDER signatures (being written for real under issue 9).
public sealed class PdfImportWindow : Window
{
    public sealed class Result
    {
        public required PdfUnderlay Underlay { get; init; }
        public DxfImport? Import { get; init; }
        public int LinesLeftOut { get; init; }
    }
    public static Func<PdfImportWindow, Task>? TestHook { get; set; }
    public double Scale1In { get; set; }
    public Task SetImageScaleOnceAsync() => throw new NotImplementedException();
    public void Accept() => throw new NotImplementedException();
    public Task TestRunAsync(int page, string scale, bool vectors, string png, bool trace) => throw new NotImplementedException();
    public static Task<Result?> ShowAsync(Window owner, string path, bool test) => throw new NotImplementedException();
    public static Bitmap ToBitmap(byte[] bgra, int w, int h) => throw new NotImplementedException();
}
