/*
 * Checks whether a reported culture's language is one transcription offers, folding both Norwegian
 * written forms into one code. It also renders a code as its native-language name for display.
 */
namespace TorveTra.Core;

/// <summary>The languages transcription can be asked for, and how they're named.</summary>
public static class SpeechLanguages
{
    /// <summary>A language the model can hear, matched to the culture identifier it reports; null when it's one it can't.</summary>
    public static string? Match(string identifier)
    {
        var code = SpeechCleanup.LanguageOf(identifier);
        // Norwegian is spoken in a Bokmål and a Nynorsk that cultures keep apart.
        if (code is "nb" or "nn") code = "no";
        // A code that is not in All, including an empty one, gives null rather than a nearby
        // language.
        return All.Contains(code) ? code : null;
    }


    /// <summary>The code's language, in its own language and with a capital.</summary>
    public static string Name(string code)
    {
        try
        {
            // An unknown code throws CultureNotFoundException here, and the caller gets the code
            // itself back.
            var culture = System.Globalization.CultureInfo.GetCultureInfo(code);
            var name = culture.NativeName;
            // The first letter is upper-cased with the culture's own casing rules, so a lower-case
            // native name such as français becomes Français.
            return name.Length == 0 ? code : char.ToUpper(name[0], culture) + name[1..];
        }
        catch (System.Globalization.CultureNotFoundException) { return code; }
    }

    /// <summary>The languages that can be picked for transcription.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        "en", "de", "fr", "es", "it", "pt", "nl", "ja", "zh", "ko", "ru", "pl", "tr", "sv", "da", "no",
        "fi", "cs", "hu", "el", "uk", "ro", "bg", "hr", "sk", "sl", "lt", "lv", "et", "ca", "ar", "he",
        "hi", "id", "ms", "th", "vi", "fa", "ur", "bn", "ta", "sr", "is", "ga", "cy", "af", "sw", "tl"
    ];
}
