/*
 * Maps each capture animation to its id, fixed duration and 0-to-1 progress, then supplies the
 * easing curves, rectangle geometry and drawable sprite description that a renderer combines into
 * each frame. A renderer measures elapsed seconds, turns them into progress with
 * CaptureAnimations, shapes that progress with AnimationEasing, and lays out Sprite records whose
 * AnimBox geometry is in the capture's own pixels. AnimationRandom turns progress into a tick
 * seed, so every frame in the same tick gets identical jitter and flicker values. No state is
 * shared between calls: every member is a pure function of its arguments, apart from the immutable
 * Moving list and Full box.
 */
namespace TorveTra.Core;

// Capture animation definitions and easing curves shared by native renderers.
// Renderers draw these resolved shapes with Skia or a platform vector graphics API.

/// <summary>The animation menu's animations, declared in menu order so the menu can't drift from the logic.</summary>
public static class CaptureAnimations
{
    public const double FadeSeconds = 0.25;

    /// <summary>CLI / menu id for an animation.</summary>
    public static string Id(CaptureAnimation animation) =>
        animation == CaptureAnimation.FlashArc ? "flash_arc" : animation.ToString().ToLowerInvariant();

    /// <summary>The animation an id names, or null for anything unrecognised.</summary>
    public static CaptureAnimation? FromId(string id) =>
        ((CaptureAnimation[])Enum.GetValues(typeof(CaptureAnimation)))
            .Cast<CaptureAnimation?>().FirstOrDefault(a => Id(a!.Value) == id);

    /// <summary>How long the animation runs before the editor opens. Not a user setting.</summary>
    public static double Seconds(CaptureAnimation animation) => animation switch
    {
        CaptureAnimation.Shrink => 0.55,
        CaptureAnimation.FlashArc => 0.75,
        CaptureAnimation.Lift => 0.8,
        CaptureAnimation.Trail => 0.6,
        CaptureAnimation.Card => 0.85,
        CaptureAnimation.Genie => 0.8,
        CaptureAnimation.Polaroid => 1.0,
        CaptureAnimation.Shatter => 0.95,
        CaptureAnimation.Flip => 0.85,
        CaptureAnimation.Shutter => 1.0,
        CaptureAnimation.Hologram => 1.2,
        _ => 0,
    };

    /// <summary>Linear progress, 0 → 1, by elapsed seconds. Driven by measured frames, never a timer.</summary>
    public static double Progress(CaptureAnimation animation, double elapsed) =>
        Seconds(animation) <= 0 ? 1 : Math.Clamp(elapsed / Seconds(animation), 0, 1);

    /// <summary>How much one design pixel is worth at this resolution.</summary>
    public static double Unit(double width, double height) => Math.Min(width / 800.0, height / 500.0);

    /// <summary>The reference card's geometry: the capture's corner, sized by its aspect.</summary>
    public static AnimBox ReferenceCard(AnimBox source, double height, double unit)
    {
        // Design height comes from the capture's aspect ratio on a 112-wide card, clamped to 56 to
        // 100. For example, a 1600x900 capture gives 112*900/1600 = 63. A 500x1000 portrait gives
        // 224, which clamps to 100. Math.Max(width, 1) avoids dividing by zero, and a zero-width
        // source clamps to 100.
        double ch = Math.Max(56, Math.Min(100, 112 * source.Height / Math.Max(source.Width, 1)));
        // The card sits 24 design pixels in from the left and bottom edges. At unit 1 on a
        // 500-high output, the 63-high card from the example lands at (24, 413, 112, 63).
        return new AnimBox(24 * unit, height - (24 + ch) * unit, 112 * unit, ch * unit);
    }

    /// <summary>Every animation that moves the capture, in menu order.</summary>
    public static IReadOnlyList<CaptureAnimation> Moving { get; } =
    [
        CaptureAnimation.Shrink,
        CaptureAnimation.FlashArc,
        CaptureAnimation.Lift,
        CaptureAnimation.Trail,
        CaptureAnimation.Card,
        CaptureAnimation.Genie,
        CaptureAnimation.Polaroid,
        CaptureAnimation.Shatter,
        CaptureAnimation.Flip,
        CaptureAnimation.Shutter,
        CaptureAnimation.Hologram,
    ];
}

