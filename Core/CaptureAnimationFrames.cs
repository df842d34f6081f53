/*
 * Turns a capture animation style, the selection box, the card box and a time t into the sprites
 * to draw for that one instant. The public At clamps t and builds a fresh Frames holding the two
 * boxes, the size unit, the full-screen flag and a side sign taken from mirror. It then calls one
 * style method, which appends sprites to Frames.Sprites; any style it does not list goes to Fade
 * instead. No state survives between calls, so frames can be sampled in any order. The shared
 * helpers Toward, Between, Piece and Photo interpolate from the selection to the card and apply
 * the common card styling.
 */
using System.Collections.Generic;
using System;

namespace TorveTra.Core;

/// <summary>Per-frame geometry of the selectable capture animations, one display refresh at a time,
/// evaluated in screen points.</summary>
public static class CaptureAnimationFrames
{
    /// <summary>
    /// A new instance is made for every call to At, so Sprites starts empty and the style methods
    /// only append to it, in the order they add sprites.
    /// </summary>
    private sealed class Frames
    {
        public readonly List<Sprite> Sprites = new();
        private AnimBox source, card;
        /// <summary>
        /// Scale for every fixed distance (radii, padding, arc offsets, ring sizes), so a 200-unit
        /// swing becomes 400 points when unit is 2.
        /// </summary>
        private double unit;
        private bool full;
        /// <summary>
        /// Either +1 or -1, set from mirror in At; it multiplies every sideways offset and every
        /// rotation, so a mirrored animation bends and spins the other way.
        /// </summary>
        private int side;

        public Frames(AnimBox s, AnimBox c, double k, bool full, int side)
        {
            source = s; card = c; unit = k; this.full = full; this.side = side;
        }

        private void Add(Sprite sprite) => Sprites.Add(sprite);

        private static double Lerp(double a, double b, double t) => AnimationEasing.Lerp(a, b, t);
        private (double, double) Cs => (source.CenterX, source.CenterY);
        private (double, double) Ce => (card.CenterX, card.CenterY);

        /// <summary>
        /// Center point a fraction e of the way from the selection center to the card center: e = 0
        /// is the selection and e = 1 is the card.
        /// </summary>
        private (double, double) Toward(double e) => (Lerp(source.CenterX, card.CenterX, e), Lerp(source.CenterY, card.CenterY, e));

        /// <summary>
        /// Center, width and height all move by the same fraction; for example, e = 0.5 with widths
        /// 800 and 200 gives a width of 500 centered halfway.
        /// </summary>
        private AnimBox Between(double e) => AnimBox.At(Toward(e), Lerp(source.Width, card.Width, e), Lerp(source.Height, card.Height, e));

        /// <summary>
        /// Radius and padding scale with unit, and padding also scales with the frame weight, so
        /// card 0.5 gives 2 units; a negative shadow is clamped to 0. The card parameter is the
        /// frame weight and hides the card box field inside this method.
        /// </summary>
        private Sprite Piece(AnimBox box, double radius = 6, double card = 0, double shadow = 1, double opacity = 1, bool white = false) =>
            new(SpriteKind.Picture, box)
            {
                Radius = radius * this.unit,
                Frame = card,
                Padding = 4 * this.unit * card,
                Opacity = opacity,
                Shadow = Math.Max(0, shadow),
                Darkens = true,
                WhiteFrame = white
            };

        public void Shrink(double t)
        {
            var u = AnimationEasing.Out(t);
            // The frame weight stays 0 until t = 0.55 and reaches 1 at t = 1 (t = 0.775 gives
            // 0.5), while the shadow follows the eased progress.
            Add(Piece(Between(u), card: Math.Max(0, (t - 0.55) / 0.45), shadow: u));
        }

        public void FlashArc(double t)
        {
            // For the first 18% the picture sits square and unshadowed on the selection under a
            // flash whose opacity falls linearly to zero at t = 0.18.
            if (t < 0.18)
            {
                Add(Piece(source, radius: 0, shadow: 0));
                Add(new Sprite(SpriteKind.Flash, source) { Opacity = 0.9019607843137255 * (1 - t / 0.18) });
                return;
            }
            // The remaining 82% is rescaled to 0..1 and eased. The path is a Bezier pulled toward
            // a control point 200 units sideways and 50 up from the selection, so side decides
            // which way it bulges.
            var u = AnimationEasing.InOut((t - 0.18) / 0.82);
            var apex = (source.CenterX - side * 200 * unit, source.CenterY - 50 * unit);
            var c = AnimationEasing.Bezier(Cs, apex, Ce, u);
            // The frame weight starts at u = 0.6, and the shadow grows from 0.4 to 1.
            Add(Piece(AnimBox.At(c, Lerp(source.Width, card.Width, u), Lerp(source.Height, card.Height, u)), card: Math.Max(0, (u - 0.6) / 0.4), shadow: 0.4 + 0.6 * u));
        }

