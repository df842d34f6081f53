/*
 * Precomputes a camera centre for every sixtieth of a second: a critically damped spring chases an
 * anchor, and the anchor follows the pointer only past a dead zone. Hand-set keyframes are laid
 * over that path when it is read. The constructor does all the sampling; Automatic, Position and
 * View only read the stored arrays and the normalized keyframes. Position asks Manual how far the
 * hand-set path owns a moment and eases from Automatic towards ByHand by that weight. View turns
 * the result into a crop rectangle, and both the positions and the keyframes are held inside the
 * range that keeps the window within the source.
 */
namespace TorveTra.Model;

/// <summary>
/// The camera of an export: a pointer read ahead of time, into a position for every frame.
///
/// Once the positions exist, the pointer isn't needed. That is what honouring a keyframe is: the
/// stored positions in a range are replaced with the eased line between the two frames, and
/// every frame after glides to the detection again. Nothing here reads the source at export
/// time — scrubbing the timeline uses exactly the curve the file was rendered with.
/// </summary>
public sealed class ReframePath
{
    /// <summary>The rate at which the path is worked out: fast enough that the crop never steps.</summary>
    public const double Rate = 60;


    /// <summary>
    /// Spring output sampled at Rate, where index i stands for time i / Rate; the arrays are filled
    /// once in the constructor and never resized.
    /// </summary>
    private readonly double[] _xs, _ys;
    private readonly FrameKeyframe[] _keyframes;
    /// <summary>
    /// The allowed centre range on each axis, worked out by Range. Every stored position and every
    /// keyframe is clamped into it.
    /// </summary>
    private readonly double _minX, _maxX, _minY, _maxY;


    /// <param name="window">The size of the window that pans, in source pixels.</param>
    /// <param name="duration">How long the export is.</param>
    /// <param name="pointer">Where the focus wants to be at a given moment, read ahead of time.</param>
    /// <param name="keyframes">Moments the frame was settled by hand; the path follows them.</param>
    /// <param name="follows">False holds the start still, which is the still to a video: the most relevant part of a photograph doesn't chase anything on its own.</param>
    public ReframePath(SizeD window, double duration, Func<double, FocusPoint?> pointer,
        IReadOnlyList<FrameKeyframe> keyframes, bool follows = true)
    {
        Window = window;
        Duration = Math.Max(duration, 0);
        Follows = follows;

        (_minX, _maxX) = Range(window.Width);
        (_minY, _maxY) = Range(window.Height);

        // One position for every frame of the export. The last one is included, because a frame is
        // cut before the end; the duration of thirty-three frames needs its thirty-fourth position.
        var frames = Math.Max(1, (int)Math.Ceiling(Duration * Rate) + 1);
        // A duration of 0.55 s gives ceil(33) + 1 = 34 positions. A zero duration still gets one,
        // so Automatic always has an element to read.
        _xs = new double[frames];
        _ys = new double[frames];

        var step = 1.0 / Rate;

        // How far the pointer may move before the window follows. Measured from where the window
        // already is, so finding the same pointer a second time lands the window in the same place.
        var small = DeadZone * Math.Min(window.Width, 1.0);
        // The dead-zone half-widths scale with the window. A window half the source wide gets 0.28
        // × 0.5 = 0.14 either side of the anchor, and a window of full size or more is treated as
        // size 1.
        var tall = DeadZone * Math.Min(window.Height, 1.0);


        // The first position, and what it's measured from. The camera is already looking at the
        // subject when the first frame is shown, it doesn't travel there from the centre.
        var anchor = FocusPoint.Center;
        // Scans forward for the first moment the pointer answers, so the path starts on the
        // subject. A still, or a pointer that never answers, leaves the path on the centre.
        if (follows && pointer is not null)
            for (var i = 0; i < frames; i++)
                if (pointer(i * step) is { } first)
                {
                    anchor = first;
                    break;
                }

        // The start is clamped so the spring begins at rest inside the allowed range.
        var anchorX = Math.Clamp(anchor.X, _minX, _maxX);
        var anchorY = Math.Clamp(anchor.Y, _minY, _maxY);

        // The position, and how fast it's moving. The velocity is part of the state: it's what
        // makes the camera slow down as it arrives rather than stopping where it happened to
        // overshoot.
        var x = anchorX;
        var y = anchorY;
        double vx = 0, vy = 0;

        for (var i = 0; i < frames; i++)
        {
            // A moment where the pointer returns null leaves the anchor where it was, so a gap in
            // detection holds the frame rather than recentring it.
            if (follows && pointer is not null && pointer(i * step) is { } point)
            {
                // Where the pointer is asking for, limited to the range the source has in it.
                anchorX = Math.Clamp(Keep(anchorX, point.X, small), _minX, _maxX);
                anchorY = Math.Clamp(Keep(anchorY, point.Y, tall), _minY, _maxY);
            }

            // A critically damped spring towards the anchor: it gets there, and stops where it is.
            vx += (Stiffness * Stiffness * (anchorX - x) - 2 * Stiffness * vx) * step;
            vy += (Stiffness * Stiffness * (anchorY - y) - 2 * Stiffness * vy) * step;
            // Velocity is updated before position, so each position step uses this frame's new
            // velocity. With Stiffness 2.6 and a step of 1/60, a 0.1 gap from rest adds 6.76 × 0.1
            // / 60 ≈ 0.011 to the velocity on the first frame.
            x = Math.Clamp(x + vx * step, _minX, _maxX);
            y = Math.Clamp(y + vy * step, _minY, _maxY);

            _xs[i] = x;
            _ys[i] = y;
        }

        // Keyframes are normalized against the clamped duration and then pulled into the window's
        // range, so ByHand never eases towards a centre the window cannot reach.
        _keyframes = FrameKeyframe.Normalized(keyframes, Duration)
            .Select(k => k with { X = Math.Clamp(k.X, _minX, _maxX), Y = Math.Clamp(k.Y, _minY, _maxY) })
            .ToArray();
    }


