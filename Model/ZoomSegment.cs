namespace TorveTra.Model;

/// <summary>
/// How the guided zoom is shaped. Only the depth is a judgement call; every time constant is
/// derived from the transition, and together those pin down the camera's average speed.
/// Keeping it as a small value type means the whole shot can be replayed through the same code
/// the preview will use.
/// </summary>
public sealed record ZoomSettings
{
    /// <summary>
    /// How close the camera gets, as a multiple of the recording's own scale.
    /// </summary>
    public double Depth { get; set; } = 1.8;

    /// <summary>
    /// How long before the first click of a group the camera starts travelling in: 0.6s.
    /// </summary>
    public double LeadIn { get; set; } = 0.6;

    /// <summary>
    /// How long the camera takes to travel in and, mirrored, out (<see cref="TransitionFor"/>).
    /// </summary>
    public double Transition { get; set; } = 1.0;

    /// <summary>
    /// How long the camera stays close after the last click of a group before travelling back out.
    /// </summary>
    public double Hold { get; set; } = 1.6;

    /// <summary>
    /// How long before a click a camera change towards it begins: 0.5s.
    /// </summary>
    public double PanLead { get; set; } = 0.5;

    /// <summary>
    /// The span of a camera change: 0.8s.
    /// </summary>
    public double PanDuration { get; set; } = 0.8;

    /// <summary>
    /// Extra slack allowed between two clicks that still share one zoom: 0.6s.
    /// </summary>
    public double MergeGap { get; set; } = 0.6;

    /// <summary>
    /// How close is close enough that the camera stays put: 0.12 of the frame, divided by the zoom depth.
    /// </summary>
    public double PanThreshold { get; set; } = 0.12;

    public ZoomSettings()
    {
    }

    /// <summary>
    /// Settings for a given depth and speed, with the lead-in and camera-change times scaled from
    /// the transition.
    /// </summary>
    public ZoomSettings(double depth, double speed)
    {
        Depth = depth;
        Transition = TransitionFor(speed);
        LeadIn = Transition * 0.6;
        PanLead = Transition * 0.5;
        PanDuration = Transition * 0.8;
    }

    /// <summary>
    /// The pace control: the seconds each travel into or out of a zoom takes, from 2.2s at speed 0
    /// down to 0.6s at speed 1.
    /// </summary>
    public static double TransitionFor(double speed)
    {
        return 0.6 + 1.6 * (1.0 - Math.Clamp(speed, 0.0, 1.0));
    }
}

/// <summary>
/// One guided camera exchange: a travel in, a stay at peak zoom with possible camera changes,
/// and a travel back out.
/// </summary>
public sealed record ZoomSegment
{
    public double ZoomInStart { get; init; }

    public double ZoomInEnd { get; init; }

    public double ZoomOutStart { get; init; }

    public double ZoomOutEnd { get; init; }

    public double Scale { get; init; }

    /// <summary>
    /// Where the camera aims before any camera change; <see cref="FocusAt"/> moves away from it along <see cref="Pans"/>.
    /// </summary>
    public FocusPoint Focus { get; set; }

    /// <summary>
    /// Camera changes within the segment, in time order.
    /// </summary>
    public List<Pan> Pans { get; init; } = new List<Pan>();

    /// <summary>
    /// One camera change: <see cref="From"/> until <see cref="Start"/>, easing to <see cref="To"/> over <see cref="Duration"/>.
    /// </summary>
    /// <param name="Start">When the travel begins.</param>
    /// <param name="Duration">How long it takes.</param>
    /// <param name="From">Where it leaves.</param>
    /// <param name="To">Where it arrives.</param>
    public sealed record Pan(double Start, double Duration, FocusPoint From, FocusPoint To);

    /// <summary>
    /// The times of the clicks the segment covers, in time order.
    /// </summary>
    public List<double> ClickTimes { get; init; } = new List<double>();

