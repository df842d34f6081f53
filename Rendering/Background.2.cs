/*
 * Paints the frame's backdrop. If the style asks for a wallpaper and one can be built, it is drawn
 * through the view matrix and nothing else is painted. Otherwise the frame is filled with a flat
 * colour or a two-stop linear gradient. When animation is on, a faint white radial light is laid
 * over the colour or gradient.
 */
using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

public static class Background
{
    /// Paints the backdrop.
    public static void Draw(SKCanvas canvas, ProjectStyle style, SKSize size, double time, string wallpaper, SKMatrix view)
    {
        bool animate = style.AnimateBackground;
        SKRect bounds = SKRect.Create(size);

        // Falls through to the colour or gradient when no wallpaper path is given or no image can
        // be built for it.
        if (style.BackgroundKind == BackgroundKind.Wallpaper
            && wallpaper is { } path
            && Wallpaper.Image(path, size, style.WallpaperBlur, animate ? time : null) is { } image)
        {
            canvas.Save();
            canvas.Concat(ref view);
            canvas.DrawImage(image.Picture, image.Destination, Drawing.Smooth);
            canvas.Restore();
            return;
        }

        using SKPaint paint = new() { IsAntialias = false };
        if (style.BackgroundKind == BackgroundKind.Color)
        {
            paint.Color = Drawing.Color(style.Color.WithAlpha(1));
            canvas.DrawRect(bounds, paint);
        }
        else
        {
            var gradient = BackgroundGradient.Preset(style.Gradient);
            // The unswung angle runs the gradient corner to corner. For a 1920×1080 frame, start
            // is (0,0) and end is (1920,1080). The swing is added in degrees.
            double angle = Math.Atan2(-size.Height, size.Width) + (animate ? BackgroundMotion.Swing(time) : 0) * Math.PI / 180;
            double cos = Math.Cos(angle), sin = -Math.Sin(angle);
            // This is the half-box projected onto the gradient direction, so both ends reach the
            // farthest corners at any swing.
            double half = size.Width / 2f * Math.Abs(cos) + size.Height / 2f * Math.Abs(sin);
            SKPoint start = new((float)(size.Width / 2f - cos * half), (float)(size.Height / 2f - sin * half));
            SKPoint end = new((float)(size.Width / 2f + cos * half), (float)(size.Height / 2f + sin * half));
            // The view is passed as the shader's local matrix, so the gradient follows the view
            // while the rectangle still covers the frame.
            paint.Shader = SKShader.CreateLinearGradient(start, end, [Drawing.Color(gradient.Start), Drawing.Color(gradient.End)], null, SKShaderTileMode.Clamp, view);
            canvas.DrawRect(bounds, paint);
            paint.Shader = null;
        }

        if (!animate)
        {
            return;
        }

        PointD light = BackgroundMotion.Light(time);
        // Light Y is flipped so that larger values sit higher on screen.
        SKPoint lightCenter = new((float)(size.Width * light.X), (float)(size.Height * (1 - light.Y)));
        paint.Shader = SKShader.CreateRadialGradient(
            lightCenter, Math.Max(size.Width, size.Height) * 0.75f,
            [new SKColor(255, 255, 255, 20), new SKColor(255, 255, 255, 0)],
            null, SKShaderTileMode.Clamp, view);
        canvas.DrawRect(bounds, paint);
    }
}
