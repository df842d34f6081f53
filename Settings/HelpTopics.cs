/*
 * Builds the Help page's topic list, each entry pairing a localized title and body from the
 * resource strings with an icon glyph and a space-separated run of search words. Some bodies join
 * several resource texts with blank lines between them. Some keyword runs add localized words to
 * the fixed English ones, so a search can match in either language. Sentences joins two texts,
 * leaving out the space after full-width sentence ends.
 */
using TorveTra.Resources;

namespace TorveTra.Settings;

/// <summary>The Help page's sections.</summary>
public static class HelpTopics
{
    /// <summary>
    /// Glyph is a one-character icon held as a string, and Keywords is a single space-separated
    /// string, not a list.
    /// </summary>
    public sealed record Topic(string Title, string Glyph, string Body, string Keywords);

    /// <summary>
    /// Expression-bodied, so every read builds a fresh array and reads each Strings value at that
    /// moment. The texts follow whatever the resources return on that read, and the topics appear
    /// in the order written here.
    /// </summary>
    public static IReadOnlyList<Topic> All => new Topic[]
    {
        new(Strings.Help_StartTitle, "\uEB34", Strings.Help_Start, "start begin first welcome sample overview"),
        new(Strings.Help_RecordingTitle, "\uF662", Strings.Help_Recording, "record display window screen microphone audio computer camera countdown stop pause fps portal pipewire input group clicks"),
        new(Strings.Help_ZoomTitle, "\uF8C5", Strings.Help_Zoom, "zoom depth speed effect tilt 3d spring swing drift spotlight motion blur click pan"),
        new(Strings.Help_CursorTitle, "\uE444", Strings.Help_Cursor, "cursor pointer mouse size smoothing ripple shape hide lean halo"),
        new(Strings.Help_CameraTitle, "\uF854", Strings.Help_Camera, "camera webcam bubble side by side moment"),
        new(Strings.Help_SoundsTitle, "\uEB43", Strings.Help_Sounds, "sound click typing keyboard volume mouse"),
        new(Strings.Help_VoiceTitle, "\uEB30", Strings.Help_Voice, "voice microphone loudness noise enhance music duck"),
        new(Strings.Help_BackgroundTitle, "\uF2F8", Strings.Help_Background, "background gradient colour color padding corners shadow wallpaper"),
        new(Strings.Help_LooksTitle, "\uEE38", Strings.Help_Looks, "look preset intro outro card brand logo font button"),
        new(Strings.Help_TextTitle, "\uED64", Strings.Help_Text, "text title subtitle lower third label animation"),
        new(Strings.Help_CalloutsTitle, "\uEA0A", Strings.Help_Callouts, "callout box circle arrow spotlight number note"),
        new(Strings.Help_CaptionsTitle, "\uF2E3", Strings.Help_Captions, "captions subtitles speech whisper srt language shortcuts"),
        new(Strings.Help_TrimTitle, "\uF33B", Strings.Help_Trim + "\n\n" + Sentences(Strings.Help_Pauses, Strings.Help_PausesCaptions),
            "trim cut split delete restore undo speed waiting pauses transition " + Strings.Help_PausesWords),
        new(Strings.Help_HideTitle, "\uE5F6", Strings.Help_Hide + "\n\n" + Strings.Help_HideFollow, "hide blur pixelate private email password " + Strings.Help_HideWords),
        new(Strings.Help_ExportTitle, "\uE0CC", Strings.Help_Export, "export youtube shorts reels tiktok linkedin x mp4 4k gif chapters"),
        new(Strings.Help_VersionsTitle, "\uF331", Strings.Help_Versions, Strings.Help_VersionsWords),
        new(Strings.Help_ProjectsTitle, "\uF419", Strings.Help_Projects, "project folder save storage videos"),
        new(Strings.Help_ShortcutsTitle, "\uF4B9", Strings.Help_Shortcuts, "keyboard shortcuts keys"),
        new(Strings.Help_PrivacyTitle, "\uE5F6",
            string.Join("\n\n", Strings.Help_Privacy, Strings.Help_PrivacyUpdates, Strings.Help_PrivacySpeechModel, Strings.Help_PrivacyFaces),
            "privacy data upload account free open source gpl update updates speech model face faces window windows.json yunet onnx"),
    };

    /// <summary>
    /// Adds a space between the texts unless the first ends with the ideographic full stop '。' or
    /// the full-width '．', which take no following space. For example, "Cut it." and "Save." give
    /// "Cut it. Save.", while "切る。" and "保存。" give "切る。保存。".
    /// </summary>
    internal static string Sentences(string first, string second) =>
        first + (first.EndsWith('。') || first.EndsWith('．') ? "" : " ") + second;
}
