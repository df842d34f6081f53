/*
 * Removes cut ranges from a project's edit list, then shifts whatever was on screen so it stays in
 * line with the time that remains. Apply notes the kept stretches first, removes every cut and
 * drops the caption words that lie in word-removing ranges. Then, for each merged removed run that
 * Runs finds, it moves texts, callouts, zooms, captions and chapters across that run with Moved.
 * The kept stretches must be taken before the removals: afterwards the cut time is no longer kept,
 * and WasVisible would judge against the new edits.
 */
using TorveTra.Audio;

namespace TorveTra.Model;

/// <summary>
/// Removes trimmed time from a project and moves its texts, callouts, zooms,
/// captions and chapters along with each cut.
/// </summary>
public static class CutFollower
{
    /// <summary>Everything a project's find found, removed at once; pauses take no words with them.</summary>
    public static void Apply(ProjectStyle style, IReadOnlyCollection<SpeechTrim> items, double duration)
    {
        // Every item is cut, but only non-pause items are passed as word ranges, so a pause leaves
        // caption words where they are.
        Apply(

            style,
            [.. items.Select(i => (i.Start, i.End))],
            [.. items.Where(i => !i.IsPause).Select(i => (i.Start, i.End))],
            duration);
    }

    /// <summary>
    /// The general one: fillers remove the words they are with as well (a
    /// pause removes none), so the words in those ranges leave the captions.
    /// The project is changed in place.
    /// </summary>
    public static void Apply(ProjectStyle style, IReadOnlyCollection<(double Start, double End)> cuts, IReadOnlyCollection<(double Start, double End)> wordsOut, double duration)
    {
        // With no cuts nothing changes, not even the captions, even when word ranges are given.
        if (cuts.Count == 0)
            return;

        var visible = style.Edits.Kept(duration);
        foreach (var cut in cuts.OrderBy(c => c.Start))
            style.Edits.Remove(cut.Start, cut.End, duration);

        // Words leave before the moves, so a shortened cue is moved and clamped with only its
        // remaining words.
        style.Captions = WithoutWords(style.Captions, wordsOut);

        // A run is the whole merged removed stretch, so a new cut that touches an earlier removal
        // moves items past both.
        foreach (var run in Runs(style.Edits, cuts, duration))
        {
            // Only what was on screen before the cut is moved along with the run.
            for (var i = 0; i < style.Texts.Count; i++)
                if (WasVisible(style.Texts[i].Start, style.Texts[i].End, visible) && Moved(style.Texts[i].Start, style.Texts[i].End, run) is var move && move is { } m)
                    style.Texts[i] = style.Texts[i] with { Start = m.Start, End = m.End };

            for (var i = 0; i < style.Callouts.Count; i++)
                if (WasVisible(style.Callouts[i].Start, style.Callouts[i].End, visible) && Moved(style.Callouts[i].Start, style.Callouts[i].End, run) is var move && move is { } m)
                    style.Callouts[i] = style.Callouts[i] with { Start = m.Start, End = m.End };

            if (style.Zooms is { } zooms)
                for (var i = 0; i < zooms.Count; i++)
                    // A zoom moves only if it stays at least 0.6 s long and overlaps no other zoom.
                    if (WasVisible(zooms[i].Start, zooms[i].End, visible) && Moved(zooms[i].Start, zooms[i].End, run) is var move and { } m && m.End - m.Start >= 0.599999999
                        && !Enumerable.Range(0, zooms.Count).Any(j => j != i && zooms[j].Start < m.End && zooms[j].End > m.Start))
                        zooms[i] = zooms[i] with { Start = m.Start, End = m.End };

            for (var i = 0; i < style.Captions.Count; i++)
                if (WasVisible(style.Captions[i].Start, style.Captions[i].End, visible) && Moved(style.Captions[i].Start, style.Captions[i].End, run) is var move && move is { } m)
                    style.Captions[i] = Caption(style.Captions[i], m.Start, m.End);

            for (var i = 0; i < style.Chapters.Count; i++)
                // A chapter that starts inside the removed run moves to its end.
                if (WasVisible(style.Chapters[i].Time, style.Chapters[i].Time, visible) && style.Chapters[i].Time >= run.Start && style.Chapters[i].Time < run.End)
                    style.Chapters[i] = style.Chapters[i] with { Time = run.End };
        }
    }

