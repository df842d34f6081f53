/*
 * Maps normalized time to animation progress; Smoother and Spring clamp their input to 0..1, start
 * at 0 and end exactly at 1, while Bump returns to 0.
 */
namespace TorveTra.Core;

/// <summary>Curves that shape motion over a normalized time.</summary>
public static class Easing
{
    /// <summary>Quintic smootherstep curve, for camera motion that should settle.</summary>
    public static double Smoother(double t)
    {
        t = Math.Min(Math.Max(t, 0), 1);
        return t * t * t * (t * (t * 6 - 15) + 10);
    }

    /// <summary>A spring that settles at 1 by the end; a bounce of 0 reduces to <see cref="Smoother"/>.</summary>
    public static double Spring(double t, double bounce)
    {
        t = Math.Min(Math.Max(t, 0), 1);
        if (bounce <= 0.001)
        {
            return Smoother(t);
        }

        // Bounce is the first overshoot fraction, capped at 0.6, and the damping ratio comes from
        // the standard overshoot formula; frequency = 4 / damping makes the envelope exp(-4x),
        // about 0.018 at x = 1.
        double k = Math.Log(Math.Min(bounce, 0.6));
        double damping = -k / Math.Sqrt(Math.PI * Math.PI + k * k);
        double frequency = 4 / damping;
        double damped = frequency * Math.Sqrt(1 - damping * damping);

        double Response(double x) =>
            1 - Math.Exp(-damping * frequency * x)
                * (Math.Cos(damped * x) + damping * frequency / damped * Math.Sin(damped * x));

        // Response(1) falls slightly short of 1, so Smoother blends in the remainder and the curve
        // ends exactly at 1.
        return Response(t) + (1 - Response(1)) * Smoother(t);
    }

    /// <summary>0 → 1 → 0 across 0..1, for a dip and return. Zero outside the interval.</summary>
    public static double Bump(double t) => t > 0 && t < 1 ? Math.Sin(Math.PI * t) : 0;
}
