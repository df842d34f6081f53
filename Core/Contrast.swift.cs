using System;

namespace TorveTra.Core;

/// <summary>
/// Contrast maths for choosing colours that stay legible over a background.
/// </summary>
public static class Contrast
{
    /// <summary>
    /// Near-black over a colour whose luminance is past 0.6, white otherwise.
    /// </summary>
    public static RGBA Contrasting(RGBA color) => color.Luminance > 0.6
        ? new RGBA(0.08, 0.08, 0.08, 1)
        : new RGBA(1, 1, 1, 1);

    /// <summary>
    /// WCAG relative luminance of a colour.
    /// </summary>
    public static double RelativeLuminance(RGBA c)
    {
        static double Linear(double v) => v <= 0.04045
            ? v / 12.92
            : Math.Pow((v + 0.055) / 1.055, 2.4);
        return 0.2126 * Linear(c.Red) + 0.7152 * Linear(c.Green) + 0.0722 * Linear(c.Blue);
    }

    /// <summary>
    /// Whether a colour's luminance is past 0.5.
    /// </summary>
    public static bool IsLight(RGBA c) => c.Luminance > 0.5;

    /// <summary>
    /// Gold marker, unless the text is not light and the gold would reach a
    /// contrast ratio below 2.2 against it, in which case a near-black fill wins.
    /// </summary>
    public static RGBA MarkerColor(RGBA text)
    {
        var gold = new RGBA(1, 0.7843137254901961, 0.23921568627450981, 0.85);
        double own = RelativeLuminance(text), line = RelativeLuminance(gold);
        double contrast = (Math.Max(own, line) + 0.05) / (Math.Min(own, line) + 0.05);
        return own > 0.7 || contrast >= 2.2 ? gold : new RGBA(0.09, 0.09, 0.10, 0.9);
    }
}
