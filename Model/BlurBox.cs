/*
 * A timed box kept as flat numbers in JSON; Rect is left out of serialization, and At builds a box
 * back from a rectangle.
 */
using System.Text.Json.Serialization;

namespace TorveTra.Model;

/// <summary>A screen region at a moment of the clip.</summary>
public readonly record struct BlurBox(double Time, double X, double Y, double Width, double Height)
{
    [JsonIgnore]
    public RectD Rect => new RectD(X, Y, Width, Height);

    public static BlurBox At(double time, RectD rect) => new BlurBox(time, rect.X, rect.Y, rect.Width, rect.Height);
}
