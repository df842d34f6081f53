/*
 * Keeps time-ordered snapshots of window frames and answers three questions: which snapshot holds
 * at a time, which window lies under an area, and where a seeded box goes as its window changes.
 * Aligned builds the ordered list that At's binary search relies on, and WindowUnder and Track
 * both go through At.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorveTra.Model;

namespace TorveTra.Projects;

/// <summary>
/// Every window's frame, noted during a recording, so a blur can find a window or
/// follow it as it moves.
/// <see cref="Snapshots"/> run in time order and nothing sorts them afterwards.
/// </summary>
public sealed class WindowLog
{
    /// <summary>Seconds between snapshots.</summary>
    public const double PollInterval = 0.1;

    public double Interval { get; set; } = PollInterval;
    public List<WindowSnapshot> Snapshots { get; set; } = new();

    /// <summary>The latest snapshot at or before <paramref name="time"/>; the first one if time is earlier than any of them.</summary>
    public WindowSnapshot? At(double time)
    {
        if (Snapshots.Count == 0) return null;
        // Binary search for the first snapshot later than time: for times 0, 0.1, 0.2 and time
        // 0.15, lo ends at 2 and index 1 is returned; an exact 0.1 also gives index 1.
        var lo = 0; var hi = Snapshots.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (Snapshots[mid].Time <= time) lo = mid + 1; else hi = mid;
        }
        return Snapshots[Math.Max(lo - 1, 0)];
    }

    /// <summary>
    /// The window behind a part of the screen at that moment: the one holding the part's
    /// centre, otherwise the biggest cover. Null where nothing was noted.
    /// </summary>
    public int? WindowUnder(RectD area, double time)
    {
        var snapshot = At(time);
        if (snapshot == null) return null;
        // Where several windows hold the centre, the first one in the list wins.
        foreach (var w in snapshot.Windows)
            if (w.Rect.Contains(area.Center)) return w.Id;
        int? best = null;
        var coveredBest = 0.0;
        // Only a positive overlap can win, and a tie keeps the earlier window, so an area touching
        // no window gives null.
        foreach (var w in snapshot.Windows)
        {
            var covered = w.Rect.Intersect(area);
            var amount = covered.Width * covered.Height;
            if (amount > coveredBest) { coveredBest = amount; best = w.Id; }
        }
        return best;
    }

    /// <summary>
    /// Snapshots noted elsewhere, placed on the clip: each time is mapped through the
    /// pauses, less the clip's start and never below zero. Snapshots past the duration
    /// are dropped, one landing on the same time as the previous replaces it, and a
    /// snapshot whose windows equal the previous kept one is skipped.
    /// </summary>
    public static WindowLog Aligned(IEnumerable<WindowSnapshot> noted, double start, double duration, PauseTimeline? pauses = null)
    {
        pauses ??= new PauseTimeline();
        var placed = new List<WindowSnapshot>();
        foreach (var n in noted.OrderBy(static s => s.Time))
        {
            // Every snapshot before the clip start lands on zero, so they all collapse into the
            // latest of them, which then stands for the state at the start.
            var at = Math.Max(pauses.ContinuousClamped(n.Time) - start, 0);
            if (at > duration) break;
            // Times within a billionth of a second count as the same time, and the later snapshot
            // wins.
            if (placed.Count > 0 && Math.Abs(placed[^1].Time - at) < 1e-9)
                placed[^1] = n with { Time = at };
            else
                placed.Add(n with { Time = at });
        }
        var log = new WindowLog();
        // Skipping runs after merging, so a replacement is what gets compared; unchanged stretches
        // keep only their first snapshot, which At still returns.
        foreach (var snapshot in placed)
        {
            if (log.Snapshots.Count > 0 && log.Snapshots[^1].SameWindows(snapshot)) continue;
            log.Snapshots.Add(snapshot);
        }
        return log;
    }

    /// <summary>
    /// Where a box follows window <paramref name="id"/>, by noted frame, on the clip span.
    /// At each moment the latest seed at or before it is moved and scaled the way the
    /// window's frame changed since that seed. <paramref name="path"/> holds the boxes
    /// without repeats; where the window is not noted the last box is held and the
    /// moments are reported in <paramref name="lost"/>.
    /// </summary>
    public (List<BlurBox> path, List<LostSpan> lost) Track(int id, IReadOnlyList<BlurBox> seeds, double start, double end)
    {
        double lower = Math.Min(start, end), upper = Math.Max(start, end);
        var path = new List<BlurBox>();
        var lost = new List<LostSpan>();
        if (seeds.Count == 0) return (path, lost);

        // Shadows the method At: the window's frame at a time, or null when there is no snapshot
        // or the window isn't in it.
        RectD? At(double time)
        {
            var snapshot = this.At(time);
            if (snapshot == null) return null;
            var place = snapshot.Find(id);
            return place?.Rect;
        }
        // The seed's box carried along with the window: moved and scaled by how the
        // window's frame changed since the seed. Where the window had no frame or no
        // area at the seed's time, the seed's box is used as it is.
        RectD? Carried(double time)
        {
            // Seeds are searched in list order, falling back to seeds[0]. Example: the seed box is
            // at X 110, width 50, while the window is at X 100, width 200; later the window is at
            // X 300, width 400, so sx is 2 and the box goes to X 320, width 100.
            var seed = seeds.LastOrDefault(s => s.Time <= time, seeds[0]);
            var now = At(time);
            if (now == null) return null;
            var last = At(seed.Time);
            if (last == null || last.Value.Width <= 0 || last.Value.Height <= 0) return seed.Rect;
            var sx = now.Value.Width / last.Value.Width;
            var sy = now.Value.Height / last.Value.Height;
            return new RectD(now.Value.X + (seed.X - last.Value.X) * sx, now.Value.Y + (seed.Y - last.Value.Y) * sy,
                seed.Width * sx, seed.Height * sy);
        }
        // The held box starts as the first seed's, so a window missing from the start is covered
        // by that box.
        var last = seeds[0].Rect;
        double? lostSince = null;
        void Add(double time, RectD? box)
        {
            if (box is { } found)
            {
                last = found;
                if (lostSince is { } from) { lost.Add(new LostSpan(from, time)); lostSince = null; }
            }
            else if (lostSince == null)
                lostSince = time;
            path.Add(BlurBox.At(time, last));
        }
        Add(lower, Carried(lower));
        foreach (var time in Snapshots.Select(static s => s.Time)
                     .Concat(seeds.Select(static s => s.Time))
                     .Where(t => t > lower && t < upper)
                     .Distinct().Order())
        {
            // Sampling a millisecond before each change records the box still in force, so each
            // change shows as a step at its own time.
            Add(time - 0.001, Carried(time - 0.001));
            Add(time, Carried(time));
        }
        Add(upper, Carried(upper));
        // A lost stretch still open at the end closes at upper.
        if (lostSince is { } ended) lost.Add(new LostSpan(ended, upper));
        return (BlurFollow.WithoutRepeats(path), lost);
    }
}
