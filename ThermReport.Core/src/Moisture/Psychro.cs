namespace ThermReport.Core.Moisture;

/// <summary>
/// Psychrometrics: Tetens saturation vapour pressure (Pa, t in °C), its derivative, and the vapour
/// permeability of air.
/// </summary>
public static class Psychro
{
    public const double Hv = 2.501e6;      // J/kg, latent heat of evaporation
    public const double Cw = 4185;         // J/(kg K), specific heat of water
    // specific gas constant of water vapour
    public const double Rv = 461.5;        // J/(kg K)
    public const double PAtm = 101325;     // operative atmospheric pressure

    /// <summary>Tetens saturation pressure (Pa), t in °C.</summary>
    public static double Psat(double t) =>
        t >= 0 ? 610.5 * Math.Exp(17.269 * t / (237.3 + t))
               : 610.5 * Math.Exp(21.875 * t / (265.5 + t));

    /// <summary>d(Psat)/dt (Pa/K), t in °C.</summary>
    public static double DPsat(double t)
    {
        // The constants switch at 0 °C, from over-water to over-ice, so the derivative matches the
        // branch Psat uses.
        var a = t >= 0 ? 17.269 : 21.875;
        var b = t >= 0 ? 237.3 : 265.5;
        return Psat(t) * a * b / ((b + t) * (b + t));
    }

    /// <summary>
    /// Vapour permeability of still air, 2·10⁻⁷(t + 273.15)^0.81/pATM, t in °C.
    /// </summary>
    public static double DeltaAir(double t) => 2e-7 * Math.Pow(t + 273.15, 0.81) / PAtm;
}
