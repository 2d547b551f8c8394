using ThermReport.Core.Moisture;

namespace ThermReport.Core.Calc;

/// <summary>Limit of the standardised surface temperature factor after the PHPP method, derived from
/// monthly outdoor temperature and air water content.</summary>
public static class FrsiPhpp
{
    /// <summary>Saturation pressure over water or ice at temperature `t` (°C).</summary>
    private static double Psat(double t) =>
        611.0 * Math.Exp(0.000191275 + 0.07258 * t - 0.0002939 * t * t + 9.841e-7 * t * t * t
                         - 1.92e-9 * t * t * t * t);

    /// <summary>The temperature whose saturation pressure equals vapour pressure `p`.</summary>
    private static double ThetaOf(double p) => (Math.Pow(p / 288.68, 0.12469) - 1.098) * 100.0;

    /// <summary>Value of a least-squares line at x = 0, for points at x = 1…n.</summary>
    private static double TrendAtZero(double[] y)
    {
        var n = y.Length;
        var middle = (n + 1) / 2.0;
        var mean = System.Linq.Enumerable.Average(y);
        double sxy = 0, sxx = 0;
        for (var k = 0; k < n; k++)
        {
            sxy += (k + 1 - middle) * (y[k] - mean);
            sxx += (k + 1 - middle) * (k + 1 - middle);
        }

        // Intercept of the fitted line is the mean minus slope times the mean x. For ranked
        // temperatures 1, 2, …, 12 the slope is 1 and the result is 0.
        return mean - sxy / sxx * middle;
    }

    /// <summary>
    /// The rounded and raw limit, the outdoor design temperature, outdoor and indoor water content, the
    /// surface temperature at 20 °C, the winter and summer factors and the weight between them.
    /// </summary>
    public sealed record Result(
        double Limit,
        double LimitRaw,
        double ThetaE,
        double Xe,
        double Xi,
        double ThetaSi20,
        double F20,
        double F25,
        double Weight);

    /// <summary>
    /// Monthly outdoor temperature and water content, air change, moisture recovery, moisture load and the
    /// interior temperatures in winter and summer.
    /// </summary>
    public sealed record Inputs(
        double[] MonthlyTheta,
        double[] MonthlyX,
        double AirChange = 0.35,
        double MoistureRecovery = 0.0,
        double MoistureLoad = 2.0,
        double InteriorWinter = 20,
        double InteriorSummer = 25);