        public void Lift(double t)
        {
            // In the first 22% the picture scales in place, growing by up to 4%, or shrinking by
            // up to 3% in full-screen mode.
            if (t < 0.22)
            {
                var u = AnimationEasing.Out(t / 0.22);
                var half = full ? 1 - 0.03 * u : 1 + 0.04 * u;
                Add(Piece(AnimBox.At(Cs, source.Width * half, source.Height * half), shadow: u));
                return;
            }
            var v = (t - 0.22) / 0.78;
            // b is the scale the first phase ends with at u = 1, so the flight starts from that
            // size with no jump at t = 0.22.
            var b = full ? 0.97 : 1.04;
            // Position uses the BackOut easing and size uses plain Out, so movement and shrinking
            // follow separate curves. The frame weight reaches 1 at v = 0.625.
            var i = AnimationEasing.BackOut(v, 0.6);
            var o = AnimationEasing.Out(v);
            Add(Piece(AnimBox.At((Lerp(source.CenterX, card.CenterX, i), Lerp(source.CenterY, card.CenterY, i)), Lerp(source.Width * b, card.Width, o), Lerp(source.Height * b, card.Height, o)), card: Math.Min(1, v * 1.6)));
        }

        public void Trail(double t)
        {
            // Three faint copies lag behind by 0.24, 0.16 and 0.08 of t. Math.Max holds each one
            // at the selection until its delay passes. Opacity 0.18 × (1 − 3·delay) makes them
            // about 0.05, 0.09 and 0.14, and Shrink then adds the main picture last.
            foreach (var delay in new[] { 0.24, 0.16, 0.08 })
                Add(Piece(Between(AnimationEasing.Out(Math.Max(0, t - delay))), shadow: 0, opacity: 0.18 * (1 - delay * 3)));
            Shrink(t);
        }

        public void Card(double t)
        {
            // The box grows by 8 units normally but shrinks by 14 in full-screen mode.
            var spread = (full ? -14.0 : 8.0) * unit;
            if (t < 0.3)
            {
                var u = AnimationEasing.Out(t / 0.3);
                // The radius rises from 4 to 10 over this phase, which is where the second phase's
                // Lerp(10, 6, v) starts, so the corners do not jump at t = 0.3.
                Add(Piece(source.Grown(spread * u), radius: 4 + 6 * u, card: u, shadow: u, white: true));
                return;
            }
            var v = AnimationEasing.InOut((t - 0.3) / 0.7);
            // The flight starts from the selection plus 2 × spread in each dimension and eases to
            // the card size.
            Add(Piece(AnimBox.At(Toward(v), Lerp(source.Width + 2 * spread, card.Width, v), Lerp(source.Height + 2 * spread, card.Height, v)), radius: Lerp(10, 6, v), card: 1, white: true));
        }

        public void Genie(double t)
        {
            // The picture is cut into 80 horizontal bands, and each band moves from its row in the
            // selection to the same row in the card.
            const int bands = 80;
            for (var i = 0; i < bands; i++)
            {
                var row = (double)i / bands;
                // The top row (row 0) gets delay 0.5 and the bottom row almost 0, so the bottom
                // leaves first. After scaling by 0.55, the top band starts at t = 0.275 and its
                // progress (t − 0.275) / 0.725 still reaches 1 at t = 1.
                var delay = (1 - row) * 0.5;
                var e = AnimationEasing.InOut(AnimationEasing.Clamp01((t - delay * 0.55) / (1 - delay * 0.55)));
                var y = Lerp(source.Y + row * source.Height, card.Y + row * card.Height, e);
                // Each band is drawn at least one point (or 0.9 unit) thicker than its share, so
                // adjacent bands overlap.
                var thickness = Lerp(source.Height / bands, card.Height / bands, e) + Math.Max(0.9 * unit, 1);
                var left = Lerp(source.X, card.X, e);
                var right = Lerp(source.Right, card.Right, e);
                // Source selects this band's strip of the picture in 0..1 coordinates.
                Add(new Sprite(SpriteKind.Tile, new AnimBox(left, y, right - left, thickness)) { Source = new AnimBox(0, row, 1, 1.0 / bands) });
            }
            // Over the last 15% a full card piece is added on top, with its frame and shadow
            // rising from 0 to 1.
            if (t > 0.85) Add(Piece(card, card: (t - 0.85) / 0.15, shadow: (t - 0.85) / 0.15));
        }

