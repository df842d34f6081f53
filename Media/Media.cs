/*
 * Wraps the ffprobe and ffmpeg command-line tools to read stream metadata, test which video
 * encoders actually run, and run conversions with progress reporting. It also decodes audio into a
 * disk-cached stereo float file that is read back through a memory map. ProbeAsync feeds ffprobe's
 * JSON to Parse, which builds MediaInfo records. ChooseEncoder combines the encoder list, queried
 * once, with EncoderWorks, which remembers the result of a short test encode for each encoder
 * name. PcmTrack.DecodeAsync builds filter arguments, runs them through RunAsync into a uniquely
 * named partial file, renames it to a hashed cache path, prunes the cache and maps the result.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Platform;

namespace TorveTra.Media;

/// <summary>
/// Duration comes from the format section and is 0 when that section or its duration is absent.
/// </summary>
public sealed record MediaInfo(double Duration, IReadOnlyList<MediaInfo.Stream> Streams)
{
    public sealed record Stream(int Index, string Type, string Codec, int Width, int Height, double FrameRate, double StartTime, int Channels, int SampleRate, double Duration);

    /// <summary>
    /// Matches codec_type exactly; returns null when no stream is video.
    /// </summary>
    public Stream? Video => Streams.FirstOrDefault(s => s.Type == "video");
    public IEnumerable<Stream> Audio => Streams.Where(s => s.Type == "audio");
}

public static class FFmpeg
{
    /// <summary>
    /// Resolved once per process; when null, the launch helpers fall back to the bare program name.
    /// </summary>
    public static string? FFmpegPath { get; } = Desktop.FindProgram("ffmpeg");
    public static string? FFprobePath { get; } = Desktop.FindProgram("ffprobe");

    public static bool IsAvailable => FFmpegPath != null && FFprobePath != null;

    public static async Task<MediaInfo> ProbeAsync(string path, CancellationToken cancel = default)
    {
        var start = new ProcessStartInfo(FFprobePath ?? "ffprobe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            ArgumentList = { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", path },
        };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("ffprobe did not start");
        var json = await process.StandardOutput.ReadToEndAsync(cancel);
        var errors = await process.StandardError.ReadToEndAsync(cancel);
        await process.WaitForExitAsync(cancel);
        // The exception carries ffprobe's trimmed stderr, or a generic message when stderr was
        // empty.
        if (process.ExitCode != 0) throw new InvalidOperationException(errors.Trim().Length > 0 ? errors.Trim() : "ffprobe failed");
        return Parse(json);
    }

    /// <summary>
    /// Blocks the calling thread and offers no cancellation.
    /// </summary>
    public static MediaInfo Probe(string path) => ProbeAsync(path).GetAwaiter().GetResult();

    internal static MediaInfo Parse(string json)
    {
        // Text yields "" for a missing or null property. Number accepts JSON numbers or quoted
        // strings such as "12.5", parsed invariantly, and yields 0 for anything missing or
        // unparseable.
        string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        double Number(JsonElement e, string name) => e.TryGetProperty(name, out var v) && double.TryParse(v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
        // Parses a "num/den" rational: "30000/1001" gives about 29.97, while "0/0" or any
        // malformed text gives 0.
        double Rate(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var v) || v.GetString() is not { } rational) return 0;
            var p = rational.Split('/');
            return p.Length == 2 && double.TryParse(p[0], CultureInfo.InvariantCulture, out var a) && double.TryParse(p[1], CultureInfo.InvariantCulture, out var b) && b > 0 ? a / b : 0;
        }
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var streams = new List<MediaInfo.Stream>();
        if (root.TryGetProperty("streams", out var list))
        {
            foreach (var element in list.EnumerateArray())
            {
                var frameRate = Rate(element, "avg_frame_rate");
                // An average rate of 0 or above 1000 fps is treated as unusable and replaced by
                // r_frame_rate.
                if (frameRate is <= 0 or > 1000) frameRate = Rate(element, "r_frame_rate");
                // Missing fields become 0, and the int casts truncate any fraction.
                streams.Add(new MediaInfo.Stream((int)Number(element, "index"), Text(element, "codec_type"), Text(element, "codec_name"), (int)Number(element, "width"), (int)Number(element, "height"), frameRate, Number(element, "start_time"), (int)Number(element, "channels"), (int)Number(element, "sample_rate"), Number(element, "duration")));
            }
        }
        return new MediaInfo(root.TryGetProperty("format", out var format) ? Number(format, "duration") : 0, streams);
    }

    public static bool HasVaapi(string encoder) => EncoderWorks(encoder);

    /// <summary>
    /// Built on first use only; a failed launch or any of the caught errors leaves an empty set.
    /// Stderr is drained in the background so the child cannot stall on a full pipe while stdout is
    /// read.
    /// </summary>
    private static readonly Lazy<HashSet<string>> s_encoders = new(() =>
    {
        if (FFmpegPath == null) return new HashSet<string>();
        try
        {
            using var process = Process.Start(new ProcessStartInfo(FFmpegPath) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, ArgumentList = { "-hide_banner", "-encoders" } });
            if (process == null) return new HashSet<string>();
            process.StandardError.ReadToEndAsync();
            var encoders = VideoEncoders.ParseList(process.StandardOutput.ReadToEnd());
            process.WaitForExit(5000);
            return encoders;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException) { return new HashSet<string>(); }
    });

    /// <summary>Which encoders this FFmpeg build lists, queried once per process.</summary>
    public static IReadOnlySet<string> Encoders => s_encoders.Value;

    /// <summary>The first working encoder for a codec, or null when even software cannot run.</summary>
    public static (string Encoder, VideoCodec Resolved)? ChooseEncoder(VideoCodec codec) =>
        VideoEncoders.Pick(codec, Encoders, EncoderWorks, Environment.GetEnvironmentVariable("TORVETRA_NO_VAAPI") == null);

    /// <summary>
    /// Caches both true and false per encoder name for the rest of the process, so a failed probe
    /// is never retried.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> s_works = new();

    /// <summary>Whether this encoder actually encodes here (GPU nodes and driver support included), memoised.</summary>
    public static bool EncoderWorks(string encoder) => s_works.GetOrAdd(encoder, e =>
    {
        var hardware = VideoEncoders.IsVaapi(e);
        // A VAAPI encoder without the render node fails immediately, without launching ffmpeg.
        if (FFmpegPath == null || (hardware && !File.Exists("/dev/dri/renderD128"))) return false;
        try
        {
            var start = new ProcessStartInfo(FFmpegPath) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
            var arguments = new List<string> { "-hide_banner", "-nostdin", "-v", "error" };
            if (hardware) arguments.AddRange(["-vaapi_device", "/dev/dri/renderD128"]);
            // Encodes 0.1 s of 256x256 black at 30 fps, about three frames, and discards the
            // output in the null muxer.
            arguments.AddRange(["-f", "lavfi", "-i", "color=c=black:s=256x256:r=30:d=0.1"]);
            // Hardware encoders need frames converted to nv12 and uploaded to the device; software
            // encoders get yuv420p.
            arguments.AddRange(hardware ? ["-vf", "format=nv12,hwupload"] : ["-pix_fmt", "yuv420p"]);
            arguments.AddRange(["-c:v", e, "-f", "null", "-"]);
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process == null) return false;
            process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
            // A test that runs past 8 s has its process tree killed and counts as not working.
            if (!process.WaitForExit(8000)) { process.Kill(true); return false; }
            return process.ExitCode == 0;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException) { return false; }
    });

    /// <summary>
    /// Progress is reported as a fraction clamped to 1, and only when a callback and a positive
    /// duration are both given.
    /// </summary>
    public static async Task RunAsync(IEnumerable<string> arguments, CancellationToken cancel = default, Action<double>? progress = null, double duration = 0)
    {
        var start = new ProcessStartInfo(FFmpegPath ?? "ffmpeg")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add("-hide_banner");
        start.ArgumentList.Add("-nostdin");
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("ffmpeg did not start");
        // Holds the recent stderr lines: the check before each enqueue caps the queue at nine
        // lines, and a failure reports the last four.
        var tail = new Queue<string>();
        var errors = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync() is { } line)
            {
                if (tail.Count > 8) tail.Dequeue();
                tail.Enqueue(line);
                // An example line with "time=00:01:00.00" and duration 120 reports 0.5.
                if (progress != null && duration > 0 && line.Contains("time=") && ParseTime(line) is { } time) progress(Math.Min(time / duration, 1));
            }
        });
        // Stdout is drained and discarded.
        _ = process.StandardOutput.ReadToEndAsync();
        try { await process.WaitForExitAsync(cancel); }
        catch (OperationCanceledException) { try { process.Kill(true); } catch (InvalidOperationException) { } throw; }
        // Awaiting the reader makes sure the tail is complete before the exit code is checked.
        await errors;
        if (process.ExitCode != 0) throw new InvalidOperationException(string.Join("\n", tail.TakeLast(4)));
    }

    private static double? ParseTime(string line)
    {
        var index = line.IndexOf("time=", StringComparison.Ordinal);
        if (index < 0) return null;
        // Takes the text up to the next space: "time=00:01:02.50 bitrate=..." gives "00:01:02.50",
        // which is 62.5 s. Values such as "N/A" fail to parse and give null.
        var token = line[(index + 5)..].Split(' ')[0];
        return TimeSpan.TryParse(token, CultureInfo.InvariantCulture, out var span) ? span.TotalSeconds : null;
    }

    /// <summary>Invariant-culture formatting for filter arguments ("," is filter syntax in any other culture).</summary>
    public static string N(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}

/// <summary>Stereo 48 kHz float32 PCM, memory-mapped when read from a file.</summary>
public sealed class PcmTrack : IDisposable
{
    public const int Rate = 48_000;
    public const int Channels = 2;

    /// <summary>
    /// A track is backed either by the mapped file and its acquired pointer or by a managed array,
    /// never both.
    /// </summary>
    private readonly MemoryMappedFile? _file;
    private readonly MemoryMappedViewAccessor? _view;
    private readonly float[]? _samples;
    private readonly unsafe float* _pointer;

    /// <summary>Frame count (one frame = one sample on each channel).</summary>
    public long Length { get; }
    public double Duration => Length / (double)Rate;

    private unsafe PcmTrack(string path)
    {
        // Each frame is 8 bytes, two channels of four-byte floats, so a trailing partial frame is
        // ignored. An empty file maps nothing, and every read returns silence.
        Length = new FileInfo(path).Length / 8;
        if (Length == 0) return;
        _file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
        _view = _file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        byte* start = null;
        // The pointer stays acquired until Dispose releases it.
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref start);
        // PointerOffset adjusts for where the view begins inside its page-aligned mapping.
        _pointer = (float*)(start + _view.PointerOffset);
    }

    /// <summary>
    /// The array is used as given: interleaved left and right samples. An odd final sample is
    /// ignored.
    /// </summary>
    public PcmTrack(float[] stereo)
    {
        _samples = stereo;
        Length = stereo.Length / 2;
    }

    public unsafe float this[long frame, int channel]
    {
        get
        {
            // Frames outside the track read as silence; the channel index is not range-checked.
            if (frame < 0 || frame >= Length) return 0;
            var index = frame * 2 + channel;
            return _samples != null ? _samples[index] : *(_pointer + index);
        }
    }

    /// <summary>
    /// Copies only the frames that overlap the track and leaves the rest zeroed. For example, start
    /// -10, a 40-float span and Length 100 give from 0, to 10, offset 20 and count 20, so the first
    /// ten frames stay silent.
    /// </summary>
    public unsafe void Read(long start, Span<float> stereo)
    {
        var frames = stereo.Length / 2;
        var from = Math.Max(start, 0L);
        var to = Math.Min(start + frames, Length);
        stereo.Clear();
        if (to <= from) return;
        var offset = (int)(from - start) * 2;
        var count = (int)(to - from) * 2;
        if (_samples != null) _samples.AsSpan((int)from * 2, count).CopyTo(stereo.Slice(offset));
        else new ReadOnlySpan<float>(_pointer + from * 2, count).CopyTo(stereo.Slice(offset));
    }

    /// <summary>The channel average of every n-th frame.</summary>
    public float[] Mono(int every = 1)
    {
        // With Length 10 and every 3, this yields three values from frames 0, 3 and 6. An every of
        // 0 throws DivideByZeroException.
        var result = new float[Length / every];
        for (long i = 0; i < result.Length; i++)
            result[i] = (this[i * every, 0] + this[i * every, 1]) / 2;
        return result;
    }

    public void Dispose()
    {
        // The pointer must be released before its view is disposed. Array-backed tracks have
        // nothing to release.
        if (_view != null) { _view.SafeMemoryMappedViewHandle.ReleasePointer(); _view.Dispose(); }
        _file?.Dispose();
    }

    /// <summary>A decoded track, cached on disk; the cache is pruned once it exceeds 4 GB.</summary>
    public static async Task<PcmTrack> DecodeAsync(string path, int number, double offset, CancellationToken cancel = default)
    {
        var file = new FileInfo(path);
        // The key changes whenever the folder name, file name, stream number, size, write time or
        // offset in whole milliseconds changes, so a stale entry is simply never matched again.
        var key = $"{Path.GetFileName(Path.GetDirectoryName(path))}-{Path.GetFileNameWithoutExtension(path)}-{number}-{file.Length}-{file.LastWriteTimeUtc.Ticks}-{Math.Round(offset * 1000)}";
        var folder = Path.Combine(AppInfo.CacheFolder, "Audio");
        Directory.CreateDirectory(folder);
        var cached = Path.Combine(folder, Hash(key) + ".f32");
        if (!File.Exists(cached))
        {
            // A unique partial name keeps concurrent decodes apart, and the overwriting move lets
            // the last one win.
            var partial = $"{cached}.{Guid.NewGuid():N}.partial";
            var filters = new List<string>();
            // An offset of 0.25 gives "adelay=250:all=1", delaying all channels. An offset of -1.2
            // gives "atrim=start=1.2,asetpts=PTS-STARTPTS". Offsets within ±0.5 ms add no filter.
            if (offset > 0.0005) filters.Add("adelay=" + FFmpeg.N(offset * 1000) + ":all=1");
            if (offset < -0.0005) filters.Add("atrim=start=" + FFmpeg.N(-offset) + ",asetpts=PTS-STARTPTS");
            filters.Add("aresample=48000");
            // The number selects among audio streams only. The output is raw stereo f32le at 48
            // kHz, which is exactly the layout the constructor expects.
            var arguments = new List<string> { "-v", "error", "-i", path, "-map", $"0:a:{number}", "-vn" };
            arguments.AddRange(["-af", string.Join(",", filters), "-ac", "2", "-ar", "48000", "-f", "f32le", "-y", partial]);
            await FFmpeg.RunAsync(arguments, cancel);
            File.Move(partial, cached, true);
            Prune(folder);
        }
        return new PcmTrack(cached);
    }

    private static void Prune(string folder)
    {
        try
        {
            // Files are walked from most to least recently accessed. Once the running total
            // exceeds 4,000,000,000 bytes, each further file is deleted. I/O and permission errors
            // abort pruning silently.
            var files = new DirectoryInfo(folder).GetFiles("*.f32").OrderByDescending(f => f.LastAccessTimeUtc).ToList();
            long used = 0;
            foreach (var file in files) { used += file.Length; if (used > 4_000_000_000L) file.Delete(); }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Keeps the first 24 hex characters of the SHA-256 digest, in lowercase.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..24].ToLowerInvariant();
}
