namespace TorveTra.Core;

/// <summary>
/// The caption palette: the rule for choosing the caption colour and the
/// timings the title animation is built from.
/// </summary>
public static class CardLook
{
    public const double TitleDelay = 0.15;
    public const double SubtitleDelay = 0.40;
    public const double Rise = 0.7;

    /// <summary>
    /// Dark text over a bright backdrop, white text otherwise. Backdrops other
    /// than a gradient or a plain colour use the given wallpaper brightness,
    /// falling back to the gradient's average luminance.
    /// </summary>
    public static RGBA TextColor(ProjectStyle style, double? wallpaperBrightness = null)
    {
        var gradient = BackgroundGradient.Preset(style.Gradient);
        var backdrop = (gradient.Start.Luminance + gradient.End.Luminance) / 2;
        var luminance = style.BackgroundKind switch
        {
            BackgroundKind.Gradient => backdrop,
            BackgroundKind.Color => style.Color.Luminance,
            _ => wallpaperBrightness ?? backdrop,
        };
        return luminance > 0.62 ? new RGBA(0.08, 0.08, 0.10, 1) : new RGBA(1, 1, 1, 1);
    }
}
