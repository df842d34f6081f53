/*
 * Turns timed caption words into proposed cuts and applies them. Find splits the cues into pieces
 * and matches runs of up to four joined pieces against the language's fillers after Normalized. It
 * pads each accepted filler by FillerMargin without reaching into its neighbours. It then measures
 * the silence between the remaining spoken words, keeps Kept next to each word and carves out the
 * Busy spans around clicks, keys, shortcuts and scrolls. It offers only ranges of at least
 * Shortest that lie inside a stretch playing once at normal speed. Apply removes the chosen spans
 * from the edit list and takes filler words out of the captions through WithoutWords, which uses
 * the same Pieces split.
 */
using System.Globalization;
using System.Text;

namespace TorveTra.Core;

/// <summary>
/// Finds the parts of the narration that say nothing, from the words and the
/// words' own times alone: a filler such as "um" or "äh", and a gap between two
/// spoken words that is longer than the chosen pause.
/// </summary>
public static class SpeechCleanup
{
    /// <summary>The default pause length.</summary>
    public const double DefaultThreshold = 0.8;
    public const double MinimumThreshold = 0.3;
    public const double MaximumThreshold = 3;

    /// <summary>Left of a gap between two spoken words on each side of it.</summary>
    public const double Kept = 0.2;

    /// <summary>A filler gets this much air around it.</summary>
    public const double FillerMargin = 0.05;

    /// <summary>The shortest gap that counts as a pause between two words when deciding whether a word stands alone.</summary>
    public const double Hesitation = 0.3;

    /// <summary>The shortest range to cut at all.</summary>
    public const double Shortest = 0.15;

    /// <summary>A filler cut longer than this is not a filler.</summary>
    public const double LongestFiller = 1.5;

    public const double ShortestSound = 0.15;

    /// <summary>How long before a click, keystroke, shortcut or scroll the pause is left alone.</summary>
    public const double BeforeActivity = 0.3;

    /// <summary>How long after a click, keystroke, shortcut or scroll the pause is left alone.</summary>
    public const double Reaction = 0.8;

    public const double PreviewMargin = 1;

    /// <summary>The last character of the Latin blocks that fold doubled letters.</summary>
    private const char LastLatinLetter = '\u02FF';

    /// <summary>Marks at the end of the word before a filler that set the filler apart.</summary>
    private const string MarksBefore = ",….?!;:、。，？！";

    /// <summary>Marks at the end of a filler that set it apart from the word after it.</summary>
    private const string MarksAfter = ",…、，";

    /// <summary>Words that are usually filler on their own, per language.</summary>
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

    /// <summary>
    /// Fillers that are also ordinary words, so a match only counts when the word
    /// stands alone.
    /// </summary>
    private static readonly HashSet<string> s_ambiguous = ["este", "é", "あの", "어", "那个"];

    /// <summary>
    /// What the recognizer is shown before the real audio, per language, so that it
    /// writes the fillers down instead of leaving them out.
    /// </summary>
    private static readonly Dictionary<string, string> s_prompts = new()
    {
        ["en"] = "Um, so, uh, let me show you. Um, okay.",
        ["de"] = "Äh, also, ähm, ich zeige das mal. Ähm, genau.",
        ["fr"] = "Euh… alors, euh… voilà, je vais, euh… vous montrer ça. Euh… d'accord.",
        ["es"] = "Eh, pues, este, vamos a ver. Eh, bueno.",
        ["it"] = "Ehm, allora, ehm, vediamo. Ehm, va bene.",
        ["pt"] = "É, então, hã, vamos ver. Hã, certo.",
        ["ja"] = "えーと、あの、じゃあ、見てみましょう。えーと、はい。",
        ["ko"] = "음, 그러니까, 어, 한번 볼게요. 음, 네.",
        ["zh"] = "嗯，那个，我们来看一下。嗯，好的。",
        ["el"] = "Εε, λοιπόν, εμ, ας δούμε. Μμ, εντάξει.",
    };

    /// <summary>Languages the cleanup has a filler list for.</summary>
    public static IEnumerable<string> Languages => s_fillers.Keys;

