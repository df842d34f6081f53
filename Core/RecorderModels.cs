/*
 * Defines the JSON records of a cursor and input recording and builds a log aligned to an output
 * video. Aligned maps each event time through a pause timeline, dropping any event the timeline
 * returns no time for, then subtracts the video start and keeps events within 0..duration in time
 * order. Shape changes and pointer samples also carry the last state before the window to time 0.
 * Equality compares the lists element by element.
 */
namespace TorveTra.Core;

using System.Text.Json.Serialization;

/// <summary>
/// A keyboard shortcut press: <see cref="Time"/> is seconds from the output's start,
/// <see cref="Keys"/> is the keymap label (e.g. "Ctrl+Shift+S").
/// </summary>
public sealed record ShortcutPress(
    [property: JsonPropertyName("time")] double Time,
    [property: JsonPropertyName("keys")] string Keys);

/// <summary>
/// The whole recording as one JSON payload: pointer samples, clicks, cursor shapes and shape
/// changes, key presses, shortcut presses and scroll times.
/// </summary>
public sealed record PointerLog
{
    [JsonPropertyName("samples")] public List<PointerSample> Samples { get; init; } = new();
    [JsonPropertyName("clicks")] public List<Click> Clicks { get; init; } = new();
    [JsonPropertyName("shapes")] public List<CursorShape> Shapes { get; init; } = new();
    [JsonPropertyName("shapeChanges")] public List<CursorShapeChange> ShapeChanges { get; init; } = new();
    [JsonPropertyName("keys")] public List<KeyPress> Keys { get; init; } = new();
    [JsonPropertyName("shortcuts")] public List<ShortcutPress> Shortcuts { get; init; } = new();
    [JsonPropertyName("scrolls")] public List<double> Scrolls { get; init; } = new();

    /// <summary>
    /// Replaces the record's synthesized equality, which would compare list references, with
    /// ordered element-wise comparison of every list.
    /// </summary>
    public bool Equals(PointerLog? other)
    {
        return other is not null
            && Samples.SequenceEqual(other.Samples)
            && Clicks.SequenceEqual(other.Clicks)
            && Shapes.SequenceEqual(other.Shapes)
            && ShapeChanges.SequenceEqual(other.ShapeChanges)
            && Keys.SequenceEqual(other.Keys)
            && Shortcuts.SequenceEqual(other.Shortcuts)
            && Scrolls.SequenceEqual(other.Scrolls);
    }

