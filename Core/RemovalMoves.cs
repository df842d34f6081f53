/*
 * Finds removed stretches of an edit that touch given cuts, then pushes each overlay, zoom,
 * caption and chapter that overlapped kept time out of those stretches, changing the style in
 * place. Runs yields the spans Apply consumes; Moved decides each element's new times, and Caption
 * rebuilds a caption's word times to match.
 */
namespace TorveTra.Core;

/// <summary>Moves texts, callouts, zooms, captions and chapters off stretches that an edit removes, so what was visible stays visible next to the cut.</summary>
public static class RemovalMoves
{
    /// <summary>The removed runs of the timeline, adjoining removed segments merged, keeping only those that touch one of the given cuts.</summary>
    public static List<Span> Runs(EditList edits, IEnumerable<Span> cuts, double duration)
    {
        var runs = new List<Span>();
        foreach (var segment in edits.Segments(duration).Where(s => s.IsRemoved))
        {
            // A segment joins the previous run only when it starts where that run ends, within
            // 1e-9, so only segments yielded back to back merge.
            if (runs.Count > 0 && Math.Abs(runs[^1].Upper - segment.Start) < 1e-9) runs[^1] = new Span(runs[^1].Lower, segment.End);
            else runs.Add(new Span(segment.Start, segment.End));
        }
        var confirm = cuts.ToList();
        // A run stays when any cut overlaps it by a positive length; the cuts are listed once
        // rather than re-enumerated per run.
        return runs.Where(run => confirm.Any(c => c.Lower < run.Upper && c.Upper > run.Lower)).ToList();
    }

    /// <summary>Whether an element overlapped a kept span; one of no length is judged by its instant alone.</summary>
    public static bool WasVisible(double start, double end, IReadOnlyList<Span> kept)
        => end > start ? kept.Any(k => k.Lower < end && k.Upper > start)
                       : kept.Any(k => start >= k.Lower && start < k.Upper);

    /// <summary>Where an element lands once a run is removed: starting inside, it moves to the run's end (shifted whole if it also ends inside); ending inside from before, it is cut back to the run's start; otherwise nothing.</summary>
    public static (double Start, double End)? Moved(double start, double end, Span run)
    {
        double lower = run.Lower, upper = run.Upper;
        // With run [10, 14]: [11, 12] becomes [14, 15]; [11, 20] becomes [14, 20]; [8, 12] becomes
        // [8, 10]; [8, 20] spans the run and is left alone.
        bool front = start >= lower && start < upper, back = end > lower && end <= upper;
        if (front) return back ? (upper, upper + (end - start)) : (upper, end);
        if (back) return start < lower ? (start, lower) : null;
        return null;
    }

    /// <summary>Moves every visible element off each run in turn; a zoom moves only while it stays long enough and overlaps no other zoom.</summary>
    public static void Apply(IEnumerable<Span> runs, IReadOnlyList<Span> kept, ProjectStyle style)
    {
        // Runs go in start order and each pass sees times already moved by earlier runs, while
        // visibility is judged against the same kept spans.
        foreach (var run in runs.OrderBy(r => r.Lower))
        {
            foreach (var term in style.Texts.Where(t => WasVisible(t.Start, t.End, kept)))
                if (Moved(term.Start, term.End, run) is var (a, b)) (term.Start, term.End) = (a, b);
            foreach (var dog in style.Callouts.Where(c => WasVisible(c.Start, c.End, kept)))
                if (Moved(dog.Start, dog.End, run) is var (a, b)) (dog.Start, dog.End) = (a, b);
            if (style.Zooms is { } zooms) for (int i = 0; i < zooms.Count; i++)
                if (WasVisible(zooms[i].Start, zooms[i].End, kept) && Moved(zooms[i].Start, zooms[i].End, run) is var (a, b)
                    && b - a >= 0.599999999 && !zooms.Where((_, j) => j != i).Any(z => z.Start < b && z.End > a))
                        (zooms[i].Start, zooms[i].End) = (a, b);
            for (int i = 0; i < style.Captions.Count; i++)
                if (WasVisible(style.Captions[i].Start, style.Captions[i].End, kept) && Moved(style.Captions[i].Start, style.Captions[i].End, run) is var (a, b))
                    style.Captions[i] = Caption(style.Captions[i], a, b);
            // Chapters are points: one inside the run moves to its end.
            foreach (var chapter in style.Chapters.Where(c => WasVisible(c.Time, c.Time, kept)))
                if (chapter.Time >= run.Lower && chapter.Time < run.Upper) chapter.Time = run.Upper;
        }
    }

    /// <summary>A copy of a caption at new times: when only shifted its words shift along; otherwise its words are clamped into the new span.</summary>
    private static CaptionCue Caption(CaptionCue cue, double start, double end)
    {
        var next = cue.Copy();
        double shift = start - cue.Start;
        // A caption only shifted keeps its length, so its words ride along: [11, 12] moved to [14,
        // 15] adds 3 to each word.
        bool rides = Math.Abs(end - start - (cue.End - cue.Start)) < 1e-9 && Math.Abs(shift) > 1e-9;
        next.Start = start;
        next.End = end;
        foreach (var word in next.Words ?? new List<CaptionCue.Word>())
        {
            if (rides) { word.Start += shift; word.End += shift; }
            else
            {
                // When cut back, words are clamped into the new span with ends never before
                // starts: in [8, 10], a word at [10.5, 11] becomes [10, 10].
                word.Start = Math.Min(Math.Max(word.Start, start), end);
                word.End = Math.Min(Math.Max(word.End, word.Start), end);
            }
        }
        return next;
    }
}
