namespace ThermReport.Core.Phpp;

// Ground geometry and slab data. DesignGroundTemp is the slab edge's design-ground
// temperature Tg; it is optional.
public sealed record PhppGround(
    double? Area,
    double? Perimeter,
    double? BDash,
    double? SlabU,
    double? DesignGroundTemp = null)
{
    // Implied slab delta-T = Tair - design Tg, with the base Tair of 20 °C.
    public double? SlabDeltaT => DesignGroundTemp is { } tg ? 20 - tg : null;
}
