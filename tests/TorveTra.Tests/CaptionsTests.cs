using System.Diagnostics;
using TorveTra.Captions;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using Xunit;

namespace TorveTra.Tests;

/// <summary>Tests that change the process's environment, run alone.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection;

[Collection("Environment")]
public class CaptionsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("torvetra-captions-").FullName;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public CaptionsTests()
    {
        // The stand-in whisper-cli comes first on PATH; the app's data folder (models, staging) is a temp folder.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "TorveTra.slnx"))) root = Path.GetDirectoryName(root)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + ":" + _path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task SpeechBecomesTimedWords()
    {
        var speech = Path.Combine(_folder, "speech.wav");
        using (var espeak = Process.Start("espeak-ng", ["-s", "140", "-w", speech, "This is a test of the captions."]))
            await espeak.WaitForExitAsync();
        var video = Path.Combine(_folder, "recording.mkv");
        await FFmpeg.RunAsync(["-v", "error", "-f", "lavfi", "-i", "color=size=64x48:rate=10", "-i", speech, "-shortest", "-c:v", "mpeg4", "-c:a", "pcm_s16le", "-y", video]);
        var length = (await MasterInfo.ReadAsync(video)).Duration;
        // The model is not read by the stand-in; an empty file in its place will do.
        Directory.CreateDirectory(AppInfo.ModelsFolder);
        File.Create(Transcriber.ModelPath(Transcriber.Chosen)).Dispose();

        var words = await Transcriber.TranscribeAsync(video, [AudioSource.Microphone], "en", _ => { }, CancellationToken.None);

        Assert.Contains(words, w => w.Text == "test");
        Assert.All(words, w => Assert.True(0 <= w.Start && w.Start <= w.End && w.End <= length, $"{w.Text} {w.Start}-{w.End} of {length}"));
        Assert.All(words.Zip(words.Skip(1)), p => Assert.True(p.First.End <= p.Second.Start, $"{p.First.Text} then {p.Second.Text}"));
    }

    [Fact]
    public void ResultsBecomePiecesAndWords()
    {
        const string json = """
            { "transcription": [
                { "text": " Hello", "offsets": { "from": 0, "to": 500 } },
                { "text": " [BLANK_AUDIO]", "offsets": { "from": 500, "to": 900 } },
                { "text": " (music)", "offsets": { "from": 900, "to": 1000 } },
                { "text": "world", "offsets": { "from": 1000, "to": 12000 } },
                { "text": " again" } ] }
            """;
        var pieces = new List<RecognizedPiece>();
        Transcriber.AddPieces(pieces, json, true, 30, 10);
        // Bracketed segments are left out; offsets move by the chunk's start and stop at its length.
        Assert.Equal([new RecognizedPiece(" Hello", 30, 30.5), new RecognizedPiece(" world", 31, 40), new RecognizedPiece(" again")], pieces);

        var words = Transcriber.Parse(json, true);
        Assert.Equal(["Hello", "world", "again"], words.Select(w => w.Text));
        Assert.Equal([(0.0, 0.5), (1.0, 12.0), (12.0, 12.0)], words.Select(w => (w.Start, w.End)));
    }
}
