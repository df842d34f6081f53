using TorveTra.Core;
using SkiaSharp;
using System.Collections.Concurrent;

namespace TorveTra.Rendering;

/// <summary>Small shared graphics helpers.</summary>
public static class Drawing
{
    /// <summary>Canvas colors are plain; Skia wants bytes.</summary>
    public static SKColor Color(RGBA c) => TextRenderer.Color(c);

    /// <summary>Fading a color is fading its alpha.</summary>
    public static SKColor WithOpacity(SKColor color, double opacity) =>
        color.WithAlpha((byte)Math.Round(color.Alpha * Math.Clamp(opacity, 0, 1)));

    /// <summary>A rectangle given y up, expressed against the screen it is drawn onto.</summary>
    public static SKRect Down(RectD rect, double height) =>
        new((float)rect.MinX, (float)(height - rect.MaxY), (float)rect.MaxX, (float)(height - rect.MinY));

    /// <summary>A point given y up, expressed against the screen it is drawn onto.</summary>
    public static SKPoint Down(PointD point, double height) =>
        new((float)point.X, (float)(height - point.Y));

    /// <summary>A transform given y up, conjugated by the flip so that the screen gets rows from the top.</summary>
    public static SKMatrix Down(Affine a, double height)
    {
        double h = height;
        return new SKMatrix((float)a.A, (float)-a.C, (float)(a.C * h + a.Tx),
                            (float)-a.B, (float)a.D, (float)(h - a.D * h - a.Ty), 0, 0, 1);
    }

    /// <summary>The projective transform that takes a rectangle of a bitmap onto a quadrilateral in
    /// its own space.</summary>
    public static SKMatrix Quad(SKRect rect, SKPoint topLeft, SKPoint topRight, SKPoint bottomRight, SKPoint bottomLeft)
    {
        double ax = topLeft.X, ay = topLeft.Y,
               bx = topRight.X, by = topRight.Y,
               cx = bottomRight.X, cy = bottomRight.Y,
               dx = bottomLeft.X, dy = bottomLeft.Y;

        double i = bx - cx, j = dx - cx, k = by - cy, l = dy - cy,
               m = ax - bx + cx - dx, n = ay - by + cy - dy;

        double g, h, kk, y, z, o, p, q;
        if (Math.Abs(m) < 1e-9 && Math.Abs(n) < 1e-9)
        {
            g = bx - ax; h = dx - ax; kk = ax;
            y = by - ay; z = dy - ay; o = ay;
            p = 0; q = 0;
        }
        else
        {
            double den = i * l - j * k;
            p = (m * l - j * n) / den;
            q = (i * n - m * k) / den;
            g = bx - ax + p * bx; h = dx - ax + q * dx; kk = ax;
            y = by - ay + p * by; z = dy - ay + q * dy; o = ay;
        }

        var quad = new SKMatrix((float)g, (float)h, (float)kk,
                                (float)y, (float)z, (float)o,
                                (float)p, (float)q, 1);
        var toRect = SKMatrix.CreateScale(1 / rect.Width, 1 / rect.Height)
            .PreConcat(SKMatrix.CreateTranslation(-rect.Left, -rect.Top));
        return quad.PreConcat(toRect);
    }

