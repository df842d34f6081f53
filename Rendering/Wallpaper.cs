/*
 * Produces a background photo that covers the frame, blurred and cached, together with the
 * rectangle to draw it in. Image asks Filled for a raster, which on a miss is built once under a
 * lock. The first fill of each photo also records its brightness, which Brightness reports. With a
 * time, the raster is rendered 6 % larger, and Image turns the Ken Burns scale and shift from
 * BackgroundMotion into the placement rectangle.
 */
using System.Collections.Concurrent;
using TorveTra.Core;
using SkiaSharp;

namespace TorveTra.Rendering;

/// <summary>
/// Gefülltes Wallpaper: das Foto füllt das ganze Bild, wird weichgezeichnet und
/// bewegt sich langsam. Blur 0 lässt es scharf, 1 ist am weichsten – vorher
/// gerechnet und im Speicher gehalten.
/// </summary>
public static class Wallpaper
{
    /// <summary>Stärkster Weichzeichner als Anteil der kürzeren Bildseite.</summary>
    public const double StrongestBlur = 0.05;

    /// <summary>
    /// Das Wallpaper so, wie es im Bild kommt: Bild und Zeichenzone. Mit Zeit wird
    /// es 6 % größer gefüllt und per Ken-Burns bewegt. <c>Null</c>, wenn das Foto
    /// nicht öffnet.
    /// </summary>
    public static (SKImage Image, SKRect Place)? Image(string path, SKSize size, double blur,
        double? time)
    {
        // The key includes the zoom, so still and animated fills are cached as separate entries.
        var breath = time is null ? 1.0 : 1 + 0.06;
        var filled = Filled(path, size, blur, breath);
        if (filled is null)
            return null;
        var (scale, translation) = time is { } seconds
            ? BackgroundMotion.KenBurns(seconds) : (1, PointD.Zero);
        // Dividing by the zoom brings the larger raster back to frame scale: an animated 1920 by
        // 1080 frame gets a fill 2040 pixels wide, drawn about 1925 wide at Ken Burns scale 1.
        var view = (float)(scale / breath);
        var width = filled.Width * view;
        var height = filled.Height * view;
        // The rectangle is centred on the frame and shifted by the translation as a share of frame
        // size; a positive Y moves it up.
        var place = SKRect.Create(
            size.Width * (float)(0.5 + translation.X) - width / 2,
            size.Height * (float)(0.5 - translation.Y) - height / 2, width, height);
        return (filled, place);
    }

    /// <summary>Helligkeit des Fotos (0-1) – <c>null</c>, solange nie gefüllt wurde.</summary>
    public static double? Brightness(string path)
        => s_brightness.TryGetValue(path, out var value) ? value : null;

    private static readonly ConcurrentDictionary<(string Path, int Width, int Height, int Blur, double Zoom), SKImage> s_filled = new();
    private static readonly ConcurrentDictionary<string, double> s_brightness = new();
    private static readonly Lock s_filling = new();

    /// <summary>
    /// Das Foto füllend in die Größe (mal Zoom, plus 4 px Rand) gezeichnet und
    /// weichgezeichnet; zwischengespeichert.
    /// </summary>
    private static SKImage? Filled(string path, SKSize size, double blur, double zoom)
    {
        // The key rounds the size to whole pixels and the blur to whole percent, so nearby values
        // share one entry.
        var key = (Path: path, Width: (int)Math.Round(size.Width), Height: (int)Math.Round(size.Height),
            Blur: (int)Math.Round(Math.Clamp(blur, 0, 1) * 100), Zoom: zoom);
        // A zero or negative size returns null, which Image passes on.
        if (key.Width <= 0 || key.Height <= 0)
            return null;
        // The first lookup runs without the lock; the second check inside it keeps two threads
        // from building the same fill.
        if (s_filled.TryGetValue(key, out var cached))
            return cached;
        using (s_filling.EnterScope())
        {
            if (s_filled.TryGetValue(key, out var again))
                return again;
            var source = Drawing.Picture(path);
            if (source is null)
                return null;
            // Helligkeit nur einmal je Foto messen.
            if (!s_brightness.ContainsKey(path))
                s_brightness[path] = MeasureBrightness(source);
            // At 1920 by 1080 with zoom 1.06 this makes a 2040 by 1149 raster.
            var padded = (int)Math.Ceiling(key.Width * zoom) + 4;
            var padHeight = (int)Math.Ceiling(key.Height * zoom) + 4;
            // The larger ratio covers both sides and crops the overflow equally. A 4000 by 3000
            // photo in a 2040 by 1149 raster scales by 0.51 and overhangs 190.5 pixels at top and
            // bottom.
            var fill = Math.Max((float)padded / source.Width, (float)padHeight / source.Height);
            using var raster = SKSurface.Create(new SKImageInfo(padded, padHeight, SKColorType.Bgra8888,
                SKAlphaType.Premul));
            var canvas2 = raster.Canvas;
            // Sigma follows the frame size, not the photo: full blur at 1080 high and zoom 1.06 is
            // about 57 pixels, and below 0.3 no filter is set.
            var blurSigma = key.Blur / 100.0 * StrongestBlur * Math.Min(key.Width, key.Height) * zoom;
            using var blurred = new SKPaint();
            // Clamp tile mode makes the blur repeat edge pixels instead of fading toward
            // transparent at the border.
            if (blurSigma > 0.3)
                blurred.ImageFilter = SKImageFilter.CreateBlur((float)blurSigma, (float)blurSigma,
                    SKShaderTileMode.Clamp);
            var drawn = SKRect.Create((padded - source.Width * fill) / 2, (padHeight - source.Height * fill) / 2,
                source.Width * fill, source.Height * fill);
            canvas2.DrawImage(source, drawn, Drawing.Sharp, blurred);
            var image = raster.Snapshot();
            // Once six fills are stored, the whole cache is emptied before the new one is added.
            if (s_filled.Count >= 6)  // nur das aktive Wallpaper ist heiß
                s_filled.Clear();
            s_filled[key] = image;
            return image;
        }
    }

    /// <summary>Helligkeit der verkleinerten Bildmitte (0–1).</summary>
    private static double MeasureBrightness(SKImage picture)
    {
        // Drawing the central 60 % into a single pixel with linear mipmap sampling averages it
        // into one colour.
        using var small = SKSurface.Create(new SKImageInfo(1, 1, SKColorType.Rgba8888,
            SKAlphaType.Premul));
        small.Canvas.DrawImage(picture,
            SKRect.Create(picture.Width * 0.2f, picture.Height * 0.2f, picture.Width * 0.6f,
                picture.Height * 0.6f),
            SKRect.Create(1, 1), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        using var pixmap = small.PeekPixels()!;
        var color = pixmap.GetPixelColor(0, 0);
        // The weights are the Rec. 709 luma coefficients; dividing by 255 gives a value from 0 to
        // 1.
        return (0.2126 * color.Red + 0.7152 * color.Green + 0.0722 * color.Blue) / 255;
    }
}
