/*
 * Stores keyframed focus points as JSON-named records, edits them, and limits where the focus can
 * sit. Each edit in FrameKeyframes returns a new list passed through Normalized. Normalized clamps
 * times into the duration, sorts the keys and merges any that fall within one frame of each other.
 * FrameView converts the canvas layout and scale into the visible half-extents in source
 * fractions. It then clamps a focus so the view stays inside the source.
 */
using System.Text.Json.Serialization;

namespace TorveTra.Core;

public sealed record FrameKeyframe
{
    // Stable across undo/redo and sidecar reload.
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("time")]
    public double Time { get; set; }
    [JsonPropertyName("x")]
    public double X { get; set; } = 0.5;
    [JsonPropertyName("y")]
    public double Y { get; set; } = 0.5;
    [JsonIgnore]
    public FocusPoint Focus { get { return new(X, Y); } set { X = value.X; Y = value.Y; } }
}

public static class FrameKeyframes
{
    // Two keys this close are one: a slider end and a hold-repeated arrow.
    public const double SameMoment = 1.0 / 30;

    // Without duplicate times interpolation is undefined, so a pair that
    // settled closer than a frame keeps only the later key.
    public static List<FrameKeyframe> Normalized(IEnumerable<FrameKeyframe> keys, double duration)
    {
        // A negative duration clamps every time to 0. OrderBy is stable, so keys with equal times
        // keep their input order.
        var sorted = keys.Select(k => k with { Time = Math.Clamp(k.Time, 0, Math.Max(duration, 0)) })
            .OrderBy(k => k.Time).ToList();
        var result = new List<FrameKeyframe>();
        foreach (var key in sorted)
        {
            // Each key is compared with the last one kept. Example: keys at 1.00 and 1.02 leave
            // only the 1.02 key.
            if (result.Count > 0 && key.Time - result[^1].Time < 0.03333333233333333) result[^1] = key;
            else result.Add(key);
        }

        return result;
    }

    // Moves the key already at this moment, or adds a new one there.
    public static (List<FrameKeyframe> Keys, Guid Key) Set(IEnumerable<FrameKeyframe> keys, FocusPoint focus,
        double time, double duration)
    {
        // The requested time is clamped before matching. A coinciding key keeps its own time and
        // Id and only takes the new focus.
        var at = Math.Clamp(time, 0, Math.Max(duration, 0));
        var list = keys.ToList();

        var coinciding = list.FindIndex(k => Math.Abs(k.Time - at) < SameMoment);
        if (coinciding >= 0)
        {
            list[coinciding] = list[coinciding] with { Focus = focus };
            return (Normalized(list, duration), list[coinciding].Id);
        }

        var key = new FrameKeyframe { Time = at, Focus = focus };
        return (Normalized([.. list, key], duration), key.Id);
    }

    /// <summary>
    /// The key whose Id matches is replaced, and the list is then re-normalized. An unknown Id
    /// leaves the list as it was, apart from normalization.
    /// </summary>
    public static List<FrameKeyframe> Replacing(IEnumerable<FrameKeyframe> keys, FrameKeyframe key, double duration) =>
        Normalized(keys.Select(k => k.Id == key.Id ? key : k), duration);

    // Drags a key along the time axis, held between its neighbours instead of
    // crossing them.
    public static List<FrameKeyframe> Moving(IEnumerable<FrameKeyframe> keys, Guid id, double time, double duration)
    {
        // Normalizes first so neighbour indices are in time order. An Id that is not found returns
        // the normalized list unchanged.
        var list = Normalized(keys, duration);
        var index = list.FindIndex(k => k.Id == id);
        if (index < 0) return list;

        // Only the moved key's time changes, so the list is not normalized again.
        list[index] = list[index] with { Time = MovedTime(list, index, time, duration) };
        return list;
    }

    // Time is its address: two keys on one instant are one key. The interval
    // stays inclusive, so a span too thin for even steps settles on a
    // boundary instead, and one with none settles back in place — a key
    // always rests on a moment of its own. Held to whole frames, too.
    static double MovedTime(List<FrameKeyframe> keys, int index, double time, double duration)
    {
        var low = 0.0;
        var high = Math.Max(duration, 0);
        // Limits stay one frame away from each neighbour. Example: neighbours at 1.0 and 2.0 with
        // time 1.51 round to 45 frames, giving 1.5.
        if (index > 0) low = Math.Max(low, keys[index - 1].Time + SameMoment);
        if (index < keys.Count - 1) high = Math.Min(high, keys[index + 1].Time - SameMoment);
        if (low > high) return keys[index].Time;

        return Math.Min(Math.Max(Math.Round(time / SameMoment) * SameMoment, low), high);
    }

}

public readonly record struct FrameView(double HalfWidth, double HalfHeight)
{
    /// <summary>
    /// Half of the visible canvas, as a fraction of the screen rect. The scale is raised to at
    /// least 1, and the 1e-9 guard keeps a zero-size screen from dividing by zero.
    /// </summary>
    public static FrameView For(CanvasLayout layout, double scale)
    {
        var screen = layout.ScreenRect;
        var canvas = layout.Canvas;
        var viewScale = Math.Max(scale, 1);
        var halfWidth = canvas.Width / (2 * viewScale);
        var halfHeight = canvas.Height / (2 * viewScale);
        return new(halfWidth / Math.Max(screen.Width, 1e-9), halfHeight / Math.Max(screen.Height, 1e-9));
    }

    // Half a frame view in source space; a full view is centred, so it cannot move.
    public double MinX => Low(HalfWidth);
    public double MaxX => 1 - MinX;
    public double MinY => Low(HalfHeight);
    public double MaxY => 1 - MinY;
    /// <summary>
    /// A half-extent of 0.5 or more pins that axis at the centre, and a negative one becomes 0.
    /// </summary>
    static double Low(double half) => half >= 0.5 ? 0.5 : Math.Max(half, 0);

    public FocusPoint Clamp(FocusPoint p) => Clamp(p, 1);

    // A larger `zoom` shrinks the view, so the focus may travel further.
    public FocusPoint Clamp(FocusPoint p, double zoom)
    {
        // A zoom of zero or less is treated as 1. Example: HalfWidth 0.25 at zoom 2 lets X range
        // over 0.125–0.875.
        var half = zoom > 0 ? zoom : 1;
        var halfWidth = Low(HalfWidth / half);
        var halfHeight = Low(HalfHeight / half);
        return new(Math.Min(Math.Max(p.X, halfWidth), 1 - halfWidth),
                   Math.Min(Math.Max(p.Y, halfHeight), 1 - halfHeight));
    }

    // The view as a source rect, centred on the clamped focus.
    public RectD Area(FocusPoint focus)
    {
        // The rect is centred on the focus clamped at zoom 1. A view wider than the source extends
        // past 0–1.
        var c = Clamp(focus);
        return new(c.X - HalfWidth, c.Y - HalfHeight, 2 * HalfWidth, 2 * HalfHeight);
    }
}
