namespace ThermReport.Core.Phpp;

// One frame row with its ψ-values and related frame data. The Psi* values are
// nullable; SidesLength, TopLength and BottomLength are the frame's edge lengths.
public sealed record PhppFrame(
    int Row,
    string Id,
    string Name,
    double? Uf,
    double? WidthMm,
    double? PsiG,
    double? MinFrsi,
    double? PsiSides,
    double? PsiTop,
    double? PsiBottom,
    double? PsiThreshold,
    int Windows,
    double SidesLength,
    double TopLength,
    double BottomLength);
