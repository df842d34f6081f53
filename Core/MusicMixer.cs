/*
 * Builds the music gain envelope as keyframes and reads it back. Heard clips speech spans to the
 * edit map's non-fast ranges and maps their ends to output time. Keyframes takes those spans with
 * the output duration and base volume, collects every time where a fade or duck slope can change,
 * and evaluates the gain at each. VolumeAt interpolates linearly between the keyframes Keyframes
 * returns.
 */
namespace TorveTra.Core;

/// <summary>
/// The music track's gain over time. It plays the whole summary, fades in over the first moments, dips to
/// 30% while anyone is speaking, and fades out at the end.
///
/// Only speech in spans that play at normal speed counts. Inside a fast span the music stays up at full.
///
/// The dip starts ahead of the speech, so the music is already down when the first word comes.
/// Overlapping spans are handled together.
/// </summary>
public static class MusicMixer
{
    /// <summary>Seconds to reach full presence at the start.</summary>
    public const double FadeIn = 1.5;

    /// <summary>Seconds to leave it at the end.</summary>
    public const double FadeOut = 2.5;

    /// <summary>The level while anyone is speaking, 30%.</summary>
    public const double DuckLevel = 0.3;

    /// <summary>How far ahead of the speech the music is already down, 100 ms.</summary>
    public const double Lead = 0.1;

    /// <summary>Seconds to move from full to the ducked level.</summary>
    public const double DuckDown = 0.3;

    /// <summary>Seconds to come back up after the last of the speech.</summary>
    public const double DuckUp = 0.7;

    /// <summary>The level over the output, as (time, volume) keyframes.</summary>
    public static List<(double Time, double Volume)> Keyframes(double duration, double volume, IEnumerable<Span> heard)
    {
        // A non-positive duration yields no keyframes, so VolumeAt on that result returns 0.
        if (duration <= 0)
        {
            return new List<(double, double)>();
        }

        // Spans wholly outside the output are dropped; spans partly outside stay, and their
        // outside bend times are filtered below.
        var spans = heard.Where(s => s.Upper > 0 && s.Lower < duration).ToList();

        // Where the curve bends: the envelope is linear between these, so the state at the middle of each
        // stretch between them is the whole of it.
        var times = new SortedSet<double>
        {
            0,
            Math.Min(FadeIn, duration),
            Math.Max(duration - FadeOut, 0),
            duration,
        };
        foreach (var span in spans)
        {
            // For speech from 5 to 8 s the bends are 4.6, 4.9, 8 and 8.7 s: ramp down, fully
            // ducked, ramp up, back to full.
            foreach (double time in new[] { span.Lower - Lead - DuckDown, span.Lower - Lead, span.Upper, span.Upper + DuckUp })
            {
                // Bends at or beyond the ends are skipped because 0 and duration are already
                // present; the SortedSet also drops duplicates and keeps times ascending.
                if (time > 0 && time < duration)
                {
                    times.Add(time);
                }
            }
        }

        return times.Select(t => (t, Level(t))).ToList();

        double Ducked(double time)
        {
            // 1 while anyone is speaking, from Lead before the speech; rising toward it for DuckDown just
            // before that; falling from it for DuckUp after the last word. Overlapping spans keep the deepest dip.
            double ducked = 0;
            foreach (var span in spans)
            {
                double held = span.Lower - Lead - DuckDown;
                double speaking = span.Lower - Lead;
                // Inside any span's fully ducked stretch the answer is already 1, so the loop can
                // stop early.
                if (time >= speaking && time <= span.Upper)
                {
                    return 1;
                }
                if (time > held && time < speaking)
                {
                    // For the span above, at 4.75 s this gives 0.15 / 0.3 = 0.5.
                    ducked = Math.Max(ducked, (time - held) / DuckDown);
                }
                else if (time > span.Upper && time < span.Upper + DuckUp)
                {
                    ducked = Math.Max(ducked, 1 - (time - span.Upper) / DuckUp);
                }
            }

            return ducked;
        }

        double Level(double time)
        {
            // With duration 2 at t = 1 this is min(1, 0.67, 0.4) = 0.4; outputs shorter than 4 s
            // never reach full.
            double fade = Math.Min(1, Math.Min(time / FadeIn, (duration - time) / FadeOut));

            // Ducked 0 leaves the fade untouched and 1 scales it by DuckLevel; half ducked gives 1
            // - 0.7 × 0.5 = 0.65. Max clamps a negative fade for times outside 0 to duration.
            return volume * Math.Max(fade, 0) * (1 - (1 - DuckLevel) * Ducked(time));
        }
    }

    /// <summary>The level at a moment on the output: linear between the keyframes, which is the filter's own shape.</summary>
    public static double VolumeAt(IReadOnlyList<(double Time, double Volume)> keyframes, double time)
    {
        if (keyframes.Count == 0)
        {
            return 0;
        }
        // Times before the first keyframe hold its volume, as times after the last hold the final
        // one.
        if (time <= keyframes[0].Time)
        {
            return keyframes[0].Volume;
        }
        for (int i = 1; i < keyframes.Count; i++)
        {
            if (time <= keyframes[i].Time)
            {
                var (start, from) = keyframes[i - 1];
                var (end, to) = keyframes[i];
                // Keyframes at equal times give amount 1 instead of dividing by zero; between (2,
                // 1) and (4, 0.3), t = 3 gives 0.65.
                double amount = end > start ? (time - start) / (end - start) : 1;
                return from + (to - from) * amount;
            }
        }

        return keyframes[^1].Volume;
    }

    /// <summary>The input ranges anyone speaks over: kept material rendered at the speed it plays at.</summary>
    public static List<Span> Heard(IEnumerable<Span> spans, EditMap edits)
    {
        // Materialised once because it is walked again for every kept range.
        var spoken = spans.ToList();
        var heard = new List<Span>();
        foreach (var range in edits.Ranges.Where(r => !r.IsFast))
        {
            foreach (var span in spoken)
            {
                double lower = Math.Max(span.Lower, range.Start);
                double upper = Math.Min(span.Upper, range.End);
                // Disjoint or merely touching pairs produce no span.
                if (upper > lower)
                {
                    // Results come in range order, not sorted; Keyframes does not need them
                    // sorted.
                    heard.Add(new Span(edits.OutputTime(lower), edits.OutputTime(upper)));
                }
            }
        }

        return heard;
    }
}
