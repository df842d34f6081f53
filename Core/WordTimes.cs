/*
 * Reads per-sample audio levels in two ways: Chunks pads, grows and merges heard voice spans into
 * stretches of the clip, and Fitted trims each word's times to the samples above the speech
 * threshold inside it. Fitted builds new words with `with` and leaves the input list unchanged.
 */
namespace TorveTra.Core;

/// <summary>Fits word timings to the audio levels and splits a clip into stretches around its heard voice.</summary>
public static class WordTimes
{
    /// <summary>The length of one level sample, also the padding before a word's first loud sample, and the padding after its last one.</summary>
    public const double Lead = 0.05;
    public const double Tail = 0.1;

    /// <summary>Stretches around each heard voice, padded on both sides, grown to a minimum length and merged where they touch; a single voice or none gives the whole clip.</summary>
    public const double ChunkGap = 1.0;
    public const double ChunkPad = 0.3;
    public const double ChunkMinimum = 1.0;
    public static List<(double Start, double End)> Chunks(AudioLevels levels, double total)
    {
        var heard = levels.Heard(0, 1);
        if (heard.Count <= 1 || total <= 0) return new List<(double Start, double End)> { (0, total) };
        var chunks = new List<(double Start, double End)>();
        foreach (var voice in heard)
        {
            double start = Math.Max(0, voice.Lower - ChunkPad), end = Math.Min(total, voice.Upper + ChunkPad);
            if (end - start < ChunkMinimum)
            {
                double grow = (ChunkMinimum - (end - start)) / 2;
                start = Math.Max(0, start - grow);
                end = Math.Min(total, end + grow);
                // Growing evenly can still fall short near an edge, so the stretch is pinned
                // there: with a total of 10, voice [0.1, 0.2] pads to [0, 0.5], grows to [0,
                // 0.75], and is pinned to [0, 1].
                if (end - start < ChunkMinimum) (start, end) = start <= 0 ? (0, Math.Min(total, ChunkMinimum)) : (Math.Max(0, total - ChunkMinimum), total);
            }
            // Merging checks only the last stretch, so it relies on heard spans coming in time
            // order.
            if (chunks.Count > 0 && start <= chunks[^1].End) chunks[^1] = (chunks[^1].Start, Math.Max(chunks[^1].End, end));
            else chunks.Add((start, end));
        }
        return chunks;
    }

    /// <summary>Each word narrowed to the part of it that is above the speech threshold, padded by the lead before and the tail after; a word with nothing above the threshold keeps its times.</summary>
    public static List<CaptionWord> Fitted(IReadOnlyList<CaptionWord> words, AudioLevels levels)
    {
        float threshold = levels.SpeechThreshold;
        var fitted = new List<CaptionWord>(words.Count);
        foreach (var word in words)
        {
            // A word at [1.0, 1.3] covers samples 20 through 25, capped at the last level sample;
            // with no levels the loop never runs.
            int first = Math.Max((int)Math.Floor(word.Start / Lead), 0), last = Math.Min((int)Math.Ceiling(word.End / Lead) - 1, levels.Levels.Length - 1);
            int head = -1;
            int tail = -1;
            for (int i = first; i <= last; i++)
                if (levels.Levels[i] > threshold) { if (head < 0) head = i; tail = i; }
            if (head < 0) { fitted.Add(word); continue; }
            // Only ever narrowed, never widened past the word's own times.
            double starts = Math.Max(word.Start, head * Lead - Lead);
            double ends = Math.Min(word.End, (tail + 1) * Lead + Tail);
            fitted.Add(word with { Start = starts, End = Math.Max(ends, starts) });
        }
        return fitted;
    }
}