/// <summary>The curves the animation library is tuned with. Fixed per animation: users choose the
/// animation, never the feel - there is no curve setting to expose a weaker one.</summary>
public static class AnimationEasing
{
    /// <summary>Fast start, gentle finish. The default motion.</summary>
    public static double Out(double t) => 1 - Math.Pow(1 - t, 3);

    /// <summary>Ease in + out. The flash's bloom.</summary>
    public static double InOut(double t) => 3 * t * t - 2 * t * t * t;

    /// <summary>Overshoots the target then settles - the library's reveal-and-return character.</summary>
    public static double BackOut(double t, double k = 0.6)
    {
        // Shifting t by one makes the curve pass through 0 at t = 0, since 1 - (k+1) + k = 0, and
        // through exactly 1 at t = 1.
        t--;
        // In between it rises above 1 before settling. For example, with k = 0.6 and t = 0.8, u is
        // -0.2, giving 1 + 1.6*(-0.008) + 0.6*0.04 = 1.0112. Unlike Smoother, the input is not
        // clamped, so t outside 0-1 extrapolates.
        return 1 + (k + 1) * t * t * t + k * t * t;
    }

    /// <summary>Perlin's smootherstep: no velocity OR acceleration at either end - how the lift's
    /// secondary motion moves, so it has no choppy start or finish.</summary>
    public static double Smoother(double t)
    {
        // Smoother is the only curve here that clamps its own input, so callers may pass raw or
        // overshooting progress.
        t = Clamp01(t);
        // Horner form of 6t^5 - 15t^4 + 10t^3. For example, t = 0.5 gives 0.125 * (0.5*(3-15) +
        // 10) = 0.125 * 4 = 0.5, and both ends stay at exactly 0 and 1.
        return t * t * t * (t * (t * 6 - 15) + 10);
    }

    /// <summary>Linear interpolation.</summary>
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>Clamp into [0, 1].</summary>
    public static double Clamp01(double t) => Math.Clamp(t, 0, 1);

    /// <summary>Quadratic bezier point at <paramref name="t"/>, for the off-screen arcs.</summary>
    public static (double X, double Y) Bezier((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, double t) =>
        ((1 - t) * (1 - t) * p0.X + 2 * (1 - t) * t * p1.X + t * t * p2.X,
         (1 - t) * (1 - t) * p0.Y + 2 * (1 - t) * t * p1.Y + t * t * p2.Y);
}

/// <summary>A rectangle - used both for the item's geometry and for the part of the capture a
/// sprite draws. Y grows downward, matching both renderers.</summary>
public readonly record struct AnimBox(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;

    /// <summary>A box of the given size, centered at the given point.</summary>
    public static AnimBox At(double cx, double cy, double width, double height) =>
        new(cx - width / 2, cy - height / 2, width, height);

    public static AnimBox At((double X, double Y) center, double width, double height) =>
        At(center.X, center.Y, width, height);

    /// <summary>This box, extended <paramref name="by"/> on every side - the item's shadow margin.</summary>
    public AnimBox Grown(double by) => new(X - by, Y - by, Width + 2 * by, Height + 2 * by);

    /// <summary>The whole capture - the source of every image-borne sprite.</summary>
    public static AnimBox Full { get; } = new(0, 0, 1, 1);
}

/// <summary>
/// One drawable element of an animation frame. Every capture animation is a few of these - they
/// differ in which box, which image sub-region, and how each is faded, rotated, and shadowed.
/// </summary>
public sealed record Sprite
{
    /// <summary>
    /// Only kind and box are required. Every other property keeps its initializer default (opacity
    /// 1, source the full capture, line pitch 1, no offsets) unless set through an object
    /// initializer or a with-expression, which is how the Fading and Rounding helpers derive
    /// variants.
    /// </summary>
    public Sprite(SpriteKind Kind, AnimBox Box)
    {
        // The parameters share the property names, so this. is needed to assign the properties
        // rather than the parameters themselves.
        this.Kind = Kind;
        this.Box = Box;
    }

