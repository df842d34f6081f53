/*
 * Holds per-edge cover fractions, picks a set from the picture's width-to-height proportion, and
 * derives a burned-in caption's bottom line, wrap width, centre and top from that set in units of
 * the given size.
 */
namespace TorveTra.Core;

/// <summary>The fractions of the picture at each edge that overlays on a player may cover, so captions and graphics stay clear of them.</summary>
public readonly record struct SafeArea(double Left, double Right, double Top, double Bottom)
{
    /// <summary>Tall pictures, the shape of a vertical player.</summary>
    public static readonly SafeArea Vertical = new(0.055, 0.11, 0.115, 0.22);
    public static readonly SafeArea Square = new(0.05, 0.05, 0.05, 0.05);
    /// <summary>Nothing kept clear.</summary>
    public static readonly SafeArea None = new(0, 0, 0, 0);

    /// <summary>
    /// Any nonzero edge makes the area non-empty, since all four fractions are compared.
    /// </summary>
    public bool IsEmpty => this == None;

    /// <summary>Whether a picture is clearly taller than wide.</summary>
    public static bool IsTall(SizeD size) => size.Height > size.Width * 1.2;

    /// <summary>The safe area for a picture's proportion: vertical, square, or none for wide pictures.</summary>
    public static SafeArea For(SizeD size)
    {
        // Height is floored at 1 so a zero height cannot divide by zero: 1080×1920 gives 0.5625
        // and Vertical, 1000×1000 Square, 1920×1080 None.
        double proportion = size.Width / Math.Max(size.Height, 1);
        if (proportion < 0.8) return Vertical;
        if (proportion < 1.2) return Square;
        return None;
    }

    /// <summary>The rectangle the area leaves clear on a picture of the given size.</summary>
    public RectD Rect(SizeD size) => new(Left * size.Width, Bottom * size.Height, (1 - Left - Right) * size.Width, (1 - Top - Bottom) * size.Height);

    /// <summary>The bottom line a burned in caption keeps from the surface's edges.</summary>
    public static double CaptionBottom(SizeD size) => Math.Max(IsTall(size) ? 0.24 : 0.07, For(size).Bottom) * size.Height;

    /// <summary>The width a burned in caption is wrapped down to.</summary>
    public static double CaptionWidth(SizeD size)
    {
        SafeArea family = For(size);
        // Wrap width is 84% of the picture unless the side insets leave less: Vertical on 1080
        // wide leaves 0.835, so 901.8.
        return Math.Min(0.84, 1 - family.Left - family.Right) * size.Width;
    }

    /// <summary>The centre a burned in caption is held on, which the safe area's two ends need not agree about.</summary>
    public static double CaptionCenter(SizeD size)
    {
        SafeArea family = For(size);
        // The midpoint between the two side insets: Vertical on 1080 wide gives 0.4725, so 510.3,
        // left of the middle because the right inset is wider.
        return (family.Left + 1 - family.Right) / 2 * size.Width;
    }

    /// <summary>The top of a caption block: its bottom line plus a height scaled by the picture's smaller side and the caption size, larger on tall pictures.</summary>
    public static double CaptionTop(SizeD size, double captionSize) => CaptionBottom(size) + 0.18 * Math.Min(size.Width, size.Height) * Math.Max(captionSize, 0.5) * (IsTall(size) ? 1.25 : 1);
}
