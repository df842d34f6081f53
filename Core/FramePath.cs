/*
 * Builds at construction a grid of pointer-following samples, Rate per second, and keeps the
 * view-clamped keys beside it; Auto, Weight, Manual and At only read that state. A goal moves only
 * when the pointer leaves a dead zone around it, and a critically damped spring trails that goal.
 */
namespace TorveTra.Core;

/// <summary>A camera path sampled once per clip at a fixed rate: a damped follower of the pointer, blended with hand-set keyframes where they apply.</summary>
public sealed class FramePath : IEquatable<FramePath>
{
    public const double Rate = 60;
    public const double Stiffness = 2.6;
    public const double DeadZone = 0.28;
    public const double Blend = 0.6;

    private readonly double[] _xs;
    private readonly double[] _ys;
    private readonly FrameKeyframe[] _keys;

    public FrameView View { get; }
    public bool Follows { get; }
    public IReadOnlyList<FrameKeyframe> Keys => _keys;

    public FramePath(Func<double, FocusPoint?> pointer, double duration, FrameView view,
        IReadOnlyList<FrameKeyframe>? keys = null, bool follows = true)
    {
        View = view;
        Follows = follows;
        // The span passed to Normalized stretches to the latest key time when keys run past the
        // clip, and each key focus is clamped into the view.
        _keys = FrameKeyframes.Normalized(keys ?? Array.Empty<FrameKeyframe>(), Math.Max(duration, keys?.Select(k => k.Time).DefaultIfEmpty<double>(0).Max() ?? 0))
            .Select(k => k with { Focus = view.Clamp(k.Focus) })
            .ToArray();

        // One sample per tick plus one for the end: 2.5 s gives 150 + 1 = 151 samples, and zero or
        // negative duration still gives one, so Auto always has index 0.
        int count = Math.Max(1, (int)Math.Ceiling(Math.Max(duration, 0) * Rate) + 1);
        _xs = new double[count];
        _ys = new double[count];
        double dt = 1.0 / Rate;
        double k2 = Stiffness * Stiffness;

        FocusPoint focus = FocusPoint.Center;
        // Starts the spring at the first pointer position the clip reports, so the path does not
        // sweep in from the centre; with none seen it stays centred.
        if (follows)
        {
            for (int i = 0; i < count; i++)
            {
                if (pointer(i * dt) is { } seen) { focus = seen; break; }
            }
        }
        focus = view.Clamp(focus);

        double tx = focus.X, ty = focus.Y;
        double x = tx, y = ty, vx = 0, vy = 0;
        double jawX = 0.28 * 2 * view.HalfWidth;
        double jawY = 0.28 * 2 * view.HalfHeight;

        for (int i = 0; i < count; i++)
        {
            if (follows)
            {
                // Dead zone: the goal moves only once the pointer leaves it; a pause keeps the last goal
                if (pointer(i * dt) is { } seen)
                {
                    // A pointer past the zone's edge drags the goal until it sits on that edge:
                    // goal 0.5, half-extent 0.28, pointer 0.9 gives goal 0.62.
                    if (seen.X > tx + jawX) tx = seen.X - jawX;
                    else if (seen.X < tx - jawX) tx = seen.X + jawX;
                    if (seen.Y > ty + jawY) ty = seen.Y - jawY;
                    else if (seen.Y < ty - jawY) ty = seen.Y + jawY;
                    tx = Math.Min(Math.Max(tx, view.MinX), view.MaxX);
                    ty = Math.Min(Math.Max(ty, view.MinY), view.MaxY);
                }
            }
            // One tick of a critically damped spring towards the goal
            vx += (k2 * (tx - x) - 2 * Stiffness * vx) * dt;
            vy += (k2 * (ty - y) - 2 * Stiffness * vy) * dt;
            x += vx * dt;
            y += vy * dt;
            _xs[i] = Math.Min(Math.Max(x, view.MinX), view.MaxX);
            _ys[i] = Math.Min(Math.Max(y, view.MinY), view.MaxY);
        }
    }

    /// <summary>The followed point at an instant, linearly between stored samples.</summary>
    public FocusPoint Auto(double time)
    {
        // Time becomes a fractional sample index clamped to the grid: 0.025 s is index 1.5,
        // halfway between samples 1 and 2; at the last sample j equals i.
        double t = Math.Min(Math.Max(time, 0), (_xs.Length - 1) / Rate) * Rate;
        int i = (int)Math.Floor(t);
        int j = Math.Min(i + 1, _xs.Length - 1);
        double f = t - i;
        return new FocusPoint(_xs[i] + (_xs[j] - _xs[i]) * f, _ys[i] + (_ys[j] - _ys[i]) * f);
    }

    /// <summary>How strongly the keys rule an instant: one inside their span, easing down to none over the blend time on either side.</summary>
    public double Weight(double time)
    {
        if (_keys.Length == 0) return 0;
        double first = _keys[0].Time;
        FrameKeyframe last = _keys[^1];
        if (time >= first && time <= last.Time) return 1;
        // Outside the key span the distance to the nearer end is scaled by Blend: 0.3 s before the
        // first key gives 0.5.
        double gap = time < first ? first - time : time - last.Time;
        return 1 - Easing.Smoother(gap / Blend);
    }

    /// <summary>The pose by hand and how strongly it rules, or nothing where it rules none, so a caller mixes only towards what is there.</summary>
    public (FocusPoint Focus, double Weight)? Manual(double time)
    {
        double weight = Weight(time);
        return weight > 0 ? (ByHand(time), weight) : null;
    }

    /// <summary>The view at an instant, blended between the follower and the keys by the keys' weight.</summary>
    public FocusPoint At(double time)
    {
        double weight = Weight(time);
        // ByHand runs only when the weight is positive, which Weight grants only when keys exist,
        // so it never indexes an empty array.
        if (weight >= 1) return ByHand(time);
        FocusPoint auto = Auto(time);
        return weight > 0 ? auto.Interpolated(ByHand(time), weight) : auto;
    }

    /// <summary>The hand keys alone: held past either end, eased between neighbouring keys.</summary>
    private FocusPoint ByHand(double time)
    {
        if (time <= _keys[0].Time) return _keys[0].Focus;
        if (time >= _keys[^1].Time) return _keys[^1].Focus;
        // Upper-bound search for the first key later than time, relying on keys in time order; the
        // early returns keep lo between 1 and the last index.
        int lo = 0, hi = _keys.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_keys[mid].Time <= time) lo = mid + 1;
            else hi = mid;
        }
        FrameKeyframe a = _keys[lo - 1], b = _keys[lo];
        return a.Focus.Interpolated(b.Focus, Easing.Smoother((time - a.Time) / Math.Max(b.Time - a.Time, 1e-4)));
    }

    /// <summary>
    /// Equality compares every stored sample; the hash uses only fields Equals also compares, so
    /// equal paths hash alike.
    /// </summary>
    public bool Equals(FramePath? other) => other is not null && (ReferenceEquals(this, other) ||
        (View == other.View && Follows == other.Follows && Keys.SequenceEqual(other.Keys)
        && _xs.AsSpan().SequenceEqual(other._xs) && _ys.AsSpan().SequenceEqual(other._ys)));
    public override bool Equals(object? obj) => Equals(obj as FramePath);
    public override int GetHashCode() => HashCode.Combine(_xs.Length, Keys.Count, View);
}
