using System.Globalization;
using TorveTra.Core;

namespace TorveTra.Media;

/// <summary>
/// Pure choice logic for the MP4 encoder and its quality arguments:
/// preference order per codec, which encoder is usable, and the
/// bitrate→flags mapping. No process spawning, so all of it is unit-testable.
/// </summary>
public static class VideoEncoders
{
    /// <summary>VA-API encodes through FFmpeg need the render node named on the command line.</summary>
    public const string VaapiDevice = "/dev/dri/renderD128";

    /// <summary>
    /// Codecs to try, best first. Hardware before software. The software
    /// fallback is mandatory: a machine without working VA-API must still export.
    ///
    /// libopenh264 is the last resort for the H.264 chain, for FFmpeg builds
    /// that lack libx264. H.265 has only libx265 as its software encoder.
    /// </summary>
    public static IReadOnlyList<string> Order(VideoCodec codec, bool vaapi)
    {
        if (codec == VideoCodec.Hevc)
            return vaapi ? ["hevc_vaapi", "libx265"] : ["libx265"];
        return vaapi ? ["h264_vaapi", "libx264", "libopenh264"] : ["libx264", "libopenh264"];
    }

    /// <summary>
    /// The encoder actually used: the best in <see cref="Order"/> that is both
    /// compiled in (<paramref name="listed"/>) and passes the
    /// <paramref name="works"/> test.
    ///
    /// H.265 falls back to H.264 rather than failing; the chosen codec comes
    /// back alongside the encoder so the file extension can follow it. Null
    /// means no encoder works.
    /// </summary>
    public static (string Encoder, VideoCodec Codec)? Pick(
        VideoCodec codec, IReadOnlySet<string> listed, Func<string, bool> works, bool vaapi)
    {
        if (codec == VideoCodec.Hevc)
            foreach (string candidate in Order(VideoCodec.Hevc, vaapi))
                if (listed.Contains(candidate) && works(candidate))
                    return (candidate, VideoCodec.Hevc);

        foreach (string candidate in Order(VideoCodec.H264, vaapi))
            if (listed.Contains(candidate) && works(candidate))
                return (candidate, VideoCodec.H264);
        return null;
    }

    /// <summary>
    /// The encoder column of <c>ffmpeg -encoders</c>: flag block, then name.
    /// Legend lines such as <c>V..... = Video</c> are skipped by rejecting "=" as a name.
    /// </summary>
    public static HashSet<string> ParseList(string output)
    {
        HashSet<string> set = new(StringComparer.Ordinal);
        foreach (string raw in output.Split('\n'))
        {
            string[] fields = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length >= 2 && fields[0].Length == 6 && fields[0][0] is 'A' or 'S' or 'V' && fields[1] != "=")
                set.Add(fields[1]);
        }
        return set;
    }

    public static bool IsVaapi(string encoder) => encoder.EndsWith("_vaapi", StringComparison.Ordinal);

    /// <summary>
    /// Target bitrate → encoder flags: the bitrate as -b:v, a 50%-higher
    /// -maxrate and, for the software encoders, a 2x -bufsize.
    /// </summary>
    public static IReadOnlyList<string> QualityArguments(string encoder, long bitRate, bool fast = false)
    {
        string b = bitRate.ToString(CultureInfo.InvariantCulture);
        string max = (bitRate * 3 / 2).ToString(CultureInfo.InvariantCulture);
        string buffer = (bitRate * 2).ToString(CultureInfo.InvariantCulture);
        if (IsVaapi(encoder))
            return ["-b:v", b, "-maxrate", max];
        switch (encoder)
        {
            case "libx264":
                return ["-preset", fast ? "veryfast" : "medium", "-b:v", b, "-maxrate", max, "-bufsize", buffer,
                    "-pix_fmt", "yuv420p", "-profile:v", "high"];
            case "libx265":
                // -tag:v hvc1 = QuickTime/Apple compatibility.
                return ["-preset", fast ? "veryfast" : "medium", "-b:v", b, "-maxrate", max, "-bufsize", buffer,
                    "-pix_fmt", "yuv420p", "-tag:v", "hvc1", "-x265-params", "log-level=error"];
            default:
                // libopenh264, or an encoder this class didn't anticipate.
                return ["-b:v", b, "-maxrate", max, "-bufsize", buffer, "-pix_fmt", "yuv420p"];
        }
    }
}
