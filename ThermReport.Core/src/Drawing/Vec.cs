/*
 * An immutable two-dimensional point or direction, with sums, differences, negation, scaling,
 * length and distance.
 */
namespace ThermReport.Core.Drawing;

/// A point or direction in the drawing plane (mm).
public readonly record struct Vec(double X, double Y)
{
    public static Vec operator +(Vec a, Vec b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec operator -(Vec a, Vec b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec operator -(Vec a) => new(-a.X, -a.Y);
    public static Vec operator *(Vec a, double k) => new(a.X * k, a.Y * k);

    public double Len => Math.Sqrt(X * X + Y * Y);

    public static double Dot(Vec a, Vec b) => a.X * b.X + a.Y * b.Y;
    /// <summary>
    /// The scalar cross product: its sign says which side of a the vector b lies on, and its
    /// absolute value divided by a's length is b's distance from a's line.
    /// </summary>
    public static double Cross(Vec a, Vec b) => a.X * b.Y - a.Y * b.X;
    public static double Dist(Vec a, Vec b) => (a - b).Len;
}
