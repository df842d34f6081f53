/*
 * Maps linear animation progress to an eased value along a cubic bezier. Ease clamps progress
 * outside (0,1), asks ParameterFor for the curve parameter whose x equals the progress, then
 * evaluates y at that parameter. Coordinate and Slope share one polynomial form, so the same code
 * serves both axes.
 */
using System;

namespace TorveTra.Animation;

/// <summary>
/// A cubic bezier easing curve with control points (X1, Y1) and (X2, Y2). The endpoints are pinned to
/// (0,0) and (1,1), x — the progress through the animation — is never overshot, while y, the value fed
/// to the renderer, may leave [0,1].
/// </summary>
public readonly record struct CubicBezier(double X1, double Y1, double X2, double Y2)
{
    /// <summary>
    /// Y1 of 1 with X1 at 0.16 starts the value about 6.25 times faster than the progress, then
    /// flattens it toward the end.
    /// </summary>
    public static CubicBezier SlideIn { get; } = new(0.16, 1.0, 0.30, 1.0);

    /// <summary>
    /// Both Y controls are 0, so y reduces to t cubed: slow at first, then accelerating.
    /// </summary>
    public static CubicBezier SlideOut { get; } = new(0.50, 0.0, 0.75, 0.0);

    /// <summary>CSS <c>ease-out</c>.</summary>
    public static CubicBezier EaseOut { get; } = new(0.0, 0.0, 0.58, 1.0);

    public double Ease(double time)
    {
        if (time <= 0) return 0;
        if (time >= 1) return 1;
        return Coordinate(ParameterFor(time), Y1, Y2);
    }

    /// <summary>
    /// One coordinate of the curve, 3(1-t)²t·p1 + 3(1-t)t²·p2 + t³, in nested form; with p1 = p2 =
    /// 0 it gives t³.
    /// </summary>
    private static double Coordinate(double t, double p1, double p2) =>
        (((1 + 3 * p1 - 3 * p2) * t + (3 * p2 - 6 * p1)) * t + 3 * p1) * t;

    /// <summary>
    /// The derivative of Coordinate with respect to t, used as the Newton step's divisor.
    /// </summary>
    private static double Slope(double t, double p1, double p2) =>
        (3 * (1 + 3 * p1 - 3 * p2) * t + 2 * (3 * p2 - 6 * p1)) * t + 3 * p1;

    /// <summary>
    /// The parameter at which the curve's x equals <paramref name="x"/>: up to 8 Newton steps, then
    /// bisection when they hit a shallow slope or miss the 1e-7 tolerance. Only called from
    /// <see cref="Ease"/>, which has already handled x outside (0,1).
    /// </summary>
    private double ParameterFor(double x)
    {
        // Progress itself is the first guess, since the curve runs from (0,0) to (1,1).
        var t = x;
        for (var i = 0; i < 8; i++)
        {
            var error = Coordinate(t, X1, X2) - x;
            if (Math.Abs(error) < 1e-7) return t;
            var slope = Slope(t, X1, X2);
            // A nearly flat slope would make the Newton step overshoot wildly, so the search
            // switches to bisection.
            if (Math.Abs(slope) < 1e-6) break;
            t -= error / slope;
        }
        var low = 0.0;
        var high = 1.0;
        // Bisection restarts from x within [0,1] and assumes the curve's x grows with t, which
        // holds when X1 and X2 lie in [0,1].
        t = x;
        while (high - low > 1e-7)
        {
            var value = Coordinate(t, X1, X2);
            if (Math.Abs(value - x) < 1e-7) return t;
            if (value < x) low = t;
            else high = t;
            t = (low + high) / 2;
        }
        return t;
    }
}
