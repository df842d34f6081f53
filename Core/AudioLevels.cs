using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// How loud a recording is, one measurement in decibels every <see cref="WordTimes.Lead"/>
/// seconds, and what of it is speech.
/// </summary>
public sealed class AudioLevels
{
    /// <summary>What silence measures, so that log of zero never comes up.</summary>
    public const float Silence = -100;

    [JsonPropertyName("levels")]
    public float[] Levels { get; init; } = [];

    public AudioLevels() { }

    public AudioLevels(IEnumerable<float> levels) => Levels = [.. levels];

    /// <summary>
    /// The level that speech rises above: well over the quietest fifth of the recording,
    /// and never under a whisper's.
    /// </summary>
    [JsonIgnore]
    public float SpeechThreshold => Math.Max(NoiseFloor + 12, -50);

    /// <summary>The typical level of what is above the threshold; null when nothing is.</summary>
    [JsonIgnore]
    public float? SpeechLevel
    {
        get
        {
            float threshold = SpeechThreshold;
            var speech = Levels.Where(l => l > threshold).Order().ToArray();
            return speech.Length == 0 ? null : speech[speech.Length / 2];
        }
    }

    private float NoiseFloor
    {
        get
        {
            if (Levels.Length == 0) return Silence;
            var sorted = Levels.Order().ToArray();
            return sorted[sorted.Length / 5];
        }
    }

    /// <summary>
    /// The stretches where speech is heard, each widened by <paramref name="pad"/> on both
    /// sides, and joined where less than <paramref name="gap"/> lies between them.
    /// </summary>
    public List<Span> Heard(double pad, double gap)
    {
        float threshold = SpeechThreshold;
        var heard = new List<Span>();
        for (int i = 0; i < Levels.Length; i++)
        {
            if (Levels[i] <= threshold) continue;
            double start = Math.Max(0, i * WordTimes.Lead - pad), end = (i + 1) * WordTimes.Lead + pad;
            if (heard.Count > 0 && start - heard[^1].Upper < gap) heard[^1] = new(heard[^1].Lower, end);
            else heard.Add(new(start, end));
        }
        return heard;
    }

    /// <summary>The level of <paramref name="count"/> samples whose squares add up to <paramref name="sum"/>.</summary>
    public static float Decibels(double sum, int count) =>
        count <= 0 || sum <= 0 ? Silence : (float)Math.Max(10 * Math.Log10(sum / count), Silence);

    /// <summary>These samples' levels, one measurement every <see cref="WordTimes.Lead"/>.</summary>
    public static AudioLevels Measure(ReadOnlySpan<float> samples, int sampleRate)
    {
        // At 16000 Hz a window is 800 samples. The last window may be shorter and is measured over
        // its own count.
        var window = (int)Math.Round(sampleRate * WordTimes.Lead);
        var levels = new List<float>();
        for (var index = 0; index < samples.Length; index += window)
        {
            var count = Math.Min(window, samples.Length - index);
            double sum = 0;
            foreach (var sample in samples.Slice(index, count)) sum += sample * (double)sample;
            levels.Add(Decibels(sum, count));
        }
        return new AudioLevels(levels);
    }
}

/// <summary>The levels a package keeps of its sound: all of it mixed, and the microphone alone.</summary>
public sealed class AudioAnalysis
{
    [JsonPropertyName("mixed")]
    public AudioLevels Mixed { get; init; } = new();

    [JsonPropertyName("microphone")]
    public AudioLevels? Microphone { get; init; }
}
