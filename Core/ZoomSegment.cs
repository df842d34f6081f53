using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveTra.Core;

/// <summary>
/// One resolved zoom the renderer applies: it eases toward a normalized focus, holds while the clicks
/// that caused it go on, and eases back out.
/// </summary>
/// <remarks>
/// ZoomInStart..ZoomInEnd and ZoomOutStart..ZoomOutEnd are the ramps in and out; between them the
/// camera holds its scale and Pans retarget its focus.
/// </remarks>
public sealed record ZoomSegment
{
    /// <summary>The ramp in.</summary>
    public double ZoomInStart { get; set; }

    /// <summary>From here to ZoomOutStart the camera holds full scale.</summary>
    public double ZoomInEnd { get; set; }

    public double ZoomOutStart { get; set; }

    public double ZoomOutEnd { get; set; }

    /// <summary>The cruise multiplier — the zoom depth.</summary>
    public double Scale { get; set; }

    public FocusPoint Focus { get; set; }

    public List<Pan> Pans { get; init; } = new();

    /// <summary>
    /// When each click of this zoom happened, first to last. Pans only land when a click is far enough
    /// from the current focus, so these also keep the clicks that did not move the camera.
    /// </summary>
    public List<double> ClickTimes { get; init; } = new();

    public bool Equals(ZoomSegment? other) =>
        other is not null
        && ZoomInStart == other.ZoomInStart
        && ZoomInEnd == other.ZoomInEnd
        && ZoomOutStart == other.ZoomOutStart
        && ZoomOutEnd == other.ZoomOutEnd
        && Scale == other.Scale
        && Focus == other.Focus
        && Pans.SequenceEqual(other.Pans)
        && ClickTimes.SequenceEqual(other.ClickTimes);

    public override int GetHashCode() => HashCode.Combine(ZoomInStart, ZoomOutEnd, Scale, Focus);

    /// <param name="time">Seconds on the timeline.</param>
    /// <param name="bounce">
    /// Spring strength for the ramp in; 0 uses the plain camera curve.
    /// </param>
    public double Progress(double time, double bounce = 0)
    {
        if (time <= ZoomInStart || time >= ZoomOutEnd)
            return 0;
        if (time < ZoomInEnd)
        {
            var t = (time - ZoomInStart) / (ZoomInEnd - ZoomInStart);
            return bounce > 0 ? Easing.Spring(t, bounce) : CubicBezier.Camera.Evaluate(t);
        }
        if (time <= ZoomOutStart)
            return 1;
        return 1 - CubicBezier.EaseInOut.Evaluate((time - ZoomOutStart) / (ZoomOutEnd - ZoomOutStart));
    }

    /// <summary>
    /// Where the camera is looking: the focus, moved along each pan that has begun.
    /// </summary>
    public FocusPoint FocusAt(double time, double bounce = 0)
    {
        var focus = Focus;
        foreach (var p in Pans)
        {
            if (time <= p.Start) break;
            var t = (time - p.Start) / p.Duration;
            focus = p.From.Interpolated(
                p.To,
                bounce > 0 ? Easing.Spring(t, bounce) : CubicBezier.EaseInOut.Evaluate(t));
        }
        return focus;
    }

    /// <param name="time">Seconds on the timeline.</param>
    /// <returns>
    /// The direction the frame should swing with (-1 to 1): the sign of the horizontal move, shaped
    /// over the move and zero at rest.
    /// </returns>
    public double Swing(double time)
    {
        var lean = Focus.X >= 0.5 ? 1.0 : -1.0;
        var swing = 0.0;
        if (time > ZoomInStart && time < ZoomInEnd)
            swing = lean * Easing.Bump((time - ZoomInStart) / (ZoomInEnd - ZoomInStart));
        else if (time > ZoomOutStart && time < ZoomOutEnd)
            swing = -lean * Easing.Bump((time - ZoomOutStart) / (ZoomOutEnd - ZoomOutStart));

        foreach (var p in Pans)
        {
            if (time <= p.Start || time >= p.Start + p.Duration) continue;
            var walk = p.To.X >= p.From.X ? 1.0 : -1.0;
            swing += walk * Easing.Bump((time - p.Start) / p.Duration);
        }

        return Math.Min(Math.Max(swing, -1), 1);
    }

    /// <returns>How much the frame should smear this instant (0-1), the shared lens envelope.</returns>
    public double Motion(double time)
    {
        var motion = 0.0;
        if (time > ZoomInStart && time < ZoomInEnd)
            motion = Easing.Bump((time - ZoomInStart) / (ZoomInEnd - ZoomInStart));
        else if (time > ZoomOutStart && time < ZoomOutEnd)
            motion = Easing.Bump((time - ZoomOutStart) / (ZoomOutEnd - ZoomOutStart));

        foreach (var p in Pans)
            if (time > p.Start && time < p.Start + p.Duration)
                motion = Math.Max(
                    motion,
                    0.8 * Easing.Bump((time - p.Start) / p.Duration));

        return motion;
    }

    /// <returns>Whether the camera is zoomed at all at this time, ramps included.</returns>
    public bool Contains(double time) => time > ZoomInStart && time < ZoomOutEnd;

    /// <summary>
    /// A pan leg: from one focus to another over Duration seconds, starting at Start.
    /// </summary>
    public readonly record struct Pan(double Start, double Duration, FocusPoint From, FocusPoint To);
}
