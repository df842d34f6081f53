namespace TorveTra.Model;

/// <summary>
/// The video's sections on the output timeline, from the edit list: source ranges with their playback speed, with the intro and outro bars around them. Times are snapped to timescale-600 ticks.
/// </summary>
public sealed class EditMap
{
    public const double Timescale = 600.0;

    public readonly record struct Range(double Start, double End, double OutputStart, double OutputLength, bool ContinuesPrevious = false)
    {
        public double Length => End - Start;

        public double OutputEnd => OutputStart + OutputLength;

        public double Speed => OutputLength > 0 ? Length / OutputLength : 1;

        /// <summary>Meaningfully sped up - more than twice the ordinary speed.</summary>
        public bool IsFast => Speed > 2.0 + 1e-3;
    }

    public readonly record struct Cut(double Time, double From, double To, double Before, double After);

    public IReadOnlyList<Range> Ranges { get; }
    public double Intro { get; }
    public double Outro { get; }
    public double Duration { get; }
    public IReadOnlyList<Cut> Cuts { get; }

    /// <summary>Where the shown video starts / ends on the output timeline.</summary>
    public double VideoStart => Intro;

    public double VideoEnd => Duration - Outro;

    public EditMap(EditList edits, double sourceDuration, double intro = 0, double outro = 0)
    {
        double Seconds(long ticks) => ticks / Timescale;

        var pieces = edits.Parts(sourceDuration)
            .Select(p => (a: ToTicks(p.Start), b: ToTicks(p.End), p.Speed))
            .Where(p => p.b > p.a).ToList();
        // No edits at all means the whole clip, at ordinary speed.
        if (pieces.Count == 0) pieces = [(0, Math.Max(ToTicks(sourceDuration), 1), 1.0)];

        // the intro bar comes first; the shown video starts after it
        var iv = Math.Max(ToTicks(intro), 0L);
        var ov = Math.Max(ToTicks(outro), 0L);

        var ranges = new List<Range>();
        var time = iv;
        foreach (var p in pieces)
        {
            var length = Math.Abs(p.Speed - 1.0) < 1e-9
                ? p.b - p.a
                : Math.Max((long)Math.Round((p.b - p.a) / p.Speed, MidpointRounding.AwayFromZero), 1L);
            // a range that starts where the previous one ended continues it instead of cutting
            var continues = ranges.Count > 0 && ToTicks(ranges[^1].End) == p.a;
            ranges.Add(new Range(Seconds(p.a), Seconds(p.b), Seconds(time), Seconds(length), continues));
            time += length;
        }

        Ranges = ranges;
        Intro = Seconds(iv);
        Outro = Seconds(ov);
        Duration = Seconds(time + ov);

        // Cuts are the jumps between neighbouring ranges that don't continue each other.
        var cuts = new List<Cut>();
        for (var i = 0; i + 1 < ranges.Count; i++)
        {
            var before = ranges[i];
            var after = ranges[i + 1];
            if (after.ContinuesPrevious) continue;
            cuts.Add(new Cut(after.OutputStart, before.End, after.Start, before.OutputLength, after.OutputLength));
        }
        Cuts = cuts;
    }

    internal static long ToTicks(double seconds) => (long)Math.Round(seconds * Timescale, MidpointRounding.AwayFromZero);

    /// <summary>No edits and nothing trimmed - output lines up with source from zero.</summary>
    public static EditMap Identity(double duration) => new(new EditList(), duration);

    /// <summary>The shown range an output time falls in.</summary>
    public Range? RangeAtOutput(double output)
    {
        if (output < VideoStart || output >= VideoEnd) return null;
        foreach (var r in Ranges)
            if (output < r.OutputEnd) return r;
        return Ranges.Count > 0 ? Ranges[^1] : null;
    }

    /// <summary>The source moment an output time shows, following the ramp.</summary>
    public double SourceTime(double output)
    {
        if (Ranges.Count == 0) return 0;
        if (output < Ranges[0].OutputStart) return Ranges[0].Start;
        foreach (var r in Ranges)
            if (output < r.OutputEnd) return r.Start + (output - r.OutputStart) * r.Speed;
        return Ranges[^1].End;
    }

