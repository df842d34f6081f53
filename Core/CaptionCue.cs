using System.Globalization;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// A timed moment of displayed text — a phrase, built of timed words.
/// </summary>
public sealed record CaptionCue
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
    [JsonPropertyName("start")] public double Start { get; set; }
    [JsonPropertyName("end")] public double End { get; set; }
    [JsonPropertyName("text")] public string Text { get; set; } = "";

    /// <summary>Per-word timing, when known.</summary>
    [JsonPropertyName("words")] public List<Word>? Words { get; set; }

    public CaptionCue() { }

    /// <summary>Construct a cue fully initialized. <paramref name="id"/> defaults to a fresh <see cref="Guid"/> if omitted.</summary>
    public CaptionCue(double start, double end, string text, List<Word>? words = null, Guid? id = null)
    {
        Start = start;
        End = end;
        Text = text;
        Words = words;
        if (id is not null) Id = (Guid)id;
    }

    public bool Equals(CaptionCue? other) =>
        other is not null
        && Id == other.Id
        && Start == other.Start
        && End == other.End
        && Text == other.Text
        && (Words is null ? other.Words is null : other.Words is not null && Words.SequenceEqual(other.Words));

    public override int GetHashCode() => HashCode.Combine(Id, Start, End, Text);

    /// <summary>One timed word: its text and when it begins and ends.</summary>
    public sealed record Word
    {
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("start")] public double Start { get; set; }
        [JsonPropertyName("end")] public double End { get; set; }

        /// <summary>Whether a space precedes this word. Chunked languages (CJK) have no inter-word space — the caption must not invent one, or the pop animator counts a space as one of the animated units.</summary>
        [JsonPropertyName("spaceBefore")] public bool SpaceBefore { get; set; } = true;

        public Word() { }

        public Word(string text, double start, double end, bool spaceBefore = true)
        {
            Text = text;
            Start = start;
            End = end;
            SpaceBefore = spaceBefore;
        }
    }

    /// <summary>A copy sharing no mutable state with the original — for records where later edits must not leak back.</summary>
    public CaptionCue Copy() => this with
    {
        Words = Words?.Select(w => w with { }).ToList(),
    };

    /// <summary>Whether the cue is on the reel at <paramref name="time"/>. Visibility
    /// is the half-open interval [Start, End): a cue ends exactly where the next begins,
    /// and a preview must hold exactly what its render shows — no doubled text for one frame.</summary>
    public bool IsVisible(double time) => time >= Start && time < End;

    /// <summary>This cue's words with timings — the real per-word ones when the stored words match the text, otherwise evenly spread.</summary>
    public List<Word> TimedWords()
    {
        if (Words is { Count: > 0 } words
            && CaptionBuilder.Text(words.Select(w => new CaptionWord(w.Text, w.Start, w.End, w.SpaceBefore))) == Text)
            return words;

        var pieces = Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
        var chunked = true;
        if (pieces.Count == 1 && CaptionBuilder.Width(Text) >= TextAnimator.GraphemeCount(Text) * 2)
        {
            // Chunked text (CJK) has no spaces to split on — break it per character
            // and animate those as the units.
            pieces = TextElements(Text);
            chunked = false;
        }
        if (pieces.Count == 0) return [];

        var end = Math.Max(Math.Min(End - 0.4, End), Start + 0.1);

        // Each word's share of the cue, by its display width, with no slot
        // smaller than one unit under a very short word.
        var weights = pieces.Select(t => Math.Max(CaptionBuilder.Width(t), 1)).ToList();
        var total = weights.Sum();
        var time = Start;
        var timed = new List<Word>();
        for (var index = 0; index < pieces.Count; index++)
        {
            var length = (end - Start) * weights[index] / total;
            timed.Add(new Word(pieces[index], time, time + length, chunked && index > 0));
            time += length;
        }
        return timed;
    }

    /// <summary>A chunked text's pieces, one per character — combining marks and variation
    /// selectors ride on their base.</summary>
    internal static List<string> TextElements(string text)
    {
        var elements = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) elements.Add(enumerator.GetTextElement());
        return elements;
    }

    /// <summary>Index of the word whose utterance has begun by <paramref name="time"/>.</summary>
    public static int? ActiveWord(IReadOnlyList<Word> words, double time)
    {
        for (var index = words.Count - 1; index >= 0; index--)
            if (words[index].Start <= time + 0.02) return index;
        return null;
    }

    /// <summary>Each timed word's [begin, end) range in grapheme positions of the joined text,
    /// counting one position for each space before a word, so the reveal animators can address a word.</summary>
    public static List<(int Begin, int End)> Ranges(IReadOnlyList<Word> words)
    {
        var ranges = new List<(int, int)>();
        var position = 0;
        for (var index = 0; index < words.Count; index++)
        {
            var word = words[index];
            if (index > 0 && word.SpaceBefore) position++;
            var count = TextAnimator.GraphemeCount(word.Text);
            ranges.Add((position, position + count));
            position += count;
        }
        return ranges;
    }
}
