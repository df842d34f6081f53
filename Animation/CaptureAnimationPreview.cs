/*
 * Computes, from a time alone, what a looping preview of the capture animation shows. At walks a
 * fixed timeline of three captures: area, then window, then screen. It subtracts each phase's
 * length until the time falls inside one, then returns a Moment for it. Length is the sum of those
 * phases, and Source, Card and Input give the rectangles each scene shrinks from and to.
 */
namespace TorveTra.Animation;

/// <summary>
/// The flow of the capture animation as a pure function of time, for a preview to draw without a
/// renderer or a screen.
/// </summary>
/// <remarks>
/// <see cref="Source"/> is the rectangle being scaled down and <see cref="Card"/> the thumbnail it
/// becomes. The card takes the source's real shape, fitted to a box.
/// </remarks>
public static class CaptureAnimationPreview
{
  /// <summary>
  /// Phase lengths in seconds. The scalings use the caller's duration instead.
  /// </summary>
  private const double Wait = 0.35;
  private const double Drag = 0.7;
  private const double Hold = 0.15;
  private const double Rest = 0.9;
  private const double Hover = 0.6;
  private const double LastRest = 1.2;

  /// <summary>The region a capture is dragged over in the preview.</summary>
  public static MotionRect Area { get; } = MotionRect.FromEdges(174, 132, 626, 292);
  /// <summary>
  /// Scene 1's source. Screen is scene 2's source and also the frame the cards are placed in.
  /// </summary>
  public static MotionRect Window { get; } = MotionRect.FromEdges(161, 61, 639, 434);
  public static MotionRect Screen { get; } = new(0, 0, 800, 500);

  /// <summary>Which cursor the preview draws.</summary>
  public enum Pointer { None, Cross, Camera }

  /// <summary>What the preview is showing at one moment.</summary>
  /// <param name="Scene">Which kind is being shown.</param>
  /// <param name="Motion">How far through the scaling is, or null while nothing is being scaled.</param>
  /// <param name="Resting">Which scene's card is resting in the corner, or -1 before there is one.</param>
  /// <param name="Selection">The rectangle being dragged out, or null when there is none.</param>
  /// <param name="PointerAt">Where the cursor is, or null when it is hidden.</param>
  /// <param name="PointerKind">Which cursor is drawn.</param>
  /// <param name="Highlight">How far the highlight has faded in, from 0 to 1.</param>
  public readonly record struct Moment(
    int Scene, double? Motion, int Resting, MotionRect? Selection, (double X, double Y)? PointerAt,
    Pointer PointerKind, double Highlight);

  /// <summary>The rectangle a scene scales down.</summary>
  public static MotionRect Source(int scene) => scene switch { 0 => Area, 1 => Window, _ => Screen };

  /// <summary>How long one whole play of <see cref="At"/> is, for a scaling of <paramref name="duration"/> each.</summary>
  public static double Length(double duration) => Wait + Drag + Hold + Rest + Hover + Rest + LastRest + (3 * duration);

