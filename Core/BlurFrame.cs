/*
 * Stores one blur rectangle at one time point as flat JSON fields time, x, y, width and height,
 * and converts to and from RectD.
 */
namespace TorveTra.Core;

/// <summary>
/// A center-follow blur rectangle in export pixels at a trim-relative time.
/// </summary>
public record struct BlurFrame(
    [property: System.Text.Json.Serialization.JsonPropertyName("time")] double Time,
    [property: System.Text.Json.Serialization.JsonPropertyName("x")] double X,
    [property: System.Text.Json.Serialization.JsonPropertyName("y")] double Y,
    [property: System.Text.Json.Serialization.JsonPropertyName("width")] double Width,
    [property: System.Text.Json.Serialization.JsonPropertyName("height")] double Height)
{
    /// <summary>
    /// Excluded from JSON so the rectangle is written only through the four flat fields.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public RectD Rect => new(X, Y, Width, Height);

    /// <summary>
    /// Of(f.Time, f.Rect) rebuilds f field for field.
    /// </summary>
    public static BlurFrame Of(double time, RectD rect)
    {
        return new BlurFrame(time, rect.X, rect.Y, rect.Width, rect.Height);
    }
}
