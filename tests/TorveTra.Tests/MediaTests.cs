using TorveTra.Core;
using TorveTra.Media;
using Xunit;

namespace TorveTra.Tests;

public class MediaTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torvetra-media-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task ClipDecodesToFrames()
    {
        var clip = Path.Combine(_folder, "clip.mp4");
        await FFmpeg.RunAsync(["-v", "error", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=10:duration=1", "-c:v", "mpeg4", "-y", clip]);
        var master = await MasterInfo.ReadAsync(clip);
        Assert.Equal((64, 48), (master.Width, master.Height));

        using var decoder = new VideoDecoder(master, 0, 32, 24);
        var frame = new byte[decoder.FrameBytes];
        var frames = 0;
        while (decoder.Read(frame)) frames++;
        Assert.Equal(32 * 24 * 4, decoder.FrameBytes);
        Assert.Equal(10, frames);
        Assert.Contains(frame, b => b != 0);
    }

    [Fact]
    public async Task OneTrackDecodedTwiceAtOnceGivesBoth()
    {
        // Long enough that the second decode starts writing before the first has finished.
        var sound = Path.Combine(_folder, "sound.wav");
        await FFmpeg.RunAsync(["-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=60", "-y", sound]);
        var tracks = await Task.WhenAll(PcmTrack.DecodeAsync(sound, 0, 0), PcmTrack.DecodeAsync(sound, 0, 0));
        Assert.All(tracks, t => Assert.Equal(60 * 48000, t.Length));
        foreach (var track in tracks) track.Dispose();
    }

    [Fact]
    public void MixFollowsTheCut()
    {
        // Three seconds of microphone, loud in the middle second, which is cut; the system track stays level.
        var microphone = new float[3 * 48000 * 2];
        for (var i = 0; i < microphone.Length; i++) microphone[i] = i / 2 / 48000 == 1 ? 0.9f : 0.1f;
        var system = Enumerable.Repeat(0.1f, microphone.Length).ToArray();
        var edits = new EditList();
        edits.Split(1, 3);
        edits.Split(2, 3);
        edits.ToggleRemoved(1, 3);
        var plan = new RenderPlan { Style = new ProjectStyle(), Camera = CameraTrack.Still, Edits = new EditMap(edits, 3), AudioSources = [AudioSource.Microphone, AudioSource.System] };

        var mixer = new AudioMixer(plan, [new PcmTrack(microphone), new PcmTrack(system)], null);
        var wav = Path.Combine(_folder, "mix.wav");
        mixer.WriteWav(wav);

        var (mono, rate) = Wav.ReadMono(wav);
        Assert.Equal(48000, rate);
        Assert.Equal(2 * 48000, mono.Length);
        Assert.All(mono, s => Assert.Equal(0.2f, s, 0.001f));
    }

    [Fact]
    public void BuiltInSetsSound()
    {
        Assert.NotEmpty(SoundLibrary.Variation(SoundKind.Click, 0, BuiltInSounds.Folder(ClickSound.Classic)));
        Assert.NotEmpty(SoundLibrary.Variation(SoundKind.Space, 3, BuiltInSounds.Folder(TypingSound.Mechanical)));
        Assert.Empty(SoundLibrary.Variation(SoundKind.Key, 0, BuiltInSounds.Folder(TypingSound.Silent)));
        Assert.Equal(TypingSound.Vintage, BuiltInSounds.Choice<TypingSound>(BuiltInSounds.Key(TypingSound.Vintage)));
    }

    [Fact]
    public async Task MissingRecordingIsRefused()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => MasterInfo.ReadAsync(Path.Combine(_folder, "none.mp4")));
    }

    [Fact]
    public void NonWavIsRefused()
    {
        var file = Path.Combine(_folder, "text.wav");
        File.WriteAllText(file, "not a sound file");
        Assert.Throws<InvalidDataException>(() => Wav.ReadMono(file));
    }
}
