/*
 * Records a screen cast, with optional microphone, system audio and camera, through one GStreamer
 * pipeline into a staging package, then turns the pointer tracker's logs into project files.
 * StartAsync first tries each optional source in a throwaway pipeline and drops any that do not
 * reach playing. Describe then builds the real pipeline text, recovery facts are written, and the
 * pipeline starts. Pause and Resume close and reopen named identity gates while PauseTimeline
 * records the same instants. StopAsync ends the stream, waits for the muxer and releases
 * everything; only then does FinishAsync read the finished file and align pointer, window and
 * cursor data into the saved project.
 */
using System.Globalization;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Platform;
using TorveTra.Projects;

namespace TorveTra.Recording;

/// <summary>
/// Once started, it owns the pipeline, gate, pointer tracker and cast; StopAsync or CancelAsync
/// disposes them all, and DisposeAsync cancels only when neither has run.
/// </summary>
public sealed class Recorder : IAsyncDisposable
{
    private readonly RecordingOptions _options;
    private readonly ScreenCast _cast;
    private readonly PointerTracker _pointer;
    private readonly Pipeline _pipeline;
    private readonly PauseGate _gate;
    private readonly double _baseTime;           // pipeline time zero, in seconds
    private readonly List<AudioSource> _audio;   // the tracks the muxer really holds, in order
    private readonly PauseTimeline _pauses = new();
    /// <summary>
    /// Set first by StopAsync and CancelAsync; afterwards Pause and Resume do nothing, and the
    /// end-of-stream that StopAsync sends does not raise Ended.
    /// </summary>
    private bool _stopped;
    /// <summary>
    /// Filled by MakeLog, and only for display recordings that have window geometry; FinishAsync
    /// saves it when it is not empty.
    /// </summary>
    private WindowLog? _windows;
    public string Package { get; }
    public bool HasCamera { get; }
    public event Action<string?>? Ended; // null for a clean finish; the error otherwise

    private Recorder(RecordingOptions options, ScreenCast cast, PointerTracker pointer,
        Pipeline pipeline, PauseGate gate, string package, List<AudioSource> audio, bool camera)
    {
        _gate = gate;
        _options = options;
        _cast = cast;
        _pointer = pointer;
        _pipeline = pipeline;
        Package = package;
        _audio = audio;
        HasCamera = camera;
        // BaseTime is in nanoseconds; the code compares the result directly with InputDevices.Now,
        // so both are treated as seconds on one clock.
        _baseTime = pipeline.BaseTime / 1e9;
        // Errors always raise Ended with their message, even after a stop; end of stream raises it
        // with null only when the pipeline ended on its own, for example through pipewiresrc's
        // on-disconnect=eos.
        pipeline.Error += message => Ended?.Invoke(message);
        pipeline.EndOfStream += () => { if (!_stopped) Ended?.Invoke(null); };
    }

    public bool IsPaused => _pauses.IsPaused;
    /// <summary>
    /// Active duration from pipeline time zero to now, with the paused spans that PauseTimeline
    /// holds left out.
    /// </summary>
    public double Elapsed => _pauses.ActiveDuration(_baseTime, InputDevices.Now);

