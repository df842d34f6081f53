namespace TorveTra.Model;

/// <summary>
/// Where a logo belongs on each shape of frame, as a fraction of the size of whatever it's laid
/// over. The vertical one is Reels' and Shorts' safe area: what the frame shows once the
/// buttons, the caption and the system's own bar are laid on top of it.
/// </summary>
public static class SafeArea
{
    /// <summary>The left of the safe area on a vertical frame.</summary>
    public const double TallLeft = 0.055;

    /// <summary>On a vertical frame.</summary>
    public const double TallRight = 0.11;

    /// <summary>On a vertical frame.</summary>
    public const double TallTop = 0.115;

    /// <summary>On a vertical frame.</summary>
    public const double TallBottom = 0.22;

    /// <summary>How far a square's image is kept in from each edge.</summary>
    public const double SquareMargin = 0.05;


    /// <summary>
    /// Where the safe area is on an image this size, or null when nothing was laid out against the
    /// whole image: the frames that aren't reframed already contain the clip, fitted inside the
    /// image, and what runs along their edges is the player's own business.
    /// </summary>
    public static RectD? Of(SizeD size) => FrameShapes.Of(size) switch
    {
        FrameShape.Vertical => new RectD(
            TallLeft * size.Width,
            TallTop * size.Height,
            size.Width - (TallLeft + TallRight) * size.Width,
            size.Height - (TallTop + TallBottom) * size.Height),
        FrameShape.Square => new RectD(0, 0, size.Width, size.Height)
            .Inset(SquareMargin * size.Width, SquareMargin * size.Width),
        _ => null
    };
}
