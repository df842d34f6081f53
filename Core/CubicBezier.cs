/*
 * Maps animation progress to eased progress through a cubic bezier whose ends are fixed at (0,0)
 * and (1,1). Evaluate first tries Newton's method on the x polynomial. If the slope vanishes or
 * eight steps do not converge, it falls back to bisection. Coordinate and Slope supply the
 * polynomial and its derivative for either axis, and the indexer forwards to Evaluate.
 */
namespace TorveTra.Core;

/// <summary>A CSS-style cubic-bezier timing curve, evaluated the way the web platform animates.</summary>
/// <remarks>
/// Each evaluation solves the bezier's <c>x</c> for its parameter, then reads
/// the matching <c>y</c>.
/// </remarks>
public readonly record struct CubicBezier(double X1, double Y1, double X2, double Y2)
{
    /// <summary><c>cubic-bezier(0.45, 0, 0.15, 1)</c>: the camera curve.</summary>
    public static readonly CubicBezier Camera = new(0.45, 0, 0.15, 1);

    /// <summary><c>ease-in-out</c>.</summary>
    public static readonly CubicBezier EaseInOut = new(0.42, 0, 0.58, 1);

    /// <summary>The first control point's <c>x</c>.</summary>
    public double X1 { get; init; } = X1;

    /// <summary>The first control point's <c>y</c>.</summary>
    public double Y1 { get; init; } = Y1;

    /// <summary>The second control point's <c>x</c>.</summary>
    public double X2 { get; init; } = X2;

    /// <summary>The second control point's <c>y</c>.</summary>
    public double Y2 { get; init; } = Y2;

    /// <summary>The progress at a point of the animation: 0 at the start, 1 at the end.</summary>
    public double this[double t] => Evaluate(t);

    /// <summary>Solves for the curve's <c>t</c> at a progress <paramref name="t"/>, then reads its <c>y</c>.</summary>
    public double Evaluate(double t)
    {
        double x = Math.Min(Math.Max(t, 0), 1);
        // The endpoints are returned exactly, without iteration.
        if (x is 0 or 1)
        {
            return x;
        }

        // Newton's method on Bx(u) - x.
        double u = x;
        // Example: ease-in-out at 0.5 is symmetric, so the first guess u = 0.5 already has zero
        // error and returns y = 0.5.
        for (int i = 0; i < 8; i++)
        {
            double error = Coordinate(u, X1, X2) - x;
            if (Math.Abs(error) < 1e-9)
            {
                return Coordinate(u, Y1, Y2);
            }
            double slope = Slope(u, X1, X2);
            if (Math.Abs(slope) < 1e-6)
            {
                break;
            }
            // Clamping keeps each Newton step within the curve's 0..1 parameter range.
            u = Math.Min(Math.Max(u - error / slope, 0), 1);
        }

        // Where Newton stalled the curve is still narrowed by bisection.
        double lo = 0, hi = 1;
        u = x;
        // Bisection restarts from u = x rather than Newton's last guess, and it assumes x grows
        // with u, which holds when X1 and X2 lie in 0..1; fifty halvings shrink the interval far
        // below the tolerance.
        for (int i = 0; i < 50; i++)
        {
            double error = Coordinate(u, X1, X2);
            if (Math.Abs(error - x) < 1e-9)
            {
                break;
            }
            if (error < x)
            {
                lo = u;
            }
            else
            {
                hi = u;
            }
            u = (lo + hi) / 2;
        }
        return Coordinate(u, Y1, Y2);
    }

    private static double Coordinate(double u, double p1, double p2)
    {
        double mirror = 1 - u;
        // Bernstein form with the end control points fixed at 0 and 1, so the start and end terms
        // drop out.
        return 3 * mirror * mirror * u * p1
            + 3 * mirror * u * u * p2
            + u * u * u;
    }

    private static double Slope(double u, double p1, double p2)
    {
        double mirror = 1 - u;
        return 3 * mirror * mirror * p1
            + 6 * mirror * u * (p2 - p1)
            + 3 * u * u * (1 - p2);
    }
}
