namespace TorveTra.Core;

/// <summary>
/// Shutter-angle temporal blur for camera moves.
/// </summary>
/// <remarks>
/// A camera tilt or pan sweeps the frame across the sensor while the shutter is open,
/// smearing everything that moved — the picture is the camera held at several instants
/// across the shutter and combined.
/// </remarks>
public static class MotionBlur
{
    /// <summary>
    /// Pixels of movement each shutter sample is allowed to smear on a 1080-pixel frame —
    /// how many more samples a faster camera move costs.
    /// </summary>
    public const double PixelsPerSample = 3.0;

    /// <summary>The shutter exposure in seconds at a given frame rate and shutter share of a frame.</summary>
    public static double Exposure(double amount, int frameRate = 60) =>
        Math.Max(0, Math.Min(amount, 1)) / Math.Max(frameRate, 1);

    /// <summary>
    /// The number of scenes for one frame of movement across a frame this size, up to a cap.
    /// A frame at rest is a single scene — only moving frames pay for the extra passes.
    /// </summary>
    public static int Samples(double movement, SizeD size, int maximum)
    {
        // Movement is in pixels; frames larger than 1080 allow a proportionally larger smear
        // per sample, so the same move costs no more passes at a higher resolution.
        var perSample = PixelsPerSample * Math.Max(1.0, Math.Min(size.Width, size.Height) / 1080.0);
        if (!(movement > perSample) || maximum <= 1) return 1;
        return Math.Min(maximum, (int)Math.Ceiling(movement / perSample));
    }

    /// <summary>
    /// The times a sample set is rendered at for the frame at <paramref name="time"/>.
    /// A single sample is the frame itself, so a still camera renders exactly the scene it
    /// always did; several samples are spread evenly across the shutter, centred on the frame's instant.
    /// </summary>
    public static List<double> Times(double time, double exposure, int samples)
    {
        if (samples <= 1) return [time];
        return Enumerable.Range(0, samples)
            .Select(i => time - exposure / 2 + exposure * (i + 0.5) / samples)
            .ToList();
    }
}
