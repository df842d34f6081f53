/*
 * Gathers the icon-font code points as string constants, two icon font families loaded from an
 * embedded asset, and small factories that turn a glyph into a control. A glyph constant is drawn
 * by putting it in a TextBlock whose FontFamily is one of the two families. Make picks the family
 * from its filled flag. Constants in Filled are meant to be used with filled set to true, and the
 * top-level constants with the default regular family. Label always uses the regular family.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorveTra.Foundation;

/// <summary>
/// One icon family for the whole application, Fluent System Icons, loaded
/// as an Avalonia resource from the application's Assets/Fonts folder.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Each value is one code point. SideBySide lies above the basic plane, so its string is a
    /// surrogate pair two chars long.
    /// </summary>
    public const string Play = "\uF606", Pause = "\uF5A2", Stop = "\uF72B",
                        Record = "\uF662", Desktop = "\uF35A", Window = "\uEE5E",
                        Mic = "\uE7FA", MicOff = "\uF541", Camera = "\uF255",
                        Speaker = "\uEB43", SpeakerOff = "\uF706",
                        Video = "\uF84D", VideoClip = "\uF850", Cut = "\uF33B", Delete = "\uF34D",
                        Undo = "\uF19A", Redo = "\uF16F", ZoomIn = "\uF8C5", Text = "\uED64",
                        TextFont = "\uF7E5", Add = "\uF10A", Export = "\uE0CC",
                        Share = "\uF6B0", Folder = "\uF419", FolderOpen = "\uF42F",
                        Settings = "\uF6AA", Info = "\uF4A4", Help = "\uF63E",
                        Search = "\uF690", Checkmark = "\uF295", CheckmarkCircle = "\uF299",
                        Dismiss = "\uF36A", Edit = "\uF3DE", More = "\uE825", EyeOff = "\uE5F6",
                        Blur = "\uF8FB", Drop = "\uE591", Grid = "\uF463",
                        Cursor = "\uE444", CursorClick = "\uE446", Keyboard = "\uF4B9",
                        Music = "\uE855", Bookmark = "\uF1F6", Captions = "\uF2E3",
                        Sparkle = "\uEB34", Background = "\uF2F8", Brush = "\uF593",
                        Rectangle = "\uEA0A", Circle = "\uF2BC", ArrowUpRight = "\uF1A3",
                        Lightbulb = "\uF4D7", Number = "\uE886", Note = "\uF56C", Person = "\uF5BE",
                        SideBySide = "\U000F049A", FastForward = "\uF3FF", Timer = "\uF827",
                        Warning = "\uF86A", ErrorCircle = "\uF3F2", Reset = "\uF1A0", Copy = "\uF32C",
                        Globe = "\uF45B", Book = "\uF8FE", ChevronDown = "\uF2A4", ChevronRight = "\uF2B1",
                        Wand = "\uEE38", Subtitles = "\uEBCD", FullScreen = "\uE685", VideoPerson = "\uF854",
                        Target = "\uF782", Eyedropper = "\uE5FE", Image = "\uF489",
                        Download = "\uF151", Link = "\uF4E5", Library = "\uF4D3", Open = "\uF583",
                        Wave = "\uEB30", Crop = "\uF331", Comment = "\uF300", Tag = "\uF77D", Home = "\uF481", Star = "\uF710", Feedback = "\uF5D3";

    /// <summary>
    /// Glyphs for the filled family, to be passed to Make with filled: true.
    /// </summary>
    public static class Filled
    {
        public const string Info = "\uF4AB", Warning = "\uF882", ErrorCircle = "\uF3F1",
                            CheckmarkCircle = "\uF299", Record = "\uF66C", Play = "\uF610", Pause = "\uF5AC", Stop = "\uF743", Star = "\uF719";
    }

    /// <summary>
    /// The avares URI names the asset folder, and the part after # selects the family inside it.
    /// </summary>
    public static FontFamily Regular { get; } =
        new("avares://TorveTra/Assets/Fonts#FluentSystemIcons-Regular");

    /// <summary>
    /// Loaded the same way as Regular but names the filled family.
    /// </summary>
    public static FontFamily FilledFont { get; } =
        new("avares://TorveTra/Assets/Fonts#FluentSystemIcons-Filled");

    public static TextBlock Make(string glyph, double size = 16,
                                 IBrush? brush = null, bool filled = false)
    {
        // The glyph is centred on both axes, so it lines up with neighbouring text in horizontal
        // layouts.
        var block = new TextBlock
        {
            Text = glyph,
            FontFamily = filled ? FilledFont : Regular,
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // When no brush is given, Foreground stays unset and the colour is inherited from the
        // parent.
        if (brush is not null)
        {
            block.Foreground = brush;
        }
        return block;
    }

    /// <summary>
    /// The icon always uses the regular family and the inherited colour. The text gets no font
    /// settings of its own, and 6 pixels separate the two.
    /// </summary>
    public static StackPanel Label(string glyph, string text, double size = 16) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
            Make(glyph, size),
            new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
        },
    };
}
