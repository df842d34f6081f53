/*
 * Measures loudness in fixed windows of Lead seconds, then uses those levels to tighten each
 * word's timing and to split a clip into spoken chunks. Measure produces the AudioLevels that
 * Fitted and Chunks both read. Fitted assumes Measure's mapping, where measurement i starts at i ×
 * Lead, when it turns indices back into seconds. Words only shrink inside their credited span, and
 * chunks only grow from the spans AudioLevels reports as heard.
 */
namespace TorveTra.Model;

/// <summary>
/// Corrects what the recognition guessed about when words are said, from the one thing that can't
/// be guessed: whether there's any speech there at all.
///
/// The guesses keep their order; only where a word starts and ends, within the span it was
/// credited to, is set down against the measured loudness, above
/// <see cref="TorveTra.Audio.AudioLevels.SpeechThreshold"/>, rather than against a share of its time.
/// </summary>
public static class WordTimes
{
    /// <summary>The loudness is measured this often; word edges are placed to the same accuracy.</summary>
    public const double Lead = 0.05;

    /// <summary>How much more of a word there was than its measurement's own time, held out a little.</summary>
    public const double Tail = 0.1;

    /// <summary>A gap between two chunks, in seconds.</summary>
    public const double ChunkGap = 1;

    /// <summary>How much silence is kept before and after each spoken span.</summary>
    public const double ChunkPad = 0.3;

    /// <summary>The shortest chunk; a shorter span is widened to this.</summary>
    public const double ChunkMinimum = 1;


    /// <summary>
    /// These words with each one starting and ending where it was heard, not where the guess left
    /// it.
    /// </summary>
    public static List<CaptionWord> Fitted(IReadOnlyList<CaptionWord> words, TorveTra.Audio.AudioLevels levels)
    {
        var threshold = levels.SpeechThreshold;
        var refined = new List<CaptionWord>(words.Count);
        foreach (var word in words)
        {
            // The measurements the word was credited to, one for every Lead across it, with the
            // edges rounded out to whole ones.
            var first = Math.Max((int)Math.Floor(word.Start / Lead), 0);
            // A word from 1.02 s to 1.31 s covers measurements floor(20.4) = 20 through ceil(26.2)
            // − 1 = 26. A word past the end of the levels gets an empty range and is kept as it
            // was.
            var last = Math.Min((int)Math.Ceiling(word.End / Lead) - 1, levels.Levels.Length - 1);
            var heard = -1;
            var ended = -1;
            for (var i = first; i <= last; i++)
            {
                // Only measurements strictly above the threshold count as heard. Heard and ended
                // mark the first and last of them, and any quiet measurements between them stay
                // inside the word.
                if (levels.Levels[i] <= threshold) continue;
                if (heard < 0) heard = i;
                ended = i;
            }

            // A word with no loud measurement keeps its guessed times untouched.
            if (heard < 0) refined.Add(word);
            else
            {
                // The start is a Lead before the first loud measurement, the end a Tail after the
                // last, neither outside the word's own span.
                var start = Math.Max(word.Start, heard * Lead - Lead);
                // For the word above with loud measurements 22 to 24, the start becomes max(1.02,
                // 1.05) = 1.05 and the end becomes min(1.31, 1.35) = 1.31.
                var end = Math.Min(word.End, (ended + 1) * Lead + Tail);
                // Max keeps the end from falling before the start when the clamped edges cross.
                refined.Add(word with { Start = start, End = Math.Max(end, start) });
            }
        }
        return refined;
    }

    /// <summary>
    /// How the whole clip is spoken: the spans of it that are heard, in order, each padded with
    /// <see cref="ChunkPad"/>, widened to at least <see cref="ChunkMinimum"/>, and merged where
    /// they touch. With one span or none, the whole clip is one chunk.
    /// </summary>
    public static List<(double start, double end)> Chunks(TorveTra.Audio.AudioLevels levels, double total)
    {
        var spoken = levels.Heard(0, 1);
        // A non-positive total also lands here, and that total is returned as the chunk's end
        // unchanged.
        if (spoken.Count <= 1 || total <= 0) return [(0, total)];

        var chunks = new List<(double start, double end)>();
        foreach (var (start, end) in spoken)
        {
            // Padding is cut at the clip's edges, so a span starting at 0.1 s begins its chunk at
            // 0.
            var first = Math.Max(0, start - ChunkPad);
            var last = Math.Min(total, end + ChunkPad);
            // A span shorter than the minimum is widened evenly, and against the clip's edge when
            // there's no room on one side.
            if (last - first < ChunkMinimum)
            {
                // A span from 2.0 s to 2.2 s pads to 1.7–2.5, which is 0.8 s wide, so each side
                // gets 0.1 more: 1.6–2.6.
                var extent = (ChunkMinimum - (last - first)) / 2;
                first = Math.Max(0, first - extent);
                last = Math.Min(total, last + extent);
                // A chunk that is still too short means a clip edge stopped the widening. A span
                // at 0.0–0.1 s pads to 0–0.4, widens to 0–0.7, and is then set to 0–1. Against the
                // far edge, the chunk becomes the last ChunkMinimum seconds of the clip.
                if (last - first < ChunkMinimum)
                    (first, last) = first > 0
                        ? (Math.Max(0, total - ChunkMinimum), total)
                        : (0, Math.Min(total, ChunkMinimum));
            }
            // Chunks that touch or overlap are one.
            if (chunks.Count > 0 && first <= chunks[^1].end)
                chunks[^1] = (chunks[^1].start, Math.Max(chunks[^1].end, last));
            else
                chunks.Add((first, last));
        }
        // The spans come in order, so merging into the last chunk alone keeps the list ordered and
        // free of overlaps.
        return chunks;
    }

    /// <summary>
    /// These samples' levels, one measurement every <see cref="Lead"/>.
    /// </summary>
    public static TorveTra.Audio.AudioLevels Measure(ReadOnlySpan<float> samples, int sampleRate)
    {
        // At 16000 Hz a window is 800 samples. The last window may be shorter and is measured over
        // its own count.
        var window = (int)Math.Round(sampleRate * Lead);
        var levels = new List<float>();
        for (var index = 0; index < samples.Length; index += window)
        {
            var count = Math.Min(window, samples.Length - index);
            double sum = 0;
            // The sum of squares is kept in double, and Decibels receives it together with the
            // count it covers.
            foreach (var sample in samples.Slice(index, count)) sum += sample * (double)sample;
            levels.Add(TorveTra.Audio.AudioLevels.Decibels(sum, count));
        }
        return new TorveTra.Audio.AudioLevels(levels);
    }
}
