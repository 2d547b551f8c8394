namespace ThermReport.Core.Moisture;

/// <summary>
/// <b>ISO 52016-1 Annex B</b>: air changes of a ventilated cavity behind a façade, solved from the
/// wind and the stack effect through vent slots top and bottom, with the weather taken per hour.
/// </summary>
public static class CavityVentilation
{
    /// <summary>Shelter factor applied to the weather file's wind.</summary>
    public const double Shelter = 0.5;
    /// <summary>Stack temperature difference (K).</summary>
    public const double StackDt = 0.3;
    /// <summary>Cavity height and buoyancy height: one full storey, the usual vertically ventilated cavity.</summary>
    public const double HeightM = 2.7;
    /// <summary>Discharge coefficient of the vent openings.</summary>
    public const double Cd = 0.6;

    /// <summary>Free area of the vent slots, as a fraction of the gross slot area.</summary>
    public const double FreeArea = 0.5;

    /// <summary>
    /// Air changes per hour of a cavity behind a façade, from the wind resolved onto the façade and
    /// the stack pressure, through the vent slots at top and bottom.
    /// </summary>
    public static double Ach(double windMs, double windDirDeg, double facadeAz, double depthMm, double slotMm)
    {
        // Depth and slot width are floored at 1 mm, so zero or negative input can't divide by
        // zero.
        var d = Math.Max(depthMm, 1) / 1000;
        var A = Math.Max(slotMm, 1) / 1000 * FreeArea;        // slot strip times free area: the opening
        var cos = Math.Cos((windDirDeg - facadeAz) * Math.PI / 180);
        // The pressure difference is 0.1 × cos when the wind has a component onto the facade, and
        // a flat 0.02 otherwise, so wind from behind still drives a little flow.
        var dCp = cos > 0 ? 0.1 * cos : 0.02;
        var wp = Math.Max(windMs, 0) * Shelter;
        const double g = 9.81;
        // The driving term from wind plus stack. The stack part is 2 g H ΔT / T, with a reference
        // temperature of 288.15 K, so Cd·2·9.81·2.7·0.3/288.15 ≈ 0.033.
        var a = Cd * wp * wp * dCp + Cd * 2 * g * HeightM * StackDt / 288.15;
        var b = 1.2 * Math.Pow(d / (Cd * A), 2);              // lumped total friction
        var c = 0.0005832 / (d * d);                          // laminar friction
        // The positive root of b·v² + c·v − a = 0, the air velocity in m/s. Zero driving gives v =
        // 0.
        var v = (-c + Math.Sqrt(c * c + 4 * a * b)) / (2 * b);
        // Velocity to air changes per hour, with the cavity height as the flow length: 0.1 m/s
        // gives 0.1·3600/2.7 ≈ 133/h.
        return v * 3600 / HeightM;
    }

    /// <summary>Wind over `count` hours starting at `from`: the mean speed, and the direction of the
    /// vector mean (turned to x, y, summed, turned back).</summary>
    public static (double Ms, double Dir) MeanWind(IReadOnlyList<EpwHour> hours, int from, int count)
    {
        // Directions are averaged as vectors: 350° and 10° give 0°, not 180°. A count of 0 divides
        // by zero.
        double x = 0, y = 0, scalar = 0;
        for (var i = from; i < from + count; i++)
        {
            var h = hours[i];
            x += h.Wind * Math.Sin(h.WindDir * Math.PI / 180);
            y += h.Wind * Math.Cos(h.WindDir * Math.PI / 180);
            scalar += h.Wind;
        }
        // Atan2(x, y) measures from north, clockwise; adding 360 and taking the remainder keeps
        // the result in [0, 360).
        return (scalar / count, (Math.Atan2(x, y) * 180 / Math.PI + 360) % 360);
    }

    /// <summary>The model's assumptions, for the report.</summary>
    public static string Assumptions(double slotMm) =>
        $"cavity air changes from the weather file's wind, hour by hour, resolved onto the façade: wind × {Shelter} for shelter, ΔCp 0.1 between the vents " +
        $"facing the wind (0.02 otherwise), stack ΔT {StackDt} K (no sun), {slotMm:0} mm vent slots top and bottom ({FreeArea:P0} free, Cd {Cd}), " +
        $"laminar friction over a {HeightM} m storey — an estimate: sun on the cladding would add more";
}