    public static async Task<Recorder> StartAsync(RecordingOptions options, ScreenCast cast,
        PointerTracker pointer)
    {
        // Each failed probe, or a missing audio element, clears its flag on this copy with a with
        // expression, so options stays intact and can be compared with it for Missing.
        var tried = options;
        // Describe adds audio only when both pulsesrc and flacenc are installed.
        if (!GStreamer.Has("pulsesrc") || !GStreamer.Has("flacenc"))
            tried = tried with { Microphone = false, SystemAudio = false };
        if (tried.Microphone)
        {
            var device = options.MicrophoneDevice is { Length: > 0 } d ? $" device={GStreamer.Quote(d)}" : "";
            // client-name is what PipeWire calls the stream.
            if (!await OpensAsync($"pulsesrc{device} client-name=\"TorveTra\" " +
                    "! fakesink sync=false"))
                tried = tried with { Microphone = false };
        }
        // System audio is probed from the default sink's monitor source.
        if (tried.SystemAudio &&
            !await OpensAsync("pulsesrc device=@DEFAULT_MONITOR@ client-name=\"TorveTra\" " +
                "! fakesink sync=false"))
            tried = tried with { SystemAudio = false };
        if (options.Camera && GStreamer.Has("v4l2src"))
        {
            // The device is the explicit one, else the first camera GStreamer lists, else
            // /dev/video0; Describe repeats the same chain.
            var device = options.CameraDevice ?? GStreamer.Cameras().FirstOrDefault()?.V4l2Path ?? "/dev/video0";
            if (!await OpensAsync($"v4l2src device={GStreamer.Quote(device)} ! fakesink sync=false"))
                tried = tried with { Camera = false };
        }

        var recorder = await StartPipelineAsync(tried, cast, pointer);
        // Each flag is true only when the source was asked for and its probe, or a missing element,
        // cleared it.
        recorder.Missing = (options.Microphone && !tried.Microphone,
            options.SystemAudio && !tried.SystemAudio, options.Camera && !tried.Camera);
        return recorder;
    }

    // A source that cannot be opened is left out rather than failing the whole recording;
    // this reports which ones were asked for and left out.
    public (bool Microphone, bool SystemAudio, bool Camera) Missing { get; private set; }

    // Whether a source on its own starts playing.
    private static async Task<bool> OpensAsync(string description)
    {
        try
        {
            // The using statement disposes the probe on every path, so the device is released
            // before the real pipeline opens it.
            using var probe = Pipeline.Parse(description, false);
            probe.Play();
            // A mic or camera that has not started playing after three seconds is not going to.
            if (await Task.WhenAny(probe.Playing, Task.Delay(3000)) != probe.Playing)
                return false;
            // Awaiting the finished task again rethrows its exception if it faulted, and an
            // InvalidOperationException then lands in the catch below.
            await probe.Playing;
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // A description that fails to parse or play is logged and counts as not opening.
            Log.Write($"Not recorded ({description}): {ex.Message}");
            return false;
        }
    }

    private static async Task<Recorder> StartPipelineAsync(RecordingOptions options,
        ScreenCast cast, PointerTracker pointer)
    {
        // Every file of the recording, including the cursor images and the camera file, is written
        // inside this staging directory.
        var package = ProjectStore.MakeStagingPackage();
        var audio = new List<AudioSource>();
        bool camera = false;
        // Describe fills audio and camera as side effects; audio gets one entry per branch in the
        // order the branches reach the muxer.
        Pipeline pipeline;
        try
        {
            var description = Describe(options, cast, package, audio, ref camera);
            Log.Write($"Recording pipeline: {description}");
            // The track list the muxer really holds, written BEFORE the muxer exists, so the ledger
            // a crash leaves behind names the same sources the recovered recording does.
            ProjectStore.SaveRecoveryFacts(package,
                new RecoveryFacts(audio, options.Source == ScreenCast.Source.Window, options.FrameRate));
            pipeline = Pipeline.Parse(description, true);
        }
        catch
        {
            // A missing encoder or a description that does not parse leaves no staging package.
            try { Directory.Delete(package, true); } catch (IOException) { }
            throw;
        }
        var gate = new PauseGate();
        // These names match the identity elements that Describe places after the screen,
        // microphone, system audio and camera branches.
        gate.Attach(pipeline, ["gate0", "gate1", "gate2", "gate3"]);
        try
        {
            pipeline.Play();
            // The pipeline gets fifteen seconds to reach playing; otherwise it counts as failed.
            if (await Task.WhenAny(pipeline.Playing, Task.Delay(15000)) != pipeline.Playing)
                throw new InvalidOperationException("The recording did not start");
            await pipeline.Playing;
        }
        catch
        {
            // On any failure the pipeline, the gate and the staging package are removed before
            // rethrowing; an IOException while deleting is ignored so the original error
            // propagates.
            pipeline.Dispose();
            gate.Dispose();
            try { Directory.Delete(package, true); } catch (IOException) { }
            throw;
        }
        return new Recorder(options, cast, pointer, pipeline, gate, package, audio, camera);
    }