    /// <summary>
    /// Uses only three list counts; equal logs have equal counts so this agrees with Equals, but
    /// logs with equal counts and different content collide.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(Samples.Count, Clicks.Count, Keys.Count);
    }

    /// <summary>
    /// Maps every recorded time through <paramref name="pauses"/> first: events inside a pause
    /// are dropped and the rest shift back by the pauses before them. Then <paramref name="start"/>
    /// (the output video's first-frame time) is subtracted and events outside
    /// 0..<paramref name="duration"/> are dropped. The last cursor shape and pointer position
    /// before the start are carried over to time 0.
    /// </summary>
    public static PointerLog Aligned(
        IEnumerable<PointerSample> samples,
        IEnumerable<Click> clicks,
        double start,
        double duration,
        IEnumerable<CursorShape>? shapes = null,
        IEnumerable<CursorShapeChange>? shapeChanges = null,
        IEnumerable<KeyPress>? keys = null,
        IEnumerable<ShortcutPress>? shortcuts = null,
        IEnumerable<double>? scrolls = null,
        PauseTimeline? pauses = null)
    {
        // An empty timeline stands in for a missing one so every mapping step below runs without
        // null checks.
        pauses ??= new PauseTimeline();
        // A null result from Continuous drops the sample; otherwise only its time is replaced, and
        // the start is subtracted later.
        var continuousSamples = samples
            .Select(s => pauses.Continuous(s.Time) is { } t ? s with { Time = t } : (PointerSample?)null)
            .Where(s => s.HasValue)
            .Select(s => s!.Value)
            .ToList();
        var continuousClicks = clicks
            .Select(c => pauses.Continuous(c.Time) is { } t ? c with { Time = t } : (Click?)null)
            .Where(c => c.HasValue)
            .Select(c => c!.Value)
            .ToList();
        var continuousShapeChanges = (shapeChanges ?? Array.Empty<CursorShapeChange>())
            .Select(c => pauses.Continuous(c.Time) is { } t ? c with { Time = t } : (CursorShapeChange?)null)
            .Where(c => c.HasValue)
            .Select(c => c!.Value)
            .ToList();
        var continuousKeys = (keys ?? Array.Empty<KeyPress>())
            .Select(k => pauses.Continuous(k.Time) is { } t ? k with { Time = t } : (KeyPress?)null)
            .Where(k => k.HasValue)
            .Select(k => k!.Value)
            .ToList();

        // Shortcuts, scrolls and keys are shifted by start and filtered in one pass; both window
        // bounds are inclusive.
        var log = new PointerLog
        {
            Shortcuts = (shortcuts ?? Array.Empty<ShortcutPress>())
                .Select(p => pauses.Continuous(p.Time) is { } t ? new ShortcutPress(t - start, p.Keys) : null)
                .Where(p => p is not null && p.Time >= 0 && p.Time <= duration)
                .Select(p => p!)
                .OrderBy(p => p.Time)
                .ToList(),
            Scrolls = (scrolls ?? Array.Empty<double>())
                .Select(s => pauses.Continuous(s) is { } t ? t - start : (double?)null)
                .Where(s => s.HasValue && s.Value >= 0 && s.Value <= duration)
                .Select(s => s!.Value)
                .OrderBy(s => s)
                .ToList(),
            Shapes = (shapes ?? Array.Empty<CursorShape>()).ToList(),
            Keys = continuousKeys
                .Select(k => k with { Time = k.Time - start })
                .Where(k => k.Time >= 0 && k.Time <= duration)
                .OrderBy(k => k.Time)
                .ToList(),
        };

        var shapeChangesInWindow = continuousShapeChanges.OrderBy(c => c.Time);
        // -1 marks that no shape change happened at or before the start.
        int initialShape = -1;
        foreach (var change in shapeChangesInWindow)
        {
            double t = change.Time - start;
            // A change exactly at the start also lands here; the latest one wins, e.g. shape 1 at
            // start-2 then shape 3 at start gives initialShape 3.
            if (t <= 0)
            {
                initialShape = change.Shape;
                continue;
            }
            if (t > duration)
            {
                // The sequence is sorted by time, so nothing later can fall inside the window.
                break;
            }
            // With initialShape 3 and a change to shape 4 at t=5, the output is (0, 3) then (5,
            // 4).
            if (log.ShapeChanges.Count == 0 && initialShape != -1)
            {
                log.ShapeChanges.Add(new CursorShapeChange(0, initialShape));
            }
            log.ShapeChanges.Add(new CursorShapeChange(t, change.Shape));
        }
        // Covers the case where every change is before the start or after the window.
        if (log.ShapeChanges.Count == 0 && initialShape != -1)
        {
            log.ShapeChanges.Add(new CursorShapeChange(0, initialShape));
        }

        var samplesInWindow = continuousSamples.OrderBy(s => s.Time);
        PointerSample? last = null;
        foreach (var sample in samplesInWindow)
        {
            double t = sample.Time - start;
            // Strictly before start, unlike shapes: a sample exactly at start is kept as itself at
            // t=0.
            if (t < 0)
            {
                last = sample;
                continue;
            }
            if (t > duration)
            {
                break;
            }
            // The t > 0 check avoids two entries at time 0; a prior sample at (10, 20) and a first
            // in-window sample at t=0.5 yield (0, 10, 20) then (0.5, ...).
            if (log.Samples.Count == 0 && last is { } prior && t > 0)
            {
                log.Samples.Add(new PointerSample(0, prior.X, prior.Y));
            }
            log.Samples.Add(new PointerSample(t, sample.X, sample.Y));
        }
        // Reached when no sample lands in the window, including when the first one after the start
        // is already past duration.
        if (log.Samples.Count == 0 && last is { } only)
        {
            log.Samples.Add(new PointerSample(0, only.X, only.Y));
        }

        // Clicks get no carried-over entry, only the shift, inclusive window filter and sort.
        log.Clicks.AddRange(continuousClicks
            .Select(c => c with { Time = c.Time - start })
            .Where(c => c.Time >= 0 && c.Time <= duration)
            .OrderBy(c => c.Time));
        return log;
    }
}
