namespace TorveTra.Core;

/// <summary>
/// A 2-D affine transform: x' = A·x + C·y + Tx, y' = B·x + D·y + Ty.
/// </summary>
public readonly record struct Affine(double A, double B, double C, double D, double Tx, double Ty)
{
    public static Affine Translation(double x, double y) => new(1, 0, 0, 1, x, y);

    public static Affine Scale(double x, double y) => new(x, 0, 0, y, 0, 0);

    /// <summary>A turn by <paramref name="radians"/>, clockwise on screen (Y down).</summary>
    public static Affine Rotation(double radians)
    {
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        return new(cos, sin, -sin, cos, 0, 0);
    }

    /// <summary>This transform followed by <paramref name="next"/>.</summary>
    public Affine Then(Affine next) => new(
        A * next.A + B * next.C, A * next.B + B * next.D,
        C * next.A + D * next.C, C * next.B + D * next.D,
        Tx * next.A + Ty * next.C + next.Tx, Tx * next.B + Ty * next.D + next.Ty);

    public PointD Apply(PointD p) => new(A * p.X + C * p.Y + Tx, B * p.X + D * p.Y + Ty);
}
