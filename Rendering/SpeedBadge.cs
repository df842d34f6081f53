using TorveTra.Core;
using SkiaSharp;
using System.Collections.Concurrent;

namespace TorveTra.Rendering;

/// <summary>A pill that says how quickly time is passing, drawn over a sped span so the jump cut always says what it is.</summary>
public static class SpeedBadge
{
    /// <summary>Drawn per size and speed only, so that scrubbing does not pay for the text again on every frame.</summary>
    private static readonly ConcurrentDictionary<(string label, int height), SKImage> s_cache = new();

    /// <summary>Draws the badge in the top-right corner, moved to the left edge when it would overlap the bubble.</summary>
    public static void Composite(SKCanvas canvas, EditMap edits, double output, SKSize size, SKRect? bubble)
    {
        if (SpeedBadgeLook.Look(edits, output) is not (var speed, var opacity) || opacity <= 0.004) return;

        float dimension = Math.Min(size.Width, size.Height);
        var image = Drawn(SpeedBadgeLook.Label(speed), (int)Math.Round(dimension * 0.05f));
        float margin = dimension * 0.04f;
        var rect = SKRect.Create(size.Width - margin - image.Width, margin, image.Width, image.Height);

        // Out from under the cursor's speech bubble rather than over it.
        if (bubble is { } b)
        {
            var grown = b; grown.Inflate(margin / 2, margin / 2);
            if (grown.IntersectsWith(rect)) rect.Offset(margin - rect.Left, 0);
        }

        using var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * opacity)) };
        canvas.DrawImage(image, rect.Left, rect.Top, paint);
    }

    private static SKImage Drawn(string label, int height) => s_cache.GetOrAdd((label, Math.Max(height, 12)), key =>
    {
        float h = key.height;
        using var font = new SKFont(Fonts.Typeface(null, 700), h * 0.52f) { Subpixel = true };
        float text = font.MeasureText(key.label);
        float arrow = h * 0.28f, gap = h * 0.18f, pad = h * 0.36f;
        int width = (int)MathF.Ceiling(pad * 2 + arrow * 1.7f + gap + text);

        using var surface = SKSurface.Create(new SKImageInfo(width, (int)h, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // A plain dark slab.
        using (var slab = new SKPaint { IsAntialias = true, Color = new SKColor(18, 18, 20, 204) })
            canvas.DrawRoundRect(SKRect.Create(width, h), h / 2, h / 2, slab);

        // Two chevrons, then the label.
        using (var mark = new SKPaint { IsAntialias = true, Color = SKColors.White })
        {
            for (int i = 0; i < 2; i++)
            {
                float x = pad + i * arrow * 0.7f;
                using var chevron = new SKPath();
                chevron.MoveTo(x, h / 2 - arrow / 2);
                chevron.LineTo(x + arrow, h / 2);
                chevron.LineTo(x, h / 2 + arrow / 2);
                chevron.Close();
                canvas.DrawPath(chevron, mark);
            }

            var metrics = font.Metrics;
            float baseline = (h - (-metrics.Ascent + metrics.Descent)) / 2 - metrics.Ascent;
            canvas.DrawText(key.label, pad + arrow * 1.7f + gap, baseline, font, mark);
        }
        return surface.Snapshot();
    });
}
