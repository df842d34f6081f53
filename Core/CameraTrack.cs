namespace TorveTra.Core;

/// <summary>How the camera moves over a cut: its zoom segments, an effect on top, the effect's strength and an optional framing.</summary>
public sealed record CameraTrack
{
    /// <summary>The share of the tilt a zoom keeps while it holds, before motion adds more.</summary>
    public const double RestingTilt = 0.45;

    /// <summary>No animation, no camera: the cut is on screen and nothing else.</summary>
    public static readonly CameraTrack Still = new([], framing: null);

    public List<ZoomSegment> Segments { get; }
    public ZoomEffect Effect { get; }
    public double Strength { get; }
    public Framing? Framing { get; }

    public CameraTrack(List<ZoomSegment> segments, ZoomEffect effect = ZoomEffect.None, double strength = 0.6, Framing? framing = null)
    {
        Segments = segments;
        Effect = effect;
        Strength = strength;
        Framing = framing;
    }

    public bool Equals(CameraTrack? other) =>
        other is not null
        && Segments.SequenceEqual(other.Segments)
        && Effect == other.Effect
        && Strength == other.Strength
        && object.Equals(Framing, other.Framing);

    public override int GetHashCode() => HashCode.Combine(Segments.Count, Effect, Strength);

    /// <summary>Tilt amount in degrees at full zoom, as one dial drives it.</summary>
    public static double TiltAngle(double strength) => 25.0 * strength;

    /// <summary>Spring overshoot as one dial drives it.</summary>
    public static double SpringBounce(double strength) => 0.04 + 0.20 * strength;

    /// <summary>Swing amplitude in degrees as one dial drives it.</summary>
    public static double SwingAngle(double strength) => 1.5 + 4.5 * strength;

    /// <summary>Drift zoom overshoot as one dial drives it.</summary>
    public static double DriftAmount(double strength) => 0.03 + 0.09 * strength;

    /// <summary>The largest share of the scene the spotlight hides, as one dial drives it.</summary>
    public static double SpotlightDarkness(double strength) => 0.20 + 0.50 * strength;

    /// <summary>The segment visible at <paramref name="time"/>, if any.</summary>
    public ZoomSegment? SegmentAt(double time)
    {
        var low = 0;
        var high = Segments.Count;
        while (low < high)
        {
            var mid = (low + high) / 2;
            if (Segments[mid].ZoomInStart < time) low = mid + 1; else high = mid;
        }
        if (low == 0) return null;
        var candidate = Segments[low - 1];
        return candidate.Contains(time) ? candidate : null;
    }

    /// <summary>The camera at <paramref name="time"/>: the framing with each zoom segment's push applied on top.</summary>
    public CameraState StateAt(double time)
    {
        var strength = Math.Min(Math.Max(Strength, 0), 1);
        var bounce = Effect == ZoomEffect.Spring ? SpringBounce(strength) : 0;
        var segment = SegmentAt(time);
        var progress = segment?.Progress(time, bounce) ?? 0;
        var blend = Math.Min(Math.Max(progress, 0), 1);

        CameraState state;
        if (Framing is { } frame)
        {
            // The frame holds its scale exactly, and follows its subject — zoom segments ride on top.
            var follow = frame.Path.At(time);
            state = new CameraState
            {
                Scale = frame.BaseScale * Math.Pow(segment?.Scale ?? 1, progress),
                Focus = segment is null ? follow : follow.Interpolated(segment.FocusAt(time, bounce), blend),
            };
        }
        else if (segment is { } seg)
        {
            // Without a framing, the bare push.
            state = new CameraState { Scale = Math.Pow(seg.Scale, progress), Focus = seg.FocusAt(time, bounce) };
        }
        else return new CameraState();

        if (segment is not { } mark) return state;
        switch (Effect)
        {
            case ZoomEffect.Tilt:
            {
                var offX = state.Focus.X - 0.5;
                var offY = state.Focus.Y - 0.5;
                var distance = Math.Sqrt(offX * offX + offY * offY);
                var target = distance > 0.02 ? (x: offX / distance, y: offY / distance) : (x: 0.8, y: 0.6);
                var reach = Math.Min(1.0, RestingTilt + distance * 1.2);
                var presence = RestingTilt * blend + 0.55 * mark.Motion(time);
                var angle = TiltAngle(strength) * presence * reach; // the whole frame leans toward where the focus went
                state.Yaw = angle * target.x;
                state.Pitch = angle * target.y;
                break;
            }
            case ZoomEffect.Swing:
                state.Roll = -SwingAngle(strength) * mark.Swing(time); // a pendulum roll
                break;
            case ZoomEffect.Drift:
            {
                // A push that runs on past the framing — scale alone, nothing tilts.
                var phase = Easing.Smoother((time - mark.ZoomInStart) / Math.Max(mark.ZoomOutEnd - mark.ZoomInStart, 0.001));
                state.Scale = state.Scale * (1 + DriftAmount(strength) * blend * phase);
                break;
            }
            case ZoomEffect.Spotlight:
                state.Spotlight = SpotlightDarkness(strength) * blend;
                break;
        }
        return state;
    }
}
