/*
 * Places the step flight's picture card and times its fade. Card picks the card's rect from the
 * screen, the capture and the optional controls, and PictureIn fits the capture inside it. Input,
 * or PreviewInput for the menu sample, bundles these into a MotionInput. Covered bounds the region
 * the flight can paint. After the flight's duration, Opacity and IsOver keep the card fully shown
 * for Hold seconds and then fade it out over FadeOut.
 */
using System;

namespace TorveTra.Animation;

/// <summary>
/// The card flight's picture card — sizes, anchor choice, and the opacity envelope. <see cref="Input"/>
/// gives the baking path its picture-plane geometry; <see cref="PreviewInput"/> gives the animations-menu
/// sample the same card in its Canvas coordinates.
/// </summary>
public static class StepFlightLayout
{
    public const double CardWidth = 112;
    /// <summary>
    /// Gap separates the card from the controls and from the screen edges, Margin offsets the
    /// corner placement, and Pad insets the picture within the card.
    /// </summary>
    public const double Gap = 8;
    public const double Pad = 4;
    public const double Margin = 24;

    /// <summary>Holds the settled frame; followed by <see cref="FadeOut"/>.</summary>
    public const double Hold = 0.35;
    public const double FadeOut = 0.25;
    /// <summary>
    /// Reach is how far Covered grows the flight's bounding box on every side.
    /// </summary>
    public const double Reach = 260;

    /// <summary>
    /// The card's height at <see cref="CardWidth"/> for the source's aspect ratio, kept within 56..100.
    /// </summary>
    public static double CardHeight(MotionRect source) =>
        Math.Max(56, Math.Min(100, CardWidth * source.Height / Math.Max(source.Width, 1)));

    /// <summary>
    /// Fits the source into the card less Pad on each side, keeping its aspect ratio and centering
    /// it. For example, a 1600x900 source gets a 112x63 card and a 104x55 area. The scale is
    /// min(0.065, 0.0611), giving a picture of about 97.8x55. Sizes are floored at 1e-6 to avoid
    /// dividing by zero.
    /// </summary>
    public static MotionRect PictureIn(MotionRect card, MotionRect source)
    {
        var area = card.Inflate(-Pad);
        var scale = Math.Min(area.Width / Math.Max(source.Width, 1e-6), area.Height / Math.Max(source.Height, 1e-6));
        return MotionRect.Around(area.CenterX, area.CenterY, source.Width * scale, source.Height * scale);
    }

    /// <summary>
    /// When the capture's action controls lie on the screen, the card is centered on them, above them if
    /// it fits, else below them; otherwise it sits in the screen's bottom-left corner.
    /// </summary>
    public static MotionRect Card(MotionRect screen, MotionRect source, MotionRect? controls)
    {
        var height = CardHeight(source);
        // Controls count only when they overlap the screen on both axes; controls outside it leave
        // the card in the corner.
        if (controls is { } actions && actions.Right > screen.Left && actions.Left < screen.Right &&
            actions.Bottom > screen.Top && actions.Top < screen.Bottom)
        {
            var aboveY = actions.Top - Gap - height;
            // Centers the card on the controls, clamped to stay at least Gap inside both screen
            // edges.
            var x = Math.Min(Math.Max(actions.CenterX - CardWidth / 2, screen.Left + Gap), screen.Right - CardWidth - Gap);
            var y = aboveY >= screen.Top + Gap ? aboveY : actions.Bottom + Gap;
            return new MotionRect(x, y, CardWidth, height);
        }
        return new MotionRect(screen.Left + Margin, screen.Bottom - Margin - height, CardWidth, height);
    }

    public static MotionInput Input(
        MotionRect screen, MotionRect source, MotionRect? controls, int pictureWidth, int pictureHeight)
    {
        var card = Card(screen, source, controls);
        return new MotionInput(
            screen, source, PictureIn(card, source), card,
            CardOnRight: false, pictureWidth, pictureHeight);
    }

    /// <summary>
    /// Joins the source and card rects, grows the result by Reach, then clips it to the screen. For
    /// example, a union from (100,100) to (500,400) on a 1920x1080 screen at the origin becomes
    /// (0,0)–(760,660).
    /// </summary>
    public static MotionRect Covered(MotionInput input)
    {
        var source = input.Source;
        var end = input.CardFrame;
        var reach = MotionRect.FromEdges(
                Math.Min(source.Left, end.Left), Math.Min(source.Top, end.Top),
                Math.Max(source.Right, end.Right), Math.Max(source.Bottom, end.Bottom))
            .Inflate(Reach);
        var screen = input.Screen;
        return MotionRect.FromEdges(
            Math.Max(reach.Left, screen.Left),
            Math.Max(reach.Top, screen.Top),
            Math.Min(reach.Right, screen.Right),
            Math.Min(reach.Bottom, screen.Bottom));
    }

    /// <summary>Holds the settled frame, then eases to zero.</summary>
    public static double Opacity(double seconds, double duration) =>
        1 - AnimationMath.Smoother((seconds - duration - Hold) / FadeOut);

    /// <summary>
    /// True once both Hold and FadeOut have passed after the duration; for example, a 0.5 second
    /// flight is over at 1.1 seconds.
    /// </summary>
    public static bool IsOver(double seconds, double duration) =>
        seconds >= duration + Hold + FadeOut;

    /// <summary>Canvas coordinates of the animations-menu preview, the card in the bottom-left corner.</summary>
    public static MotionInput PreviewInput(int scene)
    {
        // Unlike Card, the preview ignores any controls and uses Margin as the left offset
        // directly.
        var screen = CaptureAnimationPreview.Screen;
        var source = CaptureAnimationPreview.Source(scene);
        var height = CardHeight(source);
        var card = new MotionRect(Margin, screen.Bottom - Margin - height, CardWidth, height);
        // The picture size is the source rect's size truncated to whole numbers.
        return new MotionInput(
            screen, source, PictureIn(card, source), card,
            CardOnRight: false, (int)source.Width, (int)source.Height);
    }
}
