/*
 * Exports a project as an MP4 with mixed audio and chapters, or as a palette-based GIF with no
 * audio. ExportAsync mixes the master's audio tracks and the music into a WAV inside a per-export
 * staging folder, writes chapter metadata, and then calls EncodeAsync. ExportGifAsync calls
 * EncodeAsync directly at 12 frames per second. EncodeAsync starts ffmpeg reading raw BGRA frames
 * from stdin. Produce runs on one task and feeds decoded source frames into a bounded channel,
 * several render tasks composite each job into a recycled buffer, and a write loop sends the
 * buffers to ffmpeg strictly in frame-index order. A single cancellation source, set by Cancel,
 * reaches every stage.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Projects;
using TorveTra.Rendering;
using SkiaSharp;

namespace TorveTra.Media;

/// <summary>Renders a project to its output file. The audio tracks and the music are first mixed to one
/// WAV. Render workers then composite the frames in parallel, and a single loop writes them in order into
/// ffmpeg, which muxes them with the audio and the chapters. The bounded job queue throttles the producer,
/// and pixel buffers are recycled.</summary>
public sealed class Exporter
{
    /// <summary>The soft aim, in seconds, for the length of a GIF export.</summary>
    public const double ComfortableGifLength = 30;
    /// <summary>
    /// Every export started on this instance shares this source, and it is never reset, so after
    /// Cancel its token stays cancelled.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    public void Cancel() => _cancel.Cancel();
    public bool IsCancelled => _cancel.IsCancellationRequested;

    /// <summary>The encoder the export will use for the codec, or throws when there is none. The message
    /// tells a missing ffmpeg apart from an ffmpeg without a usable encoder.</summary>
    public static (string Name, VideoCodec Codec) Encoder(VideoCodec codec) =>
        FFmpeg.ChooseEncoder(codec) ?? throw new InvalidOperationException(
            FFmpeg.IsAvailable ? Resources.Strings.Export_NoH264Encoder : Resources.Strings.Recording_NeedsFFmpeg);

    /// <summary>
    /// Progress runs from 0 to 0.04 while the audio is mixed and from 0.04 to 1 while the frames
    /// are written. The staging folder is removed whether the export succeeds, fails or is
    /// cancelled.
    /// </summary>
    public async Task ExportAsync(ProjectFile file, PointerLog log, ProjectStyle style, int frameRate, string target, Action<double> progress)
    {
        CancellationToken cancel = _cancel.Token;
        string package = file.Path;
        Project project = file.Project;
        MasterInfo master = await MasterInfo.ReadAsync(file.VideoPath, cancel);
        // The stored audio analysis, if any, goes into the plan.
        var analysis = ProjectStore.LoadAudioAnalysis(package);
        RenderPlan plan = RenderPlan.Make(project, log, style, package, RenderPurpose.Export, frameRate,
            analysis: analysis, soundSet: SoundLibrary.SetId);
        SizeD size = style.ResolvedOutput.Size();
        var width = (int)size.Width;
        var height = (int)size.Height;
        double total = plan.Edits.Duration;
        // The frame count covers the edited duration and is rounded up.
        var frames = Math.Max(1, (int)Math.Ceiling(total * frameRate - 1e-6));
        // A unique folder per export means two exports never share audio.wav or chapters.txt.
        string work = Path.Combine(AppInfo.StagingFolder, "export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
        string audio = Path.Combine(work, "audio.wav");
        // Each audio track of the master is decoded to PCM and mixed with the music.
        List<PcmTrack> tracks = [];
        PcmTrack? music = null;
        // The decoded tracks are disposed as soon as the WAV is written, before the long encode
        // starts. They are also disposed when a decode partway through the list throws.
        try
        {
            foreach (MasterInfo.AudioTrack t in master.AudioTracks)
            {
                tracks.Add(await PcmTrack.DecodeAsync(master.Path, t.Number, t.Offset, cancel));
            }

            if (plan.MusicFile is { } musicFile)
            {
                music = await PcmTrack.DecodeAsync(musicFile, 0, 0, cancel);
            }

            var mixer = new AudioMixer(plan, tracks, music);
            // The mix runs on a worker thread and fills the first 4% of the bar.
            await Task.Run(() => mixer.WriteWav(audio, p => progress(p * 0.04), cancel), cancel);
        }
        finally
        {
            foreach (PcmTrack t in tracks) t.Dispose();
            music?.Dispose();
        }
        // The path of the metadata file, or null when there are no chapters. The null leaves out
        // both the extra ffmpeg input and the chapter map.
        string? chapters = WriteChapters(plan, style, work);
            await EncodeAsync(file, master, plan, width, height, frameRate, frames, audio, chapters, target,
                p => progress(0.04 + p * 0.96), cancel);
        }
        catch (OperationCanceledException ex) when (ex is not ExportCanceledException)
        {
            // Stopped while the audio was mixed, before the encoder wrote anything.
            throw new ExportCanceledException();
        }
        finally
        {
            // Cleanup is best effort. An IOException is swallowed so that it never replaces the
            // export's own result or exception.
            try { Directory.Delete(work, true); }
            catch (IOException) { /* a file may still be in use */ }
        }
    }

    /// <summary>GIF has no audio, so the bar is the frames themselves and the frame count is the edited
    /// length times the low GIF frame rate. The frame is kept small because the format's 256-colour
    /// palette is the real limit on a GIF.</summary>
    public async Task ExportGifAsync(ProjectFile file, PointerLog log, ProjectStyle style,
        string target, Action<double> progress)
    {
        CancellationToken cancel = _cancel.Token;
        MasterInfo master = await MasterInfo.ReadAsync(file.VideoPath, cancel);
        RenderPlan plan = RenderPlan.Make(file.Project, log, style, file.Path, RenderPurpose.Export,
            12, soundSet: SoundLibrary.SetId);
        SizeD size = style.ResolvedOutput.Size();
        // The longer side is capped at 960 pixels, with even dimensions.
        double fit = Math.Min(1, 960 / Math.Max(size.Width, size.Height));
        var width = (int)(size.Width * fit) & ~1;
        var height = (int)(size.Height * fit) & ~1;
        // The rate of 12 must match the rate given to RenderPlan.Make and to EncodeAsync, because
        // the frame index is divided by the same rate to find each frame's time.
        var frames = Math.Max(1, (int)Math.Ceiling(plan.Edits.Duration * 12 - 1e-6));
        // A null audio path selects the GIF branch of EncodeAsync, and a null chapters path adds
        // no metadata input.
        await EncodeAsync(file, master, plan, width, height, 12, frames, null, null,
            target, progress, cancel);
    }

    /// <summary>FFMETADATA1, the metadata file that ffmpeg's -map_chapters reads. Titles are escaped
    /// because '\', '=', ';', '#' and a line break are syntax there. Null when the project names no chapter.</summary>
    private static string? WriteChapters(RenderPlan plan, ProjectStyle style, string work)
    {
        // The style's chapters as Chapters.OutputChapters places them against the edit map, and
        // these times are the ones written. Each chapter ends where the next one starts, and the
        // last ends at the edited duration.
        List<Chapter> output = Chapters.OutputChapters(style.Chapters, plan.Edits);
        if (output.Count == 0) return null;
        var text = new System.Text.StringBuilder(";FFMETADATA1\n");
        for (var i = 0; i < output.Count; i++)
        {
            // Rounded to whole milliseconds. A chapter owns at least one millisecond, because ffmpeg
            // rejects a chapter with END <= START.
            var start = (long)Math.Round(output[i].Time * 1000);
            var end = (long)Math.Round((i + 1 < output.Count ? output[i + 1].Time : plan.Edits.Duration) * 1000);
            // The backslash is escaped first, so the backslashes that the later replacements add
            // are not doubled.
            string title = output[i].Title.Replace("\\", @"\\").Replace("=", @"\=")
                                          .Replace(";", @"\;").Replace("#", @"\#").Replace("\n", " ");
            text.Append(CultureInfo.InvariantCulture,
                $"[CHAPTER]\nTIMEBASE=1/1000\nSTART={start}\nEND={Math.Max(end, start + 1)}\ntitle={title}\n");
        }

        string path = Path.Combine(work, "chapters.txt");
        File.WriteAllText(path, text.ToString());
        return path;
    }

    private static async Task EncodeAsync(ProjectFile file, MasterInfo master, RenderPlan plan,
        int width, int height, int frameRate, int frames, string? audio, string? chapters, string target,
        Action<double> progress, CancellationToken cancel)
    {
        ProjectStyle style = plan.Style;
        // Without audio the output is a GIF. Only the MP4 path chooses a video encoder.
        var encoder = "gif";
        var codec = style.ResolvedCodec;
        // Only the MP4 path calls Encoder, which throws when no encoder exists. A GIF export
        // therefore never depends on a video encoder being found.
        if (audio is not null)
        {
            (encoder, codec) = Encoder(codec);
        }
        var encodeBitRate = ExportQuality.BitRate(style.ResolvedOutput, codec, frameRate);

        // When FFmpegPath is null, the name ffmpeg is resolved from PATH. Each argument goes
        // through ArgumentList, so it arrives as a single argument with no quoting.
        var start = new ProcessStartInfo(FFmpeg.FFmpegPath ?? "ffmpeg")
        {
            RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false
        };
        // Input 0 is raw BGRA read from stdin. Every frame written must be exactly width*height*4
        // bytes, or ffmpeg falls out of step with the frames.
        var args = new List<string> { "-hide_banner", "-v", "error", "-y", "-f", "rawvideo", "-pix_fmt", "bgra",
            "-s", $"{width}x{height}", "-r", frameRate.ToString(CultureInfo.InvariantCulture), "-i", "-" };
        if (audio is null)
        {
            // A palette filter: the GIF gets a palette made for its images rather than a fixed one.
            // The whole format is limited to 256 colours.
            args.AddRange(["-vf", "split[a][b];[a]palettegen=stats_mode=diff[p];[b][p]paletteuse=dither=bayer:bayer_scale=4", "-loop", "0", target]);
        }
        else
        {
        args.AddRange(["-i", audio]);
        if (chapters is not null) args.AddRange(["-f", "ffmetadata", "-i", chapters]);
        // Video comes from stdin (input 0) and audio from the WAV (input 1). Input 2 exists only
        // when a chapters file was added, which is why -map_chapters is conditional.
        args.AddRange(["-map", "0:v", "-map", "1:a"]);
        if (chapters is not null) args.AddRange(["-map_chapters", "2"]);
        if (VideoEncoders.IsVaapi(encoder))
        {
            // VA-API takes frames on the GPU: a hardware device, then the upload as NV12.
            args.InsertRange(3, ["-vaapi_device", "/dev/dri/renderD128"]);
            args.AddRange(["-vf", "format=nv12,hwupload"]);
        }
        // The colour arguments label the stream as bt709 in limited range.
        args.AddRange(["-c:v", encoder]);
        args.AddRange(VideoEncoders.QualityArguments(encoder, encodeBitRate, false));
        args.AddRange(["-colorspace", "bt709", "-color_primaries", "bt709", "-color_trc", "bt709",
            "-color_range", "tv", "-c:a", "aac", "-b:a", "192k", "-ar", "48000", "-shortest", "-movflags", "+faststart",
            target]);
        }
        foreach (string arg in args) start.ArgumentList.Add(arg);

        using Process process = Process.Start(start) ?? throw new InvalidOperationException("ffmpeg did not start");
        // Stderr and stdout are drained at the same time as frames are written, so ffmpeg never
        // stalls on a full pipe. The stderr text becomes the message of any exception thrown for
        // ffmpeg.
        Task<string> errors = process.StandardError.ReadToEndAsync(cancel);
        _ = process.StandardOutput.ReadToEndAsync(cancel);
        Stream stdin = process.StandardInput.BaseStream;

        // One core is left for the producer and writer. For example, on 8 cores a 1920x1080 frame
        // (about 2.07 million pixels) gets 7 workers, and on 32 cores a 3840x2160 frame gets 6. At
        // least one worker always runs.
        int workers = Math.Clamp(Environment.ProcessorCount - 1, 1,
            width * height > 2_500_000 ? 6 : 16);
        // The capacity is twice the worker count. Once that many jobs are waiting, the producer
        // blocks, which limits how many decoded images and buffers exist at once.
        var jobs = Channel.CreateBounded<Job>(workers * 2);
        // Holds finished frames by index until their turn comes, and doneLock guards it. The
        // semaphore is released once per finished frame to wake the writer.
        var buffered = new Dictionary<int, byte[]>();
        var doneLock = new object();
        var signal = new SemaphoreSlim(0);
        var size = new SKSize(width, height);
        // Each buffer written to ffmpeg is returned here, and Produce takes buffers from here
        // before it allocates new ones.
        var buffers = new ConcurrentBag<byte[]>();
        try
        {
            Task producer = Task.Run(() => Produce(file, master, plan, width, height, frameRate, frames,
                jobs.Writer, buffers, cancel), cancel);
            List<Task> renderers = [.. Enumerable.Range(0, workers).Select(_ => Task.Run(async () =>
            {
                var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
                await foreach (Job job in jobs.Reader.ReadAllAsync(cancel))
                {
                    using (SKSurface surface = SKSurface.Create(info))
                    {
                        Compositor.Frame(surface.Canvas, job.Index / (double)frameRate, job.Source, plan, size,
                            job.Camera, job.Frozen);
                        using SKPixmap pixels = surface.PeekPixels();
                        // Copies the premultiplied BGRA surface into the job's buffer, in the
                        // layout that ffmpeg's bgra input expects.
                        pixels.GetPixelSpan().CopyTo(job.Output);
                    }
                    // The source, camera and frozen images are this frame's own copies; the held
                    // frame they copy stays with the producer.
                    job.Source?.Dispose();
                    job.Camera?.Dispose();
                    job.Frozen?.Dispose();
                    lock (doneLock) buffered[job.Index] = job.Output;
                    signal.Release();
                }
            }, cancel))];

            // Frames are written strictly from 0 upward. A frame finished early waits in the
            // dictionary until every lower index has been written.
            for (var written = 0; written < frames; written++)
            {
                byte[]? frame;
                while (true)
                {
                    lock (doneLock)
                    {
                        if (buffered.Remove(written, out frame)) break;
                    }
                    // If ffmpeg exits before all frames are in, its stderr becomes the error.
                    if (process.HasExited)
                    {
                        throw new InvalidOperationException((await errors).Trim());
                    }
                    Task? failed = renderers.Concat([producer]).FirstOrDefault(t => t.IsFaulted);
                    if (failed is not null) await failed; // surfaces the exception with its original type
                    // The 200 ms timeout makes the loop check ffmpeg's exit and task faults again,
                    // even when no render signals. A timeout returns false and the loop simply
                    // retries.
                    await signal.WaitAsync(200, cancel);
                }
                await stdin.WriteAsync(frame, cancel);
                // The buffer goes back to the pool only after WriteAsync has finished with it.
                buffers.Add(frame);
                progress((written + 1.0) / frames);
            }

            await producer;
            await Task.WhenAll(renderers);
            // Closing stdin tells ffmpeg that the input has ended, so it finishes writing the
            // file. The producer and renderers are awaited first, so their exceptions surface
            // here.
            stdin.Close();
            await process.WaitForExitAsync(cancel);
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException((await errors).Trim());
            }
        }
        catch
        {
            // Any failure or cancellation kills ffmpeg and its children, and removes what it had
            // written, before the exception is rethrown; a cancellation ends as ExportCanceledException.
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
                process.WaitForExit();
            }
            catch (InvalidOperationException) { /* exited between the check and the kill */ }
            try { File.Delete(target); }
            catch (IOException) { /* nothing to remove */ }
            if (cancel.IsCancellationRequested) throw new ExportCanceledException();
            throw;
        }
    }

    /// <summary>
    /// Source is the decoded screen frame. Frozen is a copy of the held frame of an active cut transition,
    /// and Output is the pooled buffer that the renderer fills.
    /// </summary>
    private sealed record Job(int Index, SKImage? Source, SKImage? Frozen, SKImage? Camera, byte[] Output);

    /// <summary>
    /// Walks the output frames in order, maps each one to a source time, and steps a single forward
    /// decoder so it keeps the frame closest to that time. It then posts a job for each frame,
    /// reusing pooled buffers.
    /// </summary>
    private static void Produce(ProjectFile file, MasterInfo master, RenderPlan plan, int width, int height,
        int frameRate, int frames, ChannelWriter<Job> jobs, ConcurrentBag<byte[]> buffers, CancellationToken cancel)
    {
        EditMap edits = plan.Edits;
        SizeD renderedSize = RecordingQuality.VideoSize(new SizeD(master.Width, master.Height));
        var renderedWidth = (int)renderedSize.Width;
        var renderedHeight = (int)renderedSize.Height;
        var sourceInfo = new SKImageInfo(renderedWidth, renderedHeight,
            SKColorType.Bgra8888, SKAlphaType.Premul);
        VideoDecoder? decoder = null;
        CameraFeed? camera = CameraFeed.Of(plan, width, height);
        double step = 1.0 / master.FrameRate;
        // pixels holds the accepted frame at frameTime. spare receives the next decoded frame, at
        // horizonTime, and pending is true while that frame has been read but not yet accepted.
        var pixels = new byte[renderedWidth * renderedHeight * 4];
        var spare = new byte[renderedWidth * renderedHeight * 4];
        var holding = false;
        var pending = false;
        double frameTime = double.NegativeInfinity, horizonTime = double.NegativeInfinity;
        // Each cut transition's frozen frame is captured once, as the stream passes its time, and kept
        // until the transition is over.
        var held = new Dictionary<double, SKImage>();
        var holds = plan.Transitions.Where(t => t.Kind == TransitionWindow.WindowKind.Cut).ToList();
        try
        {
            for (var index = 0; index < frames; index++)
            {
                cancel.ThrowIfCancellationRequested();
                double output = index / (double)frameRate;
                SKImage? current = null, frozen = null, camera_frame = null;
                // Source frames are decoded only inside the video span, or everywhere when the
                // plan has neither an intro nor an outro. Outside that span, current and
                // camera_frame stay null.
                if (output >= edits.VideoStart && output < edits.VideoEnd
                    || plan.Intro is null && plan.Outro is null)
                {
                // Past the decoded end the last frame is held rather than returned blank.
                double sourceTime = Math.Min(edits.SourceTime(output),
                    Math.Max(master.Duration - step / 2, 0));
                // The decoder is reopened when the time jumps backwards or more than three seconds ahead.
                if (decoder is null || sourceTime < frameTime - step || sourceTime > (pending ? horizonTime : frameTime) + 3)
                {
                    decoder?.Dispose();
                    // Opening half a step early puts the frame at sourceTime among the first
                    // frames read.
                    decoder = new VideoDecoder(master, Math.Max(sourceTime - step / 2, 0),
                        renderedWidth, renderedHeight);
                    holding = pending = false;
                    frameTime = horizonTime = double.NegativeInfinity;
                }

                // Advances while the next frame is at least as close to sourceTime as the held
                // one. At 30 fps with frames at 1.000 and 1.033, a source time of 1.02 advances,
                // because 0.013 < 0.02. A source time of 1.01 keeps 1.000 and leaves 1.033 pending
                // for the next output frame.
                while (true)
                {
                    if (!pending)
                    {
                        horizonTime = decoder.NextTime;
                        pending = decoder.Read(spare);
                        // At the end of the stream, whatever frame is already held is kept.
                        if (!pending) break;
                    }
                    if (holding && Math.Abs(horizonTime - sourceTime) >= Math.Abs(frameTime - sourceTime)) break;
                    // The frame about to be swapped out is offered to the holds first, because its
                    // buffer becomes spare and the next read overwrites it.
                    if (holding) CaptureHolds(frameTime, pixels);
                    (pixels, spare) = (spare, pixels);
                    frameTime = horizonTime;
                    holding = true;
                    pending = false;
                }

                if (holding)
                {
                    CaptureHolds(frameTime, pixels);
                    // SkiaSharp's FromPixelCopy copies the pixels, so the image survives when this
                    // buffer is reused.
                    current = SKImage.FromPixelCopy(sourceInfo, pixels);
                }

                camera_frame = camera?.At(plan, output, sourceTime);
                }

                TransitionWindow? transition = plan.TransitionAt(output);
                if (transition?.Kind == TransitionWindow.WindowKind.Cut && held.TryGetValue(transition.FrozenAt, out SKImage? stored))
                {
                    using SKPixmap still = stored.PeekPixels();
                    frozen = SKImage.FromPixelCopy(still);
                }
                // A held image is freed once output passes one second beyond the end of every hold
                // that shares its time. ToList lets the dictionary change inside the loop.
                foreach (double frozenTime in held.Keys.ToList())
                    if (holds.All(h => h.FrozenAt != frozenTime || h.End < output - 1))
                    {
                        held[frozenTime].Dispose();
                        held.Remove(frozenTime);
                    }

                byte[] output2 = buffers.TryTake(out byte[]? buffer) ? buffer : new byte[width * height * 4];
                // Blocks this thread while the channel is full. Produce runs inside Task.Run, so
                // the block never ties up the writer loop.
                jobs.WriteAsync(new Job(index, current, frozen, camera_frame, output2), cancel).AsTask().GetAwaiter().GetResult();

                // Remembers a hold window's frame whenever the stream passes its time.
                void CaptureHolds(double frameTime, byte[] frame)
                {
                    foreach (TransitionWindow hold in holds)
                    {
                        // A frame counts for a hold when it lies within half a source step of the
                        // hold's time. Only the first such frame is kept.
                        if (!held.ContainsKey(hold.FrozenAt) && Math.Abs(frameTime - hold.FrozenAt) <= step / 2 + 1e-6)
                        {
                            held[hold.FrozenAt] = SKImage.FromPixelCopy(sourceInfo, frame);
                        }
                    }
                }
            }
        }
        finally
        {
            // In a finally block so that the renderers' ReadAllAsync loops end whether production
            // finishes or throws.
            jobs.TryComplete();
            decoder?.Dispose();
            camera?.Dispose();
        }
    }

    /// <summary>The held frame of a cut's transition, read from the master at the moment it holds, or
    /// null for no window or another kind.</summary>
    internal static SKImage? Held(MasterInfo master, TransitionWindow? window, int width, int height) =>
        window?.Kind == TransitionWindow.WindowKind.Cut
        && VideoDecoder.Grab(master, window.FrozenAt, width, height) is { } pixels
            ? SKImage.FromPixelCopy(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), pixels)
            : null;

    /// <summary>Decodes the camera clip beside the screen video. It reopens its decoder only when a
    /// requested time jumps backwards or far ahead.</summary>
    internal sealed class CameraFeed : IDisposable
    {
        private readonly MasterInfo _info;
        /// <summary>
        /// The lead in seconds added to every requested screen time before the camera clip is
        /// looked up.
        /// </summary>
        private readonly double _lead;
        private readonly int _width, _height;
        private VideoDecoder? _decoder;
        private byte[] _pixels;
        /// <summary>
        /// The time of the frame in _pixels, or negative infinity until a frame has been read since
        /// the decoder was last opened.
        /// </summary>
        private double _time = double.NegativeInfinity;

        public CameraFeed(string path, RenderPlan plan, int outputWidth, int outputHeight)
        {
            // Blocks on reading the clip's info. The constructor runs on the producer thread.
            _info = MasterInfo.ReadAsync(path, default).GetAwaiter().GetResult();
            _lead = plan.CameraLead;
            // Decoded no larger than the output, so the decode cost stays in proportion to what is drawn.
            double fit = Math.Min(1, (double)Math.Max(outputWidth, outputHeight)
                                     / Math.Max(_info.Width, _info.Height));
            // For example, a 1920x1080 camera with a 1280x720 output gives fit 2/3 and a 1280x720
            // decode. Sizes stay even and at least 2.
            _width = Math.Max(2, (int)(_info.Width * fit) & ~1);
            _height = Math.Max(2, (int)(_info.Height * fit) & ~1);
            _pixels = new byte[_width * _height * 4];
        }

        /// <summary>A feed of the plan's camera clip, or null when it has none.</summary>
        public static CameraFeed? Of(RenderPlan plan, int outputWidth, int outputHeight) =>
            plan.CameraVideo is { } path && File.Exists(path) ? new CameraFeed(path, plan, outputWidth, outputHeight) : null;

        /// <summary>The frame at an output time, only where the camera is visibly present. It is looked
        /// up by the screen's source time, to which the feed adds its own lead.</summary>
        public SKImage? At(RenderPlan plan, double output, double sourceTime) =>
            plan.CameraPresence(output) > 0.004 ? At(sourceTime) : null;

        /// <summary>The frame for a screen time, shifted by the clip's lead, or null outside the clip or
        /// before any frame has been read.</summary>
        public SKImage? At(double screenTime)
        {
            double target = screenTime + _lead;
            if (target < 0 || target > _info.Duration) return null;
            double step = 1.0 / _info.FrameRate;
            // Uses the same reopen rule as the screen decoder: a jump backwards by more than one
            // step, or more than 3 s ahead.
            if (_decoder is null || target < _time - step || target > _time + 3)
            {
                _decoder?.Dispose();
                _decoder = new VideoDecoder(_info, Math.Max(target - step / 2, 0), _width, _height);
                _time = double.NegativeInfinity;
            }

            // Reads every frame due up to half a step past the target and keeps the last one. At
            // 30 fps, a target of 2.0 reads frames while NextTime ≤ about 2.0167.
            while (_decoder.NextTime <= target + step / 2)
            {
                double next = _decoder.NextTime;
                if (!_decoder.Read(_pixels)) break; // holds the last frame past the end
                _time = next;
            }

            // The copy frees the image from _pixels, which the next call overwrites.
            return double.IsNegativeInfinity(_time)
                ? null
                : SKImage.FromPixelCopy(new SKImageInfo(_width, _height, SKColorType.Bgra8888, SKAlphaType.Premul), _pixels);
        }

        public void Dispose() => _decoder?.Dispose();
    }
}
