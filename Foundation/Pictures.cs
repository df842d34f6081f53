using SkiaSharp;

namespace TorveTra.Foundation;

/// <summary>Pictures the user brings into a project, copied at a size the project needs.</summary>
public static class Pictures
{
    /// <summary>
    /// Decodes source and writes it to destination no larger than maxSide on its longer side, as
    /// PNG when png is set (a logo keeps its transparency) and as JPEG otherwise.
    /// </summary>
    public static void Save(string source, string destination, int maxSide, bool png)
    {
        using var original = SKBitmap.Decode(source) ?? throw new InvalidDataException($"{Path.GetFileName(source)} is not a picture.");
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(original.Width, original.Height));
        var width = Math.Max(1, (int)Math.Round(original.Width * scale));
        var height = Math.Max(1, (int)Math.Round(original.Height * scale));
        using var sized = scale < 1
            ? original.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKCubicResampler.Mitchell))
            : original.Copy();
        using var image = SKImage.FromBitmap(sized);
        using var data = image.Encode(png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90);
        using var file = File.Create(destination);
        data.SaveTo(file);
    }
}
