/*
 * Declares the enumerations shared across the core, mostly as settings and labels. Most carry a
 * JSON converter, so System.Text.Json writes and reads them as the string set on each member
 * rather than as a number. Six of them (CardRole, ClickSound, PackageFormat, ReviewOutcome,
 * SoundGroup and SoundKind) have no converter, so by default they serialize as their integer
 * values.
 */
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// The generic converter uses the JsonStringEnumMemberName string in place of the C# name. Renaming
/// a member leaves the JSON alone, but editing a string changes both what is written and what is
/// accepted. By default an unknown string fails deserialization, while a plain integer is still
/// accepted.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AudioSource>))]
public enum AudioSource
{
    [JsonStringEnumMemberName("system")] System,
    [JsonStringEnumMemberName("microphone")] Microphone,
}

[JsonConverter(typeof(JsonStringEnumConverter<BackgroundKind>))]
public enum BackgroundKind
{
    [JsonStringEnumMemberName("gradient")] Gradient,
    [JsonStringEnumMemberName("color")] Color,
    [JsonStringEnumMemberName("wallpaper")] Wallpaper,
}

[JsonConverter(typeof(JsonStringEnumConverter<BlurKind>))]
public enum BlurKind
{
    [JsonStringEnumMemberName("blur")] Blur,
    [JsonStringEnumMemberName("pixelate")] Pixelate,
}

[JsonConverter(typeof(JsonStringEnumConverter<CalloutKind>))]
public enum CalloutKind
{
    [JsonStringEnumMemberName("box")] Box,
    [JsonStringEnumMemberName("circle")] Circle,
    [JsonStringEnumMemberName("arrow")] Arrow,
    [JsonStringEnumMemberName("spotlight")] Spotlight,
    [JsonStringEnumMemberName("number")] Number,
    [JsonStringEnumMemberName("note")] Note,
    [JsonStringEnumMemberName("highlight")] Highlight,
}

[JsonConverter(typeof(JsonStringEnumConverter<CameraBackground>))]
public enum CameraBackground
{
    [JsonStringEnumMemberName("original")] Original,
    [JsonStringEnumMemberName("blur")] Blur,
    [JsonStringEnumMemberName("studio")] Studio,
}

[JsonConverter(typeof(JsonStringEnumConverter<CameraLayout>))]
public enum CameraLayout
{
    [JsonStringEnumMemberName("cameraOnly")] CameraOnly,
    [JsonStringEnumMemberName("sideBySide")] SideBySide,
    [JsonStringEnumMemberName("screenOnly")] ScreenOnly,
}

[JsonConverter(typeof(JsonStringEnumConverter<CameraShape>))]
public enum CameraShape
{
    [JsonStringEnumMemberName("circle")] Circle,
    [JsonStringEnumMemberName("square")] Square,
    [JsonStringEnumMemberName("wide")] Wide,
}

[JsonConverter(typeof(JsonStringEnumConverter<CaptionStyle>))]
public enum CaptionStyle
{
    [JsonStringEnumMemberName("classic")] Classic,
    [JsonStringEnumMemberName("highlight")] Highlight,
    [JsonStringEnumMemberName("wordByWord")] WordByWord,
    [JsonStringEnumMemberName("bold")] Bold,
}

/// <summary>
/// With no converter this serializes as a number (Intro 0, Outro 1), so inserting or reordering
/// members changes the meaning of any stored value.
/// </summary>
public enum CardRole
{
    Intro,
    Outro,
}

[JsonConverter(typeof(JsonStringEnumConverter<ClickButton>))]
public enum ClickButton
{
    [JsonStringEnumMemberName("left")] Left,
    [JsonStringEnumMemberName("right")] Right,
    [JsonStringEnumMemberName("other")] Other,
}

/// <summary>
/// Numeric values follow declaration order (Classic 0 through Light 8). New sounds belong at the
/// end if stored numbers must keep their meaning.
/// </summary>
public enum ClickSound
{
    Classic,
    Office,
    Gaming,
    Ergonomic,
    Magic,
    Trackpad,
    Quiet,
    Studio,
    Light,
}

[JsonConverter(typeof(JsonStringEnumConverter<CutTransition>))]
public enum CutTransition
{
    [JsonStringEnumMemberName("none")] None,
    [JsonStringEnumMemberName("fade")] Fade,
    [JsonStringEnumMemberName("zoom")] Zoom,
    [JsonStringEnumMemberName("slide")] Slide,
}

