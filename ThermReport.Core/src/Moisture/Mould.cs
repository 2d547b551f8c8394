namespace ThermReport.Core.Moisture;

/// <summary>
/// Mould index (VTT model): growth while the surface is above 0 °C and above the
/// critical RH, a slow decline otherwise (M = 0 at the run start unless given).
/// Under ASHRAE 160 each sensitivity class keeps its own temperature cut and W
/// factor; otherwise the cut is 20 °C, W = 0 and a surface-quality term applies.
/// </summary>
public static class Mould
{
    public static readonly Dictionary<string, (double K1a, double K1b, double A, double B, double C, double RhMin, double W, double Cut)> Classes = new()
    {
        ["very_sensitive"] = (1, 2, 1.0, 7.0, 2.0, 80, 0, 20),
        ["sensitive"] = (0.578, 0.386, 0.3, 6.0, 1.0, 80, 1, 20),
        ["medium_resistant"] = (0.072, 0.097, 0.0, 5.0, 1.5, 85, 1, 7),
        ["resistant"] = (0.033, 0.014, 0.0, 3.0, 1.0, 85, 1, 7),
    };

    /// <summary>Critical RH (%) from temperature.</summary>
    public static double RhCrit(double theta, double rhMin, double cut = 20.0) =>
        theta > cut ? rhMin : Math.Max(-0.00267 * theta * theta * theta + 0.16 * theta * theta - 3.13 * theta + 100.0, rhMin);

    /// <summary>
    /// Mould index series for a temperature / RH series.
    /// </summary>
    /// <param name="rh">Either 0–100 or 0–1 (a fraction is converted to percent).</param>
    public static double[] Index(IReadOnlyList<double> theta, IReadOnlyList<double> rh,
        string sensitivity = "sensitive", double k3 = 0.1, string standard = "ashrae160",
        double sq = 0, double m0 = 0)
    {
        // Detects a 0–1 fraction from the series maximum, so a percent series whose values never
        // exceed 1 % would be scaled up by 100.
        var frac = rh.Max() <= 1.000000001;
        var s = new State(sensitivity, k3, standard, sq, m0);
        var outp = new double[theta.Count];
        for (int i = 0; i < theta.Count; i++) outp[i] = s.Step(theta[i], frac ? rh[i] * 100 : rh[i]);
        return outp;
    }

    /// <summary>Stateful mould-index integrator: Step(theta, rh%) per hour.</summary>
    public sealed class State
    {
        readonly double _k1a, _k1b, _a, _b, _c, _rhMin, _w, _cut, _k3, _sq;
        readonly bool _ashrae;
        public double M, Max;
        /// <summary>
        /// Hours since conditions were last favourable; starting large puts a fresh run in the
        /// slowest decline band.
        /// </summary>
        double _since = 1e9;

        public State(string sensitivity = "sensitive", double k3 = 0.1, string standard = "ashrae160",
            double sq = 0, double m0 = 0)
        {
            // An unknown sensitivity name throws KeyNotFoundException.
            var (k1a, k1b, a, b, c, rhMin, w, cut) = Classes[sensitivity];
            _k1a = k1a; _k1b = k1b; _a = a; _b = b; _c = c; _rhMin = rhMin; _cut = cut;
            _ashrae = standard == "ashrae160";
            // Outside ASHRAE 160 every class uses the 20 °C cut and W = 0, whatever its table
            // values.
            if (!_ashrae) _cut = 20;
            _w = _ashrae ? w : 0; _k3 = k3; _sq = sq; M = m0; Max = m0;
        }

        public double Step(double t, double rhPercent)
        {
            var rh = rhPercent;
            var rhCrit = RhCrit(t, _rhMin, _cut);
            if (t > 0 && rh > rhCrit)
            {
                _since = 0;
                // Relative distance of the RH above the critical RH toward 100 %; at a critical RH
                // of 100 it is set to 1, avoiding a divide by zero.
                var sv = rhCrit < 100 ? (rhCrit - rh) / (rhCrit - 100) : 1.0;
                var rm = _a + _b * sv - _c * sv * sv;
                var k1 = M < 1 ? _k1a : _k1b;
                // Growth slows as M nears the ceiling rm and stops at or above it.
                var f = Math.Max(1 - Math.Exp(2.3 * (M - rm)), 0);
                // Log of a non-positive temperature or RH can't occur, as the branch only runs
                // when t > 0 and rh exceeds the critical RH.
                var lmd = -0.68 * Math.Log(t) - 13.9 * Math.Log(rh) + 0.14 * _w + 66.02;
                // ASHRAE divides by 168 hours a week; the other form divides by 7 days and then by
                // 24, i.e. the same hourly step, plus the surface-quality term.
                M += _ashrae ? k1 * f / (168 * Math.Exp(lmd))
                    : k1 * f / (7 * Math.Exp(lmd - 0.33 * _sq)) / 24;
            }
            else
            {
                _since += 1;
                // Decline runs in three phases: faster for the first 6 hours, none from 7 to 24
                // hours, slower after that, all scaled by k3.
                var rate = _since <= 6 ? -0.00133 : _since <= 24 ? 0 : -0.000667;
                // Never falls below zero.
                M = Math.Max(0, M + _k3 * rate);
            }
            if (M > Max) Max = M;
            return M;
        }
    }
}
