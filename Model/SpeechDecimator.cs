/*
 * Downsamples 48 kHz audio to 16 kHz. Each incoming sample goes into a 63-slot ring buffer, and on
 * every third sample the buffer is convolved with a fixed low-pass kernel. State persists across
 * Add calls, so chunks of any size give the same output as one long call.
 */
namespace TorveTra.Model;

/// <summary>
/// Keeps every 3rd sample of a 48 kHz signal, filtered first so nothing above 8 kHz folds back as noise.
/// </summary>
/// <remarks>
/// Since 48000 divides evenly by 16000, a tick every 3 samples is exact.
/// </remarks>
public sealed class SpeechDecimator
{
  public const int InputRate = 48000;
  public const int OutputRate = 16_000;
  private const int Factor = InputRate / OutputRate;

  /// <summary>A Blackman-windowed sinc low pass at 7.2 kHz, normalised to unity gain at DC.</summary>
  private static readonly float[] s_taps = Taps(63, 0.15);

  /// <summary>
  /// Ring of the last 63 inputs, all zeros until filled. _position is the slot written next, which
  /// holds the oldest sample.
  /// </summary>
  private readonly float[] _history = new float[s_taps.Length];
  private readonly List<float> _output = [];
  private int _position;
  /// <summary>
  /// Samples at counts 0, 3, 6 and so on produce output, so the very first sample yields output
  /// with zeros behind it.
  /// </summary>
  private long _count;

  /// <summary>What has come out so far.</summary>
  public IReadOnlyList<float> Output => _output;

  /// <summary>Puts more of a film through, ready to hand to the model again.</summary>
  public void Add(ReadOnlySpan<float> samples)
  {
    foreach (var sample in samples)
    {
      _history[_position] = sample;
      _position = (_position + 1) % _history.Length;

      if (_count++ % Factor != 0) continue;

      /* Filtered over the last 63 samples once every 3rd has been kept, so the work done is the same
       * as filtering all of them and keeping every 3rd, at a third of the cost. */
      double filtered = 0;
      var index = _position;
      for (var i = 0; i < s_taps.Length; i++)
      {
        // Steps backwards from the newest sample, so tap i weighs the sample i steps back.
        index = index == 0 ? _history.Length - 1 : index - 1;
        filtered += s_taps[i] * _history[index];
      }
      _output.Add((float)filtered);
    }
  }

  /// <summary>What has been put through so far, at the model's rate.</summary>
  public float[] ToArray() => [.. _output];

  private static float[] Taps(int count, double cutoff)
  {
    var taps = new double[count];
    var middle = (count - 1) / 2.0;
    for (var i = 0; i < count; i++)
    {
      var x = i - middle;
      // A cutoff of 0.15 of 48000 is 7200 Hz. At the centre tap the sinc takes its limit, 2 × 0.15
      // = 0.3.
      var sinc = x == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * x) / (Math.PI * x);
      var window = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (count - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (count - 1));
      taps[i] = sinc * window;
    }

    // Dividing by the sum makes the taps add to 1, so a constant input comes out unchanged.
    var total = taps.Sum();
    return [.. taps.Select(t => (float)(t / total))];
  }
}
