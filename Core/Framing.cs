namespace TorveTra.Core;

/// <summary>
/// What the camera does for a canvas that is not the recording: the scale it
/// rests at, zoomed in toward the screen, and the path its view takes, after the
/// cursor and the keyframes set by hand.
/// </summary>
public sealed record Framing(double BaseScale, FramePath Path)
{
    /// <summary>
    /// What to ask for when the screen does not fill the canvas's height:
    /// <c>null</c> for a canvas that is wide, a screen with no height, or a
    /// scale too close to 1 to be worth it; otherwise a scale that shows the
    /// screen across a little over half the canvas's height, capped at 2.6.
    /// </summary>
    public static double? BaseScaleFor(SizeD screen, SizeD canvas)
    {
        if (canvas.Width / Math.Max(canvas.Height, 1) >= 1.2 || !(screen.Height > 0)) return null;
        double scale = 0.55 * canvas.Height / screen.Height;
        return !(scale > 1.05) ? null : Math.Min(scale, 2.6);
    }
}
