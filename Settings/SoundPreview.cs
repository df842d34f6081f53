/*
 * Plays short preview sounds by mixing timed sound variations into one stereo buffer and streaming
 * it through a single shared AudioOutput.
 */
namespace TorveTra.Settings;

using TorveTra.Core;
using TorveTra.Media;

/// <summary>Tries sounds without changing how this machine is configured.</summary>
public static class SoundPreview
{
    static readonly AudioOutput s_output = new();

    public static void Click(string builtIn) => Play(new (SoundKind, int, double)[] { (SoundKind.Click, 0, 0) }, builtIn);

    public static void Typing(string builtIn) => Play(new (SoundKind, int, double)[]
    {
        (SoundKind.Key, 0, 0), (SoundKind.Key, 1, 0.12), (SoundKind.Key, 2, 0.21),
        (SoundKind.ReturnKey, 0, 0.36),
        (SoundKind.Key, 3, 0.50), (SoundKind.Key, 4, 0.60),
        (SoundKind.Delete, 0, 0.80)
    }, builtIn);

    static void Play((SoundKind key, int choice, double at)[] sequence, string builtIn)
    {
        // Synthesised once per preview, then mixed into a float buffer the
        // audio thread streams - no thread-pool workers, no polling, no Stop.
        var buffer = new float[48000 * 2 * 13 / 10]; // 1.3 s of stereo
        foreach (var (key, choice, at) in sequence)
        {
            var samples = SoundLibrary.Variation(key, choice, builtIn);
            // Each sound starts 30 ms plus its offset into the buffer; for example, offset 0.36
            // gives (0.03 + 0.36) × 48000 = frame 18720.
            int start = (int)((0.03 + at) * 48000);
            // buffer.Length / 2 is the frame count, so samples that would run past 1.3 s are cut
            // off.
            for (int i = 0; i < samples.Length && start + i < buffer.Length / 2; i++)
            {
                // Each mono sample goes to both channels at 0.8 gain, and overlapping sounds add
                // together.
                buffer[(start + i) * 2] += samples[i] * 0.8f;
                buffer[(start + i) * 2 + 1] += samples[i] * 0.8f;
            }
        }
        int position = 0;
        s_output.Play(0, frames =>
        {
            if (position >= buffer.Length)
                return null;
            var chunk = new float[frames * 2];
            // The final chunk keeps its full length but is only partly copied, so its tail stays
            // silent.
            int count = Math.Min(chunk.Length, buffer.Length - position);
            Array.Copy(buffer, position, chunk, 0, count);
            position += count;
            return chunk;
        });
    }
}
