/*
 * Bridges Core and the app's resources in two ways. Apply writes translated words into Core's
 * static text fields and installs two naming delegates, so Core code that builds defaults or names
 * formats and looks produces text in the app's language. Core code that reads those fields before
 * Apply runs sees whatever they held before. The extension methods map each Core enum value to a
 * resource string, a fixed label or an icon glyph for display. Three helpers format durations and
 * file sizes, and the class keeps no state of its own beyond what Apply assigns into Core.
 */
using System.Globalization;
using TorveTra.Core;
using TorveTra.Resources;

namespace TorveTra.Foundation;

/// <summary>Connects Core's seeded word defaults to the app's resource strings, and makes each enum presentable under the app's active culture.</summary>
public static class Localization
{
    /// <summary>Points Core's presets at the app's translations, so words chosen for a brand new look follow the app's language.</summary>
    public static void Apply()
    {
        // Each of these assignments copies the string as it reads at this moment, so these fields
        // keep the language that was active when Apply ran.
        CoreText.YourTitle = Strings.Text_YourTitle;
        CoreText.RoleOrCompany = Strings.Text_RoleOrCompany;
        CoreText.ClickHere = Strings.Callout_ClickHere;
        CoreText.Introduction = Strings.Chapter_Introduction;
        CoreText.Untitled = Strings.Project_Untitled;
        CoreText.ThanksForWatching = Strings.Card_ThanksForWatching;
        CoreText.Vertical = Strings.Export_Vertical;
        CoreText.YouTubeFewChapters = Strings.Chapter_YouTubeFew;
        CoreText.YouTubeShortChapters = Strings.Chapter_YouTubeShort;
        CoreText.RecordingName = Strings.Project_RecordingName;
        // Unlike the fields above, this delegate reads Strings on every call, so it follows the
        // language at the time Core asks. Landscape and Vertical get their own text. Every other
        // value, including an undefined cast, gets the square text.
        VideoFormats.Titles = format => format switch
        {
            VideoFormat.Landscape => Strings.Export_Landscape169,
            VideoFormat.Vertical => Strings.Export_Vertical916,
            _ => Strings.Export_Square11,
        };
        // The string switch compares exactly and case-sensitively, so only these six built-in look
        // names are translated. Any other name, for example one a user typed such as "Mine", or
        // "studio" in lower case, is returned unchanged.
        Look.LocalizedName = name => name switch
        {
            "Studio" => Strings.Look_Studio,
            "Clean" => Strings.Look_Clean,
            "Vivid" => Strings.Look_Vivid,
            "Night" => Strings.Look_Night,
            "Ocean" => Strings.Look_Ocean,
            "Tutorial" => Strings.Look_Tutorial,
            _ => name,
        };
    }

    /// <summary>
    /// As in most of the switches below, the last arm is a catch-all. Spotlight and any value not
    /// listed above, such as an integer cast to the enum, show the Spotlight text.
    /// </summary>
    public static string Title(this ZoomEffect effect) => effect switch
    {
        ZoomEffect.None => Strings.Effect_None,
        ZoomEffect.Tilt => Strings.Effect_Tilt,
        ZoomEffect.Spring => Strings.Effect_Spring,
        ZoomEffect.Swing => Strings.Effect_Swing,
        ZoomEffect.Drift => Strings.Effect_Drift,
        _ => Strings.Effect_Spotlight,
    };

    public static string Summary(this ZoomEffect effect) => effect switch
    {
        ZoomEffect.None => Strings.Effect_NoneSummary,
        ZoomEffect.Tilt => Strings.Effect_TiltSummary,
        ZoomEffect.Spring => Strings.Effect_SpringSummary,
        ZoomEffect.Swing => Strings.Effect_SwingSummary,
        ZoomEffect.Drift => Strings.Effect_DriftSummary,
        _ => Strings.Effect_SpotlightSummary,
    };

    /// <summary>
    /// Label is not matched by name; it comes from the catch-all arm along with any unlisted value.
    /// </summary>
    public static string Title(this TextStyle style) => style switch
    {
        TextStyle.Title => Strings.TextStyle_Title,
        TextStyle.Subtitle => Strings.TextStyle_Subtitle,
        TextStyle.LowerThird => Strings.TextStyle_LowerThird,
        _ => Strings.TextStyle_Label,
    };

