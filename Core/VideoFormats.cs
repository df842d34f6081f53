/*
 * Maps output presets to video formats and back, and gives each format a display title and a
 * filename form of that title. Output keeps the caller's preset when it already fits the format.
 * Titles is a replaceable delegate, and FileTitle reads it on every call.
 */
namespace TorveTra.Core;

public static class VideoFormats
{
    // Any other preset counts as landscape.
    public static VideoFormat Of(OutputPreset output) => output switch
    {
        OutputPreset.Vertical1080 => VideoFormat.Vertical,
        OutputPreset.Square1080 => VideoFormat.Square,
        _ => VideoFormat.Landscape,
    };

    // Keeps the given preset when it already has this format.
    public static OutputPreset Output(this VideoFormat format, OutputPreset own) =>
        Of(own) == format ? own : format switch
        {
            VideoFormat.Vertical => OutputPreset.Vertical1080,
            VideoFormat.Square => OutputPreset.Square1080,
            _ => OutputPreset.Landscape1080,
        };

    /// <summary>
    /// Only vertical and square formats count as framed.
    /// </summary>
    public static bool IsFramed(this VideoFormat format) => format != VideoFormat.Landscape;

    // The label's colon is replaced so the name is legal in a path on every OS.
    public static string FileTitle(this VideoFormat format) => Titles(format).Replace(':', 'x');

    /// <summary>
    /// Settable, so callers can supply other labels. FileTitle turns "Landscape 16:9" into
    /// "Landscape 16x9".
    /// </summary>
    public static Func<VideoFormat, string> Titles { get; set; } = format => format switch
    {
        VideoFormat.Landscape => "Landscape 16:9",
        VideoFormat.Vertical => "Vertical 9:16",
        _ => "Square 1:1",
    };
}
