using System.Globalization;

namespace TorveTra.Model;

/// <summary>How each text animation unfolds over an object's visible span.</summary>
public static class TextAnimator
{
    /// <summary>How long a fade-family entrance takes, in project seconds.</summary>
    public const double InDuration = 0.45;

    /// <summary>How long the text takes to leave again.</summary>
    public const double OutDuration = 0.35;

    /// <summary>
    /// How present the text is at <paramref name="time"/> once its animation has run:
    /// none before it begins, none again once it has finished leaving.
    /// </summary>
    /// <param name="overlay">The text object being animated.</param>
    /// <param name="time">The project time being evaluated.</param>
    public static TextAppearance? Appearance(TextOverlay overlay, double time)
    {
        if (!overlay.IsVisible(time) || !(overlay.End > overlay.Start))
        {
            return null;
        }

        // An object shorter than its whole animation runs it faster, with the entrance
        // still ahead of the exit.
        var visible = overlay.End - overlay.Start;
        var speed = Math.Min(1, visible * 0.7 / 0.8);
        var arrival = Math.Min((time - overlay.Start) / (InDuration * speed), 1);
        var departure = Math.Min((overlay.End - time) / (OutDuration * speed), 1);
        var entrance = Easing.Smoother(arrival);
        var exit = Easing.Smoother(departure);

        // The exit carries every animation alike: a fade eases out, a slide picks up
        // half its entrance distance so the two read as the same motion, a pop shrinks.
        var look = new TextAppearance { Opacity = exit };
        switch (overlay.Animation)
        {
            case TextAnimation.Fade:
                look.Opacity = entrance * exit;
                break;
            case TextAnimation.Slide:
                look.Opacity = entrance * exit;
                look.Offset = -((1 - entrance) * 0.04 + (1 - exit) * 0.02);
                break;
            case TextAnimation.Pop:
                look.Opacity = Math.Min(1, arrival * 2.5) * exit;
                look.Scale = (0.55 + InDuration * BackOut(arrival)) * (0.92 + 0.08 * exit);
                break;
            case TextAnimation.Typewriter:
                var typingTime = TypingTime(overlay) * speed;
                look.Reveal = Math.Min((time - overlay.Start) / typingTime, 1);
                break;
            case TextAnimation.Blur:
                look.Opacity = entrance * exit;
                look.Blur = (1 - entrance) * 0.025 + (1 - exit) * 0.015;
                look.Scale = 1 + (1 - entrance) * 0.06;
                break;
            default:
                // Build runs on the portion of the clip it actually has.
                Build(look, overlay, time - overlay.Start);
                break;
        }

        return look;
    }

    /// <summary>
    /// When, after an object's visible span begins, the text has arrived and stands complete.
    /// </summary>
    /// <param name="overlay">The text object being timed.</param>
    /// <remarks>
    /// An object held for less than its animation needs is set faster, so the
    /// moment it stands still moves up with it.
    /// </remarks>
    public static double Arrival(TextOverlay overlay)
    {
        var visible = Math.Max(overlay.End - overlay.Start, 0);
        double playable;
        switch (overlay.Animation)
        {
            case TextAnimation.Fade:
            case TextAnimation.Slide:
            case TextAnimation.Pop:
            case TextAnimation.Blur:
                playable = InDuration * Math.Min(1, visible * 0.7 / 0.8);
                break;
            case TextAnimation.Typewriter:
                playable = TypingTime(overlay) * Math.Min(1, visible * 0.7 / 0.8);
                break;
            default:
                playable = BuildTime(overlay) * BuildFit(overlay);
                break;
        }

        return playable;
    }

    /// <summary>How long a typewriter takes to finish spelling its text, in project seconds.</summary>
    private static double TypingTime(TextOverlay overlay)
    {
        // About 0.045 seconds a character, never hurried and never long enough to drag.
        var n = new StringInfo(overlay.Text).LengthInTextElements;
        return Math.Min(1.6, Math.Max(0.4, 0.045 * n));
    }

