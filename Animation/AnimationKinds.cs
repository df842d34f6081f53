/*
 * Names the capture animation styles and the motion parts that a capture animation frame is built
 * from.
 */
namespace TorveTra.Animation;

public enum CaptureAnimation
{
    Standard,
    Shrink,
    FlashArc,
    Lift,
    Trail,
    Card,
    Genie,
    Polaroid,
    Shatter,
    Flip,
    Shutter,
    Hologram,
}

public enum MotionPart
{
    Shadow,
    CardFrame,
    WhiteCard,
    Picture,
    Hologram,
    Back,
    Flash,
    Iris,
    Ring,
    Beam,
    ScanLine,
}
