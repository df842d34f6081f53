/*
 * Computes the sprites that draw a captured image partway through an entrance animation, reads
 * whether the desktop asks for reduced motion, and times a looping demo of a shot flying between
 * frames. EntranceFrames.At takes the final box, the canvas size and a progress from 0 to 1 and
 * returns one or more sprites. Most entrances split that progress into a short appearing phase and
 * a longer travel into the final box. DesktopMotion turns KDE or GSettings text into true, false
 * or null. CaptureAnimationLoop turns a clock time into a phase, a shot index and a progress
 * within that phase, using one fixed table of steps.
 */
using System.Globalization;

namespace TorveTra.Core;

public static class EntranceFrames
{
    /// <summary>
    /// The id is the lowercased enum name, so FromId accepts only lowercase text.
    /// </summary>
    public static string Id(Entrance entrance) => entrance.ToString().ToLowerInvariant();

    /// <summary>
    /// The comparison is exact and case-sensitive, and an unknown id yields the enum's default
    /// value.
    /// </summary>
    public static Entrance FromId(string id) => Enum.GetValues<Entrance>().FirstOrDefault(e => Id(e) == id);

    /// <summary>
    /// Any entrance without a matching capture animation lasts zero seconds.
    /// </summary>
    public static double Seconds(Entrance entrance) => entrance switch
    {
        Entrance.Lift => CaptureAnimations.Seconds(CaptureAnimation.Lift),
        Entrance.Card => CaptureAnimations.Seconds(CaptureAnimation.Card),
        Entrance.Flip => CaptureAnimations.Seconds(CaptureAnimation.Flip),
        Entrance.Polaroid => CaptureAnimations.Seconds(CaptureAnimation.Polaroid),
        Entrance.Hologram => CaptureAnimations.Seconds(CaptureAnimation.Hologram),
        _ => 0,
    };

    // Never longer than half the capture, so the image lands before the end.
    public static double Seconds(Entrance entrance, double length) =>
        Math.Min(Seconds(entrance), Math.Max(length, 0) * 0.5);

