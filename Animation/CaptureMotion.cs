/*
 * Builds, for one animation and one time value, the ordered list of sprites that make up that
 * frame. Frame clamps the time, creates a Builder that caches the source and card rectangles from
 * MotionInput, and hands off to one method per effect. Most effects move a box from the source
 * rectangle toward the card rectangle and pass it to Piece, which appends a shadow, then a frame
 * or white card, then the picture. Sprites are only appended, so their order follows the order of
 * the calls. The seeded generator drives both a fixed tile table and hologram jitter seeded from
 * the time, so the same time always gives the same sprites.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveTra.Animation;

public static class CaptureMotion
{
    public const double StandardDuration = 0.45;
    public const double FadeDuration = 0.25;
    public const double CardRadius = 12d;
    public const double CardPictureRadius = 11d;
    /// <summary>
    /// The effects offered for choosing; Standard is left out and is handled separately by
    /// Duration, Id and Frame.
    /// </summary>
    public static IReadOnlyList<CaptureAnimation> Choices { get; } =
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
        CaptureAnimation.Hologram
    ];

    /// <summary>
    /// Returns seconds. Standard stays at 0.45 even when reduced is true, every other effect drops
    /// to 0.25 when reduced, and otherwise each has its own length, for example Hologram at 1.2.
    /// </summary>
    public static double Duration(CaptureAnimation animation, bool reduced = false)
    {
        if (animation == CaptureAnimation.Standard) return StandardDuration;
        if (reduced) return FadeDuration;
        return animation switch
        {
            CaptureAnimation.Shrink => 0.55, CaptureAnimation.FlashArc => 0.75, CaptureAnimation.Lift => 0.80,
            CaptureAnimation.Trail => 0.60, CaptureAnimation.Card => 0.85, CaptureAnimation.Genie => 0.80,
            CaptureAnimation.Polaroid => 1.0, CaptureAnimation.Shatter => 0.95, CaptureAnimation.Flip => 0.85,
            CaptureAnimation.Shutter => 1.0, CaptureAnimation.Hologram => 1.2, _ => StandardDuration
        };
    }

    public static string Id(CaptureAnimation animation) => animation switch
    {
        CaptureAnimation.Shrink => "shrink", CaptureAnimation.FlashArc => "flash_arc", CaptureAnimation.Lift => "lift",
        CaptureAnimation.Trail => "trail", CaptureAnimation.Card => "card", CaptureAnimation.Genie => "genie",
        CaptureAnimation.Polaroid => "polaroid", CaptureAnimation.Shatter => "shatter", CaptureAnimation.Flip => "flip",
        CaptureAnimation.Shutter => "shutter", CaptureAnimation.Hologram => "hologram", _ => "standard"
    };

    /// <summary>
    /// Walks the enum values in declaration order and returns the first whose Id equals the text,
    /// so "flash_arc" gives FlashArc and unknown text gives null; comparison is exact and
    /// case-sensitive.
    /// </summary>
    public static CaptureAnimation? FromId(string id)
    {
        foreach (var animation in Enum.GetValues<CaptureAnimation>())
            if (Id(animation) == id) return animation;
        return null;
    }

    /// <summary>
    /// True when effects are switched off for a non-Standard animation; Standard keeps its slide
    /// either way.
    /// </summary>
    public static bool Fades(CaptureAnimation animation, bool animationEffects)
        => !animationEffects && animation != CaptureAnimation.Standard;

    /// <summary>
    /// Cubic ease-out: fast start, flat finish; for example 0.5 maps to 1 - 0.125 = 0.875.
    /// </summary>
    public static double EaseOut(double t) => 1d - Math.Pow(1d - t, 3d);
    /// <summary>
    /// Smoothstep curve, flat at both ends and 0.5 at the midpoint.
    /// </summary>
    public static double EaseInOut(double t) => 3d * t * t - 2d * t * t * t;
    /// <summary>
    /// Overshooting ease: 0 maps to 0 and 1 maps to 1, but with k = 0.6 an input of 0.8 gives about
    /// 1.011, slightly past the target before settling.
    /// </summary>
    public static double BackOut(double t, double k = 0.6) { t--; return 1d + (k + 1d) * t * t * t + k * t * t; }
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;
    /// <summary>
    /// Quadratic curve through p0 and p2, pulled toward the control point p1; at t = 0.5 it returns
    /// 0.25·p0 + 0.5·p1 + 0.25·p2.
    /// </summary>
    public static (double X, double Y) Bezier((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, double t)
        => ((1 - t) * (1 - t) * p0.X + 2 * (1 - t) * t * p1.X + t * t * p2.X,
            (1 - t) * (1 - t) * p0.Y + 2 * (1 - t) * t * p1.Y + t * t * p2.Y);

    private static double Clamp01(double value) => Math.Clamp(value, 0d, 1d);

    /// <summary>
    /// 48 tiles, one per cell of the 8 by 6 shatter grid: start delay, curve offsets in x and y,
    /// and peak spin in degrees.
    /// </summary>
    public static IReadOnlyList<(double X, double Y, double Rotation, double Drift)> ShatterTiles { get; } = MakeTiles();
    private static (double, double, double, double)[] MakeTiles()
    {
        // Fixed seed, so the tiles are the same on every run; changing the seed or the order of
        // the four draws below changes every tile.
        var random = new PythonRandom(7);
        var tiles = new (double, double, double, double)[48];
        for (var i = 0; i < tiles.Length; i++)
            tiles[i] = (random.Random() * 0.35, random.Uniform(-160d, 160d), random.Uniform(-120d, 60d), random.Uniform(-90d, 90d));
        return tiles;
    }

    public static MotionSprite[] Frame(CaptureAnimation animation, MotionInput input, double t, bool reduced = false)
    {
        // NaN becomes 0 and anything outside [0, 1] is clamped, so every effect can assume a
        // normalized time.
        t = double.IsNaN(t) ? 0d : Math.Clamp(t, 0d, 1d);
        var builder = new Builder(input);
        // Standard always slides in, whatever reduced says; any other effect with reduced set
        // falls back to a plain fade with no slide.
        if (animation == CaptureAnimation.Standard) builder.Resting(CubicBezier.SlideIn.Ease(t), true);
        else if (reduced) builder.Resting(CubicBezier.EaseOut.Ease(t), false);
        else switch (animation)
        {
        case CaptureAnimation.Shrink: builder.Shrink(t); break;
        case CaptureAnimation.FlashArc: builder.FlashArc(t); break;
        case CaptureAnimation.Lift: builder.Lift(t); break;
        case CaptureAnimation.Trail: builder.Trail(t); break;
        case CaptureAnimation.Card: builder.Card(t); break;
        case CaptureAnimation.Genie: builder.Genie(t); break;
        case CaptureAnimation.Polaroid: builder.Polaroid(t); break;
        case CaptureAnimation.Shatter: builder.Shatter(t); break;
        case CaptureAnimation.Flip: builder.Flip(t); break;
        case CaptureAnimation.Shutter: builder.Shutter(t); break;
        case CaptureAnimation.Hologram: builder.Hologram(t); break;
        }
        // The array is a copy of the builder's list, so callers can keep it after the builder is
        // gone.
        return builder.Sprites.ToArray();
    }

    /// <summary>
    /// The settled end state: a Standard frame at t = 1, with no slide offset and full opacity.
    /// </summary>
    public static MotionSprite[] Resting(MotionInput input) => Frame(CaptureAnimation.Standard, input, 1d);

    /// <summary>
    /// Per-frame scratch object: holds the geometry from one MotionInput and collects sprites in
    /// the order the effect methods add them.
    /// </summary>
    private sealed class Builder
    {
        private readonly MotionInput alp;
        public readonly List<MotionSprite> Sprites;
        /// <summary>
        /// S and C are the source and card rectangles; SW, SH, CW and CH are their sizes, and cs
        /// and ce their centers.
        /// </summary>
        private readonly MotionRect S;
        private readonly MotionRect C;
        private readonly double SW;
        private readonly double SH;
        private readonly double CW;
        private readonly double CH;
        private readonly (double X, double Y) cs;
        private readonly (double X, double Y) ce;

        public Builder(MotionInput input)
        {
            alp = input;
            Sprites = new List<MotionSprite>(32);
            S = input.Source;
            C = input.Card;
            SW = input.Source.Width;
            SH = input.Source.Height;
            CW = input.Card.Width;
            CH = input.Card.Height;
            cs = (input.Source.CenterX, input.Source.CenterY);
            ce = (input.Card.CenterX, input.Card.CenterY);
        }

        private void Add(MotionSprite sprite) => Sprites.Add(sprite);
        private static (double X, double Y) Lerp2((double X, double Y) a, (double X, double Y) b, double t)
            => (Lerp(a.X, b.X, t), Lerp(a.Y, b.Y, t));
        private static MotionRect Box((double X, double Y) center, double width, double height) => MotionRect.Around(center.X, center.Y, width, height);

        /// <summary>
        /// Grows a moving box by the card frame's margins around the card, scaled by how big the
        /// box is compared with the card. For example, with a card 200 wide whose frame reaches 10
        /// further left, a box 100 wide gets sx = 0.5 and a 5-pixel left margin. A zero-sized card
        /// returns the box unchanged so there is no division by zero.
        /// </summary>
        private MotionRect FrameAround(MotionRect box)
        {
            var frame = alp.CardFrame;
            if (CW <= 0 || CH <= 0) return box;
            var sx = box.Width / CW;
            var sy = box.Height / CH;
            return MotionRect.FromEdges(box.Left - (C.Left - frame.Left) * sx, box.Top - (C.Top - frame.Top) * sy,
                box.Right + (frame.Right - C.Right) * sx, box.Bottom + (frame.Bottom - C.Bottom) * sy);
        }

        /// <summary>
        /// Shared building block: card is how far the frame or white card has appeared, sh is
        /// shadow strength, pad is the white-card border per unit of card, and clip is copied onto
        /// every sprite added.
        /// </summary>
        public void Piece(MotionRect box, double radius = 6, double card = 0, double opacity = 1, double sh = 1,
            double pad = 4, bool white = false, bool shadow = true, bool frame = true, MotionRect? clip = null)
        {
            if (shadow)
            {
                if (sh > 0)
                {
                    // With sh = 1 the blur is 16 and the shadow drops 16 / 3 = 5 pixels, using
                    // integer division; the alpha is 70 out of 255, scaled by opacity.
                    var blur = (int)(6 + 10 * sh);
                    var alpha = Math.Max(0, (int)(70 * sh * opacity));
                    Add(new MotionSprite(MotionPart.Shadow, box.Offset(0, blur / 3), alpha / 255d) { Radius = radius + 2, Blur = blur, Clip = clip });
                }
                else Add(new MotionSprite(MotionPart.Shadow, box, 0) { Radius = radius + 2, Blur = 6, Clip = clip });
            }
            var pictureBox = box;
            var pictureRadius = radius;
            if (frame)
            {
                if (white)
                {
                    Add(new MotionSprite(MotionPart.WhiteCard, box, Math.Max(0, card) * opacity) { Radius = radius + 2, Clip = clip });
                    // The picture is inset by pad times card, so with card = 1 and pad = 4 it sits
                    // 4 pixels inside the white card on every side.
                    if (card > 0) pictureBox = box.Inflate(-pad * card);
                }
                else
                {
                    var progress = Clamp01(card);
                    Add(new MotionSprite(MotionPart.CardFrame, FrameAround(box), progress * opacity) { Radius = CardRadius, Clip = clip });
                    // Without a white card, the picture's corner radius blends toward the card
                    // picture radius as the frame fades in.
                    pictureRadius = Lerp(radius, CardPictureRadius, progress);
                }
            }
            Add(new MotionSprite(MotionPart.Picture, pictureBox, opacity) { Radius = pictureRadius, Clip = clip });
        }

        public void Resting(double progress, bool slide)
        {
            var frame = alp.CardFrame;
            // When sliding, the card starts offset by half the frame width plus one toward its own
            // side of the screen; for a frame 300 wide this is 151 pixels at progress 0 and 0 at
            // progress 1.
            var offsetX = slide ? (alp.CardOnRight ? 1 : -1) * (frame.Width + 2) / 2d * (1 - progress) : 0;
            Add(new MotionSprite(MotionPart.Shadow, frame.Inflate(1).Offset(offsetX, 4), 0.35 * progress) { Radius = CardRadius, Blur = 6.666666666666667 });
            Add(new MotionSprite(MotionPart.CardFrame, frame.Offset(offsetX, 0), progress) { Radius = CardRadius });
            Add(new MotionSprite(MotionPart.Picture, C.Offset(offsetX, 0), progress) { Radius = CardPictureRadius });
        }

        public void Shrink(double t)
        {
            var p = EaseOut(t);
            // The frame only appears after t passes 0.55 and reaches full at t = 1; shadow
            // strength follows the eased progress.
            Piece(Box(Lerp2(cs, ce, p), Lerp(SW, CW, p), Lerp(SH, CH, p)), 6, Math.Max(0, (t - 0.55) / StandardDuration), 1, p);
        }

        public void FlashArc(double t)
        {
            // For the first 18% the capture stays in place under a white flash whose alpha falls
            // from 230; at t = 0.09 it is 115 out of 255.
            if (t < 0.18)
            {
                Piece(S, 0, 0, 1, 0);
                Add(new MotionSprite(MotionPart.Flash, S, (int)(230 * (1 - t / 0.18)) / 255d));
                return;
            }
            var u = EaseInOut((t - 0.18) / 0.82);
            // Arcs toward the card through a control point 200 pixels left of and 50 above the
            // source center.
            var pos = Bezier(cs, (cs.X - 200, cs.Y - 50), ce, u);
            Piece(Box(pos, Lerp(SW, CW, u), Lerp(SH, CH, u)), 6, Math.Max(0, (u - 0.6) / 0.4), 1, 0.4 + 0.6 * u);
            // A transparent flash keeps the flash sprite present after the flash phase has ended.
            Add(new MotionSprite(MotionPart.Flash, S, 0));
        }

        public void Lift(double t)
        {
            var full = alp.FullScreen;
            // The first 22% is a pulse in place: a full-screen capture shrinks by 3% and any other
            // grows by 4%.
            if (t < 0.22)
            {
                var u = EaseOut(t / 0.22);
                var factor = full ? 1 - 0.03 * u : 1 + 0.04 * u;
                Piece(Box(cs, SW * factor, SH * factor), 6, 0, 1, u);
                return;
            }
            var v = (t - 0.22) / 0.78;
            // The start scale equals the pulse's final factor, so the size does not jump at t =
            // 0.22.
            var start = full ? 0.97 : 1.04;
            // The position uses the overshooting ease while the size uses the plain ease-out; the
            // frame is full from v = 0.625.
            Piece(Box(Lerp2(cs, ce, BackOut(v)), Lerp(SW * start, CW, EaseOut(v)), Lerp(SH * start, CH, EaseOut(v))),
                6, Math.Min(1, v * 1.6));
        }

        public void Trail(double t)
        {
            // Ghost copies run 0.24, 0.16 and 0.08 behind; their opacity is 0.18 times (1 -
            // 3·lag), giving about 0.05 for the furthest and 0.14 for the nearest.
            Span<double> lags = [0.24, 0.16, 0.08];
            foreach (var lag in lags)
            {
                // Because of the lag, ghosts never quite reach the card; at t = 1 the furthest is
                // at EaseOut(0.76), about 0.986.
                var p = EaseOut(Math.Max(0, t - lag));
                Piece(Box(Lerp2(cs, ce, p), Lerp(SW, CW, p), Lerp(SH, CH, p)), 6, 0, 0.18 * (1 - lag * 3), 0, 4, false, false, false);
            }
            // The main piece is added after the ghosts, so it comes later in the list.
            Shrink(t);
        }

        public void Card(double t)
        {
            var full = alp.FullScreen;
            // The first 30% turns the capture into a white card in place: 8 pixels larger on each
            // side normally, 14 smaller for a full-screen capture, with the radius growing from 4
            // to 10.
            if (t < 0.30)
            {
                var u = EaseOut(t / 0.30);
                var inset = (full ? -14 : 8) * u;
                Piece(S.Inflate(inset), (int)(4 + 6 * u), u, 1, u, 4, true);
                return;
            }
            var v = EaseInOut((t - 0.30) / 0.70);
            // The flight starts from the size and radius that the first phase ends with, so the
            // change of phase causes no jump.
            var expand = full ? -14d : 8d;
            var nsw = SW + 2 * expand;
            var nsh = SH + 2 * expand;
            Piece(Box(Lerp2(cs, ce, v), Lerp(nsw, CW, v), Lerp(nsh, CH, v)), (int)Lerp(10, 6, v), 1, 1, 1, 4, true);
        }

        public void Genie(double t)
        {
            // The source is cut into 80 horizontal slices, each cropped to its own 1/80 of the
            // picture.
            var rows = 80;
            for (var i = 0; i < rows; i++)
            {
                var y = i / (double)rows;
                // Lower slices start earlier: the bottom slice has almost no delay, and the top
                // slice (y = 0) waits 0.275, then eases over the remaining 0.725.
                var stagger = (1 - y) * 0.5;
                var vol = EaseInOut(Clamp01((t - stagger * 0.55) / (1 - stagger * 0.55)));
                var top = Lerp(S.Top + y * SH, C.Top + y * CH, vol);
                var height = Lerp(SH / rows, CH / rows, vol);
                var left = Lerp(S.Left, C.Left, vol);
                var right = Lerp(S.Right, C.Right, vol);
                // Slice height is increased by 0.9 before rounding and is at least 1, so a height
                // of 3.2 becomes 4.
                var edge = Math.Max(1, Math.Round(height + 0.9, MidpointRounding.ToEven));
                Add(new MotionSprite(MotionPart.Picture, MotionRect.FromEdges(left, top, right, top + edge), 1)
                {
                    Crop = new MotionRect(0, y, 1, 1 / 80d)
                });
            }
            // A full piece fades in at the card over the last 15%; before that, a transparent
            // piece keeps the same sprites in the list.
            if (t > 0.85)
            {
                var a = (t - 0.85) / 0.15;
                Piece(C, 6, a, 1, a);
            }
            else Piece(C, 6, 0, 0, 0);
        }

        /// <summary>
        /// Draws a framed card turned by angle degrees: a shadow, a white card, then the picture
        /// placed inside its border and turned with it.
        /// </summary>
        private void RotatedPiece((double X, double Y) c, double w, double h, double angle, double card = 1, double border = 6, double sh = 1, double radius = 8)
        {
            // Sizes are truncated to whole pixels with a minimum of 4; the border is truncated
            // too, after scaling by card.
            w = Math.Max(4, (int)w);
            h = Math.Max(4, (int)h);
            var t = (int)(border * card);
            var iw = Math.Max(2, w - 2 * t);
            // Borders thicker than 8 add a further 2.2 borders at the bottom. For example w = 228,
            // h = 140, border 14 gives t = 14, iw = 200 and ih = 140 - 28 - 30 = 82.
            var ih = Math.Max(2, h - 2 * t - (border > 8 ? (int)(t * 2.2) : 0));
            // The sprites get the negated angle, and the picture offset is turned the same way.
            var qtAngle = -angle;
            Add(new MotionSprite(MotionPart.Shadow, MotionRect.Around(c.X + 4, c.Y + 10, w, h), sh > 0 ? 0.35 * sh : 0)
            { Radius = radius, Blur = 10, Angle = qtAngle });
            Add(new MotionSprite(MotionPart.WhiteCard, MotionRect.Around(c.X, c.Y, w, h), card) { Radius = radius, Angle = qtAngle });
            // The picture's offset from the card center is found unrotated and then rotated; in
            // the example above it is 0 across and -15 down, so the picture sits 15 pixels above
            // the center.
            var cxOffset = t + iw / 2d - w / 2d;
            var cyOffset = t + ih / 2d - h / 2d;
            var r = qtAngle * Math.PI / 180;
            var cos = Math.Cos(r);
            var sin = Math.Sin(r);
            var mx = c.X + cxOffset * cos - cyOffset * sin;
            var my = c.Y + cxOffset * sin + cyOffset * cos;
            Add(new MotionSprite(MotionPart.Picture, MotionRect.Around(mx, my, iw, ih), 1)
            { Radius = Math.Max(2, radius - 3), Angle = qtAngle });
        }

        public void Polaroid(double t)
        {
            // The first 15% grows the border from about 0.1 to 14 while the card and its shadow
            // fade in, with no rotation.
            if (t < 0.15)
            {
                var u = t / 0.15;
                RotatedPiece(cs, SW + 28 * u, SH + 40 * u, 0, u, 14 * u + 0.1, u);
                return;
            }
            var v = (t - 0.15) / 0.85;
            var eased = EaseOut(v);
            // Travels along a curve whose control point is 120 pixels left of and 180 above the
            // source center.
            var pos = Bezier(cs, (cs.X - 120, cs.Y - 180), ce, EaseInOut(v));
            // After 85% of the flight the angle becomes a shrinking cosine wobble of at most 8
            // degrees that ends at 0 when v = 1.
            var swingX = v < 0.85 ? Lerp(0, 728, eased) : 8 * Math.Cos((v - 0.85) / 0.15 * Math.PI * 2.5) * (1 - (v - 0.85) / 0.15);
            RotatedPiece(pos, Lerp(SW + 28, CW + 14, eased), Lerp(SH + 40, CH + 20, eased), swingX, 1, Lerp(14, 6, eased));
        }

        public void Shatter(double t)
        {
            for (var index = 0; index < 48; index++)
            {
                // Grid cell for each tile, 8 across and 6 down; index 13 is column 5, row 1.
                var col = index % 8;
                var row = index / 8;
                var (start, dx, dy, spin) = ShatterTiles[index];
                // Each tile waits for its own start delay from the table, then eases over the time
                // left.
                var u = EaseInOut(Clamp01((t - start) / (1 - start)));
                var sx = S.Left + (col + 0.5) * SW / 8;
                var sy = S.Top + (row + 0.5) * SH / 6;
                var ex = C.Left + (col + 0.5) * CW / 8;
                var ey = C.Top + (row + 0.5) * CH / 6;
                // Each tile flies from its source cell to the same cell in the card, bent by the
                // tile's fixed offset from the midpoint.
                var pos = Bezier((sx, sy), ((sx + ex) / 2 + dx, (sy + ey) / 2 + dy), (ex, ey), u);
                var tw = Lerp(SW / 8d, CW / 8d, u);
                var th = Lerp(SH / 6d, CH / 6d, u);
                // Tile sizes are truncated and increased by one pixel, at least 1.
                Add(new MotionSprite(MotionPart.Picture, MotionRect.Around(pos.X, pos.Y, Math.Max(1, (int)tw + 1), Math.Max(1, (int)th + 1)), 1)
                {
                    // The spin follows sin(u·π), so it is at its peak halfway and back to 0 when
                    // the tile lands.
                    Angle = -(spin * Math.Sin(u * Math.PI)),
                    Crop = new MotionRect(col / 8d, row / 6d, 0.125, 1 / 6d)
                });
            }
            // The whole card appears over the last 10% of the time.
            if (t > 0.90) Piece(C, 6, (t - 0.90) / 0.10, 1, (t - 0.90) / 0.10);
            else Piece(C, 6, 0, 0, 0);
        }

        public void Flip(double t)
        {
            var u = EaseInOut(t);
            var pos = Lerp2(cs, ce, u);
            var w = Lerp(SW, CW, u);
            var h = Lerp(SH, CH, u);
            // One full turn over the flight; cos is negative while u is between 0.25 and 0.75, and
            // the back is shown then.
            var cosv = Math.Cos(u * Math.PI * 2);
            var scal = Math.Abs(cosv);
            var showingBack = cosv < 0;
            // The width is scaled by |cos| to suggest the turn, with at least 4 pixels; the front
            // fades its frame in with t and is hidden while the back is showing.
            if (showingBack)
                Piece(Box(pos, Math.Max(4, w * scal), h), 6, 0, 0, 0);
            else
                Piece(Box(pos, Math.Max(4, w * scal), h), 6, Math.Min(1, t * 1.5), 1, 1);
            Add(new MotionSprite(MotionPart.Shadow, Box(pos, w * scal, h).Offset(0, 4), showingBack ? 60 / 255d : 0)
            { Radius = 8, Blur = CardRadius });
            Add(new MotionSprite(MotionPart.Back, Box(pos, Math.Max(2, (int)(w * scal)), Math.Max(2, (int)h)), showingBack ? 1 : 0)
            { Radius = 8 });
        }

        public void Shutter(double t)
        {
            // The first 0.25 of the time is an iris closing and opening over the source; the
            // constant is used here as a time boundary within [0, 1].
            if (t < FadeDuration)
            {
                var u2 = t / FadeDuration;
                Piece(S, 0, 0, 1, 0);
                // Five transparent copies match the five trail copies of the flight phase.
                for (var index = 1; index < 6; index++)
                {
                    Add(new MotionSprite(MotionPart.Picture, S, 0) { Radius = 6 });
                }
                var shutt = Math.Sin(u2 * Math.PI);
                // The hole goes from half the diagonal plus 4 down to 4 at the midpoint and back
                // out; a 300 by 400 source starts at 254.
                var currentHole = Math.Sqrt(SW * SW + SH * SH) / 2 * (1 - shutt) + 4;
                Add(new MotionSprite(MotionPart.Iris, S, 1) { Hole = currentHole });
                // The flash appears only in the second half and falls from 255 to 0.
                Add(new MotionSprite(MotionPart.Flash, S, u2 > 0.5 ? (int)(255 * (1 - (u2 - 0.5) / 0.5)) / 255d : 0));
                Add(new MotionSprite(MotionPart.Ring, MotionRect.Around(ce.X, ce.Y, 40, 40), 0) { Blur = 1.5 });
                return;
            }
            // The flight phase uses the remaining 0.75 of the time.
            var v = (t - FadeDuration) / 0.75;
            for (var index = 0; index < 6; index++)
            {
                // Each of the six copies starts 0.03 later than the one before and takes 0.7 of
                // the phase; index 0 is the real piece, with its frame shown once k passes 0.8.
                var k = EaseInOut(Clamp01((v - index * 0.03) / 0.7));
                var box = Box(Lerp2(cs, ce, k), Lerp(SW, CW, k), Lerp(SH, CH, k));
                if (index == 0) Piece(box, 6, k > 0.8 ? 1 : 0, 1, 1);
                else Add(new MotionSprite(MotionPart.Picture, box, 0.12) { Radius = 6 });
            }
            // A finished iris and a transparent flash keep the same kinds of sprites as in the
            // first phase.
            Add(new MotionSprite(MotionPart.Iris, S, 0) { Hole = 4 });
            Add(new MotionSprite(MotionPart.Flash, S, 0));
            if (v > 0.7)
            {
                var ringP = (v - 0.7) / 0.3;
                // After 70% of the flight a ring grows from radius 20 to 110 around the card
                // center as its alpha falls from 200 to 0.
                var ringR = 20 + 90 * EaseOut(ringP);
                Add(new MotionSprite(MotionPart.Ring, MotionRect.Around(ce.X, ce.Y, 2 * ringR, 2 * ringR), (int)(200 * (1 - ringP)) / 255d) { Blur = 1.5 });
            }
            else Add(new MotionSprite(MotionPart.Ring, MotionRect.Around(ce.X, ce.Y, 40, 40), 0) { Blur = 1.5 });
        }

        /// <summary>
        /// Cuts the picture into horizontal bands measured in picture pixels and scales each band
        /// into box; with jitter, each band may shift right by a random amount.
        /// </summary>
        private void HologramBands(MotionRect box, int jitter, double opacity, PythonRandom random)
        {
            var picW = Math.Max(1, alp.PictureWidth);
            var picH = Math.Max(1, alp.PictureHeight);
            const int bands = 18;
            // Integer division: a picture 360 tall gives bands 20 tall, 18 in all, and bands are
            // never less than 4 tall.
            var bandHeight = Math.Max(4, picH / bands);
            var xScale = box.Width / picW;
            var yScale = box.Height / picH;
            for (var top = 0; top < picH;)
            {
                var left = 0;
                var bottom = Math.Min(picH, top + bandHeight);
                if (jitter != 0)
                {
                    // Draws in [-jitter, jitter) are clamped at 0, so a band is only ever shifted
                    // right; one random number is used per band only when jitter is not zero.
                    left = Math.Max(0, (int)random.Uniform(-jitter, jitter));
                    // Jittered bands are one pixel taller than the step, so they overlap the next
                    // band slightly.
                    bottom = Math.Min(picH, top + bandHeight + 1);
                }
                // At least one pixel column stays visible.
                left = Math.Min(left, picW - 1);
                Add(new MotionSprite(MotionPart.Hologram, new MotionRect(box.Left + left * xScale, box.Top + top * yScale,
                    (picW - left) * xScale, (bottom - top) * yScale), opacity)
                { Crop = new MotionRect(0, top / (double)picH, (picW - left) / (double)picW, (bottom - top) / (double)picH) });
                top += bandHeight;
            }
        }

        public void Hologram(double t)
        {
            // Seeded from t·40 truncated, so the jitter pattern changes in steps and is the same
            // for every frame in one step; t = 0.26 gives seed 10.
            var random = new PythonRandom((uint)(int)(t * 40));
            var beam = new MotionSprite(MotionPart.Beam, MotionRect.FromEdges(cs.X, cs.Y, cs.X, cs.Y), 0)
            { Radius = 3, Blur = 5 };
            if (t < 0.30)
            {
                // First 30%: the source fades out while the bands fade in, with jitter peaking at
                // 14 pixels halfway through.
                var u = t / 0.30;
                Piece(S, 0, 0, 1 - u, 0);
                Add(beam);
                HologramBands(S, (int)(14 * Math.Sin(u * Math.PI)), u, random);
                beam.Part = MotionPart.ScanLine;
                beam.Radius = 2;
                beam.Blur = 4;
                Add(beam);
            }
            else if (t < 0.70)
            {
                // 30% to 70%: the bands move and grow toward the card while the beam stretches
                // from the source center to their center.
                var u = EaseInOut((t - 0.30) / 0.40);
                var pos = Lerp2(cs, ce, u);
                var w = Lerp(SW, CW, u);
                var h = Lerp(SH, CH, u);
                Piece(S, 0, 0, 0, 0);
                beam = new MotionSprite(MotionPart.Beam, MotionRect.FromEdges(cs.X, cs.Y, pos.X, pos.Y), 0.55 * (1 - 0))
                { Radius = 3, Blur = 5 };
                Add(beam);
                // Only the sprites added by HologramBands in this step are changed below.
                var added = Sprites.Count;
                HologramBands(Box(pos, Math.Max(2, (int)w), Math.Max(2, (int)h)), 6, 1, random);
                // All bands in this phase share one opacity in [0.55, 1.0), drawn afresh each
                // step.
                var uniform = 0.55 + StandardDuration * random.Random();
                for (var index = added; index < Sprites.Count; index++)
                    Sprites[index] = Sprites[index] with {Opacity = uniform};
                beam.Part = MotionPart.ScanLine;
                beam.Radius = 2;
                beam.Blur = 4;
                Add(beam);
            }
            else
            {
                var u = (t - 0.70) / 0.30;
                var slot = C.Top + CH * u;
                Piece(C, 6, 1, 1, 1, 4, false, true, true, MotionRect.FromEdges(-1000000, -1000000, 1000000, slot));
                Add(beam);
                HologramBands(C, 0, 1, random);
                var line = new MotionSprite(MotionPart.ScanLine, MotionRect.FromEdges(C.Left - 6, slot, C.Right + 6, slot), 1)
                { Radius = 2, Blur = 4 };
                Add(line);
            }
        }
    }
}

/// <summary>
/// Seeded 32-bit generator over a table of 624 words; the same seed always gives the same sequence.
/// </summary>
public sealed class PythonRandom
{
    private const int N = 624;
    private const int M = 397;
    private readonly uint[] _mt = new uint[N];
    private int _index;

    /// <summary>
    /// The table is filled from a fixed base value and then mixed with the one-word key in two
    /// passes.
    /// </summary>
    public PythonRandom(uint seed)
    {
        Initialize(19650218);
        var key = new[] { seed };
        var i = 1;
        var keyIndex = 0;
        for (var count = Math.Max(N, key.Length); count > 0; count--)
        {
            _mt[i] = (_mt[i] ^ ((_mt[i - 1] ^ (_mt[i - 1] >> 30)) * 1664525)) + key[keyIndex] + (uint)keyIndex;
            i++;
            keyIndex++;
            if (i >= N) { _mt[0] = _mt[N - 1]; i = 1; }
            if (keyIndex >= key.Length) keyIndex = 0;
        }
        for (var count = N - 1; count > 0; count--)
        {
            _mt[i] = (_mt[i] ^ ((_mt[i - 1] ^ (_mt[i - 1] >> 30)) * 1566083941)) - (uint)i;
            i++;
            if (i >= N) { _mt[0] = _mt[N - 1]; i = 1; }
        }
        _mt[0] = 0x80000000;
        // Setting the index to N makes the first Next refill the whole table before it returns
        // anything.
        _index = N;
    }

    private void Initialize(uint seed)
    {
        _mt[0] = seed;
        for (var i = 1; i < N; i++)
            _mt[i] = 1812433253 * (_mt[i - 1] ^ (_mt[i - 1] >> 30)) + (uint)i;
    }

    private uint Next()
    {
        // Once all 624 words have been used, the whole table is refilled at once.
        if (_index >= N)
        {
            for (var i = 0; i < N; i++)
            {
                var combined = (_mt[i] & 0x80000000) | (_mt[(i + 1) % N] & 0x7fffffff);
                _mt[i] = _mt[(i + M) % N] ^ (combined >> 1) ^ ((combined & 1) != 0 ? 0x9908b0df : 0);
            }
            _index = 0;
        }
        var y = _mt[_index++];
        // Scrambles the stored word with shifts and masks before returning it.
        y ^= y >> 11;
        y ^= (y << 7) & 0x9d2c5680;
        y ^= (y << 15) & 0xefc60000;
        y ^= y >> 18;
        return y;
    }

    public double Random()
    {
        // Takes 27 bits from one output and 26 bits from the next, joins them into a 53-bit
        // integer and divides by 2^53, giving a value in [0, 1).
        var high = Next() >> 5;
        var low = Next() >> 6;
        return (high * 67108864d + low) * (1 / 9007199254740992d);
    }

    /// <summary>
    /// Scales Random into [a, b); this is used with a &gt; b as well as a &lt; b.
    /// </summary>
    public double Uniform(double a, double b) => a + (b - a) * Random();
}