        /// <summary>
        /// Width and height are clamped to at least 4 units, and the angle is mirrored by side.
        /// </summary>
        private Sprite Photo((double, double) at, double width, double height, double angle, double card = 1, double border = 6, double shadow = 1) =>
            new(SpriteKind.Photo, AnimBox.At(at, Math.Max(4 * unit, width), Math.Max(4 * unit, height)))
            {
                Angle = side * angle,
                Frame = card,
                Padding = border * unit,
                Shadow = shadow,
                Radius = 8 * unit
            };

        public void Polaroid(double t)
        {
            if (t < 0.15)
            {
                // In the first 15% the photo border grows around the picture in place: up to 28
                // units wider, 40 taller, with the border going from 0.1 to 14.1 units.
                var u = t / 0.15;
                Add(Photo(Cs, source.Width + 28 * unit * u, source.Height + 40 * unit * u, 0, u, 14 * u + 0.1, u));
                return;
            }
            var v = (t - 0.15) / 0.85;
            var o = AnimationEasing.Out(v);
            // The path is eased with InOut toward a control point 120 units sideways and 180 up,
            // while size and border use Out. The border shrinks from 14 to 6, and the photo ends
            // 14 by 20 units larger than the card.
            var l = AnimationEasing.Bezier(Cs, (source.CenterX - side * 120 * unit, source.CenterY - 180 * unit), Ce, AnimationEasing.InOut(v));
            Add(Photo(l, Lerp(source.Width + 28 * unit, card.Width + 14 * unit, o), Lerp(source.Height + 40 * unit, card.Height + 20 * unit, o),
                PolaroidAngle(v), 1, Lerp(14, 6, o), 1));
        }

        public void Shatter(double t)
        {
            // The picture is cut into an 8×6 grid of 48 tiles. Each index is read row-major (c =
            // index % 8, r = index / 8) and picks its launch delay, scatter and rotation from
            // Tiles.
            const int cols = 8, rows = 6;
            // Tiles are grown by at least one point so neighbours overlap.
            var pad = Math.Max(unit, 1);
            for (var index = 0; index < cols * rows; index++)
            {
                var c = index % cols;
                var r = index / cols;
                var (delay, sx, sy, th) = Tiles[index];
                // Each tile waits for its delay and still finishes at t = 1; for example, delay
                // 0.2 at t = 0.6 gives InOut(0.5).
                var e = AnimationEasing.InOut(AnimationEasing.Clamp01((t - delay) / (1 - delay)));
                var start = (source.X + (c + 0.5) * source.Width / cols, source.Y + (r + 0.5) * source.Height / rows);
                var finish = (card.X + (c + 0.5) * card.Width / cols, card.Y + (r + 0.5) * card.Height / rows);
                // The control point is the midpoint between the tile's start and end, pushed by
                // the tile's scatter times unit, with the sideways part mirrored by side.
                var center = AnimationEasing.Bezier(start, ((start.Item1 + finish.Item1) / 2 + side * sx * unit, (start.Item2 + finish.Item2) / 2 + sy * unit), finish, e);
                Add(new Sprite(SpriteKind.Tile, AnimBox.At(center, Lerp(source.Width / cols, card.Width / cols, e) + pad, Lerp(source.Height / rows, card.Height / rows, e) + pad))
                {
                    // sin(eπ) is 0 at both ends and 1 at e = 0.5, so each tile turns by up to Th
                    // degrees mid-flight and lands straight.
                    Angle = side * th * Math.Sin(e * Math.PI),
                    Source = new AnimBox(c / (double)cols, r / (double)rows, 1.0 / cols, 1.0 / rows)
                });
            }
            // Over the last 10% the complete card piece fades its frame and shadow in over the
            // tiles.
            if (t > 0.9) Add(Piece(card, card: (t - 0.9) / 0.1, shadow: (t - 0.9) / 0.1));
        }

