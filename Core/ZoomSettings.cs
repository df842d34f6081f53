namespace TorveTra.Core;

/// <summary>
/// How the zooms are put together after the edit point is found: how far in they
/// go, how long the easing around them takes, and how close zooms may sit before
/// the camera stops grading in and out between them.
/// </summary>
public record struct ZoomSettings
{
    public ZoomSettings()
    {
    }

    /// <summary>Settings for a depth and a "speed": how fast the easing around a zoom is, 0–1 slow to fast.</summary>
    public ZoomSettings(double depth, double speed) : this()
    {
        Depth = depth;
        Transition = TransitionFor(speed);
        LeadIn = Transition * 0.6;
        PanLead = Transition * 0.5;
        PanDuration = Transition * 0.8;
    }

    /// <summary>
    /// How long the easing between zooms takes, from <paramref name="speed"/> 0–1:
    /// 2.2 seconds at the slowest, 0.6 seconds at the fastest.
    /// </summary>
    public static double TransitionFor(double speed) =>
        0.6 + 1.6 * (1 - Math.Min(Math.Max(speed, 0), 1));

    /// <summary>How far in each zoom goes, 1.0 showing the whole recording.</summary>
    public double Depth = 1.8;

    /// <summary>How long a zoom takes arriving at the edit point, in seconds.</summary>
    public double LeadIn = 0.6;

    /// <summary>How long the zoom takes to ease in and, earlier, back out.</summary>
    public double Transition = 1;

    /// <summary>How long a zoom holds on the edit point, in seconds.</summary>
    public double Hold = 1.6;

    /// <summary>How far early a pan starts moving the camera toward the next zoom.</summary>
    public double PanLead = 0.5;

    /// <summary>How long the camera takes moving between zooms.</summary>
    public double PanDuration = 0.8;

    /// <summary>
    /// Zooms separated by less than this many seconds are merged into a single
    /// zoom, so the camera doesn't bounce in and out between them.
    /// </summary>
    public double MergeGap = 0.6;

    /// <summary>
    /// Minimum fraction of the output window below which motion between two zoom
    /// levels is treated as noise rather than a deliberate pan.
    /// </summary>
    public double PanThreshold = 0.12;
}
