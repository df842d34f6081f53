using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TorveTra.Core;

/// <summary>
/// Assembles recognized speech into caption words. Opening punctuation joins the word after it,
/// closing punctuation is glued onto the word before it, and each word records whether a space
/// belongs before it.
/// </summary>
public static class CaptionWords
{
    /// <summary>
    /// Assembles recognized pieces word for word, in the order given. Each word keeps its own
    /// Start and End. A space is put before a word where whitespace separated it from the piece
    /// before it, or everywhere when <paramref name="addSpaces"/> is set.
    /// </summary>
    public static List<CaptionWord> Words(IEnumerable<RecognizedPiece> pieces, bool addSpaces)
    {
        List<CaptionWord> words = new();
        // Whether whitespace came before the next piece.
        bool tokenGap = false;
        // Opening punctuation waiting to join the next word, and the gap before it.
        string joinedText = "";
        bool joinedTokenGap = false;

        foreach (RecognizedPiece piece in pieces)
        {
            string text = piece.Text.Trim();
            // Leading whitespace marks a gap before this piece.
            if (piece.Text.Length > 0 && char.IsWhiteSpace(piece.Text[0]))
            {
                tokenGap = true;
            }
            if (text.Length == 0)
            {
                continue;
            }

            if (IsOpening(text))
            {
                if (joinedText.Length == 0)
                {
                    joinedTokenGap = tokenGap;
                }
                joinedText += text;
            }
            else if (IsClosing(text) && joinedText.Length == 0 && words.Count > 0)
            {
                // Closing punctuation is glued onto the word before it, extending its end.
                words[words.Count - 1].Text += text;
                if (piece.End is double end)
                {
                    words[words.Count - 1].End = Math.Max(words[words.Count - 1].End, end);
                }
            }
            else
            {
                double start = piece.Start
                    ?? (words.Count > 0 ? words[words.Count - 1].End : 0);
                bool spaceBefore = (joinedText.Length == 0 ? tokenGap : joinedTokenGap)
                    || addSpaces;
                words.Add(new CaptionWord(joinedText + text, start,
                    Math.Max(piece.End ?? start, start), spaceBefore));
                joinedText = "";
            }
            // Trailing whitespace marks a gap before the next piece.
            tokenGap = piece.Text.Length > 0 && char.IsWhiteSpace(piece.Text[piece.Text.Length - 1]);
        }
        return words;
    }

    /// <summary>Whether every character is punctuation that opens a quotation.</summary>
    public static bool IsOpening(string text)
    {
        return text.EnumerateRunes().All(r => "¿¡".Contains(r.ToString()) ||
            Rune.GetUnicodeCategory(r) is UnicodeCategory.OpenPunctuation
                or UnicodeCategory.InitialQuotePunctuation);
    }

    /// <summary>Whether every character is punctuation that closes one.</summary>
    public static bool IsClosing(string text)
    {
        return text.EnumerateRunes().All(r =>
            Rune.GetUnicodeCategory(r) is UnicodeCategory.ClosePunctuation
                or UnicodeCategory.FinalQuotePunctuation or UnicodeCategory.OtherPunctuation
        ) && !IsOpening(text);
    }
}

/// <summary>Divides recognized words into caption cues. Use with <see cref="CaptionWords"/> to build them.</summary>
public static class CaptionBuilder
{
    /// <summary>The widest a cue may be, in terminal columns.</summary>
    public const int MaximumWidth = 42;

    /// <summary>A cue may not last longer than this many seconds.</summary>
    public const double MaximumDuration = 4.5;

    /// <summary>A pause of more than this many seconds starts a new cue.</summary>
    public const double Pause = 0.7;

    /// <summary>Seconds a cue stays on screen past its last word.</summary>
    public const double Linger = 0.4;