  /// <summary>What the preview is showing a given number of seconds into one play of it, which loops.</summary>
  public static Moment At(double time, double duration)
  {
    var length = Length(duration);
    // Wraps any time, negative included, into [0, length). With length 6.3, -1 % 6.3 is -1, then
    // (-1 + 6.3) % 6.3 is 5.3.
    time = length > 0 ? ((time % length) + length) % length : 0;

    // The drag runs from the area's top-left to its bottom-right corner. The tuple members take
    // the names Left, Top, Right and Bottom.
    var from = (Area.Left, Area.Top);
    var to = (Area.Right, Area.Bottom);

    // The fixed phases sum to 4.8 s, so with duration 0.5 one play is 6.3 s. At time 2.0 the
    // subtractions leave 0.3 s into the first rest, so card 0 is resting.
    if (time < Wait) return new Moment(0, null, -1, null, null, Pointer.None, 0);
    time -= Wait;
    if (time < Drag)
    {
      // The selection grows from zero size at the start corner, and the cross cursor sits at its
      // moving corner.
      var ease = CaptureMotion.EaseInOut(time / Drag);
      var at = (CaptureMotion.Lerp(from.Left, to.Right, ease), CaptureMotion.Lerp(from.Top, to.Bottom, ease));
      return new Moment(0, null, -1, MotionRect.FromEdges(from.Left, from.Top, at.Item1, at.Item2), at, Pointer.Cross, 0);
    }
    time -= Drag;
    if (time < Hold) return new Moment(0, null, -1, Area, to, Pointer.Cross, 0);
    time -= Hold;

    // With duration 0 the scaling phases are never entered, so time / duration never divides by
    // zero.
    if (time < duration) return new Moment(0, time / duration, -1, null, null, Pointer.None, 0);
    time -= duration;
    if (time < Rest) return new Moment(0, null, 0, null, null, Pointer.None, 0);
    time -= Rest;

    if (time < Hover)
    {
      var ease = CaptureMotion.EaseInOut(time / Hover);
      var at = (CaptureMotion.Lerp(520, 470, ease), CaptureMotion.Lerp(380, 300, ease));
      // The highlight eases in over the first 0.3 s of the 0.6 s hover and stays at 1 afterwards.
      return new Moment(1, null, 0, null, at, Pointer.Camera, CaptureMotion.EaseOut(Math.Min(1, time / 0.3)));
    }
    time -= Hover;

    // Card 0 stays resting while scene 1 scales, because Resting only moves on once a scaling has
    // finished.
    if (time < duration) return new Moment(1, time / duration, 0, null, null, Pointer.None, 0);
    time -= duration;
    if (time < Rest) return new Moment(1, null, 1, null, null, Pointer.None, 0);
    time -= Rest;

    if (time < duration) return new Moment(2, time / duration, 1, null, null, Pointer.None, 0);
    // The rest of the play, LastRest seconds long, lands here with card 2 resting.
    return new Moment(2, null, 2, null, null, Pointer.None, 0);
  }

  /// <summary>
  /// The card a scene's rectangle becomes, and the preview fitted inside it, in the bottom right corner
  /// or the bottom left when <paramref name="right"/> is off.
  /// </summary>
  /// <remarks>
  /// The preview keeps the source's own shape rather than filling the card, and is never enlarged.
  /// </remarks>
  public static (MotionRect Card, MotionRect Preview) Card(MotionRect source, bool right)
  {
    /* The largest box the card is fitted to, the smallest it may be, and its margin from the screen's edges. */
    var scale = Math.Min(1, Math.Min(112 / source.Width, 76.36363636363636 / source.Height));
    // For Area, which is 452 × 160, scale is min(1, 112/452 ≈ 0.2478, 76.36/160 ≈ 0.477) = 0.2478.
    // That gives 112 × 39.6, and the minimum lifts the height, so the card is 112 × 49.
    var cardWidth = Math.Round(Math.Max(source.Width * scale, 83.15151515151516));
    var cardHeight = Math.Round(Math.Max(source.Height * scale, 49.21212121212121));

    // For that card, the bottom-right corner places it at x = 800 − 24 − 112 = 664 and y = 500 −
    // 24 − 49 = 427.
    var x = right ? Screen.Right - 24 - cardWidth : 24;
    var y = Screen.Bottom - 24 - cardHeight;

    // After the minimums and rounding, the card can differ from the source's shape, so the preview
    // is fitted again. Here that gives 112 × 39.6, centred 4.7 down inside the 49-high card.
    var fit = Math.Min(cardWidth / source.Width, cardHeight / source.Height);
    var width = source.Width * fit;
    var height = source.Height * fit;

    return (new MotionRect(x, y, cardWidth, cardHeight), new MotionRect(x + ((cardWidth - width) / 2), y + ((cardHeight - height) / 2), width, height));
  }

  /// <summary>The rectangle the preview draws for a scene, and where it comes to rest, in one box in a corner.</summary>
  public static MotionInput Input(int scene, bool right)
  {
    var source = Source(scene);
    var (card, preview) = Card(source, right);
    // The source size is cast to int, which drops any fraction.
    return new MotionInput(Screen, source, preview, card, right, (int)source.Width, (int)source.Height);
  }
}
