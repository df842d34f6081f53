using TorveTra.Core;
using TorveTra.Media;

namespace TorveTra.Settings;

/// <summary>Plays a short reference clip in the sounds tab: a quick click for the PrintScreen button, and a typing
/// burst.</summary>
public static class SoundPreview
{
    private static readonly AudioOutput s_output = new();

    /// <summary>A single click: the first variation of whatever is standing in for PrintScreen.</summary>
    public static void Click(string builtIn) =>
        Play([(SoundKind.Click, 0, 0.0)], builtIn);

    /// <summary>Five keystrokes with the tens and tenth markers between them. The timing is fixed, so the
    /// preview always follows the same rhythm.</summary>
    public static void Typing(string builtIn) =>
        Play([
            (SoundKind.Character, 0, 0.00), (SoundKind.Character, 1, 0.12), (SoundKind.Character, 2, 0.21),
            (SoundKind.Ten, 0, 0.36),
            (SoundKind.Character, 3, 0.50), (SoundKind.Character, 4, 0.60),
            (SoundKind.Tenth, 0, 0.80)], builtIn);

    private static void Play((SoundKind Kind, int Slot, double At)[] sequence, string builtIn)
    {
        const double voiceGain = 0.8;

        var buffer = new float[124800]; // 1.3 seconds of stereo at 48 kHz
        foreach (var (kind, slot, at) in sequence)
        {
            var samples = SoundLibrary.Variation(kind, slot, builtIn);
            var start = (int)((0.03 + at) * 48000);
            for (var i = 0; i < samples.Length && start + i < buffer.Length / 2; i++)
            {
                buffer[(start + i) * 2] += samples[i] * (float)voiceGain;
                buffer[(start + i) * 2 + 1] += samples[i] * (float)voiceGain;
            }
        }

        var position = 0;
        s_output.Play(0.0, frames =>
        {
            if (position >= buffer.Length)
                return null;
            var output = new float[frames * 2];
            var count = Math.Min(output.Length, buffer.Length - position);
            Array.Copy(buffer, position, output, 0, count);
            position += count;
            return output;
        });
    }
}