    /// <summary>
    /// Progress t is the fraction of the entrance that has elapsed. Values of 1 or more return the
    /// settled picture, and negative values count as 0. Width and height only set the size unit.
    /// </summary>
    public static IReadOnlyList<Sprite> At(Entrance entrance, AnimBox final, double width, double height, double t)
    {
        // Builds the starting box: the final centre lowered by a fraction of the canvas height,
        // with the final size scaled.
        AnimBox Start(double scale, double drop) => AnimBox.At(final.CenterX,
            final.CenterY + drop * height, final.Width * scale, final.Height * scale);

        // Fixed offsets, radii and paddings below are multiplied by this size unit derived from
        // the canvas.
        var unit = CaptureAnimations.Unit(width, height);
        var settled = new Sprite(SpriteKind.Picture, final);
        if (entrance == Entrance.None || t >= 1) return [settled];
        t = Math.Max(t, 0);
        var common = (final.CenterX, final.CenterY);

        switch (entrance)
        {
            case Entrance.Lift:
                // Fades in slightly raised and enlarged with its shadow, then
                // eases down into its final box while the shadow clears.
                var lifted = Start(1, 0.06);
                // For t below 0.22 the lifted image fades in and grows to 1.04 times its size. The
                // remaining 0.78 of t then moves it into place.
                var liftedCommon = (lifted.CenterX, lifted.CenterY);

                if (t < 0.22)
                {
                    var e = AnimationEasing.Out(t / 0.22);
                    return [new Sprite(SpriteKind.Picture, AnimBox.At(liftedCommon,
                        lifted.Width * (1 + 0.04 * e), lifted.Height * (1 + 0.04 * e)))
                    { Opacity = e, Shadow = e }];
                }

                // Example: t = 0.61 gives u = 0.5. The size eases from the enlarged lifted size
                // toward the final size, and the shadow is 1 − eu.
                var u = (t - 0.22) / 0.78;
                var eu = AnimationEasing.Out(u);
                var box = AnimBox.At(Between(liftedCommon, common, AnimationEasing.BackOut(u, 0.6)),
                    AnimationEasing.Lerp(lifted.Width * 1.04, final.Width, eu),
                    AnimationEasing.Lerp(lifted.Height * 1.04, final.Height, eu));
                return [new Sprite(SpriteKind.Picture, box) { Shadow = 1 - eu }];

            case Entrance.Card:
                // Scales up from a flat outlined frame, then lands soft.
                var small = Start(0.8, 0.05);
                // The outlined frame grows outward by up to 8 units, as padding, during the first
                // 0.3 of t.
                var grow = 8 * unit;

                if (t < 0.3)
                {
                    var e = AnimationEasing.Out(t / 0.3);
                    var more = grow * e;
                    return [new Sprite(SpriteKind.Picture, small.Grown(more))
                    {
                        Radius = (4 + 6 * e) * unit,
                        Frame = e,
                        Padding = more,
                        Opacity = e,
                        Shadow = e,
                        WhiteFrame = true,
                    }];
                }

                var u2 = AnimationEasing.InOut((t - 0.3) / 0.7);
                // The argument stays negative until u2 passes 0.5, so the frame and shadow are
                // tied to the second half of the landing.
                var landing = AnimationEasing.Smoother((u2 - 0.5) / 0.5);
                var left = grow * (1 - u2);
                // The box is the interpolated picture size plus padding on both sides. The padding
                // (left) reaches 0 when u2 reaches 1, so the box then equals the final box.
                var box2 = AnimBox.At(Between((small.CenterX, small.CenterY), common, u2),
                    AnimationEasing.Lerp(small.Width, final.Width, u2) + 2 * left,
                    AnimationEasing.Lerp(small.Height, final.Height, u2) + 2 * left);
                return [new Sprite(SpriteKind.Picture, box2)
                {
                    Radius = 10 * unit * (1 - u2),
                    Frame = 1 - landing,
                    Padding = left,
                    Shadow = 1 - landing,
                    WhiteFrame = true,
                }];

            case Entrance.Flip:
                // One full turn: the picture while its face points forward,
                // the back card while it faces away.
                var half = Start(0.6, 0.08);
                var raw = AnimationEasing.InOut(t);
                // One full turn: the face shows while cos is at least 0, which is eased progress
                // up to 0.25 and from 0.75 on. At raw = 0.5, cos is −1, so the back card shows at
                // full width.
                var angle = raw * 2 * Math.PI;
                // Drawn width is the interpolated width times |cos|. The 4- and 2-unit minimums
                // keep an edge-on sprite visible.
                var width3 = Math.Abs(Math.Cos(angle));
                // Opacity reaches 1 after the first 0.15 of t and stays there.
                var cover = Math.Min(1, t / 0.15);
                var center = Between((half.CenterX, half.CenterY), common, raw);
                var fullWidth = AnimationEasing.Lerp(half.Width, final.Width, raw);
                var fullHeight = AnimationEasing.Lerp(half.Height, final.Height, raw);

                if (Math.Cos(angle) >= 0)
                    return [new Sprite(SpriteKind.Picture, AnimBox.At(center,
                        Math.Max(4 * unit, fullWidth * width3), fullHeight))
                    {
                        Opacity = cover,
                        Shadow = Math.Sin(raw * Math.PI),
                    }];

                return [new Sprite(SpriteKind.Back, AnimBox.At(center,
                    Math.Max(2 * unit, fullWidth * width3), fullHeight))
                {
                    Radius = 8 * unit,
                    Opacity = cover,
                }];

            case Entrance.Polaroid:
                // Appears as a framed photo, then glides along a curved path
                // into place while its frame and shadow fade away.
                var item = Start(0.6, 0.1);
                var from = (item.CenterX, item.CenterY);

                // During the first 0.15 of t the photo frame grows by 28 units of width and 40 of
                // height. The padding starts at 0.1 unit rather than 0.
                if (t < 0.15)
                {
                    var e = t / 0.15;
                    return [new Sprite(SpriteKind.Photo, AnimBox.At(from,
                        item.Width + 28 * unit * e, item.Height + 40 * unit * e))
                    {
                        Frame = e,
                        Padding = (14 * e + 0.1) * unit,
                        Shadow = e,
                        Radius = 8 * unit,
                        Opacity = e,
                    }];
                }

                // The remaining 0.85 of t moves the centre along a curve. The curve's control
                // point is 120 units left of and 180 units above the start, and it ends at the
                // final centre.
                var u3 = (t - 0.15) / 0.85;
                var ef = AnimationEasing.Out(u3);
                // The argument is negative until u3 passes 0.7, so frame and shadow are tied to
                // the last 30% of the glide.
                var landed = AnimationEasing.Smoother((u3 - 0.7) / 0.3);
                var reset = AnimationEasing.Bezier(from,
                    (from.Item1 - 120 * unit, from.Item2 - 180 * unit),
                    common, AnimationEasing.InOut(u3));

                return [new Sprite(SpriteKind.Photo, AnimBox.At(reset,
                    AnimationEasing.Lerp(item.Width + 28 * unit, final.Width, ef),
                    AnimationEasing.Lerp(item.Height + 40 * unit, final.Height, ef)))
                {
                    Angle = CaptureAnimationFrames.PolaroidAngle(u3),
                    Frame = 1 - landed,
                    Padding = AnimationEasing.Lerp(14, 0, ef) * unit,
                    Shadow = 1 - landed,
                    Radius = 8 * unit * (1 - ef),
                }];

            case Entrance.Hologram:
                // Flickers in as a glitching hologram, then a beam sweeps down
                // and reveals the picture above it.
                var seed = AnimationRandom.Seed(t);
                // The number of scan lines is the final height divided by 3 units.
                var bars = final.Height / (3 * unit);
                if (t < 0.3)
                {
                    // The glitch count 14·sin(eπ) is 0 at both ends of the flicker and 14 at its
                    // middle (e = 0.5).
                    var e = t / 0.3;
                    return [new Sprite(SpriteKind.Hologram, final)
                    {
                        Opacity = e,
                        Offsets = AnimationRandom.Glitch(seed, (int)(14 * Math.Sin(e * Math.PI)), unit),
                        Lines = bars,
                    }];
                }

                // After the flicker, u4 runs from 0 to 1 over the remaining 0.7. The picture is
                // clipped to the part above the sweep line. The hologram, now with zero offsets,
                // shows only below that line and fades.
                var u4 = (t - 0.3) / 0.7;
                // Example: u4 = 0.5 puts the sweep line halfway down the final box.
                var bottom = final.Y + final.Height * u4;
                return
                [
                    new Sprite(SpriteKind.Picture, final) { ClipBottom = bottom },
                    new Sprite(SpriteKind.Hologram, final)
                    {
                        Opacity = 1 - u4,
                        Offsets = new double[18],
                        Lines = bars,
                        VisibleFrom = bottom,
                    },
                    CaptureAnimationFrames.Beam(
                        (final.X - 6 * unit, bottom), (final.Right + 6 * unit, bottom),
                        (120, 240, 255), 1 - AnimationEasing.Smoother((u4 - 0.85) / 0.15),
                        2 * unit, 4 * unit),
                ];

            default:
                return [settled];
        }
    }

