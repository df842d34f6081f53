/*
 * Builds the layers to draw for one frame of a capture's entrance, given the style, the final
 * rect, the output size and a time t. Layers gets a size unit from the output size and then
 * branches by style. Each style starts from a box on the final rect's center, moved down by a
 * fraction of the height and scaled, and moves toward the final rect in phases split at fixed
 * fractions of t. Hologram is handled by the default branch.
 */
namespace TorveTra.Animation;

using TorveTra.Model;

public static class EntranceAnimation
{
    /// <summary>
    /// The finished frame: the picture exactly at its final rect, carrying the unit so drawing
    /// scales with the output size.
    /// </summary>
    public static PictureLayer Final(MotionRect final, double unit) => new(final) { Unit = unit };

    /// <summary>
    /// t runs from 0 toward 1 and is clamped below at 0; any t of 1 or more gives only the final
    /// picture.
    /// </summary>
    public static IReadOnlyList<AnimationLayer> Layers(Entrance entrance, MotionRect final, double width, double height, double t)
    {
        double unit = AnimationScene.UnitFor(width, height);
        // Writing !(t < 1) rather than t >= 1 also sends a NaN t to the final frame.
        if (entrance == Entrance.None || !(t < 1))
            return [Final(final, unit)];

        t = Math.Max(t, 0);
        var center = AnimationMath.Center(final);

        // Start box: the final center moved down by drop times the output height, at scale times
        // the final size; for example, Start(0.8, 0.05) on a 1080-high output sits 54 pixels lower
        // at 80% size.
        MotionRect Start(double scale, double drop) =>
            AnimationMath.Box((center.Item1, center.Item2 + drop * height), final.Width * scale, final.Height * scale);

        switch (entrance)
        {
            case Entrance.Lift:
            {
                var start = Start(1, 0.06);
                var from = AnimationMath.Center(start);
                // The first 22% fades in opacity and shadow while growing by up to 4%; the rest
                // starts from that 1.04 scale, slides to the center with BackOut and sheds its
                // shadow.
                if (t < 0.22)
                {
                    double k = AnimationMath.EaseOut(t / 0.22);
                    return [new PictureLayer(AnimationMath.Box(from, start.Width * (1 + 0.04 * k), start.Height * (1 + 0.04 * k))) { Opacity = k, Shadow = k, Unit = unit }];
                }
                double f = (t - 0.22) / 0.78;
                return [new PictureLayer(AnimationMath.Box(
                    AnimationMath.Lerp(from, center, AnimationMath.BackOut(f)),
                    AnimationMath.Lerp(start.Width * 1.04, final.Width, AnimationMath.EaseOut(f)),
                    AnimationMath.Lerp(start.Height * 1.04, final.Height, AnimationMath.EaseOut(f))))
                { Shadow = 1 - AnimationMath.EaseOut(f), Unit = unit }];
            }
            case Entrance.Card:
            {
                var start = Start(0.8, 0.05);
                double pad = 8 * unit;
                // The first 30% grows a card padded by up to 8 units around the start box;
                // afterwards the padding shrinks as e rises, and card and shadow only start to
                // fade once e passes 0.5, since fade's argument is negative before that.
                if (t < 0.3)
                {
                    double k = AnimationMath.EaseOut(t / 0.3);
                    double inset = pad * k;
                    return [new PictureLayer(start.Inflate(inset)) { Radius = (4 + 6 * k) * unit, Card = k, Inset = inset, Opacity = k, Shadow = k, Unit = unit }];
                }
                double e = AnimationMath.EaseInOut((t - 0.3) / 0.7);
                double fade = AnimationMath.Smoother((e - 0.5) / 0.5);
                double rest = pad * (1 - e);
                return [new PictureLayer(AnimationMath.Box(
                    AnimationMath.Lerp(AnimationMath.Center(start), center, e),
                    AnimationMath.Lerp(start.Width, final.Width, e) + 2 * rest,
                    AnimationMath.Lerp(start.Height, final.Height, e) + 2 * rest))
                { Radius = 10 * unit * (1 - e), Card = 1 - fade, Inset = rest, Shadow = 1 - fade, Unit = unit }];
            }
            case Entrance.Flip:
            {
                var start = Start(0.6, 0.08);
                double e = AnimationMath.EaseInOut(t);
                var pos = AnimationMath.Lerp(AnimationMath.Center(start), center, e);
                double w = AnimationMath.Lerp(start.Width, final.Width, e);
                double h = AnimationMath.Lerp(start.Height, final.Height, e);
                // One full turn over the animation: while the cosine is negative the back face is
                // drawn. Width is squeezed by |cos| but kept at least 2 or 4 units so the edge-on
                // box stays visible. Opacity reaches 1 at t = 0.15.
                double angle = e * 2 * Math.PI;
                double squeeze = Math.Abs(Math.Cos(angle));
                double opacity = Math.Min(1, t / 0.15);
                if (Math.Cos(angle) < 0)
                    return [new BackLayer(AnimationMath.Box(pos, Math.Max(2 * unit, w * squeeze), h), 8 * unit) { Unit = unit, Opacity = opacity }];
                return [new PictureLayer(AnimationMath.Box(pos, Math.Max(4 * unit, w * squeeze), h)) { Opacity = opacity, Shadow = Math.Sin(e * Math.PI), Unit = unit }];
            }
            case Entrance.Polaroid:
            {
                var start = Start(0.6, 0.1);
                var from = AnimationMath.Center(start);
                if (t < 0.15)
                {
                    // A linear pop-in adds up to 28 by 40 units of frame; Border starts at 0.1
                    // unit rather than 0.
                    double k = t / 0.15;
                    return [new PhotoLayer(from, start.Width + 28 * unit * k, start.Height + 40 * unit * k, 0)
                    { Card = k, Border = (14 * k + 0.1) * unit, Shadow = k, Radius = 8 * unit, Opacity = k, Unit = unit }];
                }
                double f = (t - 0.15) / 0.85;
                double grow = AnimationMath.EaseOut(f);
                // The path bends through a control point 120 units left of and 180 units above the
                // start; card and shadow fade only in the last 30% of f.
                double settle = AnimationMath.Smoother((f - 0.7) / 0.3);
                return [new PhotoLayer(
                    AnimationMath.Bezier(from, (from.Item1 - 120 * unit, from.Item2 - 180 * unit), center, AnimationMath.EaseInOut(f)),
                    AnimationMath.Lerp(start.Width + 28 * unit, final.Width, grow),
                    AnimationMath.Lerp(start.Height + 40 * unit, final.Height, grow),
                    ExportAnimation.PolaroidAngle(f))
                { Card = 1 - settle, Border = AnimationMath.Lerp(14, 0, grow) * unit, Shadow = 1 - settle, Radius = 8 * unit * (1 - grow), Unit = unit }];
            }
            default:
            {
                int seed = AnimationRandom.Seed(t);
                // One scan line per 3 units of height; for example, 300 high at unit 1 gives 100
                // lines.
                double lines = final.Height / (3 * unit);
                if (t < 0.3)
                {
                    double k = t / 0.3;
                    // The glitch count 14·sin(kπ), truncated to int, is 0 at both ends of this
                    // phase and 14 at k = 0.5.
                    return [new HologramLayer(final, k, AnimationRandom.Glitch(seed, (int)(14 * Math.Sin(k * Math.PI)), unit), lines)];
                }
                double f = (t - 0.3) / 0.7;
                // A scan line sweeps from top to bottom: the picture shows above it, and below it
                // the hologram shows with an all-zero glitch array. A beam reaching 6 units past
                // each side fades out over the last 15%.
                double scan = final.Top + final.Height * f;
                return
                [
                    new PictureLayer(final) { Unit = unit, VisibleAbove = scan },
                    new HologramLayer(final, 1 - f, new double[18], lines) { VisibleFrom = scan },
                    new BeamLayer((final.Left - 6 * unit, scan), (final.Right + 6 * unit, scan), 120, 240, 255,
                        1 - AnimationMath.Smoother((f - 0.85) / 0.15), 2 * unit, 4 * unit),
                ];
            }
        }
    }
}
