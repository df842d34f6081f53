/*
 * Finds the stretches where the viewer only waits: the pointer rests, nothing is clicked, typed or
 * scrolled and, when the sound was measured, nobody speaks. Each one is long enough to be worth
 * speeding up, and SpeedFor picks the speed from the editor's choices that leaves it about a
 * second and a half long.
 */
namespace TorveTra.Core;

/// <summary>Waiting in the recording, for the editor's speed-up-waiting command.</summary>
public static class WaitFinder
{
    /// <summary>The shortest wait that is sped up.</summary>
    public const double Shortest = 3;

    /// <summary>Normal speed left at each end of a wait.</summary>
    public const double Margin = 0.5;

    /// <summary>How long a sped-up wait still plays, at least.</summary>
    public const double Left = 1.5;

    /// <summary>Pointer movement under this, as a fraction of the screen, counts as resting.</summary>
    private const double Still = 0.004;

    /// <summary>The stretches to speed up, in time order; levels may be null when there is no sound.</summary>
    public static List<Span> Waits(PointerLog log, AudioLevels? levels, EditList edits, double duration)
    {
        List<Span> busy = [.. SpeechCleanup.Busy(log), .. Moving(log)];
        if (levels is not null) busy.AddRange(levels.Heard(0.1, 0));
        return [.. PauseFinder.Quiet(busy, edits, duration)
            .Where(q => q.Upper - q.Lower >= Shortest + 2 * Margin)
            .Select(q => new Span(q.Lower + Margin, q.Upper - Margin))];
    }

    /// <summary>
    /// The fastest speed of the editor's choices that leaves the wait at least Left long. Example:
    /// a 6 s wait at 4× plays in 1.5 s.
    /// </summary>
    public static double SpeedFor(double length) =>
        EditList.SpeedChoices.Where(s => length / s >= Left).DefaultIfEmpty(EditList.SpeedChoices[0]).Max();

    /// <summary>Between each two pointer samples that moved, a span with the reaction time after it.</summary>
    private static IEnumerable<Span> Moving(PointerLog log)
    {
        for (int i = 1; i < log.Samples.Count; i++)
        {
            var (a, b) = (log.Samples[i - 1], log.Samples[i]);
            if (Math.Abs(b.X - a.X) + Math.Abs(b.Y - a.Y) > Still)
                yield return new(a.Time, b.Time + SpeechCleanup.Reaction);
        }
    }
}