    /// <summary>The fillers in one language, as the UI lists them.</summary>
    public static IReadOnlyList<string> FillersOf(string language)
        => s_fillers.TryGetValue(LanguageOf(language), out var words) ? words : [];

    /// <summary>
    /// The line handed to the recognizer before the narration itself, in the
    /// language of the narration. A language without a prompt gets its fillers
    /// listed; a language no list covers gets no prompt at all.
    /// </summary>
    public static string? FillerPrompt(string language)
        => s_prompts.TryGetValue(LanguageOf(language), out var prompt)
            ? prompt
            : FillersOf(language) is [_, ..] sounds ? string.Join(", ", sounds) + "." : null;

    /// <summary>
    /// The language part of an identifier, in lower case, with the country
    /// dropped — "en-US" and "en" are one language.
    /// </summary>
    public static string LanguageOf(string identifier)
        => identifier.Replace('_', '-').Split('-')[0].ToLowerInvariant();

    /// <summary>
    /// The text to match, for any language: composed, in lower case, without
    /// spaces, punctuation or symbols at either end, and with a Latin or Greek
    /// letter written twice in a row kept once.
    /// </summary>
    public static string Normalized(string text)
    {
        // Composing first makes a letter typed as a base plus a combining accent compare equal to
        // its precomposed form, and invariant lower-casing keeps the result the same whatever the
        // user's culture.
        var folded = text.Normalize(NormalizationForm.FormC).ToLower(CultureInfo.InvariantCulture);
        var first = 0;
        // .NET's string.Trim() doesn't know punctuation: it removes whitespace and
        // nothing else, so "um," kept its comma and "um," was never the word "um".
        while (first < folded.Length && IsMark(folded[first]))
            first++;
        var last = folded.Length;
        while (last > first && IsMark(folded[last - 1]))
            last--;
        var letters = new StringBuilder();
        // A character is dropped when it is a letter in a folding block and repeats the last kept
        // character. So "Ummm," becomes "um" and "εε" becomes "ε". The stored fillers pass through
        // this same function, so the listed "εε" still matches a spoken "εεε".
        foreach (var c in folded.AsSpan(first, last - first))
            if (letters.Length == 0 || letters[^1] != c || !char.IsLetter(c) || !Folds(c))
                letters.Append(c);
        return letters.ToString();
    }

    /// <summary>Whether a doubled letter is kept once: the Latin, Greek and extended Greek blocks.</summary>
    private static bool Folds(char c) => c <= LastLatinLetter || c is >= '\u0370' and <= '\u03FF' or >= '\u1F00' and <= '\u1FFF';

    /// <summary>Something that is not a word: spaces, marks, symbols.</summary>
    private static bool IsMark(char c) => char.IsWhiteSpace(c) || char.IsPunctuation(c) || char.IsSymbol(c);

    /// <summary>
    /// One time span of one caption word (on its own for a space-delimited
    /// language, letter by letter for a logographic one) together with the index
    /// of the word it belongs to.
    /// </summary>
    private sealed record Piece(CaptionCue.Word Word, int Origin);

    /// <summary>
    /// Splits each timed word of the cue into pieces. In a spaced language every word is one piece.
    /// Otherwise a word of several text elements is sliced, and each slice gets a share of the
    /// word's time in proportion to CaptionBuilder.Width of its element, counted as at least 1. For
    /// a word from 1.0 to 1.6 whose three elements each have width 2, the slices run 1.0–1.2,
    /// 1.2–1.4 and 1.4–1.6. Origin keeps the word's index so WithoutWords can join the slices back
    /// together.
    /// </summary>
    private static List<Piece> Pieces(CaptionCue cue, bool spaced)
    {
        var pieces = new List<Piece>();
        var words = cue.TimedWords();
        for (var i = 0; i < words.Count; i++)
        {
            var word = words[i];
            var elements = spaced ? [word.Text] : CaptionCue.TextElements(word.Text);
            if (elements.Count <= 1)
            {
                pieces.Add(new Piece(word, i));
                continue;
            }
            var total = elements.Sum(c => (double)Math.Max(CaptionBuilder.Width(c), 1));
            var acc = 0.0;
            for (var j = 0; j < elements.Count; j++)
            {
                var width = Math.Max(CaptionBuilder.Width(elements[j]), 1);
                var from = word.Start + (word.End - word.Start) * acc / total;
                acc += width;
                // The last slice takes the word's own end, so rounding in the division cannot
                // leave a sliver between it and the next word.
                var to = j == elements.Count - 1
                    ? word.End
                    : word.Start + (word.End - word.Start) * acc / total;
                // Only the first slice inherits the word's space before it. The later slices carry
                // no space, so the filler matcher can join them into one sound.
                pieces.Add(new Piece(new CaptionCue.Word(elements[j], from, to,
                    spaceBefore: j == 0 && word.SpaceBefore), i));
            }
        }
        return pieces;
    }

