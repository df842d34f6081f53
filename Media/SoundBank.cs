using TorveTra.Core;

namespace TorveTra.Media;

/// <summary>Cuts each sound out of its recordings: which group it belongs to, and each of its variants at the mixer's rate.</summary>
public static class SoundBank
{
	/// <summary>The longest a sound rings; the mixer looks no further back for one still sounding.</summary>
	private const double Longest = 0.25;

	public static SoundGroup Group(SoundKind kind) => kind == SoundKind.Click ? SoundGroup.Click : SoundGroup.Typing;

	/// <summary>One variant at 48 kHz: the recording the variant picks, cut from its first loud sample, with a short fade at its end; empty when there is nothing to hear.</summary>
	public static float[] Variation(IReadOnlyList<(float[] Mono, double SampleRate)> recordings, SoundKind kind, int variant)
	{
		if (recordings.Count == 0) return [];
		var (mono, rate) = recordings[variant % recordings.Count];
		var peak = mono.Length == 0 ? 0 : mono.Max(Math.Abs);
		if (peak < 1e-4f || rate <= 0) return [];
		var onset = Array.FindIndex(mono, s => Math.Abs(s) >= peak * 0.1f);

		// Space and return sound lower than a plain key, delete a little higher; a single recording varies in pitch.
		var pitch = kind switch { SoundKind.Space => 0.85, SoundKind.ReturnKey => 0.75, SoundKind.Delete => 1.1, _ => 1.0 };
		if (recordings.Count == 1) pitch *= 1 + 0.03 * (variant % SoundPlanner.Variants - 1.5);
		var step = rate * pitch / AudioMixer.Rate;
		var length = (int)Math.Min((mono.Length - onset) / step, Longest * AudioMixer.Rate);
		var fade = Math.Max(Math.Min(length, AudioMixer.Rate / 200), 1);
		var result = new float[length];
		for (var i = 0; i < length; i++)
		{
			var at = onset + i * step;
			var j = (int)at;
			var next = j + 1 < mono.Length ? mono[j + 1] : 0f;
			result[i] = (mono[j] + (next - mono[j]) * (float)(at - j)) * Math.Min(1f, (length - i) / (float)fade);
		}
		return result;
	}
}
