namespace TorveTra.Core;

/// <summary>A point and a size in the axes After Effects uses — pixels, Y down.</summary>
public readonly record struct PointD(double X, double Y)
{
    public static readonly PointD Zero = new(0, 0);
    public double DistanceTo(PointD other) =>
        System.Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
    public PointD Applying(Affine t) => t.Apply(this);
}

public readonly record struct SizeD(double Width, double Height)
{
    public static readonly SizeD Zero = new(0, 0);
}