    /// <summary>The words in time order — what a filler list is matched against.</summary>
    public static List<CaptionCue.Word> Words(IEnumerable<CaptionCue> captions, string language)
    {
        // Words uses the same split as WithoutWords, so a filler range found over these pieces
        // covers exactly the pieces that WithoutWords later removes.
        var spaced = CaptionLanguages.UsesSpaces(language);
        return [.. captions.SelectMany(c => Pieces(c, spaced)).Select(p => p.Word)];
    }

    /// <summary>Everything that should be cut out, over the original timeline.</summary>
    /// <param name="captions">What the narration says, over the <i>original</i> timeline.</param>
    /// <param name="language">The language of the narration.</param>
    /// <param name="threshold">Pauses longer than this are cut down to <see cref="Kept"/>.</param>
    /// <param name="edits">What is already cut, so nothing is offered where the video does not play once at its own pace.</param>
    /// <param name="duration">The take's length.</param>
    /// <param name="log">What the speaker clicked, scrolled or typed — the reason a gap should stay.</param>
    public static List<SpeechItem> Find(IEnumerable<CaptionCue> captions, string language, double threshold,
        EditList edits, double duration, PointerLog log)
        => Find(Words(captions, language), language, threshold, edits, duration, Busy(log));

    /// <summary>
    /// The same, for a caller that already holds the words and the spans the
    /// speaker clicked, scrolled or typed in, and not the <see cref="PointerLog"/> —
    /// so it is computed once per take rather than once per call.
    /// </summary>
    public static List<SpeechItem> Find(IEnumerable<CaptionCue.Word> transcript, string language, double threshold,
        EditList edits, double duration, IReadOnlyList<Span> busy)
    {
        // A word with no duration and no text has nothing to match or time. The rest are sorted by
        // start because every gap below is measured between neighbours in this order.
        var words = transcript.Where(w => w.End > w.Start || w.Text.Length > 0).OrderBy(w => w.Start).ToList();
        if (words.Count == 0) return [];
        var normal = NormalSegments(edits, duration);
        var result = new List<SpeechItem>();
        var sounds = FillersOf(language);
        // Holds the indices of words that became filler cuts; they are left out of the spoken
        // words whose gaps are measured as pauses.
        var fillerWords = new HashSet<int>();

        for (var i = 0; i < words.Count;)
        {
            // The longest match over up to four words wins, so a shorter filler
            // cannot be cut out of the middle of it.
            (int Last, string Sound)? match = null;
            if (sounds.Count > 0)
            {
                var said = "";
                // A later, longer match overwrites an earlier one: pieces "äh" and "m" first match
                // "äh" and then "ähm", and "ähm" is kept.
                for (var j = i; j < Math.Min(i + 4, words.Count); j++)
                {
                    if (j > i && words[j].SpaceBefore) break;   // a sound never runs past a space
                    said += words[j].Text;
                    var n = Normalized(said);
                    if (sounds.FirstOrDefault(f => Normalized(f) == n) is { } sound)
                        match = (j, sound);
                }
            }
            // No filler starts at this word, so the next word is tried as a start.
            if (match is not ({ } last, { } word)) { i++; continue; }

            // An ambiguous filler is cut only when StandsAlone accepts it; any other match always
            // goes on to the timing checks.
            if (!s_ambiguous.Contains(word) || StandsAlone(words, i, last, word))
            {
                // The margin never reaches into the neighbouring words: start is at least the
                // previous word's end, and end is at most the next word's start or the take's end.
                // For a filler at 2.00–2.30 after a word ending at 1.98 and before one starting at
                // 2.40, the cut is 1.98–2.35, which is 0.37 long.
                var start = Math.Max(words[i].Start - FillerMargin, i > 0 ? words[i - 1].End : 0);
                var end = Math.Min(words[last].End + FillerMargin, last + 1 < words.Count ? words[last + 1].Start : duration);
                end = Math.Max(end, start);
                // A cut shorter than half of Shortest, longer than LongestFiller, or not inside
                // one normal-speed stretch is not offered.
                if (end - start >= Shortest / 2 && end - start <= LongestFiller && InVideo(normal, start, end))
                {
                    // The matched pieces never have a space between them, so they join as written.
                    var text = string.Concat(words.Skip(i).Take(last - i + 1).Select(w => w.Text));
                    result.Add(new(SpeechItemKind.Filler, start, end, end - start, TrimMarks(text)));
                    for (var k = i; k <= last; k++) fillerWords.Add(k);
                }
            }
            // Matched words are skipped even when no cut was added, so they are not matched again.
            // Only words that were cut go into fillerWords, so an uncut match still counts as
            // speech below.
            i = last + 1;
        }

        // Gaps are measured between consecutive words that are not cut fillers, so a filler and
        // the silence around it fall into one gap.
        var spoken = Enumerable.Range(0, words.Count).Where(i => !fillerWords.Contains(i)).ToList();
        var cuts = result.Select(f => new Span(f.Start, f.End)).ToList();
        for (var i = 0; i + 1 < spoken.Count; i++)
        {
            var gapStart = words[spoken[i]].End;
            var gapEnd = words[spoken[i + 1]].Start;
            // Only filler cuts lying wholly inside this gap are passed on. Pause treats them as
            // already removed and measures the silence on either side of each separately.
            var inside = cuts.Where(f => f.Lower >= gapStart && f.Upper <= gapEnd).OrderBy(f => f.Lower).ToList();
            result.AddRange(Pause(gapStart, gapEnd, threshold, inside, [.. busy], normal));
        }
        // Fillers and pauses come back together, sorted by start.
        return [.. result.OrderBy(f => f.Start)];
    }

