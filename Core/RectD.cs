namespace TorveTra.Core;

/// <summary>A rectangle in the same axes as <see cref="PointD"/>: pixels, Y down.</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public static readonly RectD Empty = new(0, 0, 0, 0);

    public RectD(PointD origin, SizeD size) : this(origin.X, origin.Y, size.Width, size.Height) { }

    public double MinX => X;
    public double MidX => X + Width / 2;
    public double MaxX => X + Width;
    public double MinY => Y;
    public double MidY => Y + Height / 2;
    public double MaxY => Y + Height;
    public PointD Origin => new(X, Y);
    public SizeD Size => new(Width, Height);
    public PointD Center => new(MidX, MidY);
    public bool IsEmpty => !(Width > 0) || !(Height > 0);

    /// <summary>The smallest rectangle on whole pixels that holds this one.</summary>
    public RectD Integral()
    {
        double x = Math.Floor(X), y = Math.Floor(Y);
        return new(x, y, Math.Ceiling(MaxX) - x, Math.Ceiling(MaxY) - y);
    }

    /// <summary>The part both share, or <see cref="Empty"/> when they don't meet.</summary>
    public RectD Intersection(RectD other)
    {
        double x = Math.Max(X, other.X), y = Math.Max(Y, other.Y);
        double right = Math.Min(MaxX, other.MaxX), bottom = Math.Min(MaxY, other.MaxY);
        return right > x && bottom > y ? new(x, y, right - x, bottom - y) : Empty;
    }

    public RectD Union(RectD other)
    {
        if (IsEmpty) return other;
        if (other.IsEmpty) return this;
        double x = Math.Min(X, other.X), y = Math.Min(Y, other.Y);
        return new(x, y, Math.Max(MaxX, other.MaxX) - x, Math.Max(MaxY, other.MaxY) - y);
    }

    /// <summary>Moves each edge in by <paramref name="dx"/> and <paramref name="dy"/>; negative grows it.</summary>
    public RectD Inset(double dx, double dy) => new(X + dx, Y + dy, Width - 2 * dx, Height - 2 * dy);

    public RectD Offset(double dx, double dy) => new(X + dx, Y + dy, Width, Height);

    public bool Contains(PointD point) => point.X >= X && point.X <= MaxX && point.Y >= Y && point.Y <= MaxY;

    public static RectD Lerp(RectD a, RectD b, double t) => new(
        a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
        a.Width + (b.Width - a.Width) * t, a.Height + (b.Height - a.Height) * t);
}