    /// <summary>The size of the window that pans, in source pixels.</summary>
    public SizeD Window { get; }

    /// <summary>How long the export is.</summary>
    public double Duration { get; }

    /// <summary>If there's a pointer at all. A still has none, so it has no moves to make either.</summary>
    public bool Follows { get; }

    /// <summary>The settled moments, limited to the window's range.</summary>
    public IReadOnlyList<FrameKeyframe> Keyframes => _keyframes;

    // The pointer's own range, so a fixed setting can't push the window past the edge at this size.
    private static (double minimum, double maximum) Range(double size) =>
        size is >= 1 or <= 0 ? (0.5, 0.5) : (size / 2, 1 - size / 2);

    /// <summary>
    /// The anchor moves only when the pointer leaves the dead zone, and then just far enough to put
    /// the pointer on its edge. Anchor 0.5, pointer 0.7 and half 0.14 give 0.56, while a pointer at
    /// 0.6 leaves the anchor at 0.5.
    /// </summary>
    private static double Keep(double anchor, double pointer, double half) =>
        pointer > anchor + half ? pointer - half
            : pointer < anchor - half ? pointer + half
            : anchor;

    /// <summary>A point, limited to the window's range.</summary>
    public FocusPoint Clamp(FocusPoint point) =>
        new(Math.Clamp(point.X, _minX, _maxX), Math.Clamp(point.Y, _minY, _maxY));

    /// <summary>
    /// Where on the source the frame shown at <paramref name="time"/> is centred: the anchor by
    /// itself away from a settled moment, the settled position at one, and the movement between
    /// them.
    /// </summary>
    public FocusPoint Position(double time)
    {
        // Manual returns 1 anywhere between the first and last keyframe, so the automatic path is
        // not even sampled there.
        var blend = Manual(time);
        if (blend >= 1) return ByHand(time);

        var automatic = Automatic(time);
        // Outside the keyframe span the weight falls away over Blend seconds and mixes the two
        // paths. With no keyframes Manual is 0, so ByHand, which needs at least one keyframe, is
        // never reached.
        return blend <= 0 ? automatic : automatic.Interpolated(ByHand(time), blend);
    }

