/*
 * A value rectangle stored as origin and size, with derived edges and centre, plus helpers that
 * build or move one.
 */
namespace TorveTra.Animation;

/// <summary>
/// An axis-aligned rectangle with the measurements the animation needs.
/// </summary>
public readonly record struct MotionRect(double X, double Y, double Width, double Height)
{
  /// <summary>The edges of a rectangle taken as what it spans.</summary>
  public double Left => X;
  public double Top => Y;
  /// <summary>
  /// Width may be negative when built from reversed edges, and then Right lies left of Left.
  /// </summary>
  public double Right => X + Width;
  public double Bottom => Y + Height;
  public double CenterX => X + (Width / 2);
  public double CenterY => Y + (Height / 2);

  /// <summary>A rectangle with these corners, wherever they are.</summary>
  public static MotionRect FromEdges(double left, double top, double right, double bottom) => new(left, top, right - left, bottom - top);

  /// <summary>A rectangle of this size centred on a point.</summary>
  public static MotionRect Around(double centerX, double centerY, double width, double height)
    => new(centerX - (width / 2), centerY - (height / 2), width, height);

  /// <summary>
  /// Moves the origin and keeps the size.
  /// </summary>
  public MotionRect Offset(double x, double y) => new(X + x, Y + y, Width, Height);
  /// <summary>
  /// Grows each side by by, so width and height each gain 2 × by, and a negative value shrinks the
  /// rectangle.
  /// </summary>
  public MotionRect Inflate(double by) => FromEdges(X - by, Y - by, Right + by, Bottom + by);
}
