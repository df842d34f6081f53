using System;
using System.Linq;

namespace TorveTra.Core;

/// <summary>Fallback-font discovery for CJK text.</summary>
public static class FontFallbacks
{
    /// <summary>
    /// Unicode ranges of CJK and Hangul characters, the supplementary ideograph planes
    /// included.  Japanese kanji, Chinese hanzi and Korean hanja are all assigned from the
    /// same codespace, so a character one language shares with another belongs to all of
    /// them and the fallback lists in <see cref="Cjk"/> are what separate the glyph shapes.
    /// </summary>
    public const string CjkRanges = "U+1100-11FF, U+2E80-9FFF, U+A960-A97F, U+AC00-D7AF, "
                                  + "U+F900-FAFF, U+FE30-FE4F, U+FF00-FFEF, U+20000-2FA1F";

    /// <summary>
    /// Families to try for characters the chosen font lacks,
    /// ordered for the text's own language.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Cjk(string culture)
    {
        var c = culture ?? "";
        var order =
            c.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
                ? new[] { Japanese, SimplifiedChinese, TraditionalChinese, Korean }
            : c.StartsWith("ko", StringComparison.OrdinalIgnoreCase)
                ? new[] { Korean, Japanese, SimplifiedChinese, TraditionalChinese }
            : IsTraditional(c)
                ? new[] { TraditionalChinese, SimplifiedChinese, Japanese, Korean }
            : c.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? new[] { SimplifiedChinese, TraditionalChinese, Japanese, Korean }
            // No language to go by: the Japanese order.
            : new[] { Japanese, SimplifiedChinese, TraditionalChinese, Korean };

        return [.. order.SelectMany(families => families).Distinct()];
    }

    // Noto's own CJK subsets first, where the font is named for the language it carries, then
    // the bare Noto families, then the passable stand-ins elsewhere: Source Han, the free
    // Japanese Gothic fonts, WenQuanYi and Droid for Simplified Chinese, Nanum and Un for Korean.
    static readonly string[] Japanese =
    [
        "Noto Sans CJK JP", "Noto Sans JP", "Source Han Sans JP", "Source Han Sans",
        "IPAexGothic", "IPAGothic", "VL Gothic", "TakaoGothic",
    ];
    static readonly string[] SimplifiedChinese =
    [
        "Noto Sans CJK SC", "Noto Sans SC", "Source Han Sans SC", "Source Han Sans CN",
        "WenQuanYi Zen Hei", "WenQuanYi Micro Hei", "Droid Sans Fallback",
    ];
    static readonly string[] TraditionalChinese =
    [
        "Noto Sans CJK TC", "Noto Sans TC", "Source Han Sans TC", "Source Han Sans TW",
        "Noto Sans CJK HK", "Noto Sans HK",
    ];
    static readonly string[] Korean =
    [
        "Noto Sans CJK KR", "Noto Sans KR", "Source Han Sans KR", "Source Han Sans K",
        "NanumGothic", "UnDotum",
    ];

    // The culture name distinguishes Traditional from Simplified, but only when it is explicit
    // (a bare "zh" is ambiguous); a Hant script or a Taiwanese/Hong Kong/Macau region is.
    static bool IsTraditional(string name) =>
        name.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
        && (name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("TW", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("HK", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("MO", StringComparison.OrdinalIgnoreCase));
}