    private static string Describe(RecordingOptions options, ScreenCast cast, string package,
        List<AudioSource> audio, ref bool camera)
    {
        string video;
        // x264 uses a constant quantizer of 16 and a keyframe at least every FrameRate frames, so
        // at 30 fps key-int-max=30 gives one keyframe per second.
        if (GStreamer.Has("x264enc"))
            video = $"x264enc speed-preset=superfast tune=zerolatency pass=quant quantizer=16 key-int-max={options.FrameRate} ! video/x-h264,profile=high-4:4:4 ! h264parse";
        else
        {
            // OpenH264 stands in when x264enc is not installed.
            var encoder = GStreamer.First(["openh264enc"]);
            if (encoder == null)
                throw new InvalidOperationException("x264enc (GStreamer's ugly plugins) is not installed");
            // openh264enc is given 40,000,000 bits per second.
            video = encoder + " bitrate=40000000 ! h264parse";
        }
        video = video.Replace("profile=high-4:4:4", "profile=high");
        var command = new System.Text.StringBuilder();
        var matroska = Path.Combine(package, "recording.mkv");
        // The screen comes from the cast's PipeWire file descriptor and node; on-disconnect=eos
        // turns a lost cast into end of stream, which the constructor reports through Ended, where
        // the installed pipewiresrc has that property.
        command.Append($"pipewiresrc fd={cast.Descriptor} path={cast.Node} do-timestamp=true keepalive-time=1000 always-copy=true{(GStreamer.Has("pipewiresrc", "on-disconnect") ? " on-disconnect=eos" : "")} ! ");
        // leaky=downstream drops the OLDEST buffer instead of stalling the live source.
        command.Append("queue max-size-buffers=4 max-size-bytes=0 max-size-time=0 leaky=downstream ! ");
        // In GStreamer, n-threads=0 lets the element choose its own thread count.
        command.Append("videoconvert n-threads=0 ! ");
        // A window capture is rescaled; add-borders fills the padding with opaque black.
        if (cast.Kind == ScreenCast.Source.Window)
            command.Append("videoscale add-borders=true n-threads=0 ! ");
        // videorate drops or duplicates frames to a fixed FrameRate in I420 before gate0, so the
        // gate sees a constant frame rate.
        command.Append($"videorate ! video/x-raw,format=I420,framerate={options.FrameRate}/1 ! identity name=gate0 silent=true ! ");
        // Bounded by buffers, not by time.
        command.Append($"queue max-size-buffers={Math.Max(8, options.FrameRate)} max-size-bytes=0 max-size-time=0 ! ");
        command.Append(video);
        command.Append(" ! queue ! mux. ");
        // Audio needs both pulsesrc and flacenc; if either is missing, no audio branch is added
        // and the audio list stays empty.
        if (GStreamer.Has("pulsesrc") && GStreamer.Has("flacenc"))
        {
            // Every audio track is converted to 48 kHz stereo and stored as FLAC.
            if (options.Microphone)
            {
                var device = options.MicrophoneDevice is { Length: > 0 } d ? $" device={GStreamer.Quote(d)}" : "";
                // client-name is what PipeWire calls the stream.
                command.Append($"pulsesrc{device} client-name=\"TorveTra\" provide-clock=false do-timestamp=true " +
                    $"! identity name=gate1 silent=true ! " +
                    "audioconvert ! audioresample ! audio/x-raw,rate=48000,channels=2 " +
                    "! queue ! flacenc ! queue ! mux. ");
                // The list entry is added right after its branch, so the microphone, when present,
                // is always the first audio track.
                audio.Add(AudioSource.Microphone);
            }
            if (options.SystemAudio)
            {
                command.Append("pulsesrc device=@DEFAULT_MONITOR@ client-name=\"TorveTra\" provide-clock=false do-timestamp=true " +
                    $"! identity name=gate2 silent=true ! " +
                    "audioconvert ! audioresample ! audio/x-raw,rate=48000,channels=2 " +
                    "! queue ! flacenc ! queue ! mux. ");
                audio.Add(AudioSource.System);
            }
        }
        // The muxer writes straight to the visible name.
        command.Append($"matroskamux name=mux writing-app=\"TorveTra\" ! filesink location={GStreamer.Quote(matroska)} ");
        // The camera goes to a file of its own, decoded from whatever the device delivers and
        // scaled to at most 1280x720.
        if (options.Camera && GStreamer.Has("v4l2src"))
        {
            var device = options.CameraDevice ?? GStreamer.Cameras().FirstOrDefault()?.V4l2Path ?? "/dev/video0";
            var cameraFile = Path.Combine(package, "camera.mkv");
            // decodebin accepts whatever raw or compressed format the device delivers.
            command.Append($"v4l2src device={GStreamer.Quote(device)} do-timestamp=true ! decodebin ! videoconvert ! videoscale ! ");
            // The caps bound the size to 16–1280 by 16–720 with square pixels, and videorate fixes
            // the camera at 30 fps before gate3.
            command.Append("video/x-raw,format=I420,width=[16,1280],height=[16,720],pixel-aspect-ratio=1/1 ! videorate ! video/x-raw,framerate=30/1 ! identity name=gate3 silent=true ! ");
            command.Append(GStreamer.Has("x264enc")
                ? "queue ! x264enc speed-preset=veryfast tune=zerolatency bitrate=6000 key-int-max=30 ! h264parse ! "
                : "queue ! openh264enc bitrate=6000000 ! h264parse ! ");
            // A second, unnamed matroskamux keeps the camera in its own file, apart from the mux
            // element.
            command.Append($"matroskamux ! filesink location={GStreamer.Quote(cameraFile)} ");
            // Set only when the camera branch was added, so HasCamera never claims a camera that
            // is not in the pipeline.
            camera = true;
        }
        return command.ToString();
    }

