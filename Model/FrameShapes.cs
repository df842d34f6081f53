/*
 * Sorts a clip's pixel size into one of three frame shapes and gives each shape its picker title,
 * ratio text and a title usable in a file name. The safe-area layout also relies on Of to decide
 * which margins apply.
 */
namespace TorveTra.Model;

/// <summary>Kinds of ready-made frame. Derived from the clip's size, not chosen.</summary>
public static class FrameShapes
{
    /// <summary>The name shown in the picker.</summary>
    public static string Title(this FrameShape shape) => shape switch
    {
        FrameShape.Landscape => Resources.Strings.Version_Landscape,
        FrameShape.Vertical => Resources.Strings.Version_Vertical,
        _ => Resources.Strings.Version_Square
    };

    /// <summary>The proportion; a vertical one is written the way phones do, 9:16.</summary>
    public static string Ratio(this FrameShape shape) => shape switch
    {
        FrameShape.Landscape => "16:9",
        FrameShape.Vertical => "9:16",
        _ => "1:1"
    };

    /// <summary>The same title on a path, with the colon where a colon can't go.</summary>
    public static string FileTitle(this FrameShape shape) => Title(shape).Replace(':', 'x');

    /// <summary>Everything is a reframe except the frame the clip is already in.</summary>
    public static bool IsReframed(this FrameShape shape) => shape != FrameShape.Landscape;

    /// <summary>
    /// The frame a clip of this size gets. A portrait clip is one that is clearly taller than wide;
    /// a square one, roughly as tall as it is wide; anything else is the common case.
    /// </summary>
    public static FrameShape Of(SizeD size)
    {
        // A clip counts as vertical when it is more than 1.2 times taller than wide. 1080×1920 is
        // Vertical because 1920 > 1296, while 1000×1150 falls through to the next test.
        if (size.Height > size.Width * 1.2) return FrameShape.Vertical;

        // A clip counts as square when its sides differ by at most 5% of the width. 1000×1040
        // differs by 40 ≤ 50, so it is Square; 1920×1080 differs by 840 > 96 and 1000×1150 by 150
        // > 50, so both are Landscape.
        return Math.Abs(size.Width - size.Height) <= size.Width * 0.05
            ? FrameShape.Square
            : FrameShape.Landscape;
    }
}