    /// <summary>
    /// Starts a new cue after a pause or a sentence's end, and before one too long to read —
    /// breaking at the last clause end where that leaves a wide enough cue.
    /// </summary>
    public static List<CaptionCue> Cues(IEnumerable<CaptionWord> words)
    {
        List<CaptionCue> cues = new();
        List<CaptionWord> current = new();

        void Flush()
        {
            if (current.Count == 0)
            {
                return;
            }
            cues.Add(new CaptionCue(
                current[0].Start,
                current[current.Count - 1].End,
                Text(current),
                current.Select(w => new CaptionCue.Word(w.Text, w.Start, w.End, w.SpaceBefore))
                    .ToList()
            ));
            current = new List<CaptionWord>();
        }

        foreach (CaptionWord raw in words.Where(w => double.IsFinite(w.Start) && double.IsFinite(w.End))
                                          .OrderBy(w => w.Start))
        {
            CaptionWord word = raw with { Text = raw.Text.Trim() };
            word.End = Math.Max(word.End, word.Start);
            if (word.Text.Length == 0)
            {
                continue;
            }

            if (current.Count > 0)
            {
                CaptionWord last = current[current.Count - 1];
                if (word.Start - last.End > Pause
                    || (EndsSentence(last.Text) && current.Count >= 2))
                {
                    Flush();
                }
                else if (TooLong(current.Append(word).ToList()))
                {
                    int cut = current.FindLastIndex(w => EndsClause(w.Text));
                    // Counted in columns.
                    if (cut >= 0 && cut < current.Count - 1
                        && Width(Text(current.Take(cut + 1))) >= 14)
                    {
                        List<CaptionWord> rest = current.Skip(cut + 1).ToList();
                        current = current.Take(cut + 1).ToList();
                        Flush();
                        current = rest;
                        // Checked again: the remainder's cue could still be too long.
                        if (TooLong(current.Append(word).ToList()))
                        {
                            Flush();
                        }
                    }
                    else
                    {
                        Flush();
                    }
                }
            }

            current.Add(word);
        }
        Flush();

        // Keep each cue on screen a moment past its last word, never into the next cue's time.
        for (int i = 0; i < cues.Count; i++)
        {
            double nextStart = i + 1 < cues.Count ? cues[i + 1].Start : double.PositiveInfinity;
            cues[i].End = Math.Min(cues[i].End + Math.Max(Linger, 0), nextStart);
        }
        return cues;
    }

    /// <summary>The words joined into one text, with a space where a word asks for one.</summary>
    public static string Text(IEnumerable<CaptionWord> words)
    {
        StringBuilder s = new();
        foreach (CaptionWord word in words)
        {
            if (s.Length > 0 && word.SpaceBefore)
            {
                s.Append(' ');
            }
            s.Append(word.Text);
        }
        return s.ToString();
    }

    private static bool TooLong(List<CaptionWord> words)
    {
        if (words.Count == 0)
        {
            return false;
        }
        return Width(Text(words)) > MaximumWidth
            || words[words.Count - 1].End - words[0].Start > MaximumDuration;
    }

    /// <summary>Whether a word ends a clause, where a cue might break.</summary>
    public static bool EndsClause(string text)
    {
        return text.Length > 0 && ",;:、，；：".Contains(text[text.Length - 1]);
    }

    /// <summary>Whether a word ends its sentence, so the next opens the next cue.</summary>
    public static bool EndsSentence(string text)
    {
        return text.Length > 0 && ".?!…。？！".Contains(text[text.Length - 1]);
    }

    /// <summary>The width of text as a two-column-per-idiograph terminal would show it.</summary>
    public static int Width(string text)
    {
        int width = 0;
        foreach (string element in CaptionCue.TextElements(text))
        {
            int code = char.ConvertToUtf32(element, 0);
            bool wide = (code is >= 0x1100 and <= 0x115F) || (code is >= 0x2E80 and <= 0xA4CF)
                || (code is >= 0xAC00 and <= 0xD7A3) || (code is >= 0xF900 and <= 0xFAFF)
                || (code is >= 0xFE30 and <= 0xFE4F) || (code is >= 0xFF00 and <= 0xFF60)
                || (code is >= 0xFFE0 and <= 0xFFE6) || (code is >= 0x20000 and <= 0x3FFFD);
            width += wide ? 2 : 1;
        }
        return width;
    }
}

/// <summary>The SubRip format of cues, timed on the edited output.</summary>
public static class SubRip
{
    /// <summary>SubRip text of cues, each kept only where its words survive the edits.</summary>
    public static string Text(IEnumerable<CaptionCue> cues, EditMap edits)
    {
        List<string> lines = new();
        int index = 0;
        foreach (CaptionCue cue in cues.OrderBy(c => c.Start))
        {
            var kept = edits.Ranges.Select(range =>
            {
                double start = Math.Max(cue.Start, range.Start), end = Math.Min(cue.End, range.End);
                return end > start
                    ? ((double Start, double End)?)(edits.OutputTime(start),
                        edits.OutputTime(end))
                    : null;
            }).Where(k => k != null).Select(k => k!.Value).ToList();
            if (kept.Count == 0 || kept[kept.Count - 1].End - kept[0].Start <= 0.05)
            {
                continue;
            }
            index++;
            lines.Add(index.ToString(CultureInfo.InvariantCulture));
            lines.Add($"{Timestamp(kept[0].Start)} --> {Timestamp(kept[kept.Count - 1].End)}");
            lines.Add(cue.Text);
            lines.Add("");
        }
        return string.Join("\n", lines);
    }

    /// <summary>A SubRip timestamp, hh:mm:ss,mmm.</summary>
    public static string Timestamp(double seconds)
    {
        long total = (long)Math.Round(Math.Max(seconds, 0) * 1000, MidpointRounding.AwayFromZero);
        return string.Format(
            CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00},{3:000}",
            total / 3_600_000, (total / 60_000) % 60, (total / 1000) % 60, total % 1000
        );
    }
}