    /// <summary>What to draw.</summary>
    public SpriteKind Kind { get; init; }

    /// <summary>Where, in the capture's own pixels (origin top-left, Y down).</summary>
    public AnimBox Box { get; init; }

    /// <summary>Degrees. Flip uses this to foreshorten the photo as the card turns face-on.</summary>
    public double Angle { get; init; }

    /// <summary>0 - 1.</summary>
    public double Opacity { get; init; } = 1;

    /// <summary>0 - 1. Polaroid's reveal scale.</summary>
    public double Frame { get; init; }

    /// <summary>Inset of the photo inside its box, in source pixels. Polaroid
    /// takes this at full strength - it is what makes the frame read as a border.</summary>
    public double Padding { get; init; }

    /// <summary>Corner radius in source pixels. Card and Shatter.</summary>
    public double Radius { get; init; }

    /// <summary>0 - 1 shadow under the photo, scaled by its final size.</summary>
    public double Shadow { get; init; }

    /// <summary>The capture region the image is cut from: the whole capture for every moving
    /// animation but glitch, which cuts to the annotated item.</summary>
    public AnimBox Source { get; init; } = AnimBox.Full;

    /// <summary>Multiply rather than normal - dims a busy background while the hologram's cool
    /// card sits on top still in natural color, as the effect's own chrome is drawn.</summary>
    public bool Darkens { get; init; }

    /// <summary>Lift clips the raised card here, so it can lower back onto the capture.</summary>
    public double? ClipBottom { get; init; }

    /// <summary>Hide until this point of the animation - lets one sampled rect cut a cross-fade.</summary>
    public double? VisibleFrom { get; init; }

    /// <summary>Hologram's band offsets, and glitch's per-frame displacement run.</summary>
    public IReadOnlyList<double> Offsets { get; init; } = Array.Empty<double>();

    /// <summary>How many bands the hologram stacks.</summary>
    public const int HologramBands = 18;

    /// <summary>Hologram's band pulse peak: the cool card sits under this while the finish re-scans.</summary>
    public const double HologramAlpha = 210.0 / 255.0;

    /// <summary>Scanline pitch in source pixels: every other one drawn - adjacent lines read as one
    /// solid bar at the item's size.</summary>
    public double Lines { get; init; } = 1;

    /// <summary>Line width in source pixels, before the line pitch doubles.</summary>
    public double Thickness { get; init; }

    /// <summary>Glitch's light blur, black under it - the effect's own image treatment.</summary>
    public double Blur { get; init; }

    /// <summary>Hologram's cool magenta/cyan.</summary>
    public (byte R, byte G, byte B) Color { get; init; }

    /// <summary>A flat 6px #F5F5F7 edge around the photo - the hologram artboard's frame.</summary>
    public bool WhiteFrame { get; init; }

    /// <summary>This sprite at a fraction of its opacity: the outro pass.</summary>
    public Sprite Fading(double factor) => factor >= 0.9999 ? this :
        Kind == SpriteKind.Iris ? factor <= 0.0001 ? this with { Kind = SpriteKind.Flash, Opacity = 0 } : this :
        this with { Opacity = Opacity * factor };

    /// <summary>The photo with its corners rounded from sharp to the item's own radius.</summary>
    public Sprite Rounding(double factor) =>
        factor >= 0.9999 || Kind is not (SpriteKind.Photo or SpriteKind.Back or SpriteKind.Iris) ? this : this with { Radius = Radius * factor };