    /// <summary>
    /// Linear interpolation of both coordinates. It is used to move centres between a start box and
    /// the final box.
    /// </summary>
    internal static (double, double) Between((double, double) a, (double, double) b, double t) =>
        (AnimationEasing.Lerp(a.Item1, b.Item1, t), AnimationEasing.Lerp(a.Item2, b.Item2, t));

}

public static class DesktopMotion
{
    // Whether the desktop asks for motion to stop; null when the setting is
    // absent or unreadable.
    public static bool? OffInKdeGlobals(string? kdeglobals)
    {
        // Lines are split on '\n', and Trim also removes a trailing '\r'. Only keys inside a [KDE]
        // section count, and that section may reopen later in the file.
        if (kdeglobals is null) return null;

        var kde = false;
        foreach (var line in kdeglobals.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('['))
            {
                kde = trimmed == "[KDE]";
                continue;
            }

            if (!kde || !trimmed.StartsWith("AnimationDurationFactor", StringComparison.Ordinal))
                continue;

            // Example: "AnimationDurationFactor = 0" parses 0, which returns true. A value of 0.5
            // returns false. An unparsable value returns null right away, without reading further
            // lines.
            var equals = trimmed.IndexOf('=');
            if (equals < 0 || trimmed[..equals].Trim() != "AnimationDurationFactor")
                continue; // a longer key that only starts with that name

            return double.TryParse(trimmed[(equals + 1)..].Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var factor)
                ? factor <= 0
                : null;
        }