    // Paused time does not exist on the timeline afterwards.
    public void Pause()
    {
        // A repeated pause, or a pause after a stop, is ignored.
        if (_pauses.IsPaused || _stopped) return;
        var now = InputDevices.Now;
        _pauses.PauseAt(now);
        // The gate gets the pipeline running time of the same instant that PauseTimeline records,
        // so media and logs lose the same span.
        _gate.Pause(RunningTime(now));
    }

    public void Resume()
    {
        if (!_pauses.IsPaused || _stopped) return;
        var now = InputDevices.Now;
        // The gate is reopened BEFORE the pause is recorded as over.
        _gate.Resume(RunningTime(now));
        _pauses.ResumeAt(now);
    }

    // Elapsed wall time in THIS pipeline's running-time units.
    private ulong RunningTime(double now) => (ulong)Math.Max(0, Math.Round((now - _baseTime) * 1e9));
    public async Task<string> StopAsync(string name)
    {
        // Set first so the end of stream sent below does not raise Ended and further pause calls
        // are ignored.
        _stopped = true;
        // A recording stopped while paused is resumed first.
        if (_pauses.IsPaused)
        {
            var now = InputDevices.Now;
            // The gate reopens at the current running time, so the open pause ends here and its
            // data is not held back from the end of stream.
            _gate.Resume(RunningTime(now));
            _pauses.ResumeAt(now);
        }
        // End of stream lets matroskamux finish the file before the pipeline is torn down.
        _pipeline.SendEndOfStream();
        // Wait for the muxer to finish, at most ten seconds, before anything is closed.
        await Task.WhenAny(_pipeline.Ended.ContinueWith(_ => { }, TaskScheduler.Default), Task.Delay(10_000));
        // Dispose runs on the thread pool so the caller is not blocked while the pipeline shuts
        // down.
        await Task.Run(_pipeline.Dispose);
        _gate.Dispose();
        await _pointer.DisposeAsync();
        await _cast.DisposeAsync();
        // Runs only after the pipeline is disposed, so it reads a finished file.
        await FinishAsync(name);
        return Package;
    }

