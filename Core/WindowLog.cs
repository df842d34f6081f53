/*
 * Builds a log of desktop window placements over a clip. FromLooks turns timed observations into
 * snapshots: places become fractions of the recorded area, ids stay stable per window key, times
 * move onto the clip's time base and repeats are dropped. At finds the snapshot in effect at a
 * time by binary search, and BoxOf and WindowUnder answer through it. The log round-trips as JSON,
 * with places written as compact number arrays by a converter visible only in this file.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// One placement, in frame fractions so it applies to any target size. <paramref name="Id"/>
/// identifies the window, and is kept across snapshots.
/// </summary>
public readonly record struct WindowPlace(int Id, double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Rect is in the same fractional units as the fields.
    /// </summary>
    public RectD Rect => new(X, Y, Width, Height);
}

/// <summary>
/// Where the desktop's windows were at one moment of the clip.
/// </summary>
public sealed record WindowSnapshot
{
    [JsonPropertyName("time")]
    public double Time { get; init; }

    [JsonPropertyName("windows"), JsonConverter(typeof(WindowPlacesJson))]
    public List<WindowPlace> Windows { get; init; } = [];

    /// <summary>
    /// Linear scan that returns the first match, or null when the id is absent from this snapshot.
    /// </summary>
    public WindowPlace? Find(int id)
    {
        foreach (var place in Windows)
            if (place.Id == id)
                return place;
        return null;
    }

    /// <summary>
    /// Default record equality would compare the list references; this compares the places in
    /// order.
    /// </summary>
    public bool Equals(WindowSnapshot? other)
        => other is not null && Time == other.Time && Windows.SequenceEqual(other.Windows);

    /// <summary>
    /// Hashing only Time and count stays consistent with Equals, because equal sequences have equal
    /// counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Time, Windows.Count);
}

/// <summary>
/// Where the desktop's windows were, sampled on a clock while the user worked, as time-sorted
/// snapshots on the clip's own time base.
/// </summary>
public sealed class WindowLog
{
    /// <summary>
    /// Default for Interval in new logs.
    /// </summary>
    public const double KWinInterval = 0.02;

    /// <summary>Where the log lives inside a package folder.</summary>
    public static string Path(string package) => System.IO.Path.Combine(package, "windows.json");

    /// <summary>
    /// Keeps the computed flag out of the JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Snapshots.Count == 0;

    /// <summary>The snapshot in effect at <paramref name="time"/> — the last one at or before it, or the first one before any.</summary>
    public WindowSnapshot? At(double time)
    {
        // The search relies on Snapshots being sorted by Time, which FromLooks ensures.
        if (Snapshots.Count == 0)
            return null;
        // Upper-bound search: low ends at the first index with Time > time. With times [0,1,2],
        // 1.5 gives low 2 and index 1, 2 gives index 2, and −1 gives low 0, clamped to index 0.
        var low = 0;
        var high = Snapshots.Count;
        while (low < high)
        {
            var mid = (low + high) / 2;
            if (Snapshots[mid].Time <= time)
                low = mid + 1;
            else
                high = mid;
        }
        return Snapshots[Math.Max(low - 1, 0)];
    }

    /// <summary>Where window <paramref name="id"/> was at <paramref name="time"/>, if it was there at all.</summary>
    public RectD? BoxOf(int id, double time)
    {
        // Returns null when the log is empty, or when the window is missing from the snapshot in
        // effect even if other snapshots have it.
        var snapshot = At(time);
        if (snapshot is null)
            return null;
        var place = snapshot.Find(id);
        if (place == null)
            return null;
        return place.Value.Rect;
    }

    /// <summary>
    /// The window under <paramref name="area"/> — the one holding its centre, else the one it overlaps most.
    /// </summary>
    public int? WindowUnder(RectD area, double time)
    {
        var snapshot = At(time);
        if (snapshot is null)
            return null;

        // area must be in the same fractional units as the places.
        var center = new PointD(area.MidX, area.MidY);
        // The first window in list order that holds the centre wins; edges count as inside.
        foreach (var place in snapshot.Windows)
            if (center.X >= place.X && center.X <= place.X + place.Width && center.Y >= place.Y && center.Y <= place.Y + place.Height)
                return place.Id;

        // Stays null when no window overlaps the area at all.
        int? best = null;
        double bestOverlap = 0;
        foreach (var place in snapshot.Windows)
        {
            var overlap = place.Rect.Intersection(area);
            var size = overlap.IsEmpty ? 0 : overlap.Width * overlap.Height;
            if (size > bestOverlap)
            {
                bestOverlap = size;
                best = place.Id;
            }
        }
        return best;
    }

    /// <summary>
    /// Builds the log from raw looks at the desktop: each window is placed relative to the
    /// recorded area at that moment, times are moved onto the clip's time base past the pauses,
    /// and snapshots that repeat the one before them are dropped.
    /// </summary>
    public static WindowLog FromLooks(IEnumerable<WindowLook> looks, Func<double, RectD?> area, double start, double duration, PauseTimeline? pauses = null)
    {
        pauses ??= new PauseTimeline();
        // Maps window keys to ids in first-seen order from 1, so a key keeps its id across
        // snapshots within one call.
        var ids = new Dictionary<string, int>();
        var log = new WindowLog();
        foreach (var look in looks.OrderBy(l => l.Time))
        {
            // Skips looks with no recorded area, or with a zero or negative area size.
            if (area(look.Time) is not { } frame || !(frame.Width > 0 && frame.Height > 0))
                continue;

            // Looks before start clamp to time 0.
            var time = Math.Max(pauses.ContinuousClamped(look.Time) - start, 0);
            // The looks are processed in order, so the first one past the end stops the loop.
            if (time > duration)
                break;

            var places = new List<WindowPlace>();
            foreach (var (key, rect) in look.Windows)
            {
                // Drops windows 1 px or smaller in either dimension, and windows that miss the
                // recorded area.
                if (rect.Width <= 1 || rect.Height <= 1 || rect.Intersection(frame).IsEmpty)
                    continue;
                if (!ids.TryGetValue(key, out var id))
                    ids[key] = id = ids.Count + 1;
                // Area X 100 and width 1000 place a window at X 350 as 0.25; values round to 5
                // decimals.
                places.Add(new WindowPlace(id,
                    Math.Round((rect.X - frame.X) / frame.Width, 5),
                    Math.Round((rect.Y - frame.Y) / frame.Height, 5),
                    Math.Round(rect.Width / frame.Width, 5),
                    Math.Round(rect.Height / frame.Height, 5)));
            }

            var snapshot = new WindowSnapshot { Time = Math.Round(time, 3), Windows = places };
            // Looks that land on the same millisecond, such as 1.2341 and 1.2344, or all looks
            // clamped to 0, overwrite the previous snapshot's places. The last look wins and the
            // earlier time is kept.
            if (log.Snapshots.Count > 0 && log.Snapshots[^1].Time >= snapshot.Time)
            {
                log.Snapshots[^1] = log.Snapshots[^1] with { Windows = places };
                continue;
            }
            if (log.Snapshots.Count != 0 && log.Snapshots[^1].Windows.SequenceEqual(places))
                continue;
            log.Snapshots.Add(snapshot);
        }

        // A second pass is needed because the overwrite above can make a snapshot equal to the one
        // before it.
        var distinct = new List<WindowSnapshot>();
        foreach (var snapshot in log.Snapshots)
            if (distinct.Count == 0 || !distinct[^1].Windows.SequenceEqual(snapshot.Windows))
                distinct.Add(snapshot);
        log.Snapshots = distinct;
        return log;
    }

    [JsonPropertyName("interval")]
    public double Interval { get; set; } = KWinInterval;

    [JsonPropertyName("snapshots")]
    public List<WindowSnapshot> Snapshots { get; set; } = [];
}

/// <summary>
/// Writes each place of a <see cref="WindowSnapshot"/> as a compact array: the id, then
/// x, y, width and height.
/// </summary>
file sealed class WindowPlacesJson : JsonConverter<List<WindowPlace>>
{
    public override List<WindowPlace> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        var places = new List<WindowPlace>();
        // A null top-level array gives an empty list, and null rows or rows shorter than five are
        // skipped. The cast truncates the id, and extra entries are ignored.
        foreach (var row in JsonSerializer.Deserialize<double[][]>(ref reader, options) ?? [])
            if (row != null && row.Length >= 5)
                places.Add(new WindowPlace((int)row[0], row[1], row[2], row[3], row[4]));
        return places;
    }

    public override void Write(Utf8JsonWriter writer, List<WindowPlace> value, JsonSerializerOptions options)
    {
        // Output shape is [[id,x,y,width,height], …].
        writer.WriteStartArray();
        foreach (var place in value)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(place.Id);
            writer.WriteNumberValue(place.X);
            writer.WriteNumberValue(place.Y);
            writer.WriteNumberValue(place.Width);
            writer.WriteNumberValue(place.Height);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
    }
}