    /// <summary>Whether the text, without trailing spaces, ends in one of the marks.</summary>
    private static bool EndsIn(string text, string marks)
    {
        var trimmed = text.TrimEnd();
        return trimmed.Length > 0 && marks.Contains(trimmed[^1]);
    }

    /// <summary>
    /// Whether a filler that is also an ordinary word is set apart from what is
    /// around it — by a pause or a mark on both sides — or is said twice in a row.
    /// </summary>
    private static bool StandsAlone(List<CaptionCue.Word> words, int index, int last, string filler)
    {
        // The filler counts as set off in front when it opens the transcript, follows a pause of
        // at least Hesitation, or follows a word ending in one of MarksBefore.
        bool BeforeClean() => index == 0
            || words[index].Start - words[index - 1].End >= Hesitation
            || EndsIn(words[index - 1].Text, MarksBefore);
        // Because && binds tighter than ||, the filler counts as set off behind in two cases: a
        // next word follows after at least Hesitation, or the filler itself ends in one of
        // MarksAfter. A filler that ends the transcript without such a mark does not count.
        bool AfterClean() => last + 1 < words.Count
            && words[last + 1].Start - words[last].End >= Hesitation
            || EndsIn(words[last].Text, MarksAfter);

        if (BeforeClean() && AfterClean())
            return true;
        // Failing both sides, a repetition still counts: the word right after or right before
        // normalizes to the same filler, as in "este este".
        bool especially = last + 1 < words.Count
            && Normalized(words[last + 1].Text) == Normalized(filler);
        bool especiallyBefore = index > 0
            && Normalized(words[index - 1].Text) == Normalized(filler);
        return especially | especiallyBefore;
    }

