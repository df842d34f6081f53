/*
 * Fetches whisper.cpp speech models with hash checks, and turns the speech of a video into timed
 * caption words. A model has to be fetched with DownloadAsync before TranscribeAsync can run, and
 * the model used is the one named in the preferences. TranscribeAsync decodes and averages the
 * audio tracks to mono, has ffmpeg resample it, runs whisper-cli with JSON output in a private
 * staging folder, and maps the tool's stderr progress onto the caller's callback. Parse then reads
 * the JSON into recognized pieces and hands them to CaptionWords.Words.
 */
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Platform;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TorveTra.Captions;

/// <summary>whisper.cpp: the speech of a take, turned into words with the moment
/// each one is said, and the models that do it.</summary>
public static class Transcriber
{
    /// <summary>A model is a file on disk and a hash to prove it.</summary>
    public sealed record Model(string Name, int Megabytes, string Sha1);

    /// <summary>Known-good models, smallest first, each with the hash its
    /// download must match.</summary>
    public static readonly Model[] Models =
    [
        new("tiny", 75, "bd577a113a864445d4c299885e0cb97d4ba92b5f"),
        new("base", 142, "465707469ff3a37a2b9b8d8f89f2f99de7299dac"),
        new("small", 466, "55356645c2b361a969dfd0ef2c5a50d530afd8d5"),
        new("medium", 1500, "fd9727b6e1217c2f614f9b698455c4ffd82463b4"),
        new("large-v3-turbo", 1600, "4af2b29d7ec73d781377bfd1758ca957a807e941"),
    ];

    /// <summary>The languages whisper is trusted on.</summary>
    public static readonly string[] Languages =
        ["en", "de", "fr", "es", "it", "pt", "nl", "ja", "zh", "ko", "ru", "pl", "tr",
         "sv", "da", "no", "fi", "cs", "hu", "el", "uk", "ro", "bg", "hr", "sk", "sl",
         "lt", "lv", "et", "ca", "ar", "he", "hi", "id", "ms", "th", "vi", "fa", "ur",
         "bn", "ta", "sr", "is", "ga", "cy", "af", "sw", "tl"];

    /// <summary>whisper-cli, or null when it is not installed.</summary>
    public static string? Program => s_program.Value;

    /// <summary>
    /// The search runs once, on the first read of Program, and tries the three executable names in
    /// order; a tool installed later is not found until the process restarts.
    /// </summary>
    private static readonly Lazy<string?> s_program
        = new(() => Desktop.FindProgram("whisper-cli") ?? Desktop.FindProgram("whisper-cpp")
                ?? Desktop.FindProgram("whisper.cpp"));

    /// <summary>
    /// The model "small", for example, maps to ggml-small.bin in the models folder.
    /// </summary>
    public static string ModelPath(Model model) => Path.Combine(AppInfo.ModelsFolder,
                                                                $"ggml-{model.Name}.bin");

    /// <summary>The model the preferences ask for, or the base one otherwise.</summary>
    public static Model Chosen => Models.FirstOrDefault(m
        => m.Name == Preferences.Shared.CaptionModel) ?? Models[1];

    /// <summary>
    /// Only checks that the file exists; the hash is checked once, at download time.
    /// </summary>
    public static bool HasModel(Model model) => File.Exists(ModelPath(model));