        return null;
    }

    /// <summary>
    /// "false" reports motion as off, "true" as on, and any other trimmed text gives null.
    /// </summary>
    public static bool? OffInGSettings(string? value) => value?.Trim() switch
    {
        "false" => true,
        "true" => false,
        _ => null,
    };
}

// One looping demo: rest, drag the shot, then fly it through each of the
// three shots, holding after each.
public static class CaptureAnimationLoop
{
    /// <summary>
    /// The shot and card boxes below are coordinates on this 800×500 canvas.
    /// </summary>
    public const double Width = 800;
    public const double Height = 500;
    public const double StandardSeconds = 0.45;

    public static IReadOnlyList<AnimBox> Shots { get; } =
    [
        new(174, 132, 452, 160),
        new(161, 61, 478, 373),
        new(0, 0, Width, Height),
    ];

    /// <summary>
    /// The second shot is the one treated as the window.
    /// </summary>
    public static AnimBox Window => Shots[1];

    // A small card in a bottom corner with the shot's aspect.
    public static AnimBox CardFor(AnimBox shot, bool right)
    {
        // Card height is 112 times the shot's height/width ratio, clamped to 56–100. Example:
        // 452×160 gives about 39.6, which is raised to 56.
        var cardHeight = Math.Max(56, Math.Min(100, 112 * shot.Height / shot.Width));
        // The card is 112 wide. It sits 24 units from the left edge or 24 from the right (664 +
        // 112 = 776), and its bottom is 24 units above the canvas bottom.
        return new AnimBox(right ? 664 : 24, 476 - cardHeight, 112, cardHeight);
    }

    /// <summary>
    /// Reduced motion always gives 0.25 s. With no animation, the flight uses the standard 0.45 s.
    /// </summary>
    public static double FlightSeconds(CaptureAnimation animation, bool reducedMotion) =>
        reducedMotion ? 0.25 :
            animation == CaptureAnimation.Standard ? StandardSeconds :
            CaptureAnimations.Seconds(animation);

    public enum Phase { Rest, Drag, Pause, Fly, Hold, Hover }

    /// <summary>
    /// The fixed steps add up to 4.8 s, so the loop lasts 4.8 s plus three flights.
    /// </summary>
    public static double LoopSeconds(double flight) => Steps(flight).Sum(s => s.Seconds);

    // The phase, shot and progress within that phase at a moment of the loop.
    public static (Phase Phase, int Shot, double Progress) At(double seconds, double flight)
    {
        var steps = Steps(flight);
        var loop = steps.Sum(s => s.Seconds);
        // The modulo and the correction below wrap any time, negative ones included, into one
        // loop. Example: flight 0.45 gives a 6.15 s loop. Time 7 gives into = 0.85, which falls in
        // Drag with progress 0.5/0.7 ≈ 0.71.
        var into = seconds % loop;
        if (into < 0) into += loop;

        foreach (var (phase, shot, length) in steps)
        {
            if (into < length) return (phase, shot, length <= 0 ? 1 : into / length);
            into -= length;
        }

        // Reached only when rounding leaves into at or past the total. It reports the end of the
        // final hold.
        return (Phase.Hold, 2, 1);
    }

    /// <summary>
    /// Shot −1 marks the rest phase, before any shot is chosen. The three Fly steps all use the
    /// flight length passed in.
    /// </summary>
    static (Phase Phase, int Shot, double Seconds)[] Steps(double flight) =>
    [
        (Phase.Rest, -1, 0.35),
        (Phase.Drag, 0, 0.7),
        (Phase.Pause, 0, 0.15),
        (Phase.Fly, 0, flight),
        (Phase.Hold, 0, 0.9),
        (Phase.Hover, 1, 0.6),
        (Phase.Fly, 1, flight),
        (Phase.Hold, 1, 0.9),
        (Phase.Fly, 2, flight),
        (Phase.Hold, 2, 1.2),
    ];
}
