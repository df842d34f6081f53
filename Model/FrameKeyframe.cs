/*
 * Holds a hand-set focus point at one moment of the clip. Normalized cleans a list of these into
 * clamped, time-ordered, one-per-frame form, which ReframePath then eases between.
 */
using System.Text.Json.Serialization;

namespace TorveTra.Model;

/// <summary>
/// A moment of a reframing that wasn't followed automatically: the frame settled here, at this
/// focus point, and the time between it and its neighbours is interpolated. With nothing marked,
/// the whole clip is one automatic move, just as it always was.
/// </summary>
public sealed record FrameKeyframe
{
    /// <summary>One frame at thirty frames a second: keyframes closer than this are the same moment.</summary>
    public const double SameMoment = 1.0 / 30;

    public FrameKeyframe() => Id = Guid.NewGuid();

    /// <summary>
    /// With expressions copy through this constructor, so a clamped or edited copy keeps the
    /// original Id.
    /// </summary>
    private FrameKeyframe(FrameKeyframe original)
    {
        Id = original.Id;
        Time = original.Time;
        X = original.X;
        Y = original.Y;
    }

    public Guid Id { get; init; }

    public double Time { get; set; }

    public double X { get; set; } = 0.5;

    public double Y { get; set; } = 0.5;

    [JsonIgnore]
    public FocusPoint Point => new(X, Y);


    /// <summary>A settle at the same moment is one keyframe, not two stacked on top of each other.</summary>
    public static List<FrameKeyframe> Normalized(IEnumerable<FrameKeyframe> keyframes, double duration)
    {
        var clean = new List<FrameKeyframe>();
        // Newest first, so a slider dragged across its own neighbour replaces it.
        foreach (var keyframe in keyframes.Reverse())
        {
            // Time is clamped into the clip, with a negative duration acting as zero, and the
            // focus is clamped into the unit square.
            var point = keyframe with
            {
                Time = Math.Clamp(keyframe.Time, 0, Math.Max(duration, 0)),
                X = Math.Clamp(keyframe.X, 0.0, 1.0),
                Y = Math.Clamp(keyframe.Y, 0.0, 1.0)
            };
            // The tiny epsilon keeps two keyframes that sit exactly one frame apart. Given 1.00
            // and then 1.02, the reversed walk meets 1.02 first, keeps it and drops 1.00.
            if (clean.Any(k => Math.Abs(k.Time - point.Time) < SameMoment - 1e-9))
                continue;

            clean.Add(point);
        }
        // The reversed walk leaves the list backwards, so it is sorted by time here; the binary
        // search in ReframePath depends on that order.
        return clean.OrderBy(k => k.Time).ToList();
    }

    /// <summary>How long, either side of the marked moments, the frame takes to be handed back to the detection.</summary>
    public const double Blend = 0.6;
}
