namespace TorveTra.Core;

/// <summary>One gesture's sound: when it plays on the output clock, what it is, and which of its recordings.</summary>
public readonly record struct SoundEvent(double Time, SoundKind Kind, int Variant);

/// <summary>Works out which clicks and keys sound in a video, and when.</summary>
public static class SoundPlanner
{
    /// <summary>How many recordings of each sound there are to vary between.</summary>
    public const int Variants = 4;

    /// <summary>How soon after another a sound may start in the same lane.</summary>
    public const double Spacing = 0.05;

    /// <summary>
    /// The clicks and key presses that stay in the video, at their output times, each with a
    /// variant picked from the sound set so the same project always sounds the same.
    /// </summary>
    public static List<SoundEvent> Events(PointerLog log, EditMap edits, bool clicks, bool typing, string soundSet)
    {
        var gestures = new List<(double Time, SoundKind Kind)>();
        if (clicks)
            gestures.AddRange(log.Clicks.Select(c => (c.Time, SoundKind.Click)));
        if (typing)
            gestures.AddRange(log.Keys.Select(k => (k.Time, k.Kind switch
            {
                KeyKind.Space => SoundKind.Space,
                KeyKind.ReturnKey => SoundKind.ReturnKey,
                KeyKind.Delete => SoundKind.Delete,
                _ => SoundKind.Key,
            })));
        uint seed = soundSet.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u);
        var events = new List<SoundEvent>();
        foreach (var (time, kind) in gestures.Where(g => edits.ContainsSource(g.Time)).OrderBy(g => g.Time))
        {
            seed = seed * 1664525u + 1013904223u;
            events.Add(new(edits.OutputTime(time), kind, (int)(seed >> 16) % Variants));
        }
        return events;
    }

    /// <summary>
    /// Spreads the sounds over at most <paramref name="lanes"/> lanes, each taking a sound only
    /// when its last one started at least <see cref="Spacing"/> earlier; a sound that finds no
    /// lane free is dropped, so a burst of keys never piles up into noise.
    /// </summary>
    public static List<List<SoundEvent>> Lanes(IEnumerable<SoundEvent> events, int lanes)
    {
        var result = new List<List<SoundEvent>>();
        foreach (var e in events.OrderBy(e => e.Time))
        {
            if (result.FirstOrDefault(l => e.Time - l[^1].Time >= Spacing) is { } lane) lane.Add(e);
            else if (result.Count < lanes) result.Add([e]);
        }
        return result;
    }
}