    /// <summary>The output time a source moment plays at. Source that doesn't play maps to the start of the next range.</summary>
    public double OutputTime(double source)
    {
        foreach (var r in Ranges)
        {
            if (source < r.Start) return r.OutputStart;
            if (source <= r.End) return r.OutputStart + (source - r.Start) / r.Speed;
        }
        return VideoEnd;
    }

    /// <summary>Whether a source moment actually plays - inside a shown range, not on one of the cuts or in trimmed-off material.</summary>
    public bool Contains(double source) => Ranges.Any(r => source >= r.Start && source <= r.End);

    public double SpeedAtSource(double source)
    {
        foreach (var r in Ranges)
            if (source >= r.Start && source < r.End) return r.Speed;
        return 1.0;
    }

    /// <summary>The speed at an output time, inside the video itself - 1× over a bar.</summary>
    public double SpeedAtOutput(double output) => RangeAtOutput(output)?.Speed ?? 1.0;

    /// <summary>Output spans to mute and fade out: the bars and the meaningfully sped-up ranges, adjacent spans joined.</summary>
    public List<(double Start, double End)> QuietSpans
    {
        get
        {
            var spans = new List<(double, double)>();
            if (Intro > 0) spans.Add((0, Intro));
            foreach (var r in Ranges.Where(r => r.IsFast))
            {
                if (spans.Count > 0 && Math.Abs(spans[^1].Item2 - r.OutputStart) < 1e-9)
                {
                    spans[^1] = (spans[^1].Item1, r.OutputEnd);
                    continue;
                }
                spans.Add((r.OutputStart, r.OutputEnd));
            }
            if (Outro > 0)
            {
                if (spans.Count > 0 && Math.Abs(spans[^1].Item2 - VideoEnd) < 1e-9)
                    spans[^1] = (spans[^1].Item1, Duration);
                else
                    spans.Add((VideoEnd, Duration));
            }
            return spans;
        }
    }
}

/// <summary>The frame ladder: the rates a clip is rendered at, and the rates the editor offers.</summary>
public static class FrameRates
{
    /// <summary>
    /// Every rate a clip can be rendered at, from 24 frames a second on up.
    /// </summary>
    public static readonly IReadOnlyList<int> Standard = [24, 25, 30, 48, 50, 60, 90, 100, 120, 144, 165, 240];

    /// <summary>The rates the editor offers: the standard ladder and the screens' refresh rates, up to the higher of the recording rate and the fastest screen (at least 30).</summary>
    public static List<int> Choices(int maximum, IEnumerable<double> refreshRates)
    {
        var screen = refreshRates.Select(r => (int)Math.Round(r, MidpointRounding.AwayFromZero)).Where(r => r >= 24).ToList();
        var top = Math.Max(Math.Max(maximum, screen.DefaultIfEmpty(0).Max()), 30);
        return Standard.Where(r => r <= top).Concat(screen.Where(r => r <= top)).Distinct().Order().ToList();
    }

    /// <summary>The default choice: 60, else the highest rate under it, else the highest choice.</summary>
    public static int Preferred(IReadOnlyList<int> choices) =>
        choices.Contains(60) ? 60 : choices.LastOrDefault(r => r <= 60, choices.Count > 0 ? choices[^1] : 60);

    /// <summary>The rate to ask for, clamped to the choices.</summary>
    public static int Clamp(int wanted, IReadOnlyList<int> choices) => choices.LastOrDefault(r => r <= wanted, choices.Count > 0 ? choices[0] : wanted);
}

/// <summary>Export bit rates: 50 Mbps for 4K, 16 Mbps otherwise; HEVC takes 60% of that, and rates above 60 frames a second half as much again.</summary>
public static class ExportQuality
{
    public static int BitRate(OutputPreset output, VideoCodec codec, int frameRate)
    {
        var bitRate = output == OutputPreset.Landscape4K ? 50_000_000.0 : 16_000_000.0;
        if (codec == VideoCodec.Hevc) bitRate *= 0.6;
        if (frameRate > 60) bitRate *= 1.5;
        return (int)bitRate;
    }
}
