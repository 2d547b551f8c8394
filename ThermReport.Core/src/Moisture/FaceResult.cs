/*
 * A record of one layer face's peak mould index and last-year humidity figures.
 */
using System.Text.Json.Serialization;

namespace ThermReport.Core.Moisture;

public sealed record FaceResult(string Layer, string Side, string SensitivityClass, double MaxMould,
    double RhMeanLastYear, double RhMaxLastYear, int HoursOver80LastYear);