    /// <summary>
    /// The parts of a gap between two spoken words that are longer than the
    /// threshold and not busy, down to what is worth keeping.
    /// </summary>
    private static IEnumerable<SpeechItem> Pause(double gapStart, double gapEnd, double threshold,
        List<Span> fillers, List<Span> blocked, List<Span> normal)
    {
        // Every item from this gap reports the full gap length, even when only part of the gap is
        // cut.
        var length = gapEnd - gapStart;
        var quiet = new List<Span>();
        var from = gapStart;
        var first = true;
        // A zero-length span at the gap's end is appended so that the silence after the last
        // filler goes through the same step. Each stretch of silence between a spoken word, the
        // fillers and the next spoken word is cut only if it is longer than the threshold. A gap
        // from 5.0 to 7.0 with threshold 0.8 and no fillers is 2.0 long, and gives the range
        // 5.2–6.8.
        foreach (var filler in fillers.Append(new Span(gapEnd, gapEnd)))
        {
            var atTheEnd = filler.Lower >= gapEnd;
            var to = atTheEnd ? gapEnd : filler.Lower;
            if (to - from > threshold)
            {
                // A sliver of the pause stays next to each spoken word — the side
                // next to a filler already has the filler's margin.
                var range = new Span(from + (first ? Kept : 0), to - (atTheEnd ? Kept : 0));
                // A stretch that is barely over the threshold can be left empty once Kept is taken
                // from each spoken side; such a range is not kept.
                if (range.Upper > range.Lower) quiet.Add(range);
            }
            // The next stretch starts where this filler's cut ends. The first flag is cleared
            // because only the first stretch touches the preceding spoken word.
            from = filler.Upper;
            first = false;
        }
        if (quiet.Count == 0) yield break;
        // A busy stretch is not cut, and it cuts the quiet range in two rather
        // than removing all of it.
        foreach (var range in blocked.OrderBy(b => b.Lower))
        {
            var split = new List<Span>();
            foreach (var q in quiet)
            {
                // A range that this busy span does not overlap passes through unchanged; only
                // touching at an end does not count as overlap.
                if (!(range.Upper > q.Lower && range.Lower < q.Upper))
                {
                    split.Add(q);
                    continue;
                }
                if (q.Lower < range.Lower) split.Add(new Span(q.Lower, range.Lower));
                if (range.Upper < q.Upper) split.Add(new Span(range.Upper, q.Upper));
            }
            quiet = split;
        }
        // Remainders shorter than Shortest are dropped, and so is any range not inside one
        // normal-speed stretch.
        foreach (var range in quiet)
            if (range.Upper - range.Lower >= Shortest && InVideo(normal, range.Lower, range.Upper))
                yield return new(SpeechItemKind.Pause, range.Lower, range.Upper, length, "");
    }

    /// <summary>The stretches where the voice can be heard, leaving out those shorter than <see cref="Shortest"/>.</summary>
    public static List<Span> Sounding(AudioLevels voice)
        => [.. voice.Heard(0, 0.1).Where(s => s.Upper - s.Lower >= Shortest)];

    /// <summary>
    /// The time around each click, keystroke, shortcut and scroll, where a pause
    /// is left alone.
    /// </summary>
    public static List<Span> Busy(PointerLog log)
    {
        // Each event blocks from BeforeActivity before it to Reaction after it. The spans may
        // overlap or start before zero, and they are neither merged nor clamped.
        var spans = new List<Span>();
        foreach (var c in log.Clicks)
            spans.Add(new(c.Time - BeforeActivity, c.Time + Reaction));
        foreach (var k in log.Keys)
            spans.Add(new(k.Time - BeforeActivity, k.Time + Reaction));
        foreach (var s in log.Shortcuts)
            spans.Add(new(s.Time - BeforeActivity, s.Time + Reaction));
        foreach (var s in log.Scrolls)
            spans.Add(new(s - BeforeActivity, s + Reaction));
        return spans;
    }

    /// <summary>The spans that play, at their own pace, once.</summary>
    internal static List<Span> NormalSegments(EditList edits, double duration)
        => [.. edits.Segments(duration)
            .Where(s => !s.IsRemoved && Math.Abs(s.Speed - 1) < 0.001)
            .Select(s => new Span(s.Start, s.End))];

    /// <summary>Whether the whole span lies in one stretch of the video that plays once at its own pace.</summary>
    private static bool InVideo(List<Span> normal, double start, double end)
        => normal.Any(s => start >= s.Lower - 0.001 && end <= s.Upper + 0.001);