        public void Flip(double t)
        {
            var u = AnimationEasing.InOut(t);
            // The angle makes one full turn, and |cos| is the horizontal squash: at u = 0.25 and u
            // = 0.75 the width collapses to its minimum.
            var angle = u * 2 * Math.PI;
            var scale = Math.Abs(Math.Cos(angle));
            var width = Lerp(source.Width, card.Width, u);
            var height = Lerp(source.Height, card.Height, u);
            // While cos is negative (u between 0.25 and 0.75) the back is shown, at least 2 units
            // wide. Otherwise the picture is shown, at least 4 units wide, with its frame reaching
            // full weight at t = 2/3.
            if (Math.Cos(angle) < 0)
                Add(new Sprite(SpriteKind.Back, AnimBox.At(Toward(u), Math.Max(2 * unit, width * scale), height)) { Radius = 8 * unit });
            else
                Add(Piece(AnimBox.At(Toward(u), Math.Max(4 * unit, width * scale), height), card: Math.Min(1, t * 1.5)));
        }

        public void Shutter(double t)
        {
            if (t < 0.25)
            {
                // In the first 25% the iris radius starts at half the box diagonal plus 4 units,
                // closes to 4 units at u = 0.5, then reopens.
                var u = t / 0.25;
                Add(Piece(source, radius: 0, shadow: 0));
                Add(new Sprite(SpriteKind.Iris, source) { Radius = Math.Sqrt(source.Width * source.Width + source.Height * source.Height) / 2 * (1 - Math.Sin(u * Math.PI)) + 4 * unit });
                // The flash starts only as the iris reopens and fades from 1 to 0 by u = 1.
                if (u > 0.5) Add(new Sprite(SpriteKind.Flash, source) { Opacity = 1 - (u - 0.5) / 0.5 });
                return;
            }
            var v = (t - 0.25) / 0.75;
            const int blades = 6;
            // Six copies fly in, each 0.03 later than the one before, and copy i reaches the card
            // at v = 0.7 + 0.03i. Copy 0 is the solid lead with a shadow and, past e = 0.8, a
            // frame; the other copies are 0.12-opacity ghosts.
            for (var i = 0; i < blades; i++)
            {
                var e = AnimationEasing.InOut(AnimationEasing.Clamp01((v - i * 0.03) / 0.7));
                var box = Between(e);
                Add(Piece(box, card: e > 0.8 && i == 0 ? 1 : 0, shadow: i == 0 ? 1 : 0, opacity: i == 0 ? 1 : 0.12));
            }
            if (v > 0.7)
            {
                // After v = 0.7 a ring around the card grows from 20 to 110 units and fades out by
                // v = 1.
                var r = (v - 0.7) / 0.3;
                Add(new Sprite(SpriteKind.Ring, card) { Radius = (20 + 90 * AnimationEasing.Out(r)) * unit, Opacity = 0.7843137254901961 * (1 - r), Thickness = 4 * unit, Blur = 1.5 * unit });
            }
        }

        public void Hologram(double t)
        {
            // The seed comes from t alone, so the glitch is a function of the frame time like the
            // rest of the geometry.
            var seed = AnimationRandom.Seed(t);
            // For example, a 300-point-tall selection at unit 1 gives 100.
            var line = source.Height / (3 * unit);
            if (t < 0.3)
            {
                // In the first 30% the picture fades out as the hologram fades in. The glitch
                // count 14·sin(rπ) is 0 at both ends of the phase and peaks at 14 halfway.
                var r = t / 0.3;
                Add(new Sprite(SpriteKind.Picture, source) { Opacity = 1 - r, Darkens = true });
                Add(new Sprite(SpriteKind.Hologram, source)
                {
                    Opacity = r,
                    Offsets = AnimationRandom.Glitch(seed, (int)(14 * Math.Sin(r * Math.PI)), unit),
                    Lines = line
                });
                return;
            }
            if (t < 0.7)
            {
                var e = AnimationEasing.InOut((t - 0.3) / 0.4);
                var b = Toward(e);
                var w = Lerp(source.Width, card.Width, e);
                var h = Lerp(source.Height, card.Height, e);
                // A beam joins the selection center to the moving hologram.
                Add(Beam(Cs, b, (60, 220, 255), 0.5490196078431373, 3 * unit, 5 * unit));
                Add(new Sprite(SpriteKind.Hologram, AnimBox.At(b, w, h))
                {
                    Opacity = AnimationRandom.Flicker(seed),
                    Offsets = AnimationRandom.Glitch(seed, 6, unit * w / Math.Max(source.Width, 0.001)),
                    Lines = line
                });
                return;
            }
            // In the last 30% y sweeps from the card's top to its bottom. The picture is clipped
            // at y, the hologram gets 18 zero offsets, and a beam 6 units wider than the card on
            // each side marks the line.
            var l = (t - 0.7) / 0.3;
            var y = card.Y + card.Height * l;
            Add(new Sprite(SpriteKind.Picture, card) { Radius = 6 * unit, Frame = 1, Padding = 4 * unit, Shadow = 1, ClipBottom = y });
            Add(new Sprite(SpriteKind.Hologram, card) { Offsets = new double[18], Lines = line });
            Add(Beam((card.X - 6 * unit, y), (card.Right + 6 * unit, y), (120, 240, 255), 1, 2 * unit, 4 * unit));
        }
    }