    /// <summary>
    /// Paints the soft shadow behind an opaque rounded rectangle.
    /// </summary>
    public static void Shadow(SKCanvas canvas, SKRect rect, float radius, double amount, float blur, float drop = 0.45f)
    {
        float sigma = (float)(blur * (0.5 + amount / 2));
        if (sigma <= 0.01) return;
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(0, 0, 0, (byte)Math.Round(255 * Math.Min(amount, 1) * 0.7)),
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, sigma, respectCTM: true),
        };
        var sharp = rect;
        sharp.Offset(0, blur * drop);
        canvas.DrawRoundRect(sharp, radius, radius, paint);
    }

    /// <summary>Everything the rect is drawn with except the position, so that it can be cached.</summary>
    private static readonly ConcurrentDictionary<(int width, int height, int radius, int amount, int blur), (SKImage Image, float Margin)> s_shadows = new();

    /// <summary>Caches the shadow so that scrubbing around the picture does not re-blur on every event; what changes from frame to frame is where the rect sits on the canvas.</summary>
    public static void CachedShadow(SKCanvas canvas, SKRect rect, float radius, double amount, float blur, float drop = 0.45f)
    {
        var key = ((int)Math.Round(rect.Width), (int)Math.Round(rect.Height),
            (int)Math.Round(radius * 4), (int)Math.Round(amount * 100), (int)Math.Round(blur * 4));
        var shadow = s_shadows.GetOrAdd(key, _ =>
        {
            var margin = MathF.Ceiling(blur * 3 + blur * drop + 2);
            using var surface = SKSurface.Create(new SKImageInfo(
                (int)Math.Ceiling(rect.Width + 2 * margin), (int)Math.Ceiling(rect.Height + 2 * margin), SKColorType.Bgra8888, SKAlphaType.Premul));
            surface.Canvas.Clear(SKColors.Transparent);
            Shadow(surface.Canvas, SKRect.Create(margin, margin, rect.Width, rect.Height), radius, amount, blur, 0);
            // A rect at every size the editor goes through, each with its own blur. A few MB of surface.
            if (s_shadows.Count > 24) s_shadows.Clear();
            return (surface.Snapshot(), margin);
        });
        canvas.DrawImage(shadow.Image, rect.Left - shadow.Margin, rect.Top - shadow.Margin + blur * drop, Smooth);
    }

    /// <summary>Applies the orientation an encoded image carries.</summary>
    private static SKImage Oriented(SKImage image, SKEncodedOrigin origin)
    {
        if (origin == SKEncodedOrigin.TopLeft) return image;
        bool swap = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        int width = swap ? image.Height : image.Width, height = swap ? image.Width : image.Height;
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        switch (origin)
        {
            case SKEncodedOrigin.TopRight: canvas.Scale(-1, 1, width / 2f, 0); break;
            case SKEncodedOrigin.BottomRight: canvas.RotateDegrees(180, width / 2f, height / 2f); break;
            case SKEncodedOrigin.BottomLeft: canvas.Scale(1, -1, 0, height / 2f); break;
            case SKEncodedOrigin.LeftTop: canvas.Translate(width, 0); canvas.RotateDegrees(90); canvas.Scale(1, -1, 0, image.Height / 2f); canvas.Translate(0, 0); break;
            case SKEncodedOrigin.RightTop: canvas.Translate(width, 0); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom: canvas.Translate(width, 0); canvas.RotateDegrees(90); canvas.Scale(-1, 1, image.Width / 2f, 0); break;
            case SKEncodedOrigin.LeftBottom: canvas.Translate(0, height); canvas.RotateDegrees(-90); break;
        }
        canvas.DrawImage(image, 0, 0);
        image.Dispose();
        return surface.Snapshot();
    }

    /// <summary>The picture in the file, upright as its orientation says, decoded once and kept;
    /// null when the file is missing or does not decode.</summary>
    public static SKImage? Picture(string path)
    {
        if (s_pictures.TryGetValue(path, out var kept)) return kept;
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec is null) return null;
            using var bitmap = SKBitmap.Decode(codec);
            if (bitmap is null) return null;
            var image = Oriented(SKImage.FromBitmap(bitmap), codec.EncodedOrigin);
            return s_pictures.GetOrAdd(path, image);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Abandons a drawing so that the next pull comes off disk.</summary>
    public static void Forget(string path)
    {
        s_pictures.TryRemove(path, out _);
    }

    /// <summary>The samplings the renderer uses, named so the choice is made once.</summary>
    public static readonly SKSamplingOptions Smooth = new(SKFilterMode.Linear, SKMipmapMode.Linear);
    public static readonly SKSamplingOptions Linear = new(SKFilterMode.Linear, SKMipmapMode.None);
    public static readonly SKSamplingOptions Sharp = new(SKCubicResampler.Mitchell);

    private static readonly ConcurrentDictionary<string, SKImage> s_pictures = new();
}