    public async Task CancelAsync()
    {
        _stopped = true;
        await Task.Run(_pipeline.Dispose);
        _gate.Dispose();
        await _pointer.DisposeAsync();
        await _cast.DisposeAsync();
        // Cancelling discards the whole package; an IOException while deleting is ignored.
        try { Directory.Delete(Package, true); } catch (IOException) { }
    }

    private async Task FinishAsync(string name)
    {
        var mkv = Path.Combine(Package, "recording.mkv");
        // The duration and pixel size read here feed the project and every coordinate mapping in
        // MakeLog.
        var master = await MasterInfo.ReadAsync(mkv, CancellationToken.None);
        var probe = await FFmpeg.ProbeAsync(mkv, CancellationToken.None);
        var videoStart = probe.Video?.StartTime ?? 0;
        // The first frame's time on the pointer clock: for example, a base of 1000.0 s and a video
        // start of 0.25 s give 1000.25 s.
        double start = _baseTime + videoStart;
        // The camera's lead over the screen, from each file's first video timestamp.
        double scale = 1;
        double? cameraLead = null;
        var cameraPath = Path.Combine(Package, "camera.mkv");
        // Only a non-empty camera file is probed; otherwise cameraLead stays null and the project
        // gets no CameraFile.
        if (HasCamera && File.Exists(cameraPath) && new FileInfo(cameraPath).Length > 0)
        {
            try
            {
                var cameraInfo = await FFmpeg.ProbeAsync(cameraPath, CancellationToken.None);
                // Screen start minus camera start: for example, 0.25 s and 0.10 s give a lead of
                // 0.15 s; a camera file with no video stream gives 0.
                cameraLead = videoStart - (cameraInfo.Video?.StartTime ?? videoStart);
            }
            catch (InvalidOperationException)
            {
                // An unreadable camera file leaves the project without a camera.
                cameraLead = null;
            }
        }
        // MakeLog also sets scale and _windows, so it must run before the window log is saved and
        // the project is built.
        var pointerLog = MakeLog(master, start, ref scale);

        // The window log is saved with the project when there is one.
        if (_windows is { IsEmpty: false } windows) ProjectStore.Save(windows, Package);

        // The project is saved BEFORE its thumbnail is decoded.
        var project = new Project
        {
            Name = name,
            Created = DateTimeOffset.Now,
            SourceKind = _options.Source == ScreenCast.Source.Window ? SourceKind.Window : SourceKind.Display,
            SourceName = _options.Source == ScreenCast.Source.Window ? "Window" : "Display",
            Duration = master.Duration,
            PixelWidth = master.Width,
            PixelHeight = master.Height,
            Scale = scale, AudioSources = _audio, CameraLead = cameraLead,
            FramesPerSecond = _options.FrameRate, VideoFile = "recording.mkv",
            CameraFile = cameraLead is null ? null : "camera.mkv"
        };
        // Recovery facts are deleted only after the pointer log and project are saved, so a
        // failure before that still leaves the ledger.
        ProjectStore.Save(pointerLog, Package);
        ProjectStore.Save(project, Package);
        ProjectStore.DeleteRecoveryFacts(Package);
        // The thumbnail comes last, after the project already exists on disk.
        await ProjectStore.WriteThumbnailAsync(Package, project);
    }

