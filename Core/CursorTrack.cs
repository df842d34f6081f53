/*
 * Turns a pointer log into a fixed-rate timeline of cursor positions and answers per-frame queries
 * against it. The constructor copies the log's clicks and shape changes and merges movement
 * reports and clicks into sorted activity times. It then walks the samples once at 120 per second,
 * interpolating the raw position and, when given a stiffness, letting a spring follow it.
 * Visibility searches the activity times, ShapeAt searches the shape changes, and Press and
 * Ripples scan the clicks. Nothing changes after construction, so queries may run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveTra.Core;

/// <summary>Perceptual rendering of a raw pointer log.</summary>
/// <remarks>
/// Pointer reports arrive as discrete steps. The timeline is therefore resampled
/// at a fixed rate and, optionally, eased toward each sample with a critically
/// damped spring. Each click adds a press and a ripple.
/// </remarks>
public sealed class CursorTrack : IEquatable<CursorTrack>
{
    /// <summary>Sample rate of the smoothed timeline.</summary>
    public const double Rate = 120;

    /// <summary>How long the click ripple runs.</summary>
    public const double RippleDuration = 0.45;

    /// <summary>
    /// Smoothed x at n / Rate seconds; empty when the log had no samples, which makes PositionAt
    /// return null and Lean return 0.
    /// </summary>
    private readonly double[] _xs;
    private readonly double[] _ys;
    private readonly CursorShapeChange[] _shapeChanges;
    private readonly double[] _activity;

    /// <summary>Clicks, in time order; the ripples replay them.</summary>
    public IReadOnlyList<Click> Clicks { get; }

    /// <summary>Builds a track of the given duration, eased toward every sample.</summary>
    /// <param name="log">The recorded pointer log.</param>
    /// <param name="duration">Length to cover, seconds.</param>
    /// <param name="smoothing">How much the path is eased, 0..1: 0 follows the log exactly, 1 settles fully.</param>
    public CursorTrack(PointerLog log, double duration, double smoothing)
        : this(log, duration, Stiffness(smoothing), keyframes: true) { }

    /// <summary>Builds a track with an explicit spring stiffness, or none to follow the log exactly.</summary>
    public static CursorTrack WithStiffness(PointerLog log, double duration, double? stiffness)
        => new(log, duration, stiffness, keyframes: true);

    private CursorTrack(PointerLog log, double duration, double? stiffness, bool keyframes)
    {
        // Collection expressions copy the log's lists, so later edits to the log do not reach the
        // track; these are set before the empty-sample return so clicks and visibility still work
        // without samples.
        Clicks = [.. log.Clicks];
        _shapeChanges = [.. log.ShapeChanges];
        _activity = [.. ActivityTimes(log.Samples, log.Clicks)];

        // Both ends are included: 2 seconds gives 241 samples at 0, 1/120, ..., 2, and a negative
        // duration counts as zero and still yields one sample.
        int count = Math.Max(1, (int)Math.Ceiling(Math.Max(duration, 0) * Rate) + 1);
        List<PointerSample> samples = log.Samples;
        if (samples.Count == 0)
        {
            _xs = [];
            _ys = [];
            return;
        }

        var xs = new double[count];
        var ys = new double[count];
        double? k = stiffness;
        double dt = 1 / Rate;
        // Sample times grow with n, so the segment only moves forward and the walk stays linear;
        // this assumes the log's samples ascend in Time.
        int segment = 0;
        (double x, double y) = (samples[0].X, samples[0].Y);
        // Starting at rest on the first report, the smoothed path begins exactly there with no
        // initial jolt.
        double vx = 0, vy = 0;

        for (int n = 0; n < count; n++)
        {
            double time = n * dt;
            while (segment + 1 < samples.Count && samples[segment + 1].Time <= time)
            {
                segment++;
            }

            (double rx, double ry) = Raw(samples, segment, time);
            // stiff acts as the spring's angular frequency and 2·stiff as critical damping, so the
            // path trails the raw one without oscillating and lags more at lower stiffness; with
            // no stiffness the raw position is copied.
            if (k is double stiff)
            {
                // A critically damped spring pulled toward the raw position.
                vx += (stiff * stiff * (rx - x) - 2 * stiff * vx) * dt;
                vy += (stiff * stiff * (ry - y) - 2 * stiff * vy) * dt;
                // Position uses the velocity just updated (semi-implicit Euler), so these steps
                // must stay in this order.
                x += vx * dt;
                y += vy * dt;
            }
            else
            {
                (x, y) = (rx, ry);
            }

            xs[n] = x;
            ys[n] = y;
        }
        _xs = xs;
        _ys = ys;
    }

    /// <summary>When something happens on camera, in order.</summary>
    /// <remarks>
    /// These are the first report, every report that moves the cursor, and every click.
    /// </remarks>
    public static List<double> ActivityTimes(
        IReadOnlyList<PointerSample> samples, IEnumerable<Click> clicks)
    {
        var times = new List<double>();
        PointerSample? previous = null;
        // The first report always counts; later ones count when they move more than 0.0008 from
        // the report just before, not from the last counted one, so a run of tiny steps adds
        // nothing.
        foreach (PointerSample sample in samples)
        {
            if (previous is PointerSample last)
            {
                if (Math.Sqrt((sample.X - last.X) * (sample.X - last.X) + (sample.Y - last.Y) * (sample.Y - last.Y)) > 0.0008)
                {
                    times.Add(sample.Time);
                }
            }
            else
            {
                times.Add(sample.Time);
            }
            previous = sample;
        }
        // Clicks join the list, which is then sorted for Visibility's binary search; duplicate
        // times are kept.
        times.AddRange(clicks.Select(c => c.Time));
        times.Sort();
        return times;
    }

    /// <summary>How visible the cursor is at this time, 0..1.</summary>
    public double Visibility(double time)
    {
        int index = 0;
        // Upper-bound search: left ends at the first activity strictly after time. Index 0 means
        // no activity yet, or none at all, so the cursor shows fully.
        int left = 0, right = _activity.Length;
        while (left < right)
        {
            int mid = (left + right) / 2;
            if (_activity[mid] <= time) left = mid + 1;
            else right = mid;
        }
        index = left;
        if (index == 0)
        {
            return 1;
        }

        double since = time - _activity[index - 1];
        // Example: last activity at 10 s and time 11.75 s give (1.75 - 1.5) / 0.5 = 0.5, and
        // Smoother gives 0.5, so the cursor is half hidden; within IdleDelay the value is 0.
        double hidden = Easing.Smoother((since - IdleDelay) / FadeOut);
        if (hidden <= 0)
        {
            return 1;
        }
        // Coming back begins shortly before the next activity.
        if (index < _activity.Length)
        {
            // The factor below is 0 at the next activity and 1 at FadeIn before it, so visibility
            // reaches 1 exactly when activity resumes and joins 1 - hidden without a jump; hidden
            // 0.5 with until 0.05 s gives about 0.9.
            double until = _activity[index] - time;
            if (until < FadeIn)
            {
                return 1 - hidden * Easing.Smoother(until / FadeIn);
            }
        }
        return 1 - hidden;
    }

    /// <summary>How far to lean at this time.</summary>
    /// <remarks>
    /// Against the horizontal motion, at full tilt from a speed of 0.33 per second; zero when still.
    /// </remarks>
    public double Lean(double time, double maximum = 12)
    {
        const double spacing = 0.03;
        // PositionAt clamps the time, so this fails only on an empty track.
        if (PositionAt(time - spacing) is not FocusPoint before
            || PositionAt(time + spacing) is not FocusPoint after)
        {
            return 0;
        }
        // Central difference over the 0.06 s between probes: x going from 0.50 to 0.52 gives 0.333
        // per second, which divided by 0.33 clamps to 1 and leans -12.
        double velocity = (after.X - before.X) / 0.06;

        double lean = -Math.Min(Math.Max(velocity / 0.33, -1), 1) * maximum;
        // Negating a zero clamp gives -0.0; this returns positive zero instead.
        return lean == 0 ? 0 : lean;
    }

    /// <summary>How to filter the log, from the 0..1 slider the settings edit.</summary>
    /// <remarks>
    /// Below 0.001 the log passes unfiltered. Above that, the stiffness falls
    /// geometrically from 60 to 9 at full smoothing.
    /// </remarks>
    public static double? Stiffness(double smoothing)
        => smoothing > 0.001 ? 60 * Math.Pow(FadeIn, Math.Min(smoothing, 1)) : null;

    private static (double x, double y) Raw(List<PointerSample> samples, int index, double time)
    {
        PointerSample first = samples[index];
        if (time <= first.Time || index + 1 >= samples.Count)
        {
            return (first.X, first.Y);
        }
        PointerSample second = samples[index + 1];
        double span = second.Time - first.Time;
        // Across a gap of a tenth of a second or more, the cursor holds its
        // place until the next report.
        if (span <= 0 || span >= 0.1)
        {
            return (first.X, first.Y);
        }
        // Reports at 0.00 s (x 0) and 0.05 s (x 1) give x 0.4 at 0.02 s; repeated timestamps were
        // held above, which avoids a zero divisor.
        double frac = (time - first.Time) / span;
        return (first.X + (second.X - first.X) * frac,
                first.Y + (second.Y - first.Y) * frac);
    }

    /// <summary>The cursor at a time, interpolated between the timeline's fixed samples.</summary>
    public FocusPoint? PositionAt(double time)
    {
        if (_xs.Length == 0)
        {
            return null;
        }
        // The time is clamped to the covered range and scaled to a fractional index: 0.0125 s
        // becomes 1.5, blending samples 1 and 2 equally; past the end, next is capped and the last
        // sample repeats.
        double position = Math.Min(Math.Max(time, 0), (_xs.Length - 1) / Rate) * Rate;
        int index = (int)Math.Floor(position);
        int next = Math.Min(index + 1, _xs.Length - 1);
        double frac = position - index;
        return new FocusPoint(
            _xs[index] + (_xs[next] - _xs[index]) * frac,
            _ys[index] + (_ys[next] - _ys[index]) * frac);
    }

    /// <summary>The shape in force at a time, or -1 when no change has happened yet.</summary>
    public int ShapeAt(double time)
    {
        int index = 0;
        // Same upper-bound search as Visibility: a change at exactly this time is already in
        // force.
        int lo = 0, hi = _shapeChanges.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_shapeChanges[mid].Time <= time) lo = mid + 1;
            else hi = mid;
        }
        index = lo;
        return index == 0 ? -1 : _shapeChanges[index - 1].Shape;
    }

    /// <summary>How pressed the cursor is at a time: dips as a click lands, settles over the next beat.</summary>
    public double Press(double time)
    {
        double amount = 0;
        foreach (Click click in Clicks)
        {
            // Overlapping clicks take the strongest press rather than summing, so the amount stays
            // in 0..1.
            double elapsed = time - click.Time;
            // The press builds over the 0.06 s before a click, with elapsed -0.03 giving 0.5, and
            // releases over 0.22 s after it, with elapsed 0.11 giving 0.5.
            if (elapsed is > -anticipation and <= 0)
            {
                amount = Math.Max(amount, Easing.Smoother((elapsed + anticipation) / anticipation));
            }
            else if (elapsed > 0 && elapsed < 0.22)
            {
                amount = Math.Max(amount, 1 - Easing.Smoother(elapsed / 0.22));
            }
        }
        return amount;
    }

    /// <summary>Ripples still travelling: each where it began and how far along it is, 0..1.</summary>
    public List<(FocusPoint At, double Progress)> Ripples(double time)
    {
        var ripples = new List<(FocusPoint, double)>();
        foreach (Click click in Clicks)
        {
            double elapsed = time - click.Time;
            // Progress is linear in time and anchored at the click's recorded point, not the
            // smoothed cursor; elapsed 0.09 s gives 0.2.
            if (elapsed is >= 0 and < RippleDuration)
            {
                ripples.Add((new FocusPoint(click.X, click.Y), elapsed / RippleDuration));
            }
        }
        return ripples;
    }
    /// <summary>How long before a click the press begins.</summary>
    private const double anticipation = 0.06;

    /// <summary>How long the cursor stays after the last activity before it begins to fade.</summary>
    public const double IdleDelay = 1.5;

    /// <summary>How long the cursor takes to fade out.</summary>
    public const double FadeOut = 0.5;

    /// <summary>How long before the next activity the cursor begins to come back.</summary>
    public const double FadeIn = 0.15;

    /// <inheritdoc />
    public bool Equals(CursorTrack? other) =>
        other is not null
        && (ReferenceEquals(this, other)
            || (_xs.AsSpan().SequenceEqual(other._xs)
                && _ys.AsSpan().SequenceEqual(other._ys)
                && Clicks.SequenceEqual(other.Clicks)
                && _shapeChanges.AsSpan().SequenceEqual(other._shapeChanges)));

    /// <inheritdoc />
    public override bool Equals(object? obj) => Equals(obj as CursorTrack);

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(_xs.Length, Clicks.Count);
}
