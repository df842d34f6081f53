/*
 * Finds cut candidates in source time and changes nothing in the project. Find sorts the timed
 * words and matches fillers of up to four unspaced words through Normalized. It then hands each
 * gap between the words kept as spoken to Pause. FindInSilence hands the gaps between heard sounds
 * to the same Pause. Both measure gaps only over the normal-speed stretches that NormalSegments
 * builds from the edit list, and both spare the busy stretches that Busy builds from the pointer
 * log.
 */
using System.Globalization;
using System.Text;
using TorveTra.Audio;
using TorveTra.Projects;

namespace TorveTra.Model;

/// <summary>
/// Finds filler words and pauses to trim, in source time. It reads either the
/// timed words of the transcript or the audio levels. It changes nothing
/// itself. LanguageOf, FillersOf, UsesSpaces and Normalized hold what the
/// finder knows about each language.
///
/// A filler is a word the language lists as one. It is cut together with
/// FillerMargin either side, but never beyond the words next to it. A filler
/// that is also an ordinary word is cut only when it stands alone.
///
/// A pause is a gap between remaining words, or between heard sounds, that is
/// longer than the threshold on stretches that play at normal speed. Kept is
/// left on each side of it, and nothing is cut where input from the pointer
/// log needs to be seen.
/// </summary>
public static class SpeechTrimFinder
{
    /// <summary>The pause length cut at when nothing else is set, in seconds.</summary>
    public const double DefaultThreshold = 0.8;

    /// <summary>The shortest pause the control allows, in seconds.</summary>
    public const double MinimumThreshold = 0.3;

    /// <summary>The longest one it allows, and the control's upper bound, in seconds.</summary>
    public const double MaximumThreshold = 3.0;

    /// <summary>The part of a pause left to breathe on either side of a cut, in seconds.</summary>
    public const double Kept = 0.2;

    /// <summary>A gap between two words that sets one of them apart, in seconds.</summary>
    public const double Hesitation = 0.3;

    /// <summary>The padding added either side of a filler's words, in seconds.</summary>
    public const double FillerMargin = 0.05;

    /// <summary>The longest span a filler covers, in seconds: longer than this it was not one isolated word.</summary>
    public const double LongestFiller = 1.5;

    /// <summary>The shortest sound that counts as the person speaking, in seconds.</summary>
    public const double ShortestSound = 0.15;

    /// <summary>The shortest pause worth cutting, in seconds.</summary>
    public const double Shortest = 0.15;

    /// <summary>The last character of the Latin and spacing-modifier blocks.</summary>
    private const char LastLatinLetter = '˿';

    /// <summary>Languages that are written without spaces between words.</summary>
    private static readonly string[] s_withoutSpaces = ["ja", "zh", "yue", "th", "lo", "km", "my", "bo"];

    /// <summary>
    /// Whether the run of words from index to last stands alone. It does when a
    /// word next to it repeats it. It also does when a pause of Hesitation or
    /// longer, or a punctuation mark, sets it apart on both sides.
    /// </summary>
    private static bool StandsAlone(List<CaptionCue.Word> words, int index, int last)
    {
        // Joining before normalizing lets a filler split over several words match a single word
        // next to it. A repeat on either side is enough on its own, before any timing is checked.
        var them = Normalized(string.Concat(words.Skip(index).Take(last - index + 1).Select(w => w.Text)));
        if (last + 1 < words.Count && Normalized(words[last + 1].Text) == them
            || index > 0 && Normalized(words[index - 1].Text) == them)
            return true;

        bool EndsWith(string text, string marks)
        {
            var end = text.TrimEnd();
            return end.Length > 0 && marks.Contains(end[^1]);
        }

        // Sentence-ending marks count before the run, but only comma-like marks count after it, so
        // a filler that closes a sentence still needs a timed gap on its right.
        var gapBefore = index == 0 || words[index].Start - words[index - 1].End >= Hesitation || EndsWith(words[index - 1].Text, ",….?!;:、。，？！");
        // The first word of the transcript is always set apart before it. The last word counts as
        // set apart after it only when it ends with one of these marks, since there is no next
        // word to time a gap to.
        var gapAfter = last + 1 < words.Count && words[last + 1].Start - words[last].End >= Hesitation || EndsWith(words[last].Text, ",…、，");
        return gapBefore && gapAfter;
    }

