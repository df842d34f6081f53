using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// The cut list of a project, on the recording's own clock: where it is trimmed, where it is
/// split, and which pieces between the splits are removed or play at another speed.
/// </summary>
/// <remarks>
/// A piece runs from a split (or the recording's start) to the next split (or its end), and
/// what is said of it is kept under the time it starts at. The trim only clips the pieces, so
/// moving it never loses what was set on them.
/// </remarks>
public sealed class EditList
{
    /// <summary>The speeds the editor offers besides normal speed.</summary>
    public static readonly IReadOnlyList<double> SpeedChoices = [1.5, 2, 4, 8];

    /// <summary>Where the recording starts being kept.</summary>
    [JsonPropertyName("trimStart")]
    public double TrimStart { get; set; }

    /// <summary>Where it stops being kept; null for the recording's end.</summary>
    [JsonPropertyName("trimEnd")]
    public double? TrimEnd { get; set; }

    /// <summary>The split points, in order.</summary>
    [JsonPropertyName("splits")]
    public List<double> Splits { get; set; } = new();

    /// <summary>The starts of the removed pieces.</summary>
    [JsonPropertyName("removed")]
    public List<double> Removed { get; set; } = new();

    /// <summary>Each piece that doesn't play at normal speed, by its start.</summary>
    [JsonPropertyName("speeds")]
    public Dictionary<double, double> Speeds { get; set; } = new();

    /// <summary>One stretch between two edges, as the timeline shows it.</summary>
    public readonly record struct Segment(double Start, double End, bool IsRemoved, double Speed)
    {
        public bool Contains(double time) => time >= Start && time < End;
    }

    [JsonIgnore]
    public bool HasSpeeds => Speeds.Values.Any(s => Math.Abs(s - 1) > 1e-9);

    /// <summary>Where the kept recording ends, for a recording of <paramref name="duration"/>.</summary>
    public double End(double duration) => Math.Clamp(TrimEnd ?? duration, TrimStart, duration);

    /// <summary>The pieces inside the trim, in order.</summary>
    public List<Segment> Segments(double duration)
    {
        var segments = new List<Segment>();
        double start = TrimStart, end = End(duration);
        var edges = Splits.Where(s => s > 0 && s < duration).Prepend(0).Append(duration).ToList();
        for (int i = 0; i + 1 < edges.Count; i++)
        {
            double from = Math.Max(edges[i], start), to = Math.Min(edges[i + 1], end);
            if (to - from > 1e-9)
                segments.Add(new(from, to, Removed.Any(r => Same(r, edges[i])), SpeedOf(edges[i])));
        }
        return segments;
    }

    /// <summary>The pieces that stay in the video.</summary>
    public List<Segment> Parts(double duration) => [.. Segments(duration).Where(s => !s.IsRemoved)];

    /// <summary>The stretches of the recording that stay in the video.</summary>
    public List<Span> Kept(double duration) => [.. Parts(duration).Select(s => new Span(s.Start, s.End))];

    /// <summary>Splits the piece under <paramref name="time"/>; both halves keep what it had.</summary>
    public void Split(double time, double duration)
    {
        if (!(time > 0 && time < duration) || Splits.Any(s => Same(s, time))) return;
        double piece = PieceAt(time);
        if (Removed.Any(r => Same(r, piece))) Removed.Add(time);
        if (Speeds.TryGetValue(Key(piece), out double speed)) Speeds[time] = speed;
        Splits.Add(time);
        Splits.Sort();
    }

    /// <summary>Removes the piece that starts at <paramref name="start"/>, or brings it back.</summary>
    public void ToggleRemoved(double start, double duration)
    {
        double piece = PieceAt(Math.Clamp(start, 0, duration));
        int index = Removed.FindIndex(r => Same(r, piece));
        if (index >= 0) Removed.RemoveAt(index);
        else Removed.Add(piece);
    }

    /// <summary>Moves either trim edge; one left null stays where it is.</summary>
    public void SetTrim(double duration, double? start = null, double? end = null)
    {
        if (start is double s) TrimStart = Math.Clamp(s, 0, End(duration));
        if (end is double e) TrimEnd = Math.Clamp(e, TrimStart, duration);
    }

    /// <summary>Sets the speed of the piece that starts at <paramref name="start"/>.</summary>
    public void SetSpeed(double speed, double start)
    {
        double piece = PieceAt(start);
        if (Math.Abs(speed - 1) < 1e-9) Speeds.Remove(Key(piece));
        else Speeds[Key(piece)] = speed;
    }

    /// <summary>Sets the speed of a stretch, splitting at its edges first.</summary>
    public void SetSpeed(double speed, Span span, double duration)
    {
        foreach (double piece in Isolate(span, duration)) SetSpeed(speed, piece);
    }

    public void ResetSpeeds() => Speeds.Clear();

    /// <summary>Removes a stretch, splitting at its edges first.</summary>
    public void Remove(Span span, double duration)
    {
        foreach (double piece in Isolate(span, duration))
            if (!Removed.Any(r => Same(r, piece))) Removed.Add(piece);
    }

    /// <summary>Splits at both edges of a stretch and gives the starts of the pieces inside it.</summary>
    private List<double> Isolate(Span span, double duration)
    {
        Split(span.Lower, duration);
        Split(span.Upper, duration);
        return [.. Splits.Prepend(0).Where(p => p >= span.Lower - 1e-6 && p < span.Upper - 1e-6)];
    }

    /// <summary>The start of the piece that <paramref name="time"/> falls in.</summary>
    private double PieceAt(double time) => Splits.LastOrDefault(s => s <= time + 1e-9);

    private double SpeedOf(double piece) => Speeds.TryGetValue(Key(piece), out double speed) ? speed : 1;

    private double Key(double piece) => Speeds.Keys.FirstOrDefault(k => Same(k, piece), piece);

    private static bool Same(double a, double b) => Math.Abs(a - b) < 1e-6;
}
