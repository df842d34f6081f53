/*
 * Paints the mouse pointer and its click ring as vector shapes, sized by a scale factor and faded
 * by an opacity. The arrow is one closed path drawn three times: a blurred, lowered shadow, then a
 * white stroke, then a dark fill on top. The ring is a filled halo with two strokes on the same
 * circle.
 */
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>
/// Cursor-Grafik, direkt mit Skia gezeichnet.
/// </summary>
public static class CursorArt
{
    // Pfeil-Punkte in Einheiten; skaliert wird mit points beim Zeichnen.
    private static readonly (float X, float Y)[] s_arrow =
        [(0, 0), (0, 16.2f), (3.9f, 12.6f), (6.6f, 18.9f), (9.3f, 17.8f), (6.6f, 11.6f), (11.6f, 11.6f)];

    /// <summary>
    /// Pfeil-Cursor, um <paramref name="points"/> skaliert: weicher Schatten,
    /// weiße Kontur und dunkle Füllung.
    /// </summary>
    public static void Arrow(SKCanvas canvas, float points, double opacity = 1)
    {
        using var path = new SKPath();
        for (var point = 0; point < s_arrow.Length; point++)
        {
            // Each unit point is multiplied by points, so points 2 makes the arrow about 23 by 38
            // pixels.
            var at = new SKPoint(s_arrow[point].X * points, s_arrow[point].Y * points);
            if (point == 0)
                path.MoveTo(at);
            else
                path.LineTo(at);
        }
        path.Close();
        {
            // Each part scales its own base alpha by this value with integer division: opacity 0.5
            // gives 128, and the shadow then gets 89 × 128 / 255 = 44.
            var alpha = (byte)Math.Round(255 * Math.Clamp(opacity, 0, 1));
            using var shadow = new SKPaint
            {
                IsAntialias = true, Style = SKPaintStyle.StrokeAndFill, StrokeWidth = 2.6f * points,
                StrokeJoin = SKStrokeJoin.Round,
                Color = new SKColor(0, 0, 0, (byte)(89 * alpha / 255)),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 1.1f * points)
            };
            canvas.Save();
            // The shadow sits 0.8 points lower; Save and Restore keep that shift away from the
            // later draws.
            canvas.Translate(0, 0.8f * points);
            canvas.DrawPath(path, shadow);
            canvas.Restore();

            using var white = new SKPaint
            {
                IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2.6f * points,
                StrokeJoin = SKStrokeJoin.Round, Color = SKColors.White.WithAlpha(alpha)
            };
            // The stroke straddles the outline, and the fill drawn next covers its inner half.
            // That leaves a white contour 1.3 points wide outside the dark arrow.
            canvas.DrawPath(path, white);

            using var glyph = new SKPaint { IsAntialias = true, Color = new SKColor(10, 10, 10, alpha) };
            canvas.DrawPath(path, glyph);
        }
    }

    /// <summary>Klick-Ring: heller Halo mit dunkler und heller Kontur.</summary>
    public static void Ripple(SKCanvas canvas, SKPoint center, float radius, double opacity)
    {
        // Example with radius 64: circle radius 59 and unit 0.5, so the outer stroke is 5.5 pixels
        // and the inner one 3 pixels wide.
        var ringRadius = radius * 236f / 256f;   // Radius von Halo und Konturen
        var unit = radius * 2f / 256f;           // Maß der Strichstärken
        var alpha = (byte)Math.Round(255 * Math.Clamp(opacity, 0, 1));
        using var halo = new SKPaint { IsAntialias = true, Color = new SKColor(255, 255, 255, (byte)(56 * alpha / 255)) };
        canvas.DrawCircle(center, ringRadius, halo);
        using var outer = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 11f * unit, Color = new SKColor(0, 0, 0, (byte)(64 * alpha / 255)) };
        canvas.DrawCircle(center, ringRadius, outer);
        // The white stroke is centred on the wider dark one, so 2.5 units of dark show on each
        // side of it.
        using var inner = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 6f * unit, Color = new SKColor(255, 255, 255, (byte)(242 * alpha / 255)) };
        canvas.DrawCircle(center, ringRadius, inner);
    }
}