    /// <summary>The photo's box inset on every side by <see cref="Padding"/> scaled by <see cref="Frame"/>,
    /// plus a taller bottom strip when the padding is wide - never less than 2 units a side.
    /// <paramref name="unit"/> scales the minimum size and the wide-padding threshold to the output.</summary>
    public AnimBox PhotoInner(double unit)
    {
        // Padding is scaled by Frame, so at Frame 0 the photo fills the whole box and at Frame 1
        // it takes the full padding. The result is relative to the sprite's box, not to Box.X and
        // Box.Y.
        double inset = Padding * Frame;
        // The extra bottom strip only appears when the padding is wider than 8 units. For example,
        // with unit 1, Padding 20, Frame 0.5 and a 200x150 box, inset is 10 and bottom is 22, so
        // the inner box is (10, 10, 180, 108).
        double bottom = Padding > 8 * unit ? inset * 2.2 : 0;
        // Width and height are floored at 2 units, so a thick frame on a small box never yields a
        // zero or negative photo size.
        return new AnimBox(
            inset, inset,
            Math.Max(2 * unit, Box.Width - 2 * inset),
            Math.Max(2 * unit, Box.Height - 2 * inset - bottom));
    }

    /// <summary>The photo's corner radius after <see cref="PhotoInner"/>'s inset: shrunk to match it
    /// but never to nothing - a rounded corner must not turn sharp just because the frame is thick.</summary>
    public double PhotoInnerRadius(double unit) =>
        Radius > 0.001 ? Math.Max(2 * unit, Radius - 3 * unit) : 0;

    /// <summary>
    /// Lets callers unpack a sprite positionally, as in var (kind, box) = sprite, matching the
    /// constructor's two parameters.
    /// </summary>
    public void Deconstruct(out SpriteKind Kind, out AnimBox Box) { Kind = this.Kind; Box = this.Box; }
}

/// <summary>
/// Deterministic per-tick randomness shared by native animation renderers.
/// </summary>
public static class AnimationRandom
{
    /// <summary>Hashed [0, 1) for a seed and an index - the same roll every frame of a tick.</summary>
    public static double Value(int seed, int index)
    {
        // Overflow in the multiplications is intended wrapping arithmetic, so this block keeps it
        // from throwing when the project builds in a checked context.
        unchecked
        {
            // Widening to long before adding one keeps the seed arithmetic 64-bit. The index is
            // added after the multiply, so neighbouring indices under one seed still diverge once
            // mixed.
            long x = (seed + 1L) * unchecked((long)0x9E3779B97F4A7C15) + index;
            // The unsigned right shift (>>>) brings in zeros rather than copies of the sign bit,
            // so negative intermediate values mix the same way positive ones do.
            x ^= x >>> 30;
            x *= unchecked((long)0xBF58476D1CE4E5B9);
            x ^= x >>> 27;
            x *= unchecked((long)0x94D049BB133111EB);
            x ^= x >>> 31;
            // The top 53 bits, taken with an unsigned shift so the value is never negative, are
            // divided by 2^53. This gives a double in [0, 1) that never reaches 1 and uses every
            // bit a double's mantissa can hold.
            return (x >>> 11) / (double)(1L << 53);
        }
    }

    /// <summary>The tick a progress falls in: 24fps reads choppy, so a tick-driven animation holds each.</summary>
    public static int Seed(double t) => (int)Math.Floor(t * 40);

    /// <summary>Glitch's 18 horizontal displacements for a tick, in source pixels: zero or rightward,
    /// by less than <paramref name="amount"/> pixels.</summary>
    public static double[] Glitch(int seed, int amount, double pixel)
    {
        // Always eighteen bands, each drawn from indices 0 to 17 of the seed. Flicker uses index
        // 18, so its roll never coincides with a band's under the same seed.
        var offsets = new double[18];
        // A zero or negative amount leaves every band undisplaced rather than producing leftward
        // shifts.
        if (amount <= 0) return offsets;
        // Each roll maps to (-amount, amount), truncates toward zero, and clamps negatives to 0,
        // so roughly half the bands stay put. For example, with amount 5, a roll of 0.9 gives 4
        // pixels and a roll of 0.3 gives -2, clamped to 0. The result is then scaled to source
        // pixels by pixel.
        for (int i = 0; i < offsets.Length; i++)
            offsets[i] = Math.Max(0, Math.Truncate((2 * Value(seed, i) - 1) * amount)) * pixel;
        return offsets;
    }

    /// <summary>Hologram's flicker alpha, in [0.55, 1) so the effect reads at its dimmest frame.</summary>
    public static double Flicker(int seed) => 0.55 + 0.45 * Value(seed, 18);
}