    private PointerLog MakeLog(MasterInfo master, double start, ref double scale)
    {
        // A copy of the tracker's window reports, taken after the tracker has been disposed.
        List<PointerTracker.WindowGeometry> geometries = new(_pointer.Windows);
        // What one instant's geometry maps pointer and window log coordinates into: for a
        // window recording the chosen window's rectangle, otherwise the recorded monitor's,
        // else the whole X11 desktop, else none at all.
        Func<double, (double x, double y, double w, double h)?> area;
        if (_cast.Kind == ScreenCast.Source.Window)
        {
            // One geometry per window identity: the last one reported by the recording's start.
            var generations = geometries.GroupBy(g => g.Id).Select(g =>
                g.Where(w => w.Time <= start + 0.5).LastOrDefault(g.First())).ToList();
            double best = double.MaxValue;
            string? id = null;
            bool frame = true;
            foreach (var g in generations)
            {
                // Of the frame box and the client area, the reading whose aspect matches the
                // recording wins; an inactive window or an uneven scale counts against it.
                foreach (var (isFrameBox, width, height) in new[]
                {
                    (true, g.FrameWidth, g.FrameHeight),
                    (false, g.ClientWidth, g.ClientHeight),
                })
                {
                    if (width <= 0 || height <= 0) continue;
                    // For example, with a 1920x1080 recording: an active 960x540 reading gives
                    // factor 2 and shortfall 0, while an inactive 1000x560 one gives 4.8 + 2 + 8 =
                    // 14.8.
                    var factor = master.Width / width;
                    var shortfall = Math.Abs(master.Height - height * factor)
                        + (g.Active ? 0 : 2) + Math.Abs(Math.Round(factor * 4) / 4 - factor) * 100;
                    // Only a strictly lower shortfall wins, so ties keep the first reading; if no
                    // reading has positive size, id stays null, the track is empty and area
                    // returns null.
                    if (shortfall < best) { best = shortfall; id = g.Id; frame = isFrameBox; }
                }
            }
            // The chosen window's geometry in time order.
            var track = geometries.Where(w => w.Id == id).OrderBy(w => w.Time).ToList();
            area = time =>
            {
                if (track.Count == 0) return null;
                // The latest report at or before the given time, else the earliest one for times
                // before the track begins.
                var sample = track.LastOrDefault(t => t.Time <= time, track[0]);
                return frame ? (sample.FrameX, sample.FrameY, sample.FrameWidth, sample.FrameHeight)
                    : (sample.ClientX, sample.ClientY, sample.ClientWidth, sample.ClientHeight);
            };
            // Scale is the recording width over the window width at start; for example, 1920 over
            // 960 gives 2.
            if (track.Count > 0 && area(start) is var seed && seed is { Item3: > 0 })
                scale = master.Width / seed.Value.Item3;
        }
        else if (_cast.Position is (var x, var y) && _cast.Size is (var cw, var ch) && cw > 0)
        {
            // A display with a known position and size maps through one fixed rectangle; for
            // example, 3840 pixels over 1920 gives a scale of 2.
            area = _ => (x, y, cw, ch);
            scale = (double)master.Width / cw;
        }
        else if (_pointer.Source == "x11")
        {
            // The X11 fallback records the whole desktop in the pointer's own coordinate space.
            area = _ => (0, 0, master.Width, master.Height);
        }
        else
        {
            // With no area, every pointer sample is dropped below, so the log has no positions and
            // no clicks.
            area = _ => null;
        }

        // An X11 recording is never rescaled.
        if (_pointer.Source == "x11") scale = 1;

        // Window layout is logged only for display recordings, mapped through the same area and
        // aligned with the same start, duration and pauses as the pointer.
        if (_cast.Kind != ScreenCast.Source.Window && geometries.Count > 0)
            _windows = WindowLog.FromLooks(
                WindowLooks.FromReports(
                    geometries.Select(w => new WindowReport(
                        w.Time, w.Id, new RectD(w.FrameX, w.FrameY, w.FrameWidth, w.FrameHeight), w.Visible, w.Active)),
                    _pointer.Stacking.Select(s => (s.Item1, (IReadOnlyList<string>)s.Item2))),
                t => area(t) is var a && a is { } v ? new RectD(v.x, v.y, v.w, v.h) : null,
                start, master.Duration, _pauses);
        var samples = new List<PointerSample>();
        foreach (var position in _pointer.Positions)
        {
            // Samples at times with no area, or with a zero-sized area, are skipped.
            if (area(position.Time) is not (var x, var y, var w, var h) || w <= 0 || h <= 0) continue;
            // Stored normalised to the area; a pointer outside it may leave 0-1.
            samples.Add(new PointerSample(position.Time, (position.X - x) / w, (position.Y - y) / h));
        }
        // Sorted so the click lookup below can take the last sample at or before each click.
        samples.Sort((a, b) => a.Time.CompareTo(b.Time));
        var clicks = new List<Click>();
        foreach (var (time, button) in _pointer.Clicks)
        {
            if (samples.Count == 0) break;
            // A click takes the position of the last sample at or before it, or of the first
            // sample if it came earlier; with no samples, no clicks are kept.
            var at = samples.LastOrDefault(s => s.Time <= time, samples[0]);
            clicks.Add(new Click(time, at.X, at.Y, button));
        }
        var (shapes, changes) = CursorShapes(master);
        // The aligned log also carries the tracker's keys, shortcuts and scrolls, together with
        // the start, duration and pause timeline.
        return PointerLog.Aligned(samples, clicks, start, master.Duration, shapes, changes, _pointer.Keys,
            _pointer.Shortcuts, _pointer.Scrolls, _pauses);
    }

