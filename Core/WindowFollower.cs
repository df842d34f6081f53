/*
 * Builds a blur mask's keyframe path for one segment by tracking a window's box through a window
 * log. Follow picks the window and sorts the seeds from the anchor and keyframes. It then samples
 * the local Area function at the segment edges and at every change. The nested At records each
 * sample into the path and tracks the spans where the window was absent. Both share the last known
 * rectangle, so while the window is missing the mask holds where it last was.
 */
namespace TorveTra.Core;

/// <summary>Follows a blur along a window through a segment: the window picked (or, when the pick isn't
/// there at the anchor, the one under the anchor), the mask's path, and the spans where the window was
/// missing.</summary>
public static class WindowFollower
{
    public static (int Id, List<BlurFrame> Path, List<BlurSpan> Lost)? Follow(
        WindowLog log, BlurFollow follow, double from, double to)
    {
        // An anchor at 12 in a segment from 0 to 10 is looked up at 10.
        var anchor = Math.Clamp(follow.Anchor.Time, from, to);

        // A chosen window with no box at the anchor falls back to the window under the anchor
        // rectangle; when neither gives an id, the whole follow returns null.
        var id = follow.Window is { } chosen && log.BoxOf(chosen, anchor) is not null
            ? chosen
            : log.WindowUnder(follow.Anchor.Rect, anchor);
        if (id is not { } found) return null;

        // The seeds: the anchor and every keyframe not on top of it, in time order.
        var seeds = new List<BlurFrame> { follow.Anchor };
        // Keyframes within 0.05 of the anchor are dropped so that the anchor alone seeds that
        // moment.
        seeds.AddRange(follow.Keyframes.Where(k => Math.Abs(k.Time - follow.Anchor.Time) > 0.05));
        seeds.Sort((a, b) => a.Time.CompareTo(b.Time));

        // Every moment inside the segment at which the log or a seed changes something.
        var changes = log.Snapshots.Select(s => s.Time).Concat(seeds.Select(s => s.Time))
                         .Where(t => t > from && t < to).Distinct().OrderBy(t => t);

        var path = new List<BlurFrame>();
        var lost = new List<BlurSpan>();
        double? lostSince = null;
        var last = seeds[0].Rect;
        // A found box becomes the held rectangle and closes any open lost span at this time. A
        // missing box opens a span only if none is open, so consecutive misses extend one span.
        // Either way a frame with the held rectangle is added.
        void At(double time, RectD? box)
        {
            if (box is { } area) { last = area; if (lostSince is { } since) { lost.Add(new BlurSpan(since, time)); lostSince = null; } }
            else lostSince ??= time;
            path.Add(BlurFrame.Of(time, last));
        }

        // A keyframe at each edge and a pair at each change, just before it and at it, so the box
        // holds still between changes.
        At(from, Area(found, from));
        foreach (var now in changes)
        {
            // Sampling 0.001 before each change pins the old box up to the change: a change at 4
            // yields frames at 3.999 and 4.
            At(now - 0.001, Area(found, now - 0.001));
            At(now, Area(found, now));
        }
        At(to, Area(found, to));
        // A span still open at the end is closed at the segment's end.
        if (lostSince is { } lost0) lost.Add(new BlurSpan(lost0, to));
        return (found, path, lost);

        // The latest seed at this moment (the first before any), moved and scaled with the window
        // since that seed; null while the window isn't there.
        RectD? Area(int window, double time)
        {
            var seed = seeds.LastOrDefault(s => s.Time <= time, seeds[0]);
            if (log.BoxOf(window, time) is not { } current) return null;
            // With no usable window box at the seed's time, the seed rectangle is used unchanged,
            // without scaling.
            if (log.BoxOf(window, seed.Time) is not { } reference || reference.Width <= 0 || reference.Height <= 0)
                return seed.Rect;
            // Keep the seed's place within the window as the window moves and resizes.
            var sx = current.Width / reference.Width;
            var sy = current.Height / reference.Height;
            return new RectD(current.X + (seed.X - reference.X) * sx,
                             current.Y + (seed.Y - reference.Y) * sy,
                             seed.Width * sx, seed.Height * sy);
        }
    }
}
