/*
 * Draws the pointer and click ripples as vector paths scaled by a caller-given factor, with the
 * canvas origin taken as the pointer tip. Both methods turn opacity into one alpha byte. Every
 * paint's own alpha is scaled by that byte, so the layers fade together.
 */
using SkiaSharp;

namespace TorveTra.Rendering;

/// The pointer and click ripple drawn over the composite.
public static class CursorArt
{
    /// The classic pointer outline in points, starting at the tip.
    private static readonly (float X, float Y)[] s_arrow =
    [(0, 0), (0, 16.2f), (3.9f, 12.6f), (6.6f, 18.9f), (9.3f, 17.8f), (6.6f, 11.6f), (11.6f, 11.6f)];

    /// <summary>
    /// `points` scales the outline. The caller translates the canvas so the origin is the tip.
    /// </summary>
    public static void Arrow(SKCanvas canvas, float points, double opacity = 1)
    {
        using SKPath path = new();
        for (int i = 0; i < s_arrow.Length; i++)
        {
            SKPoint point = new(s_arrow[i].X * points, s_arrow[i].Y * points);
            if (i == 0)
            {
                path.MoveTo(point);
            }
            else
            {
                path.LineTo(point);
            }
        }
        path.Close();

        // Opacity is clamped, then rounded to even. 0.5 gives 127.5, which becomes 128.
        byte alpha = (byte)Math.Round(255 * Math.Clamp(opacity, 0, 1));

        // Layer order matters: blurred shadow, then white stroke, then dark fill. The fill covers
        // the inner half of the stroke, leaving a 1.3-point white edge.
        using (SKPaint shadow = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.StrokeAndFill,
            StrokeWidth = 2.6f * points,
            StrokeJoin = SKStrokeJoin.Round,
            Color = new SKColor(0, 0, 0, (byte)(89 * alpha / 255)),
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 1.1f * points),
        })
        {
            canvas.Save();
            // Drops the shadow 0.8 points below the arrow.
            canvas.Translate(0, 0.8f * points);
            canvas.DrawPath(path, shadow);
            canvas.Restore();
        }

        using (SKPaint outline = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2.6f * points,
            StrokeJoin = SKStrokeJoin.Round,
            Color = SKColors.White.WithAlpha(alpha),
        })
        {
            canvas.DrawPath(path, outline);
        }

        using SKPaint fill = new() { IsAntialias = true, Color = new SKColor(10, 10, 10, alpha) };
        canvas.DrawPath(path, fill);
    }

    /// A click: a faint disc edged by a dark ring and a light one, all faded by
    /// the opacity.
    public static void Ripple(SKCanvas canvas, SKPoint center, float radius, double opacity)
    {
        // Both sizes derive from radius. For 64, the disc is 59 and ring is 0.5, giving a 5.5-wide
        // dark stroke and a 3-wide light one.
        float fill = radius * 236 / 256, ring = radius * 2 / 256;
        byte alpha = (byte)Math.Round(255 * Math.Clamp(opacity, 0, 1));
        using (SKPaint paint = new() { IsAntialias = true, Color = new SKColor(255, 255, 255, (byte)(56 * alpha / 255)) })
        {
            canvas.DrawCircle(center, fill, paint);
        }
        using (SKPaint stroke = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 11 * ring,
            Color = new SKColor(0, 0, 0, (byte)(64 * alpha / 255)),
        })
        {
            canvas.DrawCircle(center, fill, stroke);
        }
        // The light stroke is centred on the same circle and drawn last. This leaves 1.25 of dark
        // showing on each side.
        using (SKPaint stroke = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 6 * ring,
            Color = new SKColor(255, 255, 255, (byte)(242 * alpha / 255)),
        })
        {
            canvas.DrawCircle(center, fill, stroke);
        }
    }
}