    /// <summary>
    /// Slide and Blur map to the differently named SlideUp and BlurIn strings. Highlight and any
    /// unlisted value fall through to the last arm.
    /// </summary>
    public static string Title(this TextAnimation animation) => animation switch
    {
        TextAnimation.Fade => Strings.Animation_Fade,
        TextAnimation.Slide => Strings.Animation_SlideUp,
        TextAnimation.SlideIn => Strings.Animation_SlideIn,
        TextAnimation.Pop => Strings.Animation_Pop,
        TextAnimation.Bounce => Strings.Animation_Bounce,
        TextAnimation.Blur => Strings.Animation_BlurIn,
        TextAnimation.Typewriter => Strings.Animation_Typewriter,
        TextAnimation.Words => Strings.Animation_Words,
        TextAnimation.Underline => Strings.Animation_Underline,
        _ => Strings.Animation_Highlight,
    };

    /// <summary>
    /// Only Blur is tested, so every other value reads as pixelate.
    /// </summary>
    public static string Title(this BlurKind kind) =>
        kind == BlurKind.Blur ? Strings.Hide_Blur : Strings.Hide_Pixelate;

    public static string Title(this CameraShape shape) => shape switch
    {
        CameraShape.Circle => Strings.Camera_Circle,
        CameraShape.Square => Strings.Camera_Square,
        _ => Strings.Camera_Wide,
    };

    public static string Title(this CaptionStyle style) => style switch
    {
        CaptionStyle.Classic => Strings.CaptionStyle_Classic,
        CaptionStyle.Highlight => Strings.CaptionStyle_Highlight,
        CaptionStyle.WordByWord => Strings.CaptionStyle_Words,
        _ => Strings.CaptionStyle_Bold,
    };

    public static string Summary(this CaptionStyle style) => style switch
    {
        CaptionStyle.Classic => Strings.CaptionStyle_ClassicSummary,
        CaptionStyle.Highlight => Strings.CaptionStyle_HighlightSummary,
        CaptionStyle.WordByWord => Strings.CaptionStyle_WordsSummary,
        _ => Strings.CaptionStyle_BoldSummary,
    };

    /// <summary>
    /// Slide and any unlisted value share the last arm.
    /// </summary>
    public static string Title(this CutTransition transition) => transition switch
    {
        CutTransition.None => Strings.Transition_None,
        CutTransition.Fade => Strings.Transition_Fade,
        CutTransition.Zoom => Strings.Transition_Zoom,
        _ => Strings.Transition_Slide,
    };

    /// <summary>
    /// Highlight borrows the animation string of the same name rather than a callout string. Note
    /// and any unlisted value get the note text.
    /// </summary>
    public static string Title(this CalloutKind kind) => kind switch
    {
        CalloutKind.Box => Strings.Callout_Box,
        CalloutKind.Circle => Strings.Callout_Circle,
        CalloutKind.Arrow => Strings.Callout_Arrow,
        CalloutKind.Spotlight => Strings.Callout_Spotlight,
        CalloutKind.Number => Strings.Callout_Number,
        CalloutKind.Highlight => Strings.Animation_Highlight,
        _ => Strings.Callout_Note,
    };

    /// <summary>An icon glyph for each callout kind, so a callout reads alike wherever it appears.</summary>
    public static string Glyph(this CalloutKind kind) => kind switch
    {
        CalloutKind.Box => "\uEA0A",
        CalloutKind.Circle => "\uF2BC",
        CalloutKind.Arrow => "\uF1A3",
        CalloutKind.Spotlight => "\uF4D7",
        CalloutKind.Number => "\uE886",
        _ => "\uF300",
    };

    /// <summary>
    /// ScreenOnly and any unlisted value share the default text.
    /// </summary>
    public static string Title(this CameraLayout layout) => layout switch
    {
        CameraLayout.CameraOnly => Strings.CameraLayout_CameraOnly,
        CameraLayout.SideBySide => Strings.CameraLayout_SideBySide,
        _ => Strings.CameraLayout_ScreenOnly,
    };

