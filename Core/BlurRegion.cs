using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// A redaction rectangle. Coordinates are normalized to the video — 0…1 inside the content.
/// </summary>
public sealed record BlurRegion
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Origin, normalized, with y measured down from the top of the video, as its rows run.</summary>
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }

    /// <summary>Size, normalized to the width and height.</summary>
    [JsonPropertyName("width")] public double Width { get; set; }
    [JsonPropertyName("height")] public double Height { get; set; }

    /// <summary>The time range the redaction is on screen, in seconds.</summary>
    [JsonPropertyName("start")] public double Start { get; set; }
    [JsonPropertyName("end")] public double End { get; set; }
    [JsonPropertyName("kind")] public BlurKind Kind { get; set; }

    /// <summary>What the redaction follows as it moves; null for one that stays put.</summary>
    [JsonPropertyName("follow")] public BlurFollow? Follow { get; set; }

    /// <summary>How strongly the area is blurred or pixelated, 0…1; null takes <see cref="BlurLook.DefaultStrength"/>.</summary>
    [JsonPropertyName("strength")] public double? Strength { get; set; }

    public BlurRegion Copy() => this with { };

    public bool IsActive(double time) => time >= Start && time <= End;

    /// <summary>The pixel rectangle the redaction covers inside a video of this size, snapped to whole pixels and clipped to the video.</summary>
    public RectD Rect(SizeD size)
    {
        var r = new RectD(X * size.Width, Y * size.Height, Width * size.Width, Height * size.Height).Integral();
        return r.Intersection(new RectD(0, 0, size.Width, size.Height));
    }

    /// <summary>The normalized area at a time, y down: the followed box when the region follows something, else its own.</summary>
    public RectD AreaAt(double time) => Follow?.AreaAt(time) ?? new RectD(X, Y, Width, Height);

    /// <summary>The area at a time in pixels of a video of this size, y down as <see cref="AreaAt"/> is, clipped to the video.</summary>
    public RectD Rect(SizeD size, double time)
    {
        var a = AreaAt(time);
        var r = new RectD(a.X * size.Width, a.Y * size.Height, a.Width * size.Width, a.Height * size.Height).Integral();
        return r.Intersection(new RectD(0, 0, size.Width, size.Height));
    }

    /// <summary>A copy kept inside the video: at least <paramref name="minimum"/> on each side, never past the edges, with its times in order and within the duration.</summary>
    public BlurRegion Normalized(double duration, double minimum = 0.01)
    {
        var r = Copy();
        r.Width = Math.Min(Math.Max(Width, minimum), 1.0);
        r.Height = Math.Min(Math.Max(Height, minimum), 1.0);
        r.X = Math.Min(Math.Max(X, 0.0), 1 - r.Width);
        r.Y = Math.Min(Math.Max(Y, 0.0), 1 - r.Height);
        var (s, e) = (Math.Min(Math.Max(Math.Min(Start, End), 0.0), duration), Math.Min(Math.Max(Math.Max(Start, End), 0.0), duration));
        r.Start = s;
        r.End = e;
        return r;
    }

    /// <summary>Two drag corners — in either order, any direction — as a normalized rectangle clipped to the video.</summary>
    public static (double X, double Y, double Width, double Height) Spanning(PointD a, PointD b)
    {
        var x0 = Math.Max(0.0, Math.Min(a.X, b.X));
        var x1 = Math.Min(1.0, Math.Max(a.X, b.X));
        var y0 = Math.Max(0.0, Math.Min(a.Y, b.Y));
        var y1 = Math.Min(1.0, Math.Max(a.Y, b.Y));
        return (x0, y0, x1 - x0, y1 - y0);
    }
}
