/*
 * Reads the master through ffmpeg for following: frames at BlurFollowing.Rate, scaled so the
 * longer side is at most Side pixels, from one time to another. Forward decodes straight through.
 * Backward decodes a second at a time, each second forward, and hands its frames out latest
 * first, so a pass can run back from its seed without holding the whole stretch in memory.
 */
using TorveTra.Core;
using TorveTra.Media;

namespace TorveTra.Tracking;

/// <summary>The master's frames, as the followers read them.</summary>
public static class AnalysisFrames
{
    /// <summary>The longer side of an analysed frame, in pixels.</summary>
    public const int Side = 960;

    /// <summary>How much Backward decodes at once, in seconds.</summary>
    private const double Chunk = 1;

    /// <summary>The frames from <paramref name="from"/> up to <paramref name="to"/>, both included.</summary>
    public static IEnumerable<AnalysisFrame> Forward(MasterInfo master, double from, double to, bool keepColor,
        CancellationToken cancel)
    {
        if (to < from) yield break;
        var (width, height) = Size(master);
        int count = (int)Math.Floor((to - from) * BlurFollowing.Rate + 1e-6) + 1;
        using var decoder = new VideoDecoder(master, from, width, height, BlurFollowing.Rate, count);
        for (int i = 0; i < count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            double time = decoder.NextTime;
            var bgra = new byte[decoder.FrameBytes];
            if (!decoder.Read(bgra)) yield break;
            yield return AnalysisFrame.FromBgra(time, decoder.Width, decoder.Height, bgra, keepColor);
        }
    }

    /// <summary>The frames from <paramref name="to"/> back down to <paramref name="from"/>, latest first.</summary>
    public static IEnumerable<AnalysisFrame> Backward(MasterInfo master, double from, double to, bool keepColor,
        CancellationToken cancel)
    {
        double end = to;
        bool first = true;
        while (end >= from)
        {
            double start = Math.Max(from, end - Chunk);
            // A later chunk already gave the frame on its own start.
            var frames = Forward(master, start, end, keepColor, cancel)
                .Where(f => first || f.Time < end - 1e-6)
                .ToList();
            for (int i = frames.Count - 1; i >= 0; i--) yield return frames[i];
            if (start <= from) yield break;
            end = start;
            first = false;
        }
    }

    /// <summary>The master's size, scaled down to Side on its longer side.</summary>
    private static (int Width, int Height) Size(MasterInfo master)
    {
        double scale = Math.Min(1, (double)Side / Math.Max(Math.Max(master.Width, master.Height), 1));
        return ((int)Math.Round(master.Width * scale), (int)Math.Round(master.Height * scale));
    }
}