    /// <summary>
    /// Applies a build animation to <paramref name="look"/>, <paramref name="elapsed"/>
    /// project seconds after the object's visible span began.
    /// </summary>
    private static void Build(TextAppearance look, TextOverlay overlay, double elapsed)
    {
        var t = elapsed / BuildFit(overlay);
        switch (overlay.Animation)
        {
            case TextAnimation.Words:
            {
                var timing = WordTiming(TextOverlay.WordRanges(overlay.Text).Count);
                look.Opacity *= Easing.Smoother(t / 0.25);
                if (t < timing.Arrived)
                {
                    look.Words = Enumerable.Range(0, timing.Count)
                        .Select(index =>
                        {
                            var progress = (t - timing.Start - index * timing.Stagger) / timing.Duration;
                            return progress >= 1
                                ? new TextAppearance.Word()
                                : new TextAppearance.Word(Math.Min(1, Math.Max(progress, 0) * 2.5), 0.6 + 0.4 * BackOut(progress));
                        })
                        .ToList();
                }

                break;
            }
            case TextAnimation.Bounce:
                var bounce = t / 0.8;
                look.Opacity *= Easing.Smoother(bounce * 4);
                if (bounce < 1)
                {
                    look.Offset = (1 - Easing.Spring(bounce, 0.35)) * 0.05;
                }

                break;
            case TextAnimation.SlideIn:
                var slide = t / 0.6;
                look.Opacity *= Easing.Smoother(slide * 1.8);
                if (slide < 1)
                {
                    look.Shift = (overlay.Horizontal == TextHorizontal.Trailing ? 1 : -1) * Math.Pow(1 - slide, 3) * 0.12;
                }

                break;
            case TextAnimation.Underline:
                look.Opacity *= Easing.Smoother(t / 0.4);
                var underline = (t - 0.35) / 0.5;
                if (underline < 1)
                {
                    look.Sweep = Math.Max(underline, 0);
                }

                break;
            case TextAnimation.Marker:
                if (TextKinds.HasPanel(overlay.Style))
                {
                    var panel = t / 0.5;
                    if (panel < 1)
                    {
                        look.Sweep = Math.Max(panel, 0);
                    }

                    var letters = (t - 0.3) / 0.35;
                    if (letters < 1)
                    {
                        look.Letters = Easing.Smoother(letters);
                    }
                }
                else
                {
                    look.Opacity *= Easing.Smoother(t / 0.3);
                    var marker = (t - 0.25) / MarkerTime(overlay);
                    if (marker < 1)
                    {
                        look.Sweep = Math.Max(marker, 0);
                    }
                }

                break;
        }
    }

    /// <summary>How long a build animation runs before the object holds still, as laid out on its own terms.</summary>
    private static double BuildTime(TextOverlay overlay)
    {
        switch (overlay.Animation)
        {
            case TextAnimation.Words:
                // Every word has arrived.
                return WordTiming(TextOverlay.WordRanges(overlay.Text).Count).Arrived;
            case TextAnimation.Bounce:
                // Stands still after one spring.
                return 0.8;
            case TextAnimation.SlideIn:
                // Eased to a stop by then.
                return 0.6;
            case TextAnimation.Underline:
                // Its sweep starts after the fade and runs half a second.
                return 0.35 + 0.5;
            case TextAnimation.Marker:
                // A panel is done once its letters are in; a marker once its sweep has run.
                return TextKinds.HasPanel(overlay.Style)
                    ? 0.65
                    : 0.25 + MarkerTime(overlay);
            default:
                // A plain build enters and stands still within the entrance's own time.
                return TextAnimator.InDuration;
        }
    }

    /// <summary>
    /// How tightly to fit a build animation's own sequence into the time the object has:
    /// one, as laid out on its own terms, when there is that much time; less than that
    /// when there is not, so every animation still finishes where it was.
    /// </summary>
    private static double BuildFit(TextOverlay overlay) =>
        Math.Min(1, (overlay.End - overlay.Start) * 0.7 / (BuildTime(overlay) + OutDuration));

    /// <summary>
    /// How the text's words reveal themselves in turn: how many there are, when the
    /// first begins, the gap between their starts, how long each takes, and when the
    /// whole sentence has arrived.
    /// </summary>
    private static (int Count, double Start, double Stagger, double Duration, double Arrived) WordTiming(int count)
    {
        // A room too small to spread every word out compresses the gaps between their
        // starts and leaves every word its full growth time.
        var stagger = count > 1 ? Math.Min(0.12, InDuration / (count - 1)) : 0;
        const double start = 0.12;
        const double duration = 0.4;
        return (count, start, stagger, duration, start + Math.Max(count - 1, 0) * stagger + duration);
    }

    /// <summary>
    /// How long the marker color sweeps for: more text gets more time, within bounds
    /// that keep a very short or a very long sentence both readable.
    /// </summary>
    private static double MarkerTime(TextOverlay overlay) =>
        Math.Min(1.1, Math.Max(InDuration, 0.3 + 0.018 * new StringInfo(overlay.Text).LengthInTextElements));

    /// <summary>A value that overshoots 1 and settles back to it, clamped outside 0 and 1.</summary>
    public static double BackOut(double t)
    {
        t = Math.Clamp(t, 0, 1);
        return 1 + 2.70158 * Math.Pow(t - 1, 3) + 1.70158 * Math.Pow(t - 1, 2);
    }
}
