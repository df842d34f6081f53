/*
 * Picks a Latin family for interface text when the default family is missing, blank or CJK. Choose
 * is pure: it takes the default name and an installed-check. ForThisSystem supplies both from
 * SkiaSharp, and the first installed candidate wins. IsCjk detects CJK families by name pattern
 * and by membership in the fallback lists for four language tags.
 */
using System;
using System.Linq;

using TorveTra.Core;

namespace TorveTra.Foundation;

/// <summary>
/// Which typeface to use for Latin interface text when the system's default
/// family is a CJK font or is not known. Pure on purpose: what is installed
/// comes in as an argument.
/// </summary>
public static class LatinDefaultFont
{
    /// <summary>
    /// Latin families tried in order; the first installed one is chosen.
    /// </summary>
    public static readonly string[] Candidates = ["Noto Sans", "DejaVu Sans", "Liberation Sans", "Cantarell", "Ubuntu Sans"];

    /// <summary>
    /// Whether <paramref name="family"/> is a CJK family: one naming CJK, a
    /// Source Han face, or one of the known CJK fallbacks.
    /// </summary>
    public static bool IsCjk(string? family)
        => family is { Length: > 0 } && (
             family.Contains("CJK", StringComparison.OrdinalIgnoreCase)
             || family.StartsWith("Source Han", StringComparison.OrdinalIgnoreCase)
             || new[] { "ja", "ko", "zh-Hans", "zh-Hant" }.SelectMany(FontFallbacks.Cjk)
                             .Contains(family, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// A system default that is set and not CJK needs no replacement, so the
    /// answer is null; otherwise the first installed candidate, if any.
    /// </summary>
    public static string? Choose(string? systemDefault, Func<string, bool> installed)
        => string.IsNullOrWhiteSpace(systemDefault) || IsCjk(systemDefault)
           ? Candidates.FirstOrDefault(installed)
           : null;

    // Where the native font stack cannot be loaded there is no answer.
    public static string? ForThisSystem()
    {
        try
        {
            // For example, a default of "Noto Sans CJK JP" is CJK, so the candidates are probed
            // and "Noto Sans" is returned if it is installed. A default of "Arial" returns null
            // without any probing.
            return Choose(
                SkiaSharp.SKTypeface.Default?.FamilyName,
                name =>
                {
                    // MatchFamily can hand back a substitute face, so a candidate counts as
                    // installed only when the family it returns has the same name, ignoring case.
                    var match = SkiaSharp.SKFontManager.Default.MatchFamily(name);
                    return match is not null && string.Equals(match.FamilyName, name, StringComparison.OrdinalIgnoreCase);
                });
        }
        catch (Exception e) when (e is DllNotFoundException or TypeInitializationException or InvalidOperationException)
        {
            // When native font loading fails, null is returned, so the caller keeps the default
            // font.
            return null;
        }
    }
}
