/*
 * Holds one captured frame for analysis as one grey byte per pixel, row by row, optionally with
 * the BGRA bytes it came from, and converts rectangles between pixels and fractions of the frame.
 */
namespace TorveTra.Core;

/// <summary>
/// One frame handed to the analysis: its time, its grey values and, when asked
/// for, the BGRA pixels it was made from.
/// </summary>
public sealed class AnalysisFrame
{
    public double Time { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>One grey value per pixel, row by row.</summary>
    public byte[] Gray { get; }

    /// <summary>Four bytes per pixel, or null when the colour was not kept.</summary>
    public byte[]? Bgra { get; }

    public AnalysisFrame(double time, int width, int height, byte[] gray, byte[]? bgra = null)
    {
        // Only a shortage is rejected: a longer grey array is accepted, and the length of the BGRA
        // array is not checked.
        if (gray.Length < width * height)
            throw new ArgumentException("too few grey values", nameof(gray));
        Time = time;
        Width = width;
        Height = height;
        Gray = gray;
        Bgra = bgra;
    }

    /// <summary>A frame from BGRA pixels, with the grey values weighted by luminance.</summary>
    public static AnalysisFrame FromBgra(double time, int width, int height, byte[] bgra, bool keepColor)
    {
        var gray = new byte[width * height];
        for (int i = 0, j = 0; i < gray.Length; i++, j += 4)
            gray[i] = (byte)((29 * bgra[j] + 150 * bgra[j + 1] + 77 * bgra[j + 2] + 128) >> 8);
        return new AnalysisFrame(time, width, height, gray, keepColor ? bgra : null);
    }

    /// <summary>The whole frame, in pixels.</summary>
    public RectD Bounds => new(0, 0, Width, Height);

    /// <summary>A rectangle given as fractions of the frame, in pixels.</summary>
    public RectD ToPixels(RectD fractions)
        => new(fractions.X * Width, fractions.Y * Height, fractions.Width * Width, fractions.Height * Height);

    /// <summary>A rectangle given in pixels, as fractions of the frame.</summary>
    public RectD ToFractions(RectD pixels)
        => new(pixels.X / Width, pixels.Y / Height, pixels.Width / Width, pixels.Height / Height);
}