    public static string Glyph(this CameraLayout layout) => layout switch
    {
        CameraLayout.CameraOnly => "\uF5BE",
        CameraLayout.SideBySide => "\uDB81\uDC9A",
        _ => "\uE5F6",
    };

    /// <summary>
    /// The names returned as literals are not resource strings, so they read the same in every
    /// language. Only Shorts and Custom are translated.
    /// </summary>
    public static string Title(this ExportDestination destination) => destination switch
    {
        ExportDestination.YouTube => "YouTube",
        ExportDestination.YouTube4K => "YouTube 4K",
        ExportDestination.Shorts => Strings.Destination_Shorts,
        ExportDestination.LinkedIn => "LinkedIn",
        ExportDestination.X => "X",
        _ => Strings.Destination_Custom,
    };

    /// <summary>
    /// Returns null for destinations with no length limit to mention, so callers must treat null as
    /// no note rather than as empty text.
    /// </summary>
    public static string? LengthNote(this ExportDestination destination) => destination switch
    {
        ExportDestination.Shorts => Strings.Destination_ShortsLength,
        ExportDestination.LinkedIn => Strings.Destination_LinkedInLength,
        ExportDestination.X => Strings.Destination_XLength,
        _ => null,
    };

    /// <summary>
    /// Only two destinations carry a size note. Every other destination gets null, which callers
    /// must handle as with LengthNote.
    /// </summary>
    public static string? SizeNote(this ExportDestination destination) => destination switch
    {
        ExportDestination.LinkedIn => Strings.Destination_LinkedInSize,
        ExportDestination.X => Strings.Destination_XSize,
        _ => null,
    };

    /// <summary>
    /// The two landscape presets use fixed resolution labels. The square and vertical presets reuse
    /// the export aspect strings, and any unlisted preset reads as vertical.
    /// </summary>
    public static string Title(this OutputPreset preset) => preset switch
    {
        OutputPreset.Landscape1080 => "1080p",
        OutputPreset.Landscape4K => "4K",
        OutputPreset.Square1080 => Strings.Export_Square11,
        _ => Strings.Export_Vertical916,
    };

    /// <summary>The version's name as Core gives it, such as "Landscape 16:9".</summary>
    public static string Title(this VideoFormat format) => VideoFormats.Titles(format);

    /// <summary>
    /// Any value without its own arm, including a plain entrance, shows the effect "None" text.
    /// </summary>
    public static string Title(this Entrance entrance) => entrance switch
    {
        Entrance.Lift => Strings.Animation_Lift,
        Entrance.Card => Strings.Animation_Card,
        Entrance.Flip => Strings.Animation_Flip,
        Entrance.Polaroid => Strings.Animation_Polaroid,
        Entrance.Hologram => Strings.Animation_Hologram,
        _ => Strings.Effect_None,
    };

    /// <summary>
    /// Only H264 is tested, so any other codec value is labelled HEVC.
    /// </summary>
    public static string Title(this VideoCodec codec) => codec == VideoCodec.H264 ? "H.264" : "HEVC";

    /// <summary>
    /// Light and any unlisted sound come from the catch-all, which Summary below mirrors so title
    /// and summary stay paired.
    /// </summary>
    public static string Title(this ClickSound sound) => sound switch
    {
        ClickSound.Classic => Strings.Click_Classic,
        ClickSound.Office => Strings.Click_Office,
        ClickSound.Gaming => Strings.Click_Gaming,
        ClickSound.Ergonomic => Strings.Click_Ergonomic,
        ClickSound.Magic => Strings.Click_Magic,
        ClickSound.Trackpad => Strings.Click_Trackpad,
        ClickSound.Quiet => Strings.Click_Quiet,
        ClickSound.Studio => Strings.Click_Studio,
        _ => Strings.Click_Light,
    };