    /// <summary>Downloads a model into a temporary file beside it, and keeps it
    /// only when the whole file matches its hash.</summary>
    public static async Task DownloadAsync(Model model, Action<double> progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(AppInfo.ModelsFolder);
        // Bytes land in the .partial file and reach the real model path only through the move
        // after the hash matches, so an interrupted or corrupt download never looks like an
        // installed model.
        string partial = ModelPath(model) + ".partial";
        using var client = new HttpClient { Timeout = TimeSpan.FromHours(2) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TorveTra/1.1");

        string url = $"https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-{model.Name}.bin";
        // ResponseHeadersRead streams the body instead of buffering models of up to 1600 MB in
        // memory.
        using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel))
        {
            response.EnsureSuccessStatusCode();
            // Without a Content-Length header the size is estimated from the model's megabytes,
            // e.g. base gives 142 × 1048576 = 148,897,792 bytes.
            long total = response.Content.Headers.ContentLength ?? model.Megabytes * 1048576L;
            using var input = await response.Content.ReadAsStreamAsync(cancel);
            using var output = File.Create(partial);
            byte[] buffer = new byte[1 << 20]; long done = 0; int n;
            while ((n = await input.ReadAsync(buffer, cancel)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n), cancel);
                done += n;
                // The clamp keeps progress at 1 when the estimated size is smaller than the real
                // body.
                progress(Math.Min(done / (double)total, 1));
            }
        }

        // The using block above has already closed the write stream, so the hash covers every byte
        // that was written.
        using (var file = File.OpenRead(partial))
        {
            string sha1 = Convert.ToHexString(await SHA1.HashDataAsync(file, cancel)).ToLowerInvariant();
            if (sha1 != model.Sha1)
            {
                File.Delete(partial);
                throw new InvalidDataException($"The downloaded model does not match its checksum ({sha1}).");
            }
        }
        // overwrite replaces an earlier copy of the same model.
        File.Move(partial, ModelPath(model), overwrite: true);
    }

    /// <summary>The words of the take, with when each is said in the master.</summary>
    public static async Task<List<CaptionWord>> TranscribeAsync(
        string video, IReadOnlyList<AudioSource> sources, string language,
        Action<double> progress, CancellationToken cancel)
    {
        string program = Program ?? throw new InvalidOperationException("whisper-cli is not installed");
        var model = Chosen;
        if (!HasModel(model))
            throw new FileNotFoundException("The speech model is not downloaded", ModelPath(model));

        var info = await MasterInfo.ReadAsync(video, cancel);
        if (info.AudioTracks.Count == 0) throw new InvalidDataException("no audio");
        // A fresh folder per call keeps concurrent transcriptions apart, and the finally block
        // removes it however the call ends.
        string work = Path.Combine(AppInfo.StagingFolder, "captions-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // One sound for whisper: the recorded stem preferred, all of the
            // file's tracks otherwise. ffmpeg resamples, whisper wants 16 kHz.
            int stem = sources.ToList().IndexOf(AudioSource.Recorded);
            var tracks = stem >= 0 && stem < info.AudioTracks.Count
                ? new List<MasterInfo.AudioTrack> { info.AudioTracks[stem] }
                : info.AudioTracks.ToList();
            string speech = Path.Combine(work, "speech.wav");
            var mixed = new List<float[]>();
            foreach (var track in tracks)
            {
                using var pcm = await PcmTrack.DecodeAsync(video, track.Number, track.Offset, cancel);
                mixed.Add(pcm.Mono());
            }
            // The buffer is as long as the longest track. Each sample adds its share divided by
            // the track count, so samples of 0.4 and 0.2 become 0.3, and a shorter track adds
            // nothing past its end.
            var sound = new float[mixed.Max(m => m.Length)];
            foreach (var m in mixed)
                for (int i = 0; i < m.Length; i++) sound[i] += m[i] / mixed.Count;
            string full = Path.Combine(work, "full.wav");
            Wav.WriteMono(full, sound);
            // Resamples to 16 kHz mono 16-bit PCM, the input format whisper is given.
            await FFmpeg.RunAsync(["-v", "error", "-i", full, "-ar", "16000", "-ac", "1",
                                   "-c:a", "pcm_s16le", "-y", speech], cancel);
            // Decoding and mixing count as the first 3% of progress.
            progress(0.03);

            string outputBase = Path.Combine(work, "result");
            var info_ = new ProcessStartInfo(program) { UseShellExecute = false,
                RedirectStandardError = true, RedirectStandardOutput = true };
            // Uses all cores but one, at least one. -oj writes result.json next to outputBase, -ml
            // 1 with -sow asks for one word per segment, and -pp turns on the progress lines
            // parsed below.
            foreach (string a in new[] { "-m", ModelPath(model), "-f", speech, "-l", language,
                "-t", Math.Max(1, Environment.ProcessorCount - 1).ToString(CultureInfo.InvariantCulture),
                "-oj", "-of", outputBase, "-ml", "1", "-sow", "-pp", "-np" })
                info_.ArgumentList.Add(a);
            using var process = Process.Start(info_)
                ?? throw new InvalidOperationException("whisper-cli did not start");
            // Holds at most the last seven stderr lines, which become the error message if the
            // tool fails.
            var tail = new Queue<string>();
            var reading = Task.Run(async () =>
            {
                while (await process.StandardError.ReadLineAsync(cancel) is { } line)
                {
                    if (tail.Count > 6) tail.Dequeue();
                    tail.Enqueue(line);
                    // "progress =" is ten characters long, so the digits are read just after it. A
                    // line showing 50 maps to 0.03 + 0.95 × 0.5 = 0.505.
                    int at = line.IndexOf("progress =", StringComparison.Ordinal);
                    if (at >= 0 && int.TryParse(new string(line[(at + 10)..].Trim()
                        .TakeWhile(char.IsDigit).ToArray()), out int percent))
                        progress(0.03 + 0.95 * percent / 100);
                }
            }, cancel);
            // Drains stdout so a full pipe cannot block whisper-cli.
            _ = process.StandardOutput.ReadToEndAsync(cancel);
            // On cancellation the whole process tree is killed before rethrowing;
            // InvalidOperationException means the process had already exited.
            try { await process.WaitForExitAsync(cancel); }
            catch (OperationCanceledException) { try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } throw; }
            // Waiting for the reader ensures tail holds the final lines before the exit code is
            // checked.
            await reading;
            if (process.ExitCode != 0)
                throw new InvalidOperationException(string.Join("\n", tail));

            var result = Parse(File.ReadAllText(outputBase + ".json"),
                CaptionLanguages.UsesSpaces(language));
            progress(1);
            return result;
        }
        finally
        {
            // A failed cleanup is swallowed so it cannot hide the result or the original
            // exception.
            try { Directory.Delete(work, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>What a whisper json says: the bracketed phrases make no word,
    /// and a space is kept only where the language writes one.</summary>
    internal static List<CaptionWord> Parse(string json, bool usesSpaces)
    {
        using var document = JsonDocument.Parse(json);
        var pieces = new List<RecognizedPiece>();
        // JSON without a transcription array yields no pieces.
        if (document.RootElement.TryGetProperty("transcription", out var items))
            foreach (var item in items.EnumerateArray())
            {
                string text = item.TryGetProperty("text", out var word) ? word.GetString() ?? ""
                                                                       : "";
                string plain = text.Trim();
                // Drops empty items and whole bracketed or parenthesised ones such as "[Music]";
                // && binds tighter than ||, so each pair is tested as a unit.
                if (plain.Length == 0 || plain.StartsWith('[') && plain.EndsWith(']')
                    || plain.StartsWith('(') && plain.EndsWith(')')) continue;
                double? at = null, end = null;
                if (item.TryGetProperty("offsets", out var offsets))
                {
                    // whisper gives offsets in milliseconds, so 1500 becomes 1.5 seconds; an item
                    // without offsets keeps null times.
                    at = offsets.GetProperty("from").GetDouble() / 1000;
                    end = offsets.GetProperty("to").GetDouble() / 1000;
                }
                // In languages written with spaces, each piece after the first gets a leading
                // space unless it already starts with whitespace. Text is otherwise kept
                // untrimmed, as whisper wrote it.
                pieces.Add(new(usesSpaces && !char.IsWhiteSpace(text.FirstOrDefault(' '))
                        && pieces.Count > 0 ? " " + text : text, at, end));
            }
        return CaptionWords.Words(pieces);
    }
}
