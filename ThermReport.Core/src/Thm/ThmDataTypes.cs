using System.Collections.Generic;

namespace ThermReport.Core.Thm;

/// <summary>
/// Represents a 2D point in the THM model.
/// </summary>
/// <param name="X">The X coordinate of the point.</param>
/// <param name="Y">The Y coordinate of the point.</param>
public readonly record struct Pt(double X, double Y);

/// <summary>
/// Represents a material definition in the THM file.
/// </summary>
/// <param name="Name">The name of the material.</param>
/// <param name="Conductivity">The thermal conductivity of the material.</param>
/// <param name="EmissivityFront">The front emissivity of the material.</param>
/// <param name="EmissivityBack">The back emissivity of the material.</param>
/// <param name="Colour">The colour used to represent this material in the model.</param>
public sealed record Material(
    string Name,
    double Conductivity,
    double EmissivityFront,
    double EmissivityBack,
    string Colour
);

/// <summary>
/// Represents a boundary condition definition in the THM file.
/// </summary>
/// <param name="Name">The name of the boundary condition.</param>
/// <param name="Type">The type identifier for the boundary condition.</param>
/// <param name="FilmCoefficient">The surface film coefficient.</param>
/// <param name="HeatFlux">The prescribed heat flux value.</param>
/// <param name="Temperature">The defined surface temperature.</param>
/// <param name="RadiantTemperature">The effective radiant temperature.</param>
/// <param name="Colour">The colour applied to the boundary in visualisations.</param>
public sealed record BoundaryCondition(
    string Name,
    int Type,
    double FilmCoefficient,
    double HeatFlux,
    double Temperature,
    double RadiantTemperature,
    string Colour
);

/// <summary>
/// Represents a cavity region within the thermal model.
/// </summary>
/// <param name="Emissivity1">The emissivity of the first bounding surface of the cavity.</param>
/// <param name="Emissivity2">The emissivity of the second bounding surface of the cavity.</param>
/// <param name="Temperature1">The temperature of the first cavity boundary.</param>
/// <param name="Temperature2">The temperature of the second cavity boundary.</param>
/// <param name="WidthMm">The measured width of the cavity in millimetres.</param>
/// <param name="HeightMm">The measured height of the cavity in millimetres.</param>
/// <param name="AreaM2">The calculated area of the cavity in square metres.</param>
public sealed record Cavity(
    double Emissivity1,
    double Emissivity2,
    double Temperature1,
    double Temperature2,
    double WidthMm,
    double HeightMm,
    double AreaM2
);

/// <summary>
/// Represents an enclosed polygon region assigned to a specific material.
/// </summary>
/// <param name="Material">The name of the material assigned to the region.</param>
/// <param name="Points">An ordered list of points defining the polygon boundary.</param>
/// <param name="Cavity">A nested cavity within this polygon.</param>
public sealed record MaterialPolygon(
    string Material,
    IReadOnlyList<Pt> Points,
    Cavity? Cavity
);

/// <summary>
/// Represents a segment of a boundary condition along the model perimeter.
/// </summary>
/// <param name="Bc">The name of the boundary condition applied to the segment.</param>
/// <param name="UFactorTag">The U-factor tag associated with the segment.</param>
/// <param name="Points">An ordered list of points defining the boundary segment.</param>
public sealed record BcSegment(
    string? Bc,
    string UFactorTag,
    IReadOnlyList<Pt> Points
);
