/*
 * Extension methods give each caption style its localized title and summary, and tell which styles
 * take a color. Any style without its own case, Bold included, gets Bold's strings.
 */
using TorveTra.Resources;

namespace TorveTra.Model;

public static class CaptionStyles
{
    public static string Title(this CaptionStyle style) => style switch
    {
        CaptionStyle.Classic => Strings.CaptionStyle_Classic,
        CaptionStyle.Highlight => Strings.CaptionStyle_Highlight,
        CaptionStyle.WordByWord => Strings.CaptionStyle_WordByWord,
        _ => Strings.CaptionStyle_Bold,
    };

    public static string Summary(this CaptionStyle style) => style switch
    {
        CaptionStyle.Classic => Strings.CaptionStyle_ClassicSummary,
        CaptionStyle.Highlight => Strings.CaptionStyle_HighlightSummary,
        CaptionStyle.WordByWord => Strings.CaptionStyle_WordByWordSummary,
        _ => Strings.CaptionStyle_BoldSummary,
    };

    public static bool UsesColor(this CaptionStyle style)
        => style is CaptionStyle.Highlight or CaptionStyle.Bold;
}
