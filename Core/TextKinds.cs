namespace TorveTra.Core;

/// <summary>What each text style brings with it: a panel behind it, and where it first sits.</summary>
public static class TextKinds
{
    /// <summary>Lower thirds and labels sit on a panel; titles and subtitles are bare text.</summary>
    public static bool HasPanel(this TextStyle style) => style is TextStyle.LowerThird or TextStyle.Label;

    public static (Horizontal, Vertical) DefaultPlacement(this TextStyle style) => style switch
    {
        TextStyle.Title => (Horizontal.Center, Vertical.Middle),
        TextStyle.Subtitle => (Horizontal.Center, Vertical.Bottom),
        TextStyle.LowerThird => (Horizontal.Leading, Vertical.Bottom),
        _ => (Horizontal.Leading, Vertical.Top),
    };
}
