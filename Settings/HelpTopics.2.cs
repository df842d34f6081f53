/*
 * Defines the help guide's topics as a fixed list of eighteen entries. Each entry pairs a
 * localized title and body from the Strings resources with a one-character icon glyph and a string
 * of search keywords. The list is rebuilt on every read, so no state is shared between callers.
 */
using System.Collections.Generic;
using TorveTra.Resources;

namespace TorveTra.Settings;

/// <summary>The guide's contents, one topic per entry.</summary>
public static class HelpTopics
{
    /// <summary>
    /// Being a record, two topics compare equal when all four strings match. Glyph holds a single
    /// code point from the Unicode Private Use Area, so it only shows as an icon in a font that
    /// maps it. Keywords is one lowercase string with words separated by spaces, so phrases such as
    /// "side by side" are stored as separate words.
    /// </summary>
    public sealed record Topic(string Title, string Glyph, string Body, string Keywords);

    /// <summary>
    /// The =&gt; body runs on every access, building a new list and new records and reading the
    /// Strings values again each time. Some keywords appear in more than one topic, such as
    /// "microphone", "mouse" and "spotlight", so a single word can match several entries.
    /// </summary>
    public static IReadOnlyList<Topic> All =>
    [
        new(Strings.Help_StartTitle, "\uEB34", Strings.Help_Start,
            "start begin first welcome sample overview"),
        new(Strings.Help_RecordingTitle, "\uF662", Strings.Help_Recording,
            "record display window screen microphone audio computer camera countdown stop pause fps "
            + "portal pipewire input group clicks"),
        new(Strings.Help_ZoomTitle, "\uF8C5", Strings.Help_Zoom,
            "zoom depth speed effect tilt 3d spring swing drift spotlight motion blur click pan"),
        new(Strings.Help_CursorTitle, "\uE444", Strings.Help_Cursor,
            "cursor pointer mouse size smoothing ripple shape hide lean halo"),
        new(Strings.Help_CameraTitle, "\uF854", Strings.Help_Camera,
            "camera webcam bubble side by side moment"),
        new(Strings.Help_SoundsTitle, "\uEB43", Strings.Help_Sounds,
            "sound click typing keyboard volume mouse"),
        new(Strings.Help_VoiceTitle, "\uEB30", Strings.Help_Voice,
            "voice microphone loudness noise enhance music duck"),
        new(Strings.Help_BackgroundTitle, "\uF2F8", Strings.Help_Background,
            "background gradient colour color padding corners shadow wallpaper"),
        new(Strings.Help_LooksTitle, "\uEE38", Strings.Help_Looks,
            "look preset intro outro card brand logo font button"),
        new(Strings.Help_TextTitle, "\uED64", Strings.Help_Text,
            "text title subtitle lower third label animation"),
        new(Strings.Help_CalloutsTitle, "\uEA0A", Strings.Help_Callouts,
            "callout box circle arrow spotlight number note"),
        new(Strings.Help_CaptionsTitle, "\uF2E3", Strings.Help_Captions,
            "captions subtitles speech whisper srt language shortcuts"),
        new(Strings.Help_TrimTitle, "\uF33B", Strings.Help_Trim,
            "trim cut split delete restore undo speed waiting pauses transition"),
        new(Strings.Help_HideTitle, "\uE5F6", Strings.Help_Hide,
            "hide blur pixelate private email password"),
        new(Strings.Help_ExportTitle, "\uE0CC", Strings.Help_Export,
            "export youtube shorts reels tiktok linkedin x mp4 4k gif chapters"),
        new(Strings.Help_ProjectsTitle, "\uF419", Strings.Help_Projects,
            "project folder save storage videos"),
        new(Strings.Help_ShortcutsTitle, "\uF4B9", Strings.Help_Shortcuts,
            "keyboard shortcuts keys"),
        new(Strings.Help_PrivacyTitle, "\uE5F6", Strings.Help_Privacy,
            "privacy data upload account free open source gpl"),
    ];
}
