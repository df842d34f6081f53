/*
 * Fills the whole frame with the project background. It uses a wallpaper photo when one is chosen
 * and opens, a solid colour, or otherwise a two-colour gradient preset. With animation on, time
 * drives the wallpaper motion or the gradient swing, and a faint moving light is laid over colour
 * and gradient backgrounds. The view matrix moves the wallpaper and both gradient shaders
 * together.
 */
using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>
/// Hintergrund-Ebene: Wallpaper, Farbe oder Verlauf.
/// Mit <c>AnimateBackground</c> schlägt der Winkel aus, ein weiches Licht wandert
/// diagonal – Takt und Zeitabbildung kommen aus Core.
/// </summary>
public static class Background
{
    public static void Draw(SKCanvas canvas, ProjectStyle style, SKSize size, double time, string? wallpaper,
        SKMatrix view)
    {
        var animated = style.AnimateBackground;
        var area = SKRect.Create(size);
        if (style.BackgroundKind == BackgroundKind.Wallpaper && wallpaper != null &&
            Wallpaper.Image(wallpaper, size, style.WallpaperBlur, animated ? time : null) is var (filled, place))
        {
            canvas.Save();
            // The view transform applies only to the wallpaper draw and is removed again before
            // returning.
            canvas.Concat(ref view);
            canvas.DrawImage(filled, place, Drawing.Smooth);
            canvas.Restore();
            return;
        }
        using var paint = new SKPaint { IsAntialias = false };
        if (style.BackgroundKind == BackgroundKind.Solid)
        {
            // Alpha is forced to 1, so a solid background is always opaque.
            paint.Color = Drawing.Color(style.Color.WithAlpha(1));
            canvas.DrawRect(area, paint);
        }
        else
        {
            var gradient = BackgroundGradient.Preset(style.Gradient);
            // The base angle, in radians, points along the frame diagonal: for 1920 by 1080 it is
            // about -29.4 degrees. The swing, given in degrees, is converted and added.
            var angleDeg = Math.Atan2(-size.Height, size.Width)
                           + (animated ? BackgroundMotion.Swing(time) : 0) * Math.PI / 180;
            var cos = Math.Cos(angleDeg);
            var sin = -Math.Sin(angleDeg);
            // Projecting half the frame onto the gradient direction makes the gradient span corner
            // to corner; at 1920 by 1080 with no swing this is about 1101, half the diagonal.
            var halfExtent = size.Width / 2 * Math.Abs(cos) + size.Height / 2 * Math.Abs(sin);
            var from = new SKPoint((float)(size.Width / 2 - cos * halfExtent),
                (float)(size.Height / 2 - sin * halfExtent));
            var to = new SKPoint((float)(size.Width / 2 + cos * halfExtent),
                (float)(size.Height / 2 + sin * halfExtent));
            paint.Shader = SKShader.CreateLinearGradient(from, to,
                [Drawing.Color(gradient.Start), Drawing.Color(gradient.End)], null,
                SKShaderTileMode.Clamp, view);
            canvas.DrawRect(area, paint);
            paint.Shader = null;
        }

        if (!animated)
            return;
        var light = BackgroundMotion.Light(time);
        var lightPosition = new SKPoint((float)(size.Width * light.X),
            (float)(size.Height * (1 - light.Y)));  // von unten nach oben
        // The light is a white spot at alpha 20 that fades to nothing over three quarters of the
        // longer side, drawn through the same view matrix.
        paint.Shader = SKShader.CreateRadialGradient(lightPosition,
            Math.Max(size.Width, size.Height) * 0.75f,
            [new SKColor(255, 255, 255, 20), new SKColor(255, 255, 255, 0)], null,
            SKShaderTileMode.Clamp, view);
        canvas.DrawRect(area, paint);
    }
}
