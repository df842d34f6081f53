using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace TorveTra.Editor;

/// <summary>Avalonia bitmaps from decoded frames and from picture files.</summary>
public static class Bitmaps
{
    /// <summary>Copies a Skia image into a new Avalonia bitmap; the image may be disposed after.</summary>
    public static Bitmap From(SKImage image)
    {
        var bitmap = new WriteableBitmap(new PixelSize(image.Width, image.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var buffer = bitmap.Lock();
        image.ReadPixels(new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Premul), buffer.Address, buffer.RowBytes, 0, 0);
        return bitmap;
    }

    /// <summary>The picture at path, or null when it is missing or cannot be read.</summary>
    public static Bitmap? FromFile(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try { return new Bitmap(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { return null; }
    }
}
