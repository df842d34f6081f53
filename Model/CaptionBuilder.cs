/*
 * Groups timed words into caption cues and writes the cues as SubRip text. Cues walks the words in
 * start order and grows a cue until a long pause, a sentence end, or a width or duration limit
 * forces a break, preferring to split after a clause mark. SubRip.Text clips each cue to the
 * EditMap ranges and renumbers the cues that remain.
 */
using System.Text;

namespace TorveTra.Model;

public static class CaptionBuilder
{
    public const int MaximumWidth = 42;
    public const double MaximumDuration = 4.5;
    public const double Pause = 0.7;
    public const double Linger = 0.4;

    public static List<CaptionCue> Cues(IEnumerable<CaptionWord> words)
    {
        var cues = new List<CaptionCue>();
        var current = new List<CaptionWord>();
        // Copies the pending words into a new cue, then starts a fresh list so no cue shares the
        // list that later words go into; does nothing when nothing is pending.
        void Flush()
        {
            if (current.Count == 0) return;
            cues.Add(new() { Start = current[0].Start, End = current[^1].End, Text = TextOf(current),
                Words = current.Select(w => new CaptionCue.Word { Text = w.Text, Start = w.Start, End = w.End, SpaceBefore = w.SpaceBefore }).ToList() });
            current = new();
        }
        foreach (var raw in words.Where(w => double.IsFinite(w.Start) && double.IsFinite(w.End)).OrderBy(w => w.Start))
        {
            // Raising End to at least Start gives a reversed word zero length instead of a
            // negative duration.
            var word = raw with { Text = raw.Text.Trim(), End = Math.Max(raw.End, raw.Start) };
            if (word.Text.Length == 0) continue;
            if (current.Count > 0)
            {
                var previous = current[^1];
                // A gap over Pause seconds always breaks; a sentence end breaks only once the cue
                // holds two words, so a single word ending in a period can still join the next.
                if (word.Start - previous.End > Pause || (EndsSentence(previous.Text) && current.Count >= 2)) { Flush(); }
                else
                {
                    var candidate = current.Concat(new[] { word }).ToList();
                    if (TooLong(candidate))
                    {
                        var split = current.FindLastIndex(w => EndsClause(w.Text));
                        if (split >= 0 && split < current.Count - 1 && Width(TextOf(current.Take(split + 1))) >= 14)
                        {
                            var rest = current.Skip(split + 1).ToList();
                            current = current.Take(split + 1).ToList();
                            Flush();
                            current = rest;
                            if (TooLong([.. current, word])) Flush();
                        }
                        else Flush();
                    }
                }
            }
            current.Add(word);
        }
        Flush();
        for (var index = 0; index < cues.Count; index++)
        {
            var following = index + 1 < cues.Count ? cues[index + 1].Start : double.PositiveInfinity;
            // Each end gains Linger seconds but is capped at the next cue's start, so a cue ending
            // at 3.0 before one starting at 3.2 ends at 3.2.
            cues[index].End = Math.Min(cues[index].End + Linger, following);
        }
        return cues;
    }

    public static string TextOf(IEnumerable<CaptionWord> words)
    {
        var text = new StringBuilder();
        foreach (var word in words)
        {
            if (text.Length > 0 && word.SpaceBefore) text.Append(' ');
            text.Append(word.Text);
        }
        return text.ToString();
    }

    static bool TooLong(List<CaptionWord> words)
        => words.Count > 0 && (Width(TextOf(words)) > MaximumWidth || words[^1].End - words[0].Start > MaximumDuration);
    public static bool EndsClause(string text) => text.Length > 0 && ",;:、，；：".Contains(text[^1]);
    public static bool EndsSentence(string text) => text.Length > 0 && ".?!…。？！".Contains(text[^1]);
    public static int Width(string text)
        => CaptionCue.TextElements(text).Sum(element =>
        {
            var value = char.ConvertToUtf32(element, 0);
            // Code points in the listed ranges count as two columns and all others as one; only
            // the first code point of each text element is checked.
            return value is >= 0x1100 and <= 0x115F or >= 0x2E80 and <= 0xA4CF or >= 0xAC00 and <= 0xD7A3
                or >= 0xF900 and <= 0xFAFF or >= 0xFE30 and <= 0xFE4F
                or >= 0xFF00 and <= 0xFF60 or >= 0xFFE0 and <= 0xFFE6 or >= 0x20000 and <= 0x3FFFD ? 2 : 1;
        });
}

public static class SubRip
{
    public static string Text(IEnumerable<CaptionCue> cues, EditMap edits)
    {
        var lines = new List<string>();
        var number = 0;
        foreach (var cue in cues.OrderBy(c => c.Start))
        {
            // Each overlap between the cue and a range is mapped to output time, and the block
            // runs from the first overlap's start to the last overlap's end.
            var kept = edits.Ranges
                .Select(range => { var start = Math.Max(cue.Start, range.Start); var end = Math.Min(cue.End, range.End);
                    return end > start ? ((double Start, double End)?)(edits.OutputTime(start), edits.OutputTime(end)) : null; })
                .OfType<(double Start, double End)>().ToList();
            // Cues that vanish or shrink to 50 ms or less are dropped without using up a number.
            if (kept.Count == 0 || kept[^1].End - kept[0].Start <= 0.05) continue;
            number++;
            lines.Add(number.ToString(System.Globalization.CultureInfo.InvariantCulture));
            lines.Add($"{Timestamp(kept[0].Start)} --> {Timestamp(kept[^1].End)}");
            lines.Add(cue.Text);
            lines.Add("");
        }
        return string.Join("\n", lines);
    }

    public static string Timestamp(double seconds)
    {
        // Negative times become zero and milliseconds round half away from zero, so 3725.4567 s
        // gives 01:02:05,457.
        var total = (long)Math.Round(Math.Max(seconds, 0) * 1000, MidpointRounding.AwayFromZero);
        return FormattableString.Invariant($"{total / 3600000:00}:{total / 60000 % 60:00}:{total / 1000 % 60:00},{total % 1000:000}");
    }
}
