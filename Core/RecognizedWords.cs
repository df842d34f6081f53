/*
 * Turns recognized pieces into timed caption words and builds a hesitation prompt for a language.
 * Words walks the pieces once. It drops annotations, holds opening marks until the next word and
 * glues closing marks onto the word before. IsNotSpeech, IsOpening and IsClosing sort each piece.
 * FillerPrompt prefers a fixed prompt and otherwise builds one from a filler list.
 */
namespace TorveTra.Core;

/// <summary>How the words of a recognized take are told apart from non-speech annotations.</summary>
public static class RecognizedWords
{
  /// <summary>Prompts written in the language of a transcript.</summary>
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
    ["el"] = "Εε, λοιπόν, εμ, ας δούμε. Μμ, εντάξει."
  };

  /// <summary>The spoken words of a take, in the order they were said.</summary>
  public static List<CaptionWord> Words(IEnumerable<RecognizedPiece> pieces)
  {
    var words = new List<(string Text, double Start, double End, bool Space)>();
    // Whether whitespace came before the current piece, carried over from the previous kept
    // piece's trailing whitespace.
    var after = false;
    // Opening marks waiting for the next word, plus whether whitespace came before the first of
    // them.
    var annotation = "";
    var annotationAfter = false;

    foreach (var piece in pieces)
    {
      var core = piece.Text.Trim();
      // This is set even for pieces skipped below, and a skip leaves it unchanged, so a space
      // before a dropped annotation still counts for the next word.
      if (piece.Text.Length > 0 && char.IsWhiteSpace(piece.Text[0])) after = true;

      if (core.Length == 0 || IsNotSpeech(core))
      {
        /* Nothing said, either empty or an annotation such as a pause, noise or music. */
        continue;
      }
      else if (IsOpening(core))
      {
        // Only the first mark's spacing is kept, so the word takes the spacing that came before
        // the whole run of marks.
        if (annotation.Length == 0) annotationAfter = after;
        annotation += core;
      }
      else if (IsClosing(core) && annotation.Length == 0 && words.Count > 0)
      {
        // A closing mark joins the previous word and can extend its end. With marks pending, or no
        // word yet, it falls to the else branch as its own word. For " ¿", "Qué", "?" the result
        // is "¿Qué?" with Space true.
        var last = words[^1];
        words[^1] = (last.Text + core, last.Start, Math.Max(last.End, piece.End ?? last.End), last.Space);
      }
      else
      {
        // A piece with no start begins where the last word ended, or at 0, and its end is never
        // before its start.
        var start = piece.Start ?? (words.Count > 0 ? words[^1].End : 0);
        words.Add((annotation + core, start, Math.Max(piece.End ?? start, start), annotation.Length == 0 ? after : annotationAfter));
        annotation = "";
      }

      // Recomputed only for kept pieces, from their trailing whitespace.
      after = piece.Text.Length > 0 && char.IsWhiteSpace(piece.Text[^1]);
    }

    return words.Select(w => new CaptionWord(w.Text, w.Start, w.End, w.Space)).ToList();
  }

  /// <summary>Whether a token is annotation rather than speech, such as a pause, noise or music.</summary>
  public static bool IsNotSpeech(string core) => core.Length >= 2
    && ((core[0] == '[' && core[^1] == ']') || (core[0] == '(' && core[^1] == ')') || (core[0] == '*' && core[^1] == '*'));

  /// <summary>Whether a token is only opening punctuation, and so joins the word after it.</summary>
  public static bool IsOpening(string text) => text.EnumerateRunes().All(r => "¿¡".Contains(r.ToString(), StringComparison.Ordinal)
    || System.Text.Rune.GetUnicodeCategory(r) is System.Globalization.UnicodeCategory.OpenPunctuation
      or System.Globalization.UnicodeCategory.InitialQuotePunctuation);

  /// <summary>Whether a token is only closing punctuation, and so joins the word before it.</summary>
  public static bool IsClosing(string text) => text.EnumerateRunes().All(r =>
    System.Text.Rune.GetUnicodeCategory(r) is System.Globalization.UnicodeCategory.ClosePunctuation
      or System.Globalization.UnicodeCategory.FinalQuotePunctuation or System.Globalization.UnicodeCategory.OtherPunctuation)
    && !IsOpening(text);

  /// <summary>A prompt of the fillers of a language, or null when that language has no filler list.</summary>
  public static string? FillerPrompt(string language)
  {
    var code = SpeechCleanup.LanguageOf(language);
    // Fixed prompts come first. The lookup uses the exact code, since the dictionary has the
    // default case-sensitive ordinal comparer.
    if (s_prompts.TryGetValue(code, out var prompt)) return prompt;

    var fillers = SpeechCleanup.FillersOf(language);
    // Otherwise the fillers are joined into one sentence, so fillers x and y give "x, y.".
    return fillers.Count == 0 ? null : string.Join(", ", fillers) + ".";
  }
}
