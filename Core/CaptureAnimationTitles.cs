/*
 * Maps each CaptureAnimation value to its localized menu title from the Strings resources. Any
 * value without its own arm, including a number cast to the enum that names no member, gets the
 * standard title.
 */
using TorveTra.Resources;

namespace TorveTra.Core;

/// <summary>Menu titles for presets.</summary>
public static class CaptureAnimationTitles
{
    /// <summary>
    /// A newly added animation style shows the standard title until it gets an arm here.
    /// </summary>
    public static string Title(CaptureAnimation animation) => animation switch
    {
        CaptureAnimation.Shrink => Strings.Animation_Shrink,
        CaptureAnimation.FlashArc => Strings.Animation_FlashArc,
        CaptureAnimation.Lift => Strings.Animation_Lift,
        CaptureAnimation.Trail => Strings.Animation_Trail,
        CaptureAnimation.Card => Strings.Animation_Card,
        CaptureAnimation.Genie => Strings.Animation_Genie,
        CaptureAnimation.Polaroid => Strings.Animation_Polaroid,
        CaptureAnimation.Shatter => Strings.Animation_Shatter,
        CaptureAnimation.Flip => Strings.Animation_Flip,
        CaptureAnimation.Shutter => Strings.Animation_Shutter,
        CaptureAnimation.Hologram => Strings.Animation_Hologram,
        _ => Strings.Animation_Standard,
    };
}
