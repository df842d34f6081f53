namespace TorveTra.Model;

/// <summary>
/// Where in the picture a shot or a zoom sits, resolution free: the same normalized
/// space <see cref="CropRegion"/> and the zoom pan already work in, 0 to 1 from the
/// picture's own left and top edges, so the same point holds however the source is scaled.
/// </summary>
public readonly record struct FocusPoint(double X, double Y)
{
    /// <summary>Nothing pushes the focus off center.</summary>
    public static readonly FocusPoint Center = new(0.5, 0.5);

    /// <summary>Where the focus sits between this point and <paramref name="other"/>.</summary>
    /// <param name="other">The point to blend toward.</param>
    /// <param name="t">How far along to blend, 0 to 1.</param>
    public FocusPoint Interpolated(FocusPoint other, double t) =>
        new(X + (other.X - X) * t, Y + (other.Y - Y) * t);

    /// <summary>This point kept to the unit square.</summary>
    public FocusPoint Clamped() => new(Math.Clamp(X, 0, 1), Math.Clamp(Y, 0, 1));
}
