/*
 * Immutable value record describing one material; records with equal members compare equal.
 */
namespace ThermReport.Core.Drawing;

/// <summary>
/// Only the first four members are required; omitted ones default to empty Cavity, Eps1 and Eps2 of
/// 0.9, and null Hygro and Props.
/// </summary>
public sealed record JMaterial(string Name, double Lambda, string Colour, string Source,
    string Cavity = "", double Eps1 = 0.9, double Eps2 = 0.9, string? Hygro = null,
    bool Custom = false, HygroProps? Props = null);
