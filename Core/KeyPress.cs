/*
 * Defines the serialized records for recorded input (key presses, cursor shapes and shape changes,
 * pointer samples, clicks) and a pause timeline. PauseTimeline keeps an ordered list of pause
 * intervals, of which only the last can be open, and turns wall times into continuous times that
 * leave paused spans out.
 */
using System.Text.Json.Serialization;

namespace TorveTra.Core;

public readonly record struct KeyPress([property: JsonPropertyName("time")] double Time,
                                       [property: JsonPropertyName("kind")] KeyKind Kind)
{
    /// <summary>
    /// Codes 57, 28 or 96, and 14 or 111 get their own kinds, and every other value, negatives
    /// included, falls through to Letter.
    /// </summary>
    public static KeyKind KindForKeyCode(int code) => code switch
    {
        57                  => KeyKind.Space,
        28 or 96             => KeyKind.ReturnKey,
        14 or 111            => KeyKind.Delete,
        _                    => KeyKind.Letter
    };
}

public readonly record struct CursorShape([property: JsonPropertyName("file")]     string File,
                                          [property: JsonPropertyName("width")]    double Width,
                                          [property: JsonPropertyName("height")]   double Height,
                                          [property: JsonPropertyName("hotSpotX")] double HotSpotX,
                                          [property: JsonPropertyName("hotSpotY")] double HotSpotY);

public readonly record struct CursorShapeChange([property: JsonPropertyName("time")]  double Time,
                                                [property: JsonPropertyName("shape")] int Shape)
{
    /// <summary>
    /// A negative Shape value reserved for the arrow cursor.
    /// </summary>
    public const int Arrow = -1;
}

public readonly record struct PointerSample([property: JsonPropertyName("time")] double Time,
                                            [property: JsonPropertyName("x")]    double X,
                                            [property: JsonPropertyName("y")]    double Y);

public readonly record struct Click([property: JsonPropertyName("time")]   double Time,
                                    [property: JsonPropertyName("x")]      double X,
                                    [property: JsonPropertyName("y")]      double Y,
                                    [property: JsonPropertyName("button")] ClickButton Button = ClickButton.Left);

public sealed class PauseTimeline : IEquatable<PauseTimeline>
{
    private readonly List<Pause> _pauses = [];
    public IReadOnlyList<Pause> Pauses => _pauses;
    /// <summary>
    /// Only the last pause can be open, because PauseAt adds nothing while already paused.
    /// </summary>
    public bool IsPaused => _pauses.Count > 0 && _pauses[^1].End == null;

    public void PauseAt(double time)
    {
        if (IsPaused) return;
        _pauses.Add(new Pause(time, null));
    }

    public void ResumeAt(double time)
    {
        if (!IsPaused) return;
        var last = _pauses[^1];
        // Clamping End to at least Start keeps every pause length non-negative, even when the
        // resume time comes before the pause time.
        _pauses[^1] = last with { End = Math.Max(time, last.Start) };
    }

    /// <summary>
    /// Sums each pause's overlap with the span before time, with an open pause counting up to time;
    /// pauses (2,5) and (8,open) at time 10 give 3 + 2 = 5.
    /// </summary>
    public double PausedDuration(double time) =>
        _pauses.Aggregate(0.0, (total, pause) =>
        {
            if (pause.Start >= time) return total;
            return total + (Math.Min(pause.End ?? time, time) - pause.Start);
        });

    /// <summary>
    /// Returns null while time lies inside a pause; with the pauses above, time 6 gives 6 - 3 = 3
    /// and time 9 gives null.
    /// </summary>
    public double? Continuous(double time) =>
        _pauses.Any(p => time >= p.Start && time < (p.End ?? double.PositiveInfinity))
            ? null
            : time - PausedDuration(time);

    public double ContinuousClamped(double time) => time - PausedDuration(time);

    /// <summary>
    /// The wall-clock span minus the pausing that fell inside it, floored at zero.
    /// </summary>
    public double ActiveDuration(double start, double now) =>
        Math.Max(0, now - start - (PausedDuration(now) - PausedDuration(start)));

    public bool Equals(PauseTimeline? other) =>
        other is not null && _pauses.SequenceEqual(other._pauses);

    public override bool Equals(object? obj) => Equals(obj as PauseTimeline);
    /// <summary>
    /// Counting pauses is enough here, because sequence-equal timelines always have equal counts.
    /// </summary>
    public override int GetHashCode() => _pauses.Count;

    public sealed record Pause(double Start, double? End);
}
