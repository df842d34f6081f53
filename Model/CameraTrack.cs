/*
 * Computes the camera for a point in time from a list of zoom segments, giving a scale and focus
 * plus an optional tilt, roll, drift or spotlight. State finds the active segment with SegmentAt
 * and turns its progress into a scale and focus. When a framing is present, it layers these on a
 * base scale and on a focus that follows a moving position. The chosen effect is added only while
 * a segment is active, with strength clamped to 0–1 before it feeds the effect formulas.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveTra.Model;

public sealed record CameraTrack(
    IReadOnlyList<ZoomSegment> Segments,
    ZoomEffect Effect = ZoomEffect.None,
    double Strength = 0.6,
    Framing? Framing = null)
{
    public const double RestingTilt = 0.45;

    public static double TiltAngle(double strength) => 25 * strength;
    public static double SpringBounce(double strength) => 0.04 + 0.20 * strength;
    public static double SwingAngle(double strength) => 1.5 + 4.5 * strength;
    public static double DriftAmount(double strength) => 0.03 + 0.09 * strength;
    public static double SpotlightDarkness(double strength) => 0.2 + 0.5 * strength;

    /// <summary>
    /// The binary search only works if Segments are sorted by ZoomInStart. A time before the first
    /// start, or in a gap after a segment has ended, yields null.
    /// </summary>
    public ZoomSegment? SegmentAt(double time)
    {
        // Binary search: the last segment that starts at or before the time.
        int low = 0, high = Segments.Count;
        while (low < high)
        {
            int mid = (low + high) / 2;
            if (Segments[mid].ZoomInStart <= time) low = mid + 1; else high = mid;
        }
        if (low == 0) return null;
        var segment = Segments[low - 1];
        return segment.Contains(time) ? segment : null;
    }

    public CameraState State(double time)
    {
        double strength = Math.Clamp(Strength, 0, 1);
        // Only Spring passes a bounce to Progress, so raw can leave 0–1. Raw drives the scale so
        // the overshoot shows, while the clamped progress drives focus blending and the effects.
        double bounce = Effect == ZoomEffect.Spring ? SpringBounce(strength) : 0;
        var segment = SegmentAt(time);
        double raw = segment?.Progress(time, bounce) ?? 0;
        double progress = Math.Clamp(raw, 0, 1);

        CameraState camera;
        if (Framing is { } framing)
        {
            var follow = framing.Follow.Position(time) ?? FocusPoint.Center;
            camera = new CameraState
            {
                Scale = framing.BaseScale * Math.Pow(segment?.Scale ?? 1, raw),
                Focus = segment is null ? follow : follow.Interpolated(segment.FocusAt(time, bounce), progress),
            };
        }
        else if (segment is not null)
        {
            camera = new CameraState { Scale = Math.Pow(segment.Scale, raw), Focus = segment.FocusAt(time, bounce) };
        }
        else
        {
            return new CameraState();
        }

        if (segment is null) return camera;
        switch (Effect)
        {
            case ZoomEffect.Tilt:
                var dx = camera.Focus.X - 0.5;
                var dy = camera.Focus.Y - 0.5;
                var distance = Math.Sqrt(dx * dx + dy * dy);
                // Near the centre the direction is undefined, so a fixed unit vector is used.
                // Example: focus (0.8, 0.5) gives distance 0.3, direction (1, 0) and farness
                // min(1, 0.45 + 0.36) = 0.81.
                var direction = distance > 0.02 ? (dx / distance, dy / distance) : (0.8, 0.6);
                double farness = Math.Min(1, RestingTilt + distance * 1.2);
                double motion = RestingTilt * progress + 0.55 * segment.Motion(time);
                double angle = TiltAngle(strength) * motion * farness;
                camera.Yaw = angle * direction.Item1;
                camera.Pitch = angle * direction.Item2;
                break;
            case ZoomEffect.Swing:
                camera.Roll = -SwingAngle(strength) * segment.Swing(time);
                break;
            case ZoomEffect.Drift:
                // The arc spans the whole segment, and the 0.001 floor avoids dividing by zero for
                // a zero-length segment.
                double arc = Easing.Smoother((time - segment.ZoomInStart) / Math.Max(segment.ZoomOutEnd - segment.ZoomInStart, 0.001));
                camera.Scale *= 1 + DriftAmount(strength) * progress * arc;
                break;
            case ZoomEffect.Spotlight:
                camera.Spotlight = SpotlightDarkness(strength) * progress;
                break;
        }
        return camera;
    }

    /// <summary>
    /// Has no segments, so State returns the default camera at every time.
    /// </summary>
    public static readonly CameraTrack Still = new([], ZoomEffect.None);
}
