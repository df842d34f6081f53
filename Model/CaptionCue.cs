/*
 * Holds one caption's time span and text, with optional per-word timings. TimedWords reuses stored
 * words only while they still spell Text; otherwise it spreads synthetic timings across the cue,
 * in proportion to CaptionBuilder.Width. ActiveWord picks the word to mark at a time, and Ranges
 * gives each word's character span in the same spacing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorveTra.Model;

public sealed record CaptionCue
{
    public sealed record Word
    {
        public string Text { get; set; } = "";
        public double Start { get; set; }
        public double End { get; set; }
        public bool SpaceBefore { get; set; } = true;
    }

    public CaptionCue() => Id = Guid.NewGuid();

    public Guid Id { get; init; }
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
    public List<Word>? Words { get; set; }

    public bool IsVisible(double time) => time >= Start && time < End;

    public List<Word> TimedWords()
    {
        // Stored words are kept only when their joined text equals Text, so editing the text
        // discards them.
        if (Words is { } words && words.Count > 0
            && CaptionBuilder.TextOf(words.Select(w => new CaptionWord(w.Text, w.Start, w.End, w.SpaceBefore))) == Text)
            return words;

        var tokens = Text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).ToList();
        var spread = true;
        // A single token at least twice as wide as its text-element count, such as 3 elements of
        // width 6, is split into elements joined without spaces.
        if (tokens.Count == 1 && CaptionBuilder.Width(Text) >= new StringInfo(Text).LengthInTextElements * 2)
        {
            tokens = TextElements(Text).ToList();
            spread = false;
        }
        if (tokens.Count == 0) return [];

        // Words finish 0.4 s before End but never earlier than Start + 0.1: Start 1, End 3 gives
        // 2.6; Start 1, End 1.2 gives 1.1.
        double ending = Math.Max(Math.Min(End - 0.4, End), Start + 0.1);
        // Widths of 2 and 6 over a 1.6 s span give 0.4 s and 1.2 s.
        var weights = tokens.Select(t => Math.Max(CaptionBuilder.Width(t), 1)).ToList();
        double total = weights.Sum();
        double cursor = Start;
        var result = new List<Word>();
        for (int i = 0; i < tokens.Count; i++)
        {
            double duration = (ending - Start) * weights[i] / total;
            result.Add(new Word
            {
                Text = tokens[i],
                Start = cursor,
                End = cursor + duration,
                SpaceBefore = spread && i > 0,
            });
            cursor += duration;
        }
        return result;
    }

    public static int? ActiveWord(IReadOnlyList<Word> words, double time)
    {
        // Returns the last word whose start is at or before time, with 0.02 s of slack, or null
        // when time precedes every word.
        for (int i = words.Count - 1; i >= 0; i--)
            if (words[i].Start <= time + 0.02) return i;
        return null;
    }

    public static List<(int Start, int Length)> Ranges(IReadOnlyList<Word> words)
    {
        var ranges = new List<(int Start, int Length)>();
        int cursor = 0;
        for (int i = 0; i < words.Count; i++)
        {
            // Each spaced word after the first shifts by one character: "hi", then "you" gives
            // (0,2), (3,3).
            if (i > 0 && words[i].SpaceBefore) cursor += 1;
            ranges.Add((cursor, words[i].Text.Length));
            cursor += words[i].Text.Length;
        }
        return ranges;
    }

    internal static IEnumerable<string> TextElements(string text)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
            yield return enumerator.GetTextElement();
    }
}
