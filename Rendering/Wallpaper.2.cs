using System.Collections.Concurrent;
using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

public static class Wallpaper
{
    public const double StrongestBlur = 0.05;

    /// A background photo ready to draw: the source filled to the frame and
    /// blurred to the requested strength. Returns the picture and the rectangle it
    /// must land on; with a `time` the picture is built larger so the motion can
    /// push it without showing its edges.
    public static (SKImage Picture, SKRect Destination)? Image(string path, SKSize size, double blur, double? time)
    {
        double baseZoom = time is null ? 1 : 1.06;
        if (Filled(path, size, blur, baseZoom) is not { } picture)
        {
            return null;
        }
        (double zoom, PointD pan) = time is double t ? BackgroundMotion.KenBurns(t) : (1.0, PointD.Zero);
        float scale = (float)(zoom / baseZoom);
        float width = picture.Width * scale, height = picture.Height * scale;
        float cx = size.Width * (float)(0.5 + pan.X), cy = size.Height * (float)(0.5 - pan.Y);
        return (picture, SKRect.Create(cx - width / 2, cy - height / 2, width, height));
    }

    /// The filled wallpaper is cached, keyed by source, size, quantised blur and
    /// zoom, because building it is expensive and deterministic.
    private static readonly ConcurrentDictionary<(string Path, int Width, int Height, int Blur, double Zoom), SKImage>
        s_filled = [];

    private static readonly ConcurrentDictionary<string, double> s_brightness = [];
    private static readonly Lock s_filling = new();

    /// How bright the middle of the background is, from 0 to 1. Null while the
    /// cache has not seen it.
    public static double? Brightness(string path) =>
        s_brightness.TryGetValue(path, out double brightness) ? brightness : null;

    private static SKImage? Filled(string path, SKSize size, double blur, double zoom)
    {
        (string Path, int Width, int Height, int Blur, double Zoom) key = (path, (int)Math.Round(size.Width), (int)Math.Round(size.Height),
            (int)Math.Round(Math.Clamp(blur, 0, 1) * 100), zoom);
        if (key.Width <= 0 || key.Height <= 0)
        {
            return null;
        }

        if (s_filled.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // One expensive recipe; racing callers should share it rather than fill
        // separate full-resolution surfaces for the same dictionary slot.
        using var _ = s_filling.EnterScope();
        if (s_filled.TryGetValue(key, out cached))
        {
            return cached;
        }

        if (Drawing.Picture(path) is not { } source)
        {
            return null;
        }
        if (!s_brightness.ContainsKey(path))
        {
            s_brightness[path] = MeasureBrightness(source);
        }

        // The overscan and the blur radius scale by the push together, so the
        // picture does not sharpen as it recedes.
        int width = (int)Math.Ceiling(key.Width * zoom) + 4;
        int height = (int)Math.Ceiling(key.Height * zoom) + 4;
        float scale = Math.Max((float)width / source.Width, (float)height / source.Height);

        using SKSurface surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        SKCanvas canvas = surface.Canvas;

        // blur strength is defined against the shorter side, so a wide frame does
        // not smear differently from a tall one
        double radius = key.Blur / 100.0 * StrongestBlur * Math.Min(key.Width, key.Height) * zoom;
        using SKPaint paint = new();
        if (radius > 0.3)
        {
            paint.ImageFilter = SKImageFilter.CreateBlur((float)radius, (float)radius, SKShaderTileMode.Clamp);
        }
        float w = source.Width * scale, h = source.Height * scale;
        canvas.DrawImage(source, SKRect.Create((width - w) / 2, (height - h) / 2, w, h), Drawing.Sharp, paint);

        SKImage picture = surface.Snapshot();
        if (s_filled.Count >= 6)
        {
            // Cleared outright, not trimmed.
            s_filled.Clear();
        }
        return s_filled[key] = picture;
    }

    /// The centre of the image as one pixel, with its real edges left out so a
    /// watermark or a vignette along them cannot drag the reading off.
    private static double MeasureBrightness(SKImage picture)
    {
        using SKSurface probe = SKSurface.Create(new SKImageInfo(1, 1, SKColorType.Rgba8888, SKAlphaType.Premul));
        SKRect centre = SKRect.Create(picture.Width * 0.2f, picture.Height * 0.2f,
            picture.Width * 0.6f, picture.Height * 0.6f);
        probe.Canvas.DrawImage(picture, centre, SKRect.Create(1, 1),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        using SKPixmap pixels = probe.PeekPixels();
        SKColor pixel = pixels.GetPixelColor(0, 0);
        // Rec. 709 luma
        return (0.2126 * pixel.Red + 0.7152 * pixel.Green + 0.0722 * pixel.Blue) / 255;
    }
}