    public static string Summary(this ClickSound sound) => sound switch
    {
        ClickSound.Classic => Strings.Click_ClassicSummary,
        ClickSound.Office => Strings.Click_OfficeSummary,
        ClickSound.Gaming => Strings.Click_GamingSummary,
        ClickSound.Ergonomic => Strings.Click_ErgonomicSummary,
        ClickSound.Magic => Strings.Click_MagicSummary,
        ClickSound.Trackpad => Strings.Click_TrackpadSummary,
        ClickSound.Quiet => Strings.Click_QuietSummary,
        ClickSound.Studio => Strings.Click_StudioSummary,
        _ => Strings.Click_LightSummary,
    };

    /// <summary>
    /// Typewriter and any unlisted sound come from the catch-all, matching the Summary method that
    /// follows.
    /// </summary>
    public static string Title(this TypingSound sound) => sound switch
    {
        TypingSound.Macbook => Strings.Typing_Macbook,
        TypingSound.Office => Strings.Typing_Office,
        TypingSound.LowProfile => Strings.Typing_LowProfile,
        TypingSound.Mechanical => Strings.Typing_Mechanical,
        TypingSound.Tactile => Strings.Typing_Tactile,
        TypingSound.Clicky => Strings.Typing_Clicky,
        TypingSound.Silent => Strings.Typing_Silent,
        TypingSound.Vintage => Strings.Typing_Vintage,
        _ => Strings.Typing_Typewriter,
    };

    public static string Summary(this TypingSound sound) => sound switch
    {
        TypingSound.Macbook => Strings.Typing_MacbookSummary,
        TypingSound.Office => Strings.Typing_OfficeSummary,
        TypingSound.LowProfile => Strings.Typing_LowProfileSummary,
        TypingSound.Mechanical => Strings.Typing_MechanicalSummary,
        TypingSound.Tactile => Strings.Typing_TactileSummary,
        TypingSound.Clicky => Strings.Typing_ClickySummary,
        TypingSound.Silent => Strings.Typing_SilentSummary,
        TypingSound.Vintage => Strings.Typing_VintageSummary,
        _ => Strings.Typing_TypewriterSummary,
    };

    /// <summary>A length shown to the tenth of a second.</summary>
    public static string TimeText(this double seconds)
    {
        // Negative input is clamped to zero, and Floor truncates rather than rounds, so 9.99
        // becomes 99 tenths and shows 0:09.9. The cast to int means the result works entirely in
        // whole tenths from here on.
        var tenths = (int)Math.Floor(Math.Max(seconds, 0) * 10);
        // Worked example: 75.37 s gives 753 tenths. 753/600 = 1 minute, 753/10 % 60 = 15 seconds
        // and 753 % 10 = 3 tenths, which gives "1:15.3". Minutes are not capped, so 3700 s shows
        // 61:40.0. Invariant culture keeps the dot in every language.
        return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}.{2}", tenths / 600, tenths / 10 % 60, tenths % 10);
    }

    /// <summary>A length as minutes and seconds, with hours in front once it reaches an hour.</summary>
    public static string Clock(double seconds)
    {
        // Fractions are dropped and negatives clamp to zero. Unlike TimeText this is a plain
        // static method, not an extension.
        var total = (int)Math.Floor(Math.Max(seconds, 0));
        // Worked example: 3599.9 s becomes 3599 and shows "59:59", while 3725 s shows "1:02:05"
        // with minutes padded to two digits once hours appear.
        return total < 3600
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", total / 60, total % 60)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", total / 3600, total / 60 % 60, total % 60);
    }

    /// <summary>A file size in the largest fitting unit, under the active culture.</summary>
    public static string Bytes(long bytes)
    {
        // Units step by 1000, not 1024, and TB is the largest; larger sizes stay in TB, so 5,000
        // TB shows as "5000 TB".
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var unit = 0;
        // Negative or sub-1000 inputs skip the loop and stay in bytes.
        while (size >= 1000 && unit < units.Length - 1)
        {
            size /= 1000;
            unit++;
        }
        // Bytes are shown whole. Larger units get at most one decimal, with a trailing zero
        // dropped, and the separator comes from the current culture. For example, 1,500,000 gives
        // "1.5 MB" (or "1,5 MB" under a comma culture), and 2,000,000 gives "2 MB".
        return string.Format(CultureInfo.CurrentCulture, unit == 0 ? "{0:0} {1}" : "{0:0.#} {1}", size, units[unit]);
    }
}
