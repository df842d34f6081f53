/*
 * Finds the whisper.cpp program and tests once whether it runs, manages the model files it needs,
 * and turns a video's speech into timed caption words. TranscribeAsync takes a fixed path: it
 * mixes the chosen audio tracks to mono, resamples them to 16 kHz with FFmpeg and splits them at
 * silences. It then runs the program on each chunk through ListenAsync and parses each JSON result
 * with AddPieces. The run/can't-run answer lives in s_state under s_stateLock. State fills it on
 * first use, and CannotRun overwrites it when a later recognition run shows the program cannot
 * execute.
 */
using System.Diagnostics;
using System.Text.Json;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Platform;
using TorveTra.Resources;

namespace TorveTra.Captions;

/// <summary>Speech recognition by whisper.cpp.</summary>
///
/// <remarks>
/// The program is an installed whisper-cli, the models are downloaded single ggml-*.bin files, and the
/// words carry the offsets recognition gave them.
/// </remarks>
public static class Transcriber
{
    /// <summary>whisper-cli, looked for on the executable folders.</summary>
    ///
    /// <remarks>
    /// Older releases named the executable whisper-cpp or whisper.cpp, so those are looked for as well.
    /// </remarks>
    public static string? Program
    {
        get { return s_program.Value; }
    }

    /// <summary>Whether the program is here AND runs.</summary>
    ///
    /// <remarks>
    /// Finding the program is not enough: a machine may have it and still be unable to run it. Asked once
    /// and kept, because it is the same answer every place.
    /// </remarks>
    public static SpeechRecognition State
    {
        get
        {
            // A missing program is answered at once and never cached, so only the probe's result
            // is kept.
            if (Program is not { } program)
            {
                return SpeechRecognition.Missing;
            }

            using (s_stateLock.EnterScope())
            {
                // Probe runs while the lock is held, so callers that arrive together wait up to
                // five seconds for the first probe instead of each starting the program.
                return s_state ??= Probe(program, new[] { "--help" });
            }
        }
    }

    /// <summary>The sentence to show where recognition is, or cannot run.</summary>
    public static string? Notice(SpeechRecognition state)
    {
        return state switch
        {
            SpeechRecognition.Missing => Strings.Captions_NotInstalled,
            SpeechRecognition.CannotRun => Strings.Captions_CannotRun,
            _ => null,
        };
    }