    /// <summary>The language part of a language identifier, lower case.</summary>
    public static string LanguageOf(string identifier)
        => identifier.Replace('_', '-').Split('-')[0].ToLowerInvariant();

    /// <summary>The filler words of a language, or none when it has no list.</summary>
    public static IReadOnlyList<string> FillersOf(string language)
    {
        if (!s_fillers.TryGetValue(LanguageOf(language), out var fillers))
            return Array.Empty<string>();

        return fillers;
    }

    /// <summary>Whether the language puts spaces between its words.</summary>
    public static bool UsesSpaces(string language)
        => !s_withoutSpaces.Contains(LanguageOf(language));

    /// <summary>
    /// The text in lower case, with marks trimmed from both ends. Repeated
    /// letters are folded into one in the scripts where a spoken sound may be
    /// drawn out.
    /// </summary>
    public static string Normalized(string text)
    {
        // Composing first makes a letter and its accent one char, so the trim and the fold below
        // see one form however the text was typed; "Ummm," becomes "um".
        var lower = text.Normalize(NormalizationForm.FormC).ToLower(CultureInfo.InvariantCulture);
        var start = 0;
        var end = lower.Length;
        while (start < end && IsMark(lower[start]))
            start++;
        while (end > start && IsMark(lower[end - 1]))
            end--;

        var builder = new StringBuilder();
        foreach (var c in lower.AsSpan(start, end - start))
        {
            // A char is dropped only when it is a letter in a folding script and equals the one
            // just kept. Digits, punctuation and scripts outside Folds, such as Hangul, keep their
            // repeats.
            if (builder.Length == 0 || builder[^1] != c || !char.IsLetter(c) || !Folds(c))
                builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>Whether a repeated letter is folded: Latin, Greek and extended Greek.</summary>
    private static bool Folds(char c)
        => c <= LastLatinLetter || c >= 880 && c <= 1023 || c >= 7936 && c <= 8191;

    private static bool IsMark(char c)
        => char.IsWhiteSpace(c) || char.IsPunctuation(c) || char.IsSymbol(c);

    /// <summary>Every timed word of the captions, in order.</summary>
    public static List<CaptionCue.Word> Words(IEnumerable<CaptionCue> captions)
        => captions.SelectMany(c => c.TimedWords()).ToList();

    /// <summary>The fillers and pauses in a transcript, ordered by start.</summary>
    public static List<SpeechTrim> Find(IEnumerable<CaptionCue.Word> transcript, string language, double threshold, EditList edits, double duration, IReadOnlyList<(double Start, double End)> busy)
    {
        // Only words that are both zero-length and empty are dropped. Sorting by start lets index
        // - 1 and index + 1 stand for the words before and after.
        var words = transcript.Where(w => w.End > w.Start || w.Text.Length > 0).OrderBy(w => w.Start).ToList();
        if (words.Count == 0)
            return [];

        var normal = NormalSegments(edits, duration);
        var found = new List<SpeechTrim>();
        var fillers = FillersOf(language);
        var fillerWords = new HashSet<int>();
        var index = 0;
        while (index < words.Count)
        {
            // A filler may be written as up to four words joined without a space.
            (int Last, string Filler)? match = null;
            if (fillers.Count > 0)
            {
                var joined = "";
                // Every length up to four is tried and a later hit replaces an earlier one, so the
                // longest join that is a filler wins. A word with a space before it ends the join.
                for (var i = index; i < Math.Min(index + 4, words.Count); i++)
                {
                    if (i > index && words[i].SpaceBefore)
                        break;

                    joined += words[i].Text;
                    var word = Normalized(joined);
                    var filler = fillers.FirstOrDefault(f => Normalized(f) == word);
                    if (filler is not null)
                        match = (i, filler);
                }
            }

            // No filler starts here, so the word stays spoken and the search moves on by one word.
            if (match is not { } m)
            {
                index++;
                continue;
            }

            if (!s_ambiguous.Contains(m.Filler) || StandsAlone(words, index, m.Last))
            {
                // The margin stops at the neighbouring words. With the word before ending at 1.00,
                // "um" at 1.02–1.30 and the next word at 1.40, start is max(0.97, 1.00) = 1.00 and
                // end is min(1.35, 1.40) = 1.35. With no word before, the floor is 0; with none
                // after, the ceiling is duration.
                var start = Math.Max(words[index].Start - FillerMargin, index > 0 ? words[index - 1].End : 0);
                var end = Math.Min(words[m.Last].End + FillerMargin, m.Last + 1 < words.Count ? words[m.Last + 1].Start : duration);
                // Keeps the span from going negative when neighbouring words overlap.
                end = Math.Max(end, start);
                // The filler must fit inside one normal-speed stretch. A filler rejected here, or
                // an ambiguous one that does not stand alone, is not cut, and its words stay
                // spoken for the pause pass.
                if (end - start >= 0.075 && end - start <= LongestFiller && InVideo(normal, start, end))
                {
                    var text = TrimMarks(string.Concat(words.Skip(index).Take(m.Last - index + 1).Select(w => w.Text)));
                    found.Add(new SpeechTrim(SpeechTrimKind.Filler, start, end, end - start, text));
                    for (var i = index; i <= m.Last; i++)
                        fillerWords.Add(i);
                }
            }

            // Moves past the matched words whether or not they were cut, so none of them can start
            // another match.
            index = m.Last + 1;
        }

        // Gaps are measured between spoken words only, so a cut filler and the silence around it
        // form one gap.
        var spoken = Enumerable.Range(0, words.Count).Where(i => !fillerWords.Contains(i)).ToList();
        var fillerRanges = found.Select(f => (f.Start, f.End)).ToList();
        for (var i = 0; i + 1 < spoken.Count; i++)
        {
            var gapStart = words[spoken[i]].End;
            var gapEnd = words[spoken[i + 1]].Start;
            var inside = fillerRanges.Where(f => f.Start >= gapStart && f.End <= gapEnd).ToList();
            // Fillers inside the gap are blocked so that no pause cut overlaps them. The gap's
            // length, measured before blocking, still includes the filler's time.
            found.AddRange(Pause(gapStart, gapEnd, threshold, [.. inside, .. busy], normal));
        }

        // Fillers and pauses were added in two passes, so this sort gives the start order.
        return found.OrderBy(f => f.Start).ToList();
    }

    /// <summary>The pauses between the sounds the audio levels hear.</summary>
    public static List<SpeechTrim> FindInSilence(AudioLevels levels, double threshold, EditList edits, double duration, IReadOnlyList<(double Start, double End)> busy)
    {
        // Each gap runs from the second value of one heard pair to the first value of the next. No
        // fillers are found on this path, and the pauses come out in the order of the heard
        // sounds.
        var heard = levels.Heard(ShortestSound, 0);
        var normal = NormalSegments(edits, duration);
        var found = new List<SpeechTrim>();
        for (var i = 0; i + 1 < heard.Count; i++)
            found.AddRange(Pause(heard[i].Item2, heard[i + 1].Item1, threshold, busy, normal));

        return found;
    }

    /// <summary>
    /// The parts of a gap to cut when its normal-speed time is longer than the
    /// threshold: Kept is left at each end, and blocked stretches are spared.
    /// </summary>
    private static IEnumerable<SpeechTrim> Pause(double gapStart, double gapEnd, double threshold, IEnumerable<(double Start, double End)> blocked, List<(double Start, double End)> normal)
    {
        // Only normal-speed time counts. A 3 s gap with 2.5 s of it removed or sped up measures
        // 0.5 s and is left alone at the 0.8 default. The negated test also gives up when the sum
        // is not a number.
        var remaining = normal.Sum(r => Math.Max(0, Math.Min(r.End, gapEnd) - Math.Max(r.Start, gapStart)));
        if (!(remaining > threshold))
            yield break;

        // Each normal stretch is clipped to the gap minus Kept at both ends; a gap of 2.0–4.0
        // inside one stretch gives 2.2–3.8.
        var parts = normal
            .Select(r => (Start: Math.Max(r.Start, gapStart + Kept), End: Math.Min(r.End, gapEnd - Kept)))
            .Where(p => p.End > p.Start)
            .ToList();
        // Each block is cut out of every part, and a part splits in two when a block lies inside
        // it. A click at 3.0 blocks 2.7–3.8, which leaves 2.2–2.7.
        foreach (var block in blocked.OrderBy(b => b.Start))
        {
            var next = new List<(double Start, double End)>();
            foreach (var part in parts)
            {
                if (!(block.End > part.Start) || !(block.Start < part.End))
                {
                    next.Add(part);
                }
                else
                {
                    if (block.Start > part.Start)
                        next.Add((part.Start, block.Start));
                    if (block.End < part.End)
                        next.Add((block.End, part.End));
                }
            }

            parts = next;
        }

        foreach (var part in parts)
        {
            // Each part carries the whole gap's normal-speed length as its fourth value, not its
            // own length.
            if (part.End - part.Start >= Shortest)
                yield return new SpeechTrim(SpeechTrimKind.Pause, part.Start, part.End, remaining, "");
        }
    }

    /// <summary>The stretches where the voice is heard long enough to be speech.</summary>
    public static List<(double Start, double End)> Sounding(AudioLevels voice)
        => voice.Heard(0, 0.1).Where(s => s.Item2 - s.Item1 >= ShortestSound).Select(s => (s.Item1, s.Item2)).ToList();

    /// <summary>The stretches around every click, key, shortcut and scroll that no pause cut may take.</summary>
    public static List<(double Start, double End)> Busy(PointerLog log)
    {
        var busy = new List<(double Start, double End)>();
        // Each event blocks from 0.3 s before it to DefaultThreshold after it, whatever threshold
        // the find uses; a click at 10.0 blocks 9.7–10.8. Overlaps are left unmerged, because
        // Pause subtracts the blocks one at a time.
        foreach (var click in log.Clicks)
            busy.Add((click.Time - 0.3, click.Time + DefaultThreshold));
        foreach (var key in log.Keys)
            busy.Add((key.Time - 0.3, key.Time + DefaultThreshold));
        foreach (var shortcut in log.Shortcuts)
            busy.Add((shortcut.Time - 0.3, shortcut.Time + DefaultThreshold));
        foreach (var scroll in log.Scrolls)
            busy.Add((scroll - 0.3, scroll + DefaultThreshold));

        return busy;
    }

    /// <summary>The kept stretches that play at normal speed, merged where they touch.</summary>
    private static List<(double Start, double End)> NormalSegments(EditList edits, double duration)
    {
        var normal = new List<(double Start, double End)>();
        // A segment counts as normal speed when its speed is within 0.001 of 1, and removed
        // segments are left out. A gap's measured length is therefore its playing time at normal
        // speed.
        foreach (var segment in edits.Segments(duration).Where(s => !s.IsRemoved && Math.Abs(s.Speed - 1) < 0.001))
        {
            // Joins segments that touch within 1e-9, so InVideo accepts a filler that spans the
            // boundary between two normal-speed segments.
            if (normal.Count > 0 && Math.Abs(normal[^1].End - segment.Start) < 1e-9)
                normal[^1] = (normal[^1].Start, segment.End);
            else
                normal.Add((segment.Start, segment.End));
        }

        return normal;
    }

    private static bool InVideo(List<(double Start, double End)> normal, double start, double end)
        => normal.Any(s => start >= s.Start - 0.001 && end <= s.End + 0.001);

    /// <summary>
    /// Trims whitespace and punctuation but, unlike IsMark, not symbols.
    /// </summary>
    private static string TrimMarks(string text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && (char.IsWhiteSpace(text[start]) || char.IsPunctuation(text[start])))
            start++;
        while (end > start && (char.IsWhiteSpace(text[end - 1]) || char.IsPunctuation(text[end - 1])))
            end--;

        return text.Substring(start, end - start);
    }

    /// <summary>
    /// Keys are what LanguageOf returns, and entries are compared after Normalized. The matched
    /// entry, not the heard text, is what s_ambiguous is checked against.
    /// </summary>
    private static readonly Dictionary<string, string[]> s_fillers = new()
    {
        ["en"] = ["um", "uh"],
        ["de"] = ["äh", "ähm"],
        ["fr"] = ["euh"],
        ["es"] = ["eh", "este"],
        ["it"] = ["ehm"],
        ["pt"] = ["é", "hã"],
        ["ja"] = ["えーと", "あの"],
        ["ko"] = ["음", "어"],
        ["zh"] = ["嗯", "那个"],
        ["el"] = ["εε", "εμ", "μμ"],
    };

    /// <summary>A filler that is also an ordinary word on its own.</summary>
    private static readonly HashSet<string> s_ambiguous = ["este", "é", "あの", "어", "那个"];
}