    /// <summary>The text without spaces or punctuation at either end.</summary>
    private static string TrimMarks(string text)
    {
        // Unlike Normalized, this keeps case and symbols and strips only whitespace and
        // punctuation, so the shown filler text keeps its written form.
        var first = 0;
        while (first < text.Length && (char.IsWhiteSpace(text[first]) || char.IsPunctuation(text[first]))) first++;
        var last = text.Length;
        while (last > first && (char.IsWhiteSpace(text[last - 1]) || char.IsPunctuation(text[last - 1]))) last--;
        return text[first..last];
    }

    /// <summary>
    /// Remove what was found, taking the removed fillers out of the captions too.
    /// </summary>
    public static void Apply(ProjectStyle style, IEnumerable<SpeechItem> items, double duration, string language)
    {
        // The items are materialized once because they are read several times below.
        var applied = items.ToList();
        // The kept stretches are taken before any removal, so what reaches RemovalMoves.Apply
        // describes the edit list as it was before this call.
        var kept = style.Edits.Kept(duration);
        var spans = applied.Select(i => new Span(i.Start, i.End)).ToList();
        // Spans are handed to EditList.Remove in time order, each with the take's duration.
        foreach (var span in spans.OrderBy(c => c.Lower))
            style.Edits.Remove(span, duration);

        // Only the ranges of non-pause items take words out of the captions.
        style.Captions = WithoutWords(style.Captions, [.. applied.Where(i => !i.IsPause).Select(i => new Span(i.Start, i.End))], language);

        RemovalMoves.Apply(RemovalMoves.Runs(style.Edits, spans, duration), kept, style);
    }

    /// <summary>
    /// Captions with the words inside the given ranges taken out of them. A cue
    /// left without a word is dropped; one left with some keeps exactly the words
    /// it had, their own times and styles — nothing is re-timed by estimate.
    /// </summary>
    public static List<CaptionCue> WithoutWords(List<CaptionCue> captions, IReadOnlyCollection<Span> ranges, string language)
    {
        // With nothing to remove, the same list is returned rather than a new one.
        if (ranges.Count == 0) return captions;
        var spaced = CaptionLanguages.UsesSpaces(language);
        var result = new List<CaptionCue>();
        foreach (var cue in captions)
        {
            var words = cue.TimedWords();
            var all = Pieces(cue, spaced);
            // A piece goes only when it lies wholly inside a range, with 0.001 of tolerance at
            // each end. A piece that straddles a range edge is kept.
            var kept = all.Where(p => !ranges.Any(r => p.Word.Start >= r.Lower - 0.001 && p.Word.End <= r.Upper + 0.001)).ToList();
            // An untouched cue is reused as it is, and a cue that loses every piece is dropped.
            if (kept.Count == all.Count) { result.Add(cue); continue; }
            if (kept.Count == 0) continue;
            // The pieces that came out of one word stay one word: a word left whole
            // is copied as it was, a word cut into is joined from what is left of it.
            var rebuilt = new List<CaptionCue.Word>();
            // GroupBy keeps the order in which origins first appear, so the rebuilt words stay in
            // time order.
            foreach (var run in kept.GroupBy(p => p.Origin))
            {
                var part = run.ToList();
                // A word whose pieces all survived is copied unchanged. A partly cut word is
                // joined from its surviving pieces and runs from the first one's start to the last
                // one's end.
                rebuilt.Add(part.Count == all.Count(p => p.Origin == run.Key)
                    ? words[run.Key] with { }
                    : new(string.Concat(part.Select(p => p.Word.Text)), part[0].Word.Start,
                        part[^1].Word.End, part[0].Word.SpaceBefore));
            }
            // The new first word takes the leading-space flag of the cue's original first word, so
            // removing the opening word does not change how the cue begins.
            rebuilt[0].SpaceBefore = words[0].SpaceBefore;
            // The cue text is rebuilt from the remaining words, so Text and Words stay in step.
            var text = CaptionBuilder.Text(rebuilt.Select(w => new CaptionWord(w.Text, w.Start, w.End, w.SpaceBefore)));
            result.Add(cue with { Words = rebuilt, Text = text });
        }
        return result;
    }
}