    /// <summary>
    /// The limit for twelve months of outdoor climate.
    /// </summary>
    public static Result Calculate(Inputs inputs)
    {
        if (inputs.MonthlyTheta.Length != 12 || inputs.MonthlyX.Length != 12)
            throw new System.ArgumentException("Twelve months of temperature and humidity are needed");

        // Sorting ascending makes the trend fall from the coldest month, so the value at x = 0
        // lies below the coldest monthly mean.
        var ranked = inputs.MonthlyTheta.OrderBy(t => t).ToArray();

        // outdoor design temperature: trend of the ranked monthly temperatures, taken at zero
        var thetaE = TrendAtZero(ranked);

        // outdoor water content of the coldest month and the indoor water content it gives with
        // ventilation and moisture load
        var coldestMonth = Array.IndexOf(inputs.MonthlyTheta, inputs.MonthlyTheta.Min());
        var xe = inputs.MonthlyX[coldestMonth];
        const double rho = 1.18, cp = 2.5;
        var airConductance = inputs.AirChange * cp * rho * (1 - inputs.MoistureRecovery);
        const double hDiffusion = 0.02065;
        // Moisture load is converted from g to kg. With the defaults the conductance is
        // 0.35·2.5·1.18 = 1.0325, and the indoor air gains 0.002 / 1.05315 ≈ 0.0019 kg/kg over the
        // outdoor air.
        var xi = (airConductance * xe + hDiffusion * xe + inputs.MoistureLoad / 1000.0) / (airConductance + hDiffusion);

        // relative humidity of the indoor air at `ti` °C, and the surface temperature at which it reaches 80 %
        double LimitFor(double ti, bool winter)
        {
            // The indoor relative humidity at `ti`, as a fraction of saturation.
            var rhIn = xi / (0.6222 + xi) * 101300 / Psat(ti);
            // Winter humidity is held at 35 % or more, and summer humidity at 60 % or less.
            rhIn = winter ? Math.Max(0.35, rhIn) : Math.Min(0.6, rhIn);
            var thetaSi = ThetaOf(rhIn * Psat(ti) / 0.8);
            // Returns 0 when either temperature is not above the design temperature. This also
            // keeps the divisor positive.
            return thetaSi > thetaE && ti > thetaE ? Math.Max(0, (thetaSi - thetaE) / (ti - thetaE)) : 0.0;
        }

        var f20 = LimitFor(inputs.InteriorWinter, true);
        var f25 = LimitFor(inputs.InteriorSummer, false);

        // The weight is 0 (winter only) for a design temperature of 10 °C or below, and 1 (summer
        // only) at 15 °C or above. At 12.5 °C it is 0.5.
        var w = Math.Min(1.0, Math.Max(0.0, (thetaE - 10) / 5));
        var limit = w * f25 + (1 - w) * f20;

        // Only the winter clamp and winter temperature apply here, whatever the summer inputs are.
        var rh20 = Math.Max(0.35, xi / (0.6222 + xi) * 101300 / Psat(inputs.InteriorWinter));
        var tsi20 = ThetaOf(rh20 * Psat(inputs.InteriorWinter) / 0.8);

        // The rounded limit goes to two decimals, and the unrounded value is kept beside it.
        return new Result(Math.Round(limit, 2), limit, thetaE, xe, xi, tsi20, f20, f25, w);
    }

    /// <summary>
    /// The limit at a constant outdoor condition, used until a climate is set, with a note that states the
    /// basis of the figure.
    /// </summary>
    public static (Result Result, string Note) Steady(
        double airChange = 0.35,
        double moistureLoad = 2,
        double recovery = 0,
        double thetaE = -1,
        double rhE = 0.8)
    {
        var p = rhE * Psat(thetaE);
        // Mixing ratio at a fixed total pressure of 101300 Pa, matching the conversion in
        // `Monthly`.
        var x = 0.6222 * p / (101300 - p);
        var steady = new Inputs(
            Enumerable.Repeat(thetaE, 12).ToArray(),
            Enumerable.Repeat(x, 12).ToArray(),
            airChange,
            recovery,
            moistureLoad);
        var result = Calculate(steady);
        var note = $"standard condition until a climate is set: PHPP method at a constant {thetaE:0.#} °C / {rhE:P0} RH outside (indoor 20 °C, {result.Xi * 1000:0.0} g/kg from air change {airChange:0.##}/h and {moistureLoad:0.##} g/(m²h); 80 % surface RH)";
        return (result, note);
    }

    /// <summary>Monthly means of outdoor temperature (°C) and air water content (kg per kg dry air) of a
    /// weather file.</summary>
    public static (double[] Theta, double[] X) Monthly(Epw epw)
    {
        var theta = new double[12];
        var x = new double[12];
        for (var m = 1; m <= 12; m++)
        {
            var hours = epw.Hours.Where(h => h.Month == m).ToList();
            // A month with no hours would make Average throw, so this reports the month instead.
            if (hours.Count == 0)
                throw new System.IO.InvalidDataException($"The weather file has no hours in month {m}");
            theta[m - 1] = hours.Average(h => h.Theta);
            x[m - 1] = hours.Average(h =>
            {
                var pw = h.Rh * Psat(h.Theta);
                return 0.6222 * pw / (101300 - pw);
            });
        }

        return (theta, x);
    }
}