    /// <summary>
    /// Whether a time lies strictly inside the segment, its edges excluded.
    /// </summary>
    public bool Contains(double time)
    {
        return time > ZoomInStart && time < ZoomOutEnd;
    }

    /// <summary>
    /// How far in the camera is at a time, 0 outside the segment and 1 while it holds still: <see cref="CubicBezier.Camera"/> (or a spring when bouncing) while it travels in, <see cref="CubicBezier.EaseInOut"/> while it travels back.
    /// </summary>
    public double Progress(double time, double bounce = 0d)
    {
        if (time <= ZoomInStart || time >= ZoomOutEnd)
        {
            return 0;
        }
        if (time < ZoomInEnd)
        {
            double fraction = (time - ZoomInStart) / (ZoomInEnd - ZoomInStart);
            return bounce > 0 ? Easing.Spring(fraction, bounce) : CubicBezier.Camera.Evaluate(fraction);
        }
        if (time <= ZoomOutStart)
        {
            return 1;
        }
        return 1 - CubicBezier.EaseInOut.Evaluate((time - ZoomOutStart) / (ZoomOutEnd - ZoomOutStart));
    }

    /// <summary>
    /// Where the camera aims at a time: <see cref="Focus"/>, moved along every camera change that has begun.
    /// </summary>
    /// <param name="time">The moment asked about.</param>
    /// <param name="bounce">Above 0, camera changes ease with a spring instead of <see cref="CubicBezier.EaseInOut"/>.</param>
    public FocusPoint FocusAt(double time, double bounce = 0d)
    {
        FocusPoint focus = Focus;
        foreach (Pan pan in Pans)
        {
            if (!(time > pan.Start))
            {
                break;
            }
            double fraction = (time - pan.Start) / pan.Duration;
            focus = pan.From.Interpolated(pan.To, bounce > 0 ? Easing.Spring(fraction, bounce) : CubicBezier.EaseInOut.Evaluate(fraction));
        }
        return focus;
    }

    /// <summary>
    /// Which way the view is drifting at a time, -1 to 1: a bump over each travel, signed by the side of the frame the focus is on and opposed where the camera returns; a camera change adds a bump signed by its own horizontal direction.
    /// </summary>
    public double Swing(double time)
    {
        double inward = Focus.X >= 0.5 ? 1 : -1;
        double swing = 0;
        if (time > ZoomInStart && time < ZoomInEnd)
        {
            swing = inward * Easing.Bump((time - ZoomInStart) / (ZoomInEnd - ZoomInStart));
        }
        else if (time > ZoomOutStart && time < ZoomOutEnd)
        {
            swing = -inward * Easing.Bump((time - ZoomOutStart) / (ZoomOutEnd - ZoomOutStart));
        }
        foreach (Pan pan in Pans)
        {
            if (time > pan.Start && time < pan.Start + pan.Duration)
            {
                double outward = pan.To.X >= pan.From.X ? 1 : -1;
                swing += outward * Easing.Bump((time - pan.Start) / pan.Duration);
            }
        }
        return Math.Clamp(swing, -1, 1);
    }

    /// <summary>
    /// How fast the view is moving at a time: a bump over the travel in or out, and 0.8 of a bump over each camera change, taking the larger.
    /// </summary>
    public double Motion(double time)
    {
        double motion = 0;
        if (time > ZoomInStart && time < ZoomInEnd)
        {
            motion = Easing.Bump((time - ZoomInStart) / (ZoomInEnd - ZoomInStart));
        }
        else if (time > ZoomOutStart && time < ZoomOutEnd)
        {
            motion = Easing.Bump((time - ZoomOutStart) / (ZoomOutEnd - ZoomOutStart));
        }
        foreach (Pan pan in Pans)
        {
            if (time > pan.Start && time < pan.Start + pan.Duration)
            {
                motion = Math.Max(motion, 0.8 * Easing.Bump((time - pan.Start) / pan.Duration));
            }
        }
        return motion;
    }
}
