/*
 * Places the watermark image at one of nine anchored spots on the frame, sized against the shorter
 * side and faded by the logo's opacity times the caller's.
 */
using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>Burns the project watermark onto a rendered frame.</summary>
public static class LogoRenderer
{
    /// <summary>
    /// Draws the watermark over the finished frame.
    /// </summary>
    public static void Composite(SKCanvas canvas, ProjectLogo logo, SKImage image, SKSize size, double opacity = 1)
    {
        double effective = logo.Opacity * opacity;
        // Stops when the combined opacity rounds to almost nothing, and when the image has no
        // height to take the aspect from.
        if (effective <= 0.004 || image.Height <= 0) return;

        float dimension = Math.Min(size.Width, size.Height);
        // On a 1920×1080 frame, a Size of 0.1 gives a logo 108 pixels tall, and its width follows
        // the image's aspect.
        float height = (float)Math.Clamp(logo.Size, 0.03, 0.3) * dimension;
        float width = image.Width * height / image.Height;
        float margin = dimension * 0.04f;
        float left = logo.Horizontal switch
        {
            Horizontal.Leading => margin,
            Horizontal.Center => (size.Width - width) / 2,
            _ => size.Width - margin - width,
        };
        float top = logo.Vertical switch
        {
            Vertical.Top => margin,
            Vertical.Middle => (size.Height - height) / 2,
            _ => size.Height - margin - height,
        };

        using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * Math.Clamp(effective, 0, 1))) };
        canvas.DrawImage(image, SKRect.Create(left, top, width, height), Drawing.Smooth, paint);
    }
}