    // Every shape the pointer showed, saved once per name and pixel content.
    private (List<CursorShape> Shapes, List<CursorShapeChange> Changes) CursorShapes(MasterInfo master)
    {
        var shapes = new List<CursorShape>();
        var changes = new List<CursorShapeChange>();
        var keyed = new Dictionary<string, int>();
        List<(double, PointerTracker.CursorPicture?)> pictures;
        // The list is copied under a lock on itself and processed outside the lock.
        lock (_pointer.Cursors)
            pictures = [.. _pointer.Cursors];
        foreach (var (time, picture) in pictures)
        {
            if (picture is null)
            {
                // A null picture becomes a change to index -1 instead of a saved shape.
                changes.Add(new CursorShapeChange(time, -1));
                continue;
            }
            // The key pairs the name with a SHA-1 of the pixel bytes, so a name with different
            // pixels gets its own file.
            var key = $"{picture.Name}:{Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(picture.Bgra))}";
            if (!keyed.TryGetValue(key, out var index))
            {
                index = shapes.Count;
                var file = $"cursor-{index}.png";
                // The bytes are read as premultiplied BGRA at the picture's size and encoded to
                // PNG in the package.
                using var image = SkiaSharp.SKImage.FromPixelCopy(
                    new SkiaSharp.SKImageInfo(picture.Width, picture.Height, SkiaSharp.SKColorType.Bgra8888,
                        SkiaSharp.SKAlphaType.Premul),
                    picture.Bgra);
                using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(Path.Combine(Package, file), encoded.ToArray());
                shapes.Add(new CursorShape(file, picture.Width, picture.Height, picture.HotX, picture.HotY));
                keyed[key] = index;
            }
            changes.Add(new CursorShapeChange(time, index));
        }
        return (shapes, changes);
    }
    public async ValueTask DisposeAsync()
    {
        // Only a recording that was neither stopped nor cancelled is cancelled here, which deletes
        // its package.
        if (!_stopped) await CancelAsync();
    }

    // Invariant culture, so the text never depends on the user's locale.
    public static string FrameRateText(int fps) => fps.ToString(CultureInfo.InvariantCulture);
}