    /// <summary>Where the detection put the frame, at <paramref name="time"/>.</summary>
    public FocusPoint Automatic(double time)
    {
        // Time is clamped to the last stored sample and scaled to a fractional index. For example,
        // 0.508 s gives t = 30.48, so i = 30 and the result lies 48% of the way to sample 31.
        var t = Math.Clamp(time, 0.0, (_xs.Length - 1) / Rate) * Rate;
        var i = (int)Math.Floor(t);
        // At the last sample next equals i, so reading at or past the end returns the final
        // position instead of indexing out of range.
        var next = Math.Min(i + 1, _xs.Length - 1);
        var f = t - i;
        return new FocusPoint(
            _xs[i] + (_xs[next] - _xs[i]) * f,
            _ys[i] + (_ys[next] - _ys[i]) * f);
    }

    /// <summary>1 where the position at this moment was settled by hand, 0 where the detection has it alone.</summary>
    public double Manual(double time)
    {
        if (_keyframes.Length == 0) return 0;

        var first = _keyframes[0].Time;
        var last = _keyframes[^1].Time;
        // Anything between the first and last keyframe is wholly hand-set, even far from both,
        // because ByHand eases from keyframe to keyframe across the whole span.
        if (time >= first && time <= last) return 1;

        // This is the distance to the nearer end of the keyframe span, in seconds. Divided by
        // Blend, it reaches 1 at 0.6 s.
        var away = time < first ? first - time : time - last;
        // A settled frame is followed by an unhurried walk back rather than an instant.
        return 1 - Easing.Smoother(away / FrameKeyframe.Blend);
    }

    private FocusPoint ByHand(double time)
    {
        // Before the first keyframe or after the last one, the nearest keyframe holds; the tails
        // in Manual fade out from that value.
        if (time <= _keyframes[0].Time) return _keyframes[0].Point;
        if (time >= _keyframes[^1].Time) return _keyframes[^1].Point;

        // A binary search for the two keyframes either side of the moment.
        int i = 0, j = _keyframes.Length - 1;
        // Invariant: keyframes[i].Time <= time < keyframes[j].Time, which the two guards above
        // establish. The loop ends when i and j are neighbours.
        while (j - i > 1)
        {
            var middle = (i + j) / 2;
            if (_keyframes[middle].Time <= time) i = middle;
            else j = middle;
        }

        var from = _keyframes[i];
        var to = _keyframes[j];
        // The 1e-4 floor keeps the division finite if two neighbours ever share a time.
        return from.Point.Interpolated(to.Point, Easing.Smoother((time - from.Time) / Math.Max(to.Time - from.Time, 1e-4)));
    }

    /// <summary>The crop at <paramref name="time"/>, centred on <see cref="Position"/> and not checked against the source's edges.</summary>
    public RectD View(double time)
    {
        var center = Position(time);
        return new RectD(center.X - Window.Width / 2, center.Y - Window.Height / 2, Window.Width, Window.Height);
    }

    /// <summary>How far the focus can land from where the window already is before it catches up.</summary>
    public const double DeadZone = 0.28;

    /// <summary>
    /// What the moves are tuned to: about this many frame-widths of movement a second at most, so
    /// nothing in the clip jerks faster than the thing it's following.
    /// </summary>
    public const double MaxSpeed = 1.3;

    /// <summary>The spring's stiffness; its damping is twice this, which is critical, so the glide doesn't overshoot its marks.</summary>
    public const double Stiffness = 2.6;

    /// <summary>The slope of the smoother easing at its middle: a move's peak speed is this times its distance over its length.</summary>
    public const double SmootherSlope = 1.875;
}