    /// <summary>The geometry of one animation at t ∈ [0,1], in screen points — what it draws between
    /// the selection and the card. Every sprite is derived from t, so a step never leaves a frame
    /// stale: only exact datum states are rendered.</summary>
    public static IReadOnlyList<Sprite> At(CaptureAnimation animation, AnimBox source, AnimBox card, double t, double unit = 1, bool full = false, bool mirror = false)
    {
        // Every style assumes t in 0..1.
        t = AnimationEasing.Clamp01(t);
        var frame = new Frames(source, card, unit, full, mirror ? -1 : 1);
        switch (animation)
        {
            case CaptureAnimation.Shrink: frame.Shrink(t); break;
            case CaptureAnimation.FlashArc: frame.FlashArc(t); break;
            case CaptureAnimation.Lift: frame.Lift(t); break;
            case CaptureAnimation.Trail: frame.Trail(t); break;
            case CaptureAnimation.Card: frame.Card(t); break;
            case CaptureAnimation.Genie: frame.Genie(t); break;
            case CaptureAnimation.Polaroid: frame.Polaroid(t); break;
            case CaptureAnimation.Shatter: frame.Shatter(t); break;
            case CaptureAnimation.Flip: frame.Flip(t); break;
            case CaptureAnimation.Shutter: frame.Shutter(t); break;
            case CaptureAnimation.Hologram: frame.Hologram(t); break;
            // Styles not listed here show the plain card fade at the same t.
            default: return Fade(card, t, unit);
        }
        return frame.Sprites;
    }

    /// <summary>The put-away fade (t counts down to 0 at the card).</summary>
    public static IReadOnlyList<Sprite> Fade(AnimBox card, double t, double unit = 1)
    {
        // Shadow and opacity both follow Smoother(t), so t = 1 shows the card fully and t = 0
        // hides it.
        var fade = AnimationEasing.Smoother(t);
        return new[] { new Sprite(SpriteKind.Picture, card) { Radius = 6 * unit, Frame = 1, Padding = 4 * unit, Shadow = fade, Opacity = fade } };
    }

    /// <summary>
    /// The box holds the start point and a signed delta to the end point, so its width and height
    /// can be negative.
    /// </summary>
    public static Sprite Beam((double X, double Y) from, (double X, double Y) to, (byte R, byte G, byte B) color, double alpha, double width, double blur) =>
        new(SpriteKind.Beam, new AnimBox(from.X, from.Y, to.X - from.X, to.Y - from.Y))
        { Color = color, Opacity = alpha, Thickness = width, Blur = blur };

    /// <summary>The wobble-and-fall angle, in degrees, for u ∈ [0,1] within the flight —
    /// spins up to 728° first, then swings out with a decaying 8° amplitude.</summary>
    public static double PolaroidAngle(double u)
    {
        // 728° is two full turns plus 8°, the same pose as the swing's first value, 8·cos(0) = 8.
        if (u < 0.85) return AnimationEasing.Lerp(0, 728, AnimationEasing.Out(u / 0.85));
        var w = (u - 0.85) / 0.15;
        // w runs 0..1 over the last 15%; the cosine makes 1.25 full swings while the amplitude
        // falls linearly from 8° to 0.
        return 8 * Math.Cos(w * Math.PI * 2.5) * (1 - w);
    }