    /// <summary>Whether the program started and ended by itself, whatever its code for doing so is.</summary>
    ///
    /// <remarks>
    /// whisper.cpp with no audio ends on an error after printing usage, so only an exit code outside what a
    /// program can return, or no exit at all within the time allowed, counts as not running.
    /// </remarks>
    internal static SpeechRecognition Probe(string program, IEnumerable<string> arguments, int milliseconds = 5000)
    {
        try
        {
            // Standard input is redirected so it can be closed, and a program that waits for input
            // then sees end of input rather than hanging until the timeout.
            ProcessStartInfo startInfo = new(program) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(startInfo);
            if (process is null)
            {
                return SpeechRecognition.CannotRun;
            }

            process.StandardInput.Close();
            // Both output streams are drained without being awaited, so the usage text cannot fill
            // a pipe and block the program before it exits.
            process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(milliseconds))
            {
                try
                {
                    // The process can exit between the timeout and the kill, which raises
                    // InvalidOperationException; either way the answer is CannotRun.
                    process.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException)
                {
                }

                return SpeechRecognition.CannotRun;
            }

            return Ran(process.ExitCode) ? SpeechRecognition.Working : SpeechRecognition.CannotRun;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return SpeechRecognition.CannotRun;
        }
    }

    // An exit code the program itself can give, errors included. 126 and above are the shell replying
    // that it could not be executed or found, which is the answer a wrong architecture or a missing link gives.
    internal static bool Ran(int exitCode)
    {
        // For example, exit code 1 from a usage error counts as ran, while 127 or a negative code
        // does not.
        return exitCode is >= 0 and <= 125;
    }
    /// <summary>Remembers that the program could not run, once recognition found out.</summary>
    internal static void CannotRun()
    {
        // This can replace a cached Working answer, because an actual run outranks the help probe;
        // it takes the same lock as State.
        using (s_stateLock.EnterScope())
        {
            s_state = SpeechRecognition.CannotRun;
        }
    }

    /// <summary>The models, smallest first, with their sizes in megabytes and SHA-1 checksums.</summary>
    public static readonly Model[] Models =
    {
        new Model("tiny", 75, "bd577a113a864445d4c299885e0cb97d4ba92b5f"), new Model("base", 142, "465707469ff3a37a2b9b8d8f89f2f99de7299dac"),
        new Model("small", 466, "55356645c2b361a969dfd0ef2c5a50d530afd8d5"), new Model("medium", 1500, "fd9727b6e1217c2f614f9b698455c4ffd82463b4"),
        new Model("large-v3-turbo", 1600, "4af2b29d7ec73d781377bfd1758ca957a807e941"),
    };

    /// <summary>The languages the menu offers besides auto.</summary>
    ///
    /// <remarks>Two-letter codes, as whisper.cpp takes them.</remarks>
    public static readonly string[] Languages = { "en", "de", "fr", "es", "it", "pt", "nl", "ja", "zh", "ko", "ru", "pl", "tr", "sv", "da", "no", "fi", "cs", "hu", "el", "uk", "ro", "bg", "hr", "sk", "sl", "lt", "lv", "et", "ca", "ar", "he", "hi", "id", "ms", "th", "vi", "fa", "ur", "bn", "ta", "sr", "is", "ga", "cy", "af", "sw", "tl" };

    /// <summary>
    /// Names are tried in order and the first one found wins; Lazy searches the folders once per
    /// process, so an install made later is only seen after a restart.
    /// </summary>
    static readonly Lazy<string?> s_program = new Lazy<string?>(delegate
    {
        return Desktop.FindProgram("whisper-cli") ?? Desktop.FindProgram("whisper-cpp") ?? Desktop.FindProgram("whisper.cpp");
    });

    // Asked once, when first needed, and shared by every caller.
    static SpeechRecognition? s_state;
    static readonly System.Threading.Lock s_stateLock = new System.Threading.Lock();

    /// <summary>The speech model a project is recognized with.</summary>
    public sealed record Model(string Name, int Megabytes, string Sha1)
    {
    }

    /// <summary>The file a model is kept in.</summary>
    public static string ModelPath(Model model)
    {
        return Path.Combine(AppInfo.ModelsFolder, "ggml-" + model.Name + ".bin");
    }

    /// <summary>The model used, the one the user chose for captions, and the base one when they never did.</summary>
    public static Model Chosen
    {
        // The fallback is the second list entry, base. It is also used when the saved name matches
        // no model.
        get { return Models.FirstOrDefault(m => m.Name == Preferences.Shared.CaptionModel) ?? Models[1]; }
    }

    /// <summary>Whether the model is here - it downloads with the captions rather than with the install.</summary>
    public static bool HasModel(Model model)
    {
        // Only the final name is checked, and DownloadAsync writes under a .partial name until the
        // hash matches, so an unfinished download never counts as present.
        return File.Exists(ModelPath(model));
    }

    /// <summary>Downloaded from Hugging Face, checked against its SHA-1 and moved into place.</summary>
    ///
    /// <remarks>
    /// A file that does not hash as the list says is not that model, so it is deleted.
    /// </remarks>
    public static async Task DownloadAsync(Model model, Action<double> progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(AppInfo.ModelsFolder);
        // The final path stays absent until the checksum passes, and a cancelled or failed
        // download leaves only this file, which File.Create truncates on the next attempt.
        string partial = ModelPath(model) + ".partial";
        using HttpClient client = new HttpClient { Timeout = TimeSpan.FromHours(2) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TorveTra/1.1");

        // The download URL is built from the model name, so each Models entry must match a
        // ggml-<name>.bin file on the server.
        string address = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-" + model.Name + ".bin";
        using (HttpResponseMessage response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancel))
        {
            response.EnsureSuccessStatusCode();

            // The published size, and the one in the list when the server sends no length.
            long total = response.Content.Headers.ContentLength ?? model.Megabytes * 1024L * 1024L;
            await using (Stream input = await response.Content.ReadAsStreamAsync(cancel))
            await using (FileStream output = File.Create(partial))
            {
                byte[] buffer = new byte[1 << 20];
                long done = 0;
                int n;
                while ((n = await input.ReadAsync(buffer, cancel)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n), cancel);
                    done += n;
                    // The ratio is capped at 1.0 because the estimated size can be smaller than
                    // the real file.
                    progress(Math.Min(done /(double) total, 1.0));
                }
            }
        }

        string sha1;
        await using (FileStream written = File.OpenRead(partial))
        {
            byte[] hash = await System.Security.Cryptography.SHA1.HashDataAsync(written, cancel);
            // The hash is written as lowercase hex to compare exactly with the lowercase checksums
            // in Models.
            sha1 = Convert.ToHexString(hash).ToLowerInvariant();
        }

        if (sha1 != model.Sha1)
        {
            File.Delete(partial);
            throw new InvalidDataException("The downloaded model does not match its checksum (" + sha1 + ").");
        }

        // Overwrite replaces a model file that is already there, so downloading again leaves the
        // newly verified copy in place.
        File.Move(partial, ModelPath(model), overwrite: true);
    }

    /// <summary>The timed words of the audio, recognized.</summary>
    public static async Task<List<CaptionWord>> TranscribeAsync(string video, IReadOnlyList<AudioSource> sources, string language, Action<double> progress, CancellationToken cancel)
    {
        string program = Program ?? throw new InvalidOperationException("whisper-cli is not installed");
        Model model = Chosen;
        if (!HasModel(model))
        {
            throw new FileNotFoundException("The speech model is not downloaded", ModelPath(model));
        }

        MasterInfo info = await MasterInfo.ReadAsync(video, cancel);
        // This check also makes sure the mix below has at least one track, so mixed.Max cannot
        // throw on an empty list.
        if (info.AudioTracks.Count == 0)
        {
            throw new InvalidDataException("no audio");
        }

        // A fresh folder for each call keeps the chunk and result files of overlapping
        // transcriptions apart.
        string work = Path.Combine(AppInfo.StagingFolder, "captions-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            // Only the microphone's track is heard when the video has it; otherwise every track is.
            int index = sources.ToList().IndexOf(AudioSource.Microphone);
            // A position in sources is taken to be the same position in the video's audio tracks.
            // With sources [other, Microphone] and two tracks, only track 1 is used. If the Microphone index is
            // past the last track, every track is mixed.
            List<MasterInfo.AudioTrack> tracks = index >= 0 && index < info.AudioTracks.Count ? new List<MasterInfo.AudioTrack> { info.AudioTracks[index] } : info.AudioTracks.ToList();

            // whisper.cpp takes one mono track, so the tracks are averaged into one at 48 kHz.
            string speech = Path.Combine(work, "speech.wav");
            List<float[]> mixed = new List<float[]>();
            foreach (MasterInfo.AudioTrack track in tracks)
            {
                using (PcmTrack decoded = await PcmTrack.DecodeAsync(video, track.Number, track.Offset, cancel))
                {
                    mixed.Add(decoded.Mono(1));
                }
            }

            float[] mono = new float[mixed.Max(m => m.Length)];
            foreach (float[] stream in mixed)
            {
                for (int i = 0; i < stream.Length; i++)
                {
                    // Each sample is divided by the track count, so the sum stays in the range of
                    // one track. A shorter track adds silence after its end: with a 10 s and an 8
                    // s track, the last 2 s play at half level.
                    mono[i] += stream[i] / mixed.Count;
                }
            }

            string full = Path.Combine(work, "full.wav");
            Wav.WriteMono(full, mono);
            // whisper.cpp gets the 16 kHz 16-bit copy, while level measuring and chunking below
            // still use the 48 kHz samples in mono.
            await FFmpeg.RunAsync(new[] { "-v", "error", "-i", full, "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", "-y", speech }, cancel);
            // The first 3% of progress covers decoding and mixing; chunks share the next 95%, and
            // 1 is reported only after timing.
            progress(0.03);

            // The audio is recognized in chunks split at its silences.
            AudioLevels levels = AudioLevels.Measure(mono, 48000);
            // The chunk bounds are in seconds of the whole recording, from mono.Length / 48000.
            List<(double From, double To)> chunks = WordTimes.Chunks(levels, mono.Length / 48000.0);

            bool spaced = CaptionLanguages.UsesSpaces(language);
            List<RecognizedPiece> pieces = new List<RecognizedPiece>();
            for (int number = 0; number < chunks.Count; number++)
            {
                (double from, double to) = chunks[number];
                string part = speech;
                // A single chunk uses the whole file as it is, without an FFmpeg cut.
                if (chunks.Count > 1)
                {
                    part = Path.Combine(work, "chunk" + number + ".wav");
                    // The invariant culture keeps a decimal point in the times, because a comma
                    // from some system cultures would not parse as a time.
                    await FFmpeg.RunAsync(new[] { "-v", "error", "-ss", from.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture), "-t", (to - from).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture), "-i", speech, "-c:a", "pcm_s16le", "-y", part }, cancel);
                }

                string outputBase = Path.Combine(work, "result" + number);
                // The for-loop variable is shared by all iterations, so the progress lambda gets
                // its own copy to report the right chunk. With 4 chunks and chunk 2 at 50%: 0.03 +
                // 0.95 × 2.5 / 4 ≈ 0.624.
                int chunkNumber = number;
                await ListenAsync(program, ModelPath(model), part, language, outputBase, percent => progress(0.03 + 0.95 * (chunkNumber + percent / 100.0) / chunks.Count), cancel);
                // The chunk's start and length move the times in the result to the recording's
                // timeline and keep them inside the chunk.
                AddPieces(pieces, File.ReadAllText(outputBase + ".json"), spaced, from, to - from);
            }

            // The timing fits the words to the measured levels.
            List<CaptionWord> words = WordTimes.Fitted(RecognizedWords.Words(pieces), levels);
            progress(1);
            return words;
        }
        finally
        {
            try
            {
                // A cleanup IOException is ignored so that it cannot replace the words returned or
                // the exception already being thrown.
                Directory.Delete(work, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>The whisper-cli arguments: JSON output, one word per segment, and a filler prompt where the language has one.</summary>
    internal static List<string> Arguments(string model, string speech, string language, string outputBase, int threads)
    {
        // -of sets the output base, and ListenAsync's caller reads outputBase + ".json". -ml 1
        // with -sow gives single-word segments, -pp prints the progress lines ListenAsync parses,
        // and -np leaves out other printing.
        List<string> arguments = new List<string> { "-m", model, "-f", speech, "-l", language, "-t", threads.ToString(System.Globalization.CultureInfo.InvariantCulture), "-oj", "-of", outputBase, "-ml", "1", "-sow", "-pp", "-np" };
        string? filler = SpeechCleanup.FillerPrompt(language);
        if (filler is not null)
        {
            arguments.AddRange(new[] { "--prompt", filler });
        }
        return arguments;
    }

    static async Task ListenAsync(string program, string model, string speech, string language, string outputBase, Action<double> progress, CancellationToken cancel)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        // One core is left free where there is more than one: 8 cores give 7 threads, and 1 core
        // gives 1.
        foreach (string argument in Arguments(model, speech, language, outputBase, Math.Max(1, Environment.ProcessorCount - 1)))
        {
            startInfo.ArgumentList.Add(argument);
        }

        using System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException("whisper-cli did not start");
        // The queue holds the last lines written to standard error, at most seven. They become the
        // message of the exception thrown on failure.
        var tail = new Queue<string>();
        Task reading = Task.Run(async delegate
        {
            string? line;
            while ((line = await process.StandardError.ReadLineAsync(cancel)) != null)
            {
                if (tail.Count > 6)
                {
                    tail.Dequeue();
                }

                tail.Enqueue(line);
                int at = line.IndexOf("progress =", StringComparison.Ordinal);
                // For a line ending in "progress = 42%", the text after the 10-character marker is
                // trimmed and its leading digits give 42; a line with no digits there is skipped.
                if (at >= 0 && int.TryParse(new string(line.Substring(at + 10).Trim().TakeWhile(char.IsDigit).ToArray()), out int percent))
                {
                    progress(percent);
                }
            }
        }, cancel);
        // Standard output is drained, even though nothing uses it, so a full pipe cannot stall the
        // program.
        Task output = process.StandardOutput.ReadToEndAsync(cancel);
        try
        {
            await process.WaitForExitAsync(cancel);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Killing the whole tree stops recognition on cancel; the kill can throw
                // InvalidOperationException if the process has already exited, and that is
                // ignored.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }

            throw;
        }

        // Waiting for the reader makes sure the tail holds the program's last lines before it is
        // used in a message.
        await reading;

        // A program that could not be executed is remembered, so recognition is offered no more; any
        // other nonzero code is whisper-cli's own error. Both carry the last lines it wrote.
        if (!Ran(process.ExitCode))
        {
            CannotRun();
            throw new SpeechRecognitionUnavailableException(string.Join("\n", tail));
        }

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(string.Join("\n", tail));
        }
    }

    /// <summary>The recognized segments as pieces, placed at the chunk's offset and kept within its length.</summary>
    ///
    /// <remarks>
    /// Empty segments and bracketed or parenthesized ones, which are not speech, are left out.
    /// </remarks>
    internal static void AddPieces(List<RecognizedPiece> pieces, string json, bool usesSpaces, double offset, double length)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // A result with no transcription array adds nothing.
        if (!document.RootElement.TryGetProperty("transcription", out JsonElement segments))
        {
            return;
        }

        foreach (JsonElement segment in segments.EnumerateArray())
        {
            string text = segment.TryGetProperty("text", out JsonElement line) ? line.GetString() ?? "" : "";
            string word = text.Trim();
            // Filtering uses the trimmed word, while the untrimmed text is what gets stored, so
            // whisper's own leading spaces are kept.
            if (word.Length == 0 || (word.StartsWith('[') && word.EndsWith(']')) || (word.StartsWith('(') && word.EndsWith(')')))
            {
                continue;
            }

            double? start = null;
            double? end = null;
            if (segment.TryGetProperty("offsets", out JsonElement offsets))
            {
                // Offsets are in milliseconds and are capped at the chunk length. For a chunk from
                // 30 s lasting 10 s, 2500–3100 gives 32.5–33.1 s, and 10400 gives 40.0 s. A
                // segment with no offsets keeps null times.
                start = offset + Math.Min(offsets.GetProperty("from").GetDouble() / 1000.0, length);
                end = offset + Math.Min(offsets.GetProperty("to").GetDouble() / 1000.0, length);
            }

            // In languages written with spaces, a space is added before a piece that lacks one,
            // except the very first, so the pieces join into separate words.
            pieces.Add(new RecognizedPiece(usesSpaces && !char.IsWhiteSpace(text.FirstOrDefault(' ')) && pieces.Count > 0 ? " " + text : text, start, end));
        }
    }

    /// <summary>The words in a recognition result.</summary>
    internal static List<CaptionWord> Parse(string json, bool usesSpaces)
    {
        List<RecognizedPiece> pieces = new List<RecognizedPiece>();
        // An offset of 0 and a length of double.MaxValue leave the times as the JSON gives them,
        // with no capping.
        AddPieces(pieces, json, usesSpaces, 0, double.MaxValue);
        return RecognizedWords.Words(pieces);
    }
}
