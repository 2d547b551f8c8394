namespace ThermReport.Core.Phpp;

// Climate zone, FRSI limit, FtFsBc and climate data set.
public sealed record PhppClimate(
    int? Zone,
    string? ZoneText,
    double? FrsiLimit,
    double? FtFsBc,
    string? ClimateDataSet);