    /// <summary>The shatter's 8×6 tiles in row-major grid order (each tile: launch delay,
    /// scatter direction, end rotation).</summary>
    public static readonly (double Delay, double Sx, double Sy, double Th)[] Tiles =
    {
        (0.11334146769160681, -111.72826434415938, -2.83179485282632, -76.9614683998423),
        (0.18755870150734122, -42.979546587972635, -109.56019354055277, 1.3384319740956414),
        (0.013123480454694707, -21.233381228036535, -107.4260237565686, -73.67165759810429),
        (0.14858171619987987, 104.59267989505219, -97.71564699306379, -49.81698637073738),
        (0.21960162784195625, 143.26686158624182, -16.121469248850246, -18.597514562859573),
        (0.341689286957522, -145.093542202318, 34.52432262876232, -37.870328460298275),
        (0.05048927917510313, -122.30648381492213, -64.47327166165181, 56.902744641605665),
        (0.06325423297337811, 26.112052371989193, -4.995575593286873, -22.968442309368385),
        (0.1917105629983452, -139.9075280085366, -109.27178940607811, -52.927431692521225),
        (0.23813999061362506, -23.17046218579108, -63.453509332177525, 15.401135431374968),
        (0.15861453172977136, -64.07456100362165, 22.988306674048403, 35.818998071322824),
        (0.0854337787527535, 23.815587282774715, -25.464629313938744, 67.5247492032172),
        (0.25530585130372613, -67.8599152351403, 56.43147254866477, -68.74815991410682),
        (0.1463429876248295, 82.2850974608798, -92.64278376110914, -1.9866419143549905),
        (0.01372253996660318, 53.829074091006476, 17.622755918306353, 13.144669249929109),
        (0.30641723414081085, -59.60079588860904, 5.153165929258677, 16.98657787890332),
        (0.20296332149887225, -14.014293983547816, 31.194200492257437, 80.04259711942873),
        (0.16593441809687556, 52.528705751895814, -109.07950303250045, 36.268563834796296),
        (0.22649509908468404, 157.79070062932294, 27.94646158974868, -38.772804223053136),
        (0.13502700485634878, 53.968869082940216, -115.93867294999406, -6.8948484660421485),
        (0.05881693261729059, -122.52934576584579, -109.38820452036413, 48.28193792505374),
        (0.04526907770653948, -80.76325321698744, -49.62905343601912, 66.85595534273389),
        (0.028203455420048516, -16.2600316962141, -21.100816354073274, 69.00908875947223),
        (0.28674794324250946, 116.47503030352487, -69.88420838749852, -15.24662690189426),
        (0.12556990786606867, 122.94170470342942, 52.39161671351843, -62.83423695760039),
        (0.06167620497162961, -85.77380261774856, -77.999504937445, -2.7067085385558016),
        (0.20619322630628947, -75.92108182446786, -119.26315139068849, -14.589629797440978),
        (0.12923875051315387, 21.22919158604543, 51.55762659451716, 34.28885828447602),
        (0.18042200157477242, 37.62967981092086, 1.7160148409102476, -80.28127921971776),
        (0.3148365535202832, 89.59023702594328, 37.41237314420579, 53.61716181538188),
        (0.13733261741194402, -32.326773657512646, -101.36332313214163, 24.17212182342763),
        (0.02178673756654065, -138.44876293023205, -82.42262661969039, -60.78542620102247),
        (0.11901877828132018, -143.1758067551146, -119.9580092577558, -62.77231218970297),
        (0.035512528807908776, -43.644824948937284, -115.40984040009377, 67.37982792728752),
        (0.21492414572596755, -112.46384469411474, -74.5936038197261, -27.469881710333723),
        (0.12745720383489886, -120.69048615609762, 32.8086467672307, 88.7584899068485),
        (0.1630963107059768, -5.172909946793766, -104.54076091989019, -71.60622898532968),
        (0.11992254338505062, -75.27779465050237, 29.193968061880895, -60.94105010524233),
        (0.008083502365836853, 144.31538331990464, -24.913668892417547, -63.61154299816367),
        (0.19011034905874, -151.34640274490607, -24.940300631104833, 86.13022368941509),
        (0.3021637606013841, 62.78297149049661, -72.99926449871485, -23.994037482987807),
        (0.0584647120870177, 87.02013068865, -24.133368451281783, 50.22988044087188),
        (0.11538274826671682, -88.62666460698077, 26.0720244192471, 87.28668910636034),
        (0.29842007956133115, 97.94514713141359, 27.299929798567177, 43.17714366762854),
        (0.07935882151105471, 5.644391757921767, -55.99874219610753, -84.78357286655422),
        (0.009777976397722564, -70.58606750431046, -73.34861461180381, 34.6539495060222),
        (0.3347802767194682, -16.887143114648495, 48.66381622972361, 87.84685047651482),
        (0.3342502209624666, -43.31651668420285, -80.31678186067725, -49.16775118846897)
    };
}
