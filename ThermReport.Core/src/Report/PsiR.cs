using ThermReport.Core.Drawing;

namespace ThermReport.Core.Report;

/// <summary>one line of the report's psi table: the length block (Job.PsiTableRows) or one conversion term</summary>
public sealed record PsiRow(string Description, double? U, double? Length, double Q);

/// <summary>one term of the conversion from the combined (detail) psi to a whole-window psi</summary>
public sealed record ConversionTerm(string Name, double DT, double Dd, double U, double Product, string Source);
