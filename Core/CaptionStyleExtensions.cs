namespace TorveTra.Core;

public static class CaptionStyleExtensions
{
    /// <summary>Whether the style marks a word out with the accent color or a bold cut.</summary>
    public static bool UsesColor(this CaptionStyle style) => style is CaptionStyle.Highlight or CaptionStyle.Bold;
}