[JsonConverter(typeof(JsonStringEnumConverter<ExportDestination>))]
public enum ExportDestination
{
    /// <summary>
    /// The JSON names are camelCase strings that differ from the member names, such as "youtube4K"
    /// for YouTube4K. Lookups must match that exact spelling.
    /// </summary>
    [JsonStringEnumMemberName("youtube")] YouTube,
    [JsonStringEnumMemberName("youtube4K")] YouTube4K,
    [JsonStringEnumMemberName("shorts")] Shorts,
    [JsonStringEnumMemberName("linkedIn")] LinkedIn,
    [JsonStringEnumMemberName("x")] X,
    [JsonStringEnumMemberName("custom")] Custom,
}

[JsonConverter(typeof(JsonStringEnumConverter<Horizontal>))]
public enum Horizontal
{
    /// <summary>
    /// The names "leading" and "trailing" are used rather than left and right.
    /// </summary>
    [JsonStringEnumMemberName("leading")] Leading,
    [JsonStringEnumMemberName("center")] Center,
    [JsonStringEnumMemberName("trailing")] Trailing,
}

[JsonConverter(typeof(JsonStringEnumConverter<KeyKind>))]
public enum KeyKind
{
    [JsonStringEnumMemberName("letter")] Letter,
    [JsonStringEnumMemberName("space")] Space,
    [JsonStringEnumMemberName("returnKey")] ReturnKey,
    [JsonStringEnumMemberName("delete")] Delete,
}

[JsonConverter(typeof(JsonStringEnumConverter<OutputPreset>))]
public enum OutputPreset
{
    [JsonStringEnumMemberName("landscape1080")] Landscape1080,
    [JsonStringEnumMemberName("landscape4K")] Landscape4K,
    [JsonStringEnumMemberName("vertical1080")] Vertical1080,
    [JsonStringEnumMemberName("square1080")] Square1080,
}

/// <summary>
/// Holds only numeric values, so the member order fixes each format's number (Deb 0, Arch 3).
/// </summary>
public enum PackageFormat
{
    Deb,
    RpmFedora,
    RpmOpenSuse,
    Arch,
}

/// <summary>
/// Unlike the JSON-facing enums, these outcomes have no string names; only their integer value is
/// available if serialized.
/// </summary>
public enum ReviewOutcome
{
    Sent,
    AlreadySent,
    Invalid,
    TryLater,
}

public enum SoundGroup
{
    Click,
    Typing,
}

/// <summary>
/// SoundKind and KeyKind share some member names, but they are separate types with their own
/// numbering. KeyKind.Letter is 0 while SoundKind.Key is 1.
/// </summary>
public enum SoundKind
{
    Click,
    Key,
    Space,
    ReturnKey,
    Delete,
}

[JsonConverter(typeof(JsonStringEnumConverter<SourceKind>))]
public enum SourceKind
{
    [JsonStringEnumMemberName("display")] Display,
    [JsonStringEnumMemberName("window")] Window,
}

[JsonConverter(typeof(JsonStringEnumConverter<TextAnimation>))]
public enum TextAnimation
{
    [JsonStringEnumMemberName("fade")] Fade,
    [JsonStringEnumMemberName("slide")] Slide,
    /// <summary>
    /// "slide" and "slideIn" are distinct values, so the exact JSON string decides which one is
    /// read back.
    /// </summary>
    [JsonStringEnumMemberName("slideIn")] SlideIn,
    [JsonStringEnumMemberName("pop")] Pop,
    [JsonStringEnumMemberName("bounce")] Bounce,
    [JsonStringEnumMemberName("blur")] Blur,
    [JsonStringEnumMemberName("typewriter")] Typewriter,
    [JsonStringEnumMemberName("words")] Words,
    [JsonStringEnumMemberName("underline")] Underline,
    [JsonStringEnumMemberName("marker")] Marker,
}

[JsonConverter(typeof(JsonStringEnumConverter<TextStyle>))]
public enum TextStyle
{
    [JsonStringEnumMemberName("title")] Title,
    [JsonStringEnumMemberName("subtitle")] Subtitle,
    [JsonStringEnumMemberName("lowerThird")] LowerThird,
    [JsonStringEnumMemberName("label")] Label,
}
