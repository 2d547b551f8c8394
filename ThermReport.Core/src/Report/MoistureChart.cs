/*
 * Records for drawing annotations: a labelled dimension line between two points, and a labelled
 * mark.
 */
namespace ThermReport.Core.Report;


public sealed record DimLine(ThermReport.Core.Thm.Pt A, ThermReport.Core.Thm.Pt B, string Text,
    SkiaSharp.SKColor Colour, float OffsetPx = 26);

/// <summary>A labelled point of interest.</summary>
public sealed record Mark(double X, double Y, string Label);