    /// <summary>The removed stretches, merged where they touch, that any of the cuts falls in, in source time.</summary>
    public static List<(double Start, double End)> Runs(EditList edits, IReadOnlyCollection<(double Start, double End)> cuts, double duration)
    {
        var runs = new List<(double Start, double End)>();
        foreach (var segment in edits.Segments(duration).Where(s => s.IsRemoved))
        {
            if (runs.Count > 0 && Math.Abs(runs[^1].End - segment.Start) < 1e-9)
                runs[^1] = (runs[^1].Start, segment.End);
            else
                runs.Add((segment.Start, segment.End));
        }

        // Keeps only runs that a cut overlaps by more than a touch, so removed stretches that no
        // cut reaches are left alone.
        return runs.Where(run => cuts.Any(c => c.Start < run.End && c.End > run.Start)).ToList();
    }

    /// <summary>Whether a span played out at some stretch of the timeline that is being kept.</summary>
    public static bool WasVisible(double start, double end, IReadOnlyList<(double Start, double End)> kept)
        => end > start
            ? kept.Any(k => k.Start < end && k.End > start)
            // A point only counts where it lies inside a kept stretch.
            : kept.Any(k => start >= k.Start && start < k.End);

    /// <summary>Where the line's time has moved to, or clamped to, after the run has been removed; null when neither end falls in the run.</summary>
    public static (double Start, double End)? Moved(double start, double end, (double Start, double End) run)
    {
        // For run 5–7: a span of 5.5–6.5 moves to 7–8 and keeps its length; 6–9 becomes 7–9; 3–6
        // becomes 3–5. A span of 3–9 covers the run, gives null like a span that misses it, and
        // stays as it is.
        var (cuts, means) = run;
        var begins = start >= cuts && start < means;
        var lasts = end > cuts && end <= means;
        return (begins, lasts) switch
        {
            (true, true) => (means, means + (end - start)),
            (true, false) => (means, end),
            (false, true) => start < cuts ? (start, cuts) : null,
            _ => null,
        };
    }

    private static CaptionCue Caption(CaptionCue cue, double start, double end)
    {
        var shift = start - cue.Start;
        // A whole move shifts the words along; otherwise they are clamped into the new span.
        var isMove = Math.Abs(end - start - (cue.End - cue.Start)) < 1e-9 && Math.Abs(shift) > 1e-9;
        var words = cue.Words?.Select(word =>
        {
            // Each word is copied, so the cue's original word list is left unchanged.
            var moved = word with { };
            if (isMove)
            {
                moved.Start += shift;
                moved.End += shift;
            }
            else
            {
                // Clamping keeps every word inside the new span and never lets it end before it
                // starts. A word that lay wholly inside the run, in a cue moved to start at 7,
                // collapses to 7–7.
                moved.Start = Math.Min(Math.Max(word.Start, start), end);
                moved.End = Math.Min(Math.Max(word.End, moved.Start), end);
            }

            return moved;
        }).ToList();

        return cue with { Start = start, End = end, Words = words };
    }

    /// <summary>Takes a range of words out of the captions: a line that is all of them goes, one that is not has the words re-laid out.</summary>
    public static List<CaptionCue> WithoutWords(List<CaptionCue> captions, IReadOnlyCollection<(double Start, double End)> ranges)
    {
        // With no ranges the very same list is returned, not a copy.
        if (ranges.Count == 0)
            return captions;

        var kept = new List<CaptionCue>();
        foreach (var cue in captions)
        {
            var words = cue.TimedWords();
            // A word goes only when it lies wholly inside a range, with 0.001 s of slack at each
            // end. The survivors are copies, so setting SpaceBefore below leaves the original
            // cue's words unchanged.
            var remaining = words.Where(w => !ranges.Any(r => w.Start >= r.Start - 0.001 && w.End <= r.End + 0.001)).Select(w => w with { }).ToList();
            // An untouched cue is kept as it was, and one that lost every word is dropped, since
            // neither branch adds it.
            if (remaining.Count == words.Count)
                kept.Add(cue);
            else if (remaining.Count > 0)
            {
                // The new first word takes the first original word's spacing, so the line keeps
                // its leading spacing after its opening word is removed.
                remaining[0].SpaceBefore = words[0].SpaceBefore;
                var text = CaptionBuilder.TextOf(remaining.Select(w => new CaptionWord(w.Text, w.Start, w.End, w.SpaceBefore)));
                kept.Add(cue with { Words = remaining, Text = text });
            }
        }

        return kept;
    }
}
