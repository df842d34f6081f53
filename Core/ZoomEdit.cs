using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// One zoom as the user left it: a span where the view holds still and the camera
/// grades in and out around it. Depth and focus keep whatever value they were set
/// to — <c>null</c> means the mode default.
/// </summary>
public sealed record ZoomEdit
{
    public const double MinimumLength = 0.6;

    /// <summary>How long a zoom added on an open span stretches to.</summary>
    public const double NewLength = 3;

    private readonly Guid _id = Guid.NewGuid();

    public ZoomEdit()
    {
    }

    public ZoomEdit(double start, double end, double? depth = null, FocusPoint? focus = null, Guid? id = null)
    {
        Start = start;
        End = end;
        Depth = depth;
        Focus = focus;
        if (id.HasValue)
            Id = id.Value;
    }

    [JsonPropertyName("id")]
    public Guid Id { get => _id; init => _id = value; }

    [JsonPropertyName("start")]
    public double Start { get; set; }

    [JsonPropertyName("end")]
    public double End { get; set; }

    [JsonPropertyName("depth")]
    public double? Depth { get; set; }

    [JsonPropertyName("focus")]
    public FocusPoint? Focus { get; set; }

    /// <summary>Whether <paramref name="time"/> falls inside this zoom, its end excluded.</summary>
    public bool Contains(double time) => time >= Start && time < End;

    public ZoomEdit Copy() => this with { };
}

public static class ZoomEdits
{
    /// <summary>
    /// Stable identity of an automatically suggested zoom. It is derived from the
    /// zoom's place in the analysis, so the same recording yields the same
    /// identity from one launch to the next — a zoom the user dragged stays the
    /// one they dragged.
    /// </summary>
    public static Guid AutomaticId(int index) =>
        Guid.Parse($"A0000000-0000-4000-8000-{index:X12}");

    /// <summary>Projects the analysed segments into the zooms a fresh timeline starts from.</summary>
    public static List<ZoomEdit> Automatic(IEnumerable<ZoomSegment> segments) =>
        segments.Select((segment, index) => new ZoomEdit(
            segment.ZoomInStart, segment.ZoomOutEnd, id: AutomaticId(index))).ToList();

    public enum Edge { Start, End }

    /// <summary>A zoom shifted, holding its length, kept clear of its neighbours and the clip.</summary>
    public static List<ZoomEdit> Moving(IEnumerable<ZoomEdit> zooms, Guid id, double offset, double duration)
    {
        var sorted = zooms.Select(z => z.Copy()).OrderBy(z => z.Start).ToList();
        int index = sorted.FindIndex(z => z.Id == id);
        if (index < 0) return sorted;
        var (room, ceiling) = Room(index, sorted, duration);
        double length = Math.Min(sorted[index].End - sorted[index].Start, ceiling - room);
        double start = Math.Min(Math.Max(sorted[index].Start + offset, room), ceiling - length);
        sorted[index].Start = start;
        sorted[index].End = start + length;
        return sorted;
    }

    /// <summary>One end of a zoom moved, never past the far end or out of its place.</summary>
    public static List<ZoomEdit> Resizing(IEnumerable<ZoomEdit> zooms, Guid id, Edge edge, double time, double duration)
    {
        var sorted = zooms.Select(z => z.Copy()).OrderBy(z => z.Start).ToList();
        int index = sorted.FindIndex(z => z.Id == id);
        if (index < 0) return sorted;
        var (room, ceiling) = Room(index, sorted, duration);
        if (edge == Edge.Start)
            sorted[index].Start = Math.Max(Math.Min(time, sorted[index].End - ZoomEdit.MinimumLength), room);
        else
            sorted[index].End = Math.Min(Math.Max(time, sorted[index].Start + ZoomEdit.MinimumLength), ceiling);
        return sorted;
    }

    /// <summary>
    /// Where the next zoom adds onto the timeline, or <c>null</c> if the clip is
    /// already taken up at that time or leaves too little room.
    /// </summary>
    public static ZoomEdit? Adding(double time, IEnumerable<ZoomEdit> zooms, double duration)
    {
        var taken = zooms.ToList();
        time = Math.Min(Math.Max(time, 0), duration);
        if (taken.Any(z => z.Contains(time))) return null;

        double floor = taken.Where(z => z.End <= time).Select(z => z.End).DefaultIfEmpty(0).Max();
        double ceiling = taken.Where(z => z.Start > time).Select(z => z.Start).DefaultIfEmpty(duration).Min();
        double end = Math.Min(time + ZoomEdit.NewLength, ceiling);
        double start = Math.Max(Math.Min(time, end - ZoomEdit.NewLength), floor);
        return !(end - start >= ZoomEdit.MinimumLength) ? null : new ZoomEdit(start, end);
    }

    /// <summary>The stretch of the clip a zoom may move within, between its neighbours.</summary>
    private static (double Room, double Ceiling) Room(int index, List<ZoomEdit> zooms, double duration)
    {
        double room = index > 0 ? zooms[index - 1].End : 0;
        double ceiling = index + 1 < zooms.Count ? zooms[index + 1].Start : duration;
        return (room, Math.Max(ceiling, room));
    }
}

/// <summary>
/// Where the zoom eases toward and holds, as a point in the recording: (0.5, 0.5)
/// is the middle, and 0–1 each way runs edge to edge.
/// </summary>
public readonly record struct FocusPoint([property: JsonPropertyName("x")] double X, [property: JsonPropertyName("y")] double Y)
{
    public static readonly FocusPoint Center = new(0.5, 0.5);

    /// <summary>A point part-way between this one and <paramref name="other"/>; <paramref name="t"/> runs 0–1.</summary>
    public FocusPoint Interpolated(FocusPoint other, double t) => new(
        X + (other.X - X) * t,
        Y + (other.Y - Y) * t);
}
