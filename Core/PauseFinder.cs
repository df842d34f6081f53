/*
 * Finds the silent stretches worth cutting from the video: where the mixed sound stays under its
 * speech threshold, nothing is clicked, typed or scrolled, and the stretch plays once at its own
 * pace. Each pause keeps a short margin at both ends, so the cut lands in silence. WaitFinder
 * shares Quiet, the stretches left when the given busy spans are taken out of the playing video.
 */
namespace TorveTra.Core;

/// <summary>Long silences in the recording, for the editor's tighten-pauses command.</summary>
public static class PauseFinder
{
    /// <summary>The shortest silence that is cut.</summary>
    public const double Longest = 1.2;

    /// <summary>Silence left in place at each end of a cut pause.</summary>
    public const double Margin = 0.3;

    /// <summary>
    /// The stretches to remove, in time order. Example: silence from 4 to 7 s with nothing done
    /// in it gives 4.3–6.7.
    /// </summary>
    public static List<Span> Pauses(PointerLog log, AudioLevels levels, EditList edits, double duration)
    {
        List<Span> busy = [.. SpeechCleanup.Busy(log), .. levels.Heard(0.1, 0)];
        return [.. Quiet(busy, edits, duration)
            .Where(q => q.Upper - q.Lower >= Longest)
            .Select(q => new Span(q.Lower + Margin, q.Upper - Margin))];
    }

    /// <summary>
    /// The parts of the video that play once at their own pace, less every busy span.
    /// </summary>
    internal static List<Span> Quiet(IEnumerable<Span> busy, EditList edits, double duration)
    {
        var quiet = SpeechCleanup.NormalSegments(edits, duration);
        foreach (var block in busy)
        {
            var left = new List<Span>();
            foreach (var q in quiet)
            {
                if (!(block.Upper > q.Lower && block.Lower < q.Upper)) { left.Add(q); continue; }
                if (q.Lower < block.Lower) left.Add(new(q.Lower, block.Lower));
                if (block.Upper < q.Upper) left.Add(new(block.Upper, q.Upper));
            }
            quiet = left;
        }
        return [.. quiet.OrderBy(q => q.Lower)];
    }
}
