/*
 * Immutable double-precision points and sizes, with straight-line distance between points and the
 * shorter or longer side of a size.
 */
namespace TorveTra.Model;

public readonly record struct PointD(double X, double Y)
{
    public static readonly PointD Zero = new(0, 0);
    /// <summary>
    /// For example, (0,0) to (3,4) gives 5.
    /// </summary>
    public double DistanceTo(PointD other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
}

public readonly record struct SizeD(double Width, double Height)
{
    public static readonly SizeD Zero = new(0, 0);
    public double ShortSide => Math.Min(Width, Height);
    public double LongSide => Math.Max(Width, Height);
}