/// <summary>Maps recognition identifiers to a caption track's language code.</summary>
public static class CaptionLanguages
{
    /// <summary>
    /// The code among these that names the same language as the identifier, or null. Preferred
    /// in order: the same identifier, ignoring case and separator; then the same region; then
    /// the language's main region; then any code of that language.
    /// </summary>
    public static string? Match(
        string identifier, IEnumerable<string> languages)
    {
        var wanted = LanguageAndRegion(identifier);
        if (wanted.Language.Length == 0)
        {
            return null;
        }
        List<string> options = languages.Where(l => LanguageAndRegion(l).Language == wanted.Language).ToList();
        string? main = MainRegion(wanted.Language);
        return options.FirstOrDefault(l => string.Equals(
                   l.Replace('_', '-'), identifier.Replace('_', '-'),
                   StringComparison.OrdinalIgnoreCase))
               ?? options.FirstOrDefault(l => LanguageAndRegion(l).Region is { } region && region == wanted.Region)
               ?? options.FirstOrDefault(l => LanguageAndRegion(l).Region is { } region && region == main)
               ?? options.FirstOrDefault();
    }

    private static readonly Dictionary<string, string> s_mainRegions = new()
    {
        ["en"] = "US", ["de"] = "DE", ["fr"] = "FR", ["es"] = "ES", ["it"] = "IT", ["pt"] = "BR",
        ["ja"] = "JP", ["zh"] = "CN", ["ko"] = "KR", ["nl"] = "NL", ["sv"] = "SE", ["da"] = "DK",
        ["nb"] = "NO", ["fi"] = "FI", ["pl"] = "PL", ["ru"] = "RU", ["uk"] = "UA", ["tr"] = "TR",
        ["el"] = "GR", ["cs"] = "CZ", ["hu"] = "HU", ["ar"] = "SA", ["he"] = "IL", ["hi"] = "IN",
    };

    private static string? MainRegion(string language)
    {
        // Common languages first, from the table.
        if (s_mainRegions.TryGetValue(language, out string? region))
        {
            return region;
        }
        // Otherwise the region of the specific culture the platform picks for the language.
        try
        {
            CultureInfo culture = CultureInfo.CreateSpecificCulture(language);
            return culture.Name.Contains('-') ? new RegionInfo(culture.Name).TwoLetterISORegionName : null;
        }
        catch (Exception e)
        when (e is CultureNotFoundException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Whether the language writes words apart with spaces.</summary>
    public static bool UsesSpaces(string identifier)
    {
        return !(new[] { "ja", "zh", "yue", "th", "lo", "km", "my", "bo" })
            .Contains(
            identifier.Replace('_', '-').Split('-')[0].ToLowerInvariant()
        );
    }

    /// <summary>A language identifier's language, in lower case, and its region, in upper case,
    /// or null where there is none.</summary>
    internal static (string Language, string? Region) LanguageAndRegion(string tag)
    {
        string[] parts = tag.Replace('_', '-').Split('-');
        string? region = parts.Skip(1).FirstOrDefault(p =>
            p.Length == 2 && p.All(char.IsLetter) || p.Length == 3 && p.All(char.IsDigit));
        return (parts[0].ToLowerInvariant(), region?.ToUpperInvariant());
    }
}

/// <summary>The editable model of one title card.</summary>
public sealed record TitleCard
{
    [JsonPropertyName("isOn")]
    public bool IsOn { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; }

    [JsonPropertyName("subtitle")]
    public string Subtitle { get; set; }

    /// <summary>Seconds the card is shown.</summary>
    [JsonPropertyName("length")]
    public double Length { get; set; }

    /// <summary>The card's call to action; empty for none.</summary>
    [JsonPropertyName("action")]
    public string Action { get; set; }

    [JsonPropertyName("actionColor")]
    public RGBA ActionColor { get; set; }

    public TitleCard()
    {
        Title = "";
        Subtitle = "";
        Length = 3;
        Action = "";
        ActionColor = RGBA.FromHex("#FF3B30");
    }

    public TitleCard Copy() => this with { };

    /// <summary>The placeholder title shown where a card's own title is empty.</summary>
    public static string Placeholder(CardRole role, string projectName)
    {
        return role switch
        {
            CardRole.Intro => projectName,
            _ => CoreText.ThanksForWatching,
        };
    }

    /// <summary>The card's content for a role, or none where it is switched off.</summary>
    public TitleCardContent? Content(CardRole role, string projectName)
    {
        if (!IsOn)
        {
            return null;
        }
        string title = Title.Trim();
        return new TitleCardContent(
            role,
            title.Length == 0 ? Placeholder(role, projectName) : title,
            Subtitle.Trim(),
            Math.Min(Math.Max(Length, 1), 10),
            Action.Trim(), ActionColor);
    }

    /// <summary>The lengths the settings panel offers.</summary>
    public static readonly double[] Lengths = { 2, 3, 4, 6 };
}
