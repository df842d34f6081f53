using System.Globalization;
using System.Text;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Platform;
using TorveTra.Projects;
using SkiaSharp;

namespace TorveTra.Recording;

/// <summary>
/// Everything you choose for a recording, fixed when it starts. §4.6.
/// </summary>
/// <param name="Source">What the screencast records: a display or a chosen window.</param>
/// <param name="Microphone">Whether to record the microphone, as its own track (§4.4).</param>
/// <param name="SystemAudio">Whether to record what the computer plays (§4.4).</param>
/// <param name="FrameRate">
/// How many frames a second the video is encoded at (§4.5). It is also what the project
/// records as its frame rate.
/// </param>
public sealed record RecordingOptions(ScreenCast.Source Source, bool Microphone, bool SystemAudio,
    int FrameRate = FrameRates.Default, string? MicrophoneDevice = null, bool Camera = false,
    string? CameraDevice = null);

/// <summary>
/// One recording: the ScreenCast session, the Pipeline writing it, the pointer sampler, and the
/// project folder they write into (§4.3, §4.5, §4.9, §4.14).
///
/// The screen and every audio source it was chosen to carry go into one Matroska file; the
/// webcam, when there is one, goes into a second. Video is H.264, so the screen stays legible
/// when the editor zooms into it (§4.11).
///
/// Every stream runs into its <c>matroskamux</c> through a <c>queue</c>, so none of them
/// can stall another while the disk catches up. GStreamer aligns the streams on their capture
/// timestamps, which is how the audio stays in time with the picture without any extra work.
/// </summary>
public sealed class Recorder : IAsyncDisposable
{
    private readonly RecordingOptions _options;
    private readonly ScreenCast _cast;
    private readonly PointerTracker _pointer;
    private readonly Pipeline _pipeline;
    private readonly PauseGate _gate;
    private readonly PauseTimeline _pauses = new();
    private readonly double _baseTime;
    private readonly List<AudioSource> _audio;
    private bool _stopped;

    /// <summary>
    /// The staging folder holding this recording. It stays where it finishes, until the user
    /// names the project; then it becomes the project package (§4.6).
    /// </summary>
    public string Package { get; }

    /// <summary>
    /// Raised when the recording ends before the user stopped it, so the caller can show it
    /// instead of opening an empty project. Carries the pipeline's error message, or null if
    /// the stream simply ended (§2.3, §2.4).
    /// </summary>
    public event Action<string?>? Ended;

    private Recorder(RecordingOptions options, ScreenCast cast, PointerTracker pointer,
        Pipeline pipeline, PauseGate gate, string package, List<AudioSource> audio,
        bool camera)
    {
        _gate = gate;
        _options = options;
        _cast = cast;
        _pointer = pointer;
        _pipeline = pipeline;
        Package = package;
        _audio = audio;
        HasCamera = camera;
        _baseTime = pipeline.BaseTime / 1e9;
        pipeline.Error += message => Ended?.Invoke(message);
        pipeline.EndOfStream += () => { if (!_stopped) Ended?.Invoke(null); };
    }

    /// <summary>
    /// Whether the webcam is in the recording at all. §4.4.
    /// </summary>
    public bool HasCamera { get; }

    /// <summary>Whether the recording is paused right now.</summary>
    public bool IsPaused => _pauses.IsPaused;

    /// <summary>
    /// How many seconds the recording has run for, not counting time spent paused. Used only to
    /// show a running time; the length of the video comes from the file (§4.6.1).
    /// </summary>
    public double Elapsed => _pauses.ActiveDuration(_baseTime, InputDevices.Now);

    /// <summary>
    /// Starts recording (§4.6). If the desktop will not start the screencast, nothing has been
    /// created and the caller can let the user choose again; and once the pipeline plays it runs
    /// until <see cref="StopAsync"/>, whether or not anyone is looking at the application.
    ///
    /// Every optional source is opened on its own first, and a working recording is what comes
    /// of the sources that answered, not an error: the screen is the part that cannot be
    /// replaced, so one missing source must not cost the whole recording.
    /// </summary>
    public static async Task<Recorder> StartAsync(RecordingOptions options, ScreenCast cast,
        PointerTracker pointer)
    {
        var tried = options;

        if (options.Microphone && !(GStreamer.Has("pulsesrc") && GStreamer.Has("flacenc")))
            tried = tried with { Microphone = false };
        else if (options.Microphone)
        {
            var device = options.MicrophoneDevice is { Length: > 0 } d ? $"device={GStreamer.Quote(d)} " : "";
            if (!await OpensAsync($"pulsesrc {device}client-name=\"TorveTra\" ! fakesink sync=false"))
                tried = tried with { Microphone = false };
        }

        if (options.SystemAudio && !(GStreamer.Has("pulsesrc") && GStreamer.Has("flacenc")))
            tried = tried with { SystemAudio = false };
        else if (options.SystemAudio)
        {
            // The monitor of the default sink: whatever is playing, without picking
            // between speakers and headphones.
            if (!await OpensAsync("pulsesrc device=@DEFAULT_MONITOR@ client-name=\"TorveTra\" ! fakesink sync=false"))
                tried = tried with { SystemAudio = false };
        }

        if (options.Camera && GStreamer.Has("v4l2src"))
        {
            var device = options.CameraDevice ?? GStreamer.Cameras().FirstOrDefault()?.V4l2Path ?? "/dev/video0";
            if (!await OpensAsync($"v4l2src device={GStreamer.Quote(device)} ! fakesink sync=false"))
                tried = tried with { Camera = false };
        }

        var recorder = await StartPipelineAsync(tried, cast, pointer);

        // Which of the chosen sources did not make it, so the user is told and not surprised.
        recorder.Missing = (
            options.Microphone && !tried.Microphone,
            options.SystemAudio && !tried.SystemAudio,
            options.Camera && !tried.Camera);
        return recorder;
    }

    /// <summary>Which chosen sources could not be recorded (microphone, system audio, camera).</summary>
    public (bool Microphone, bool SystemAudio, bool Camera) Missing { get; private set; }

    private static async Task<bool> OpensAsync(string description)
    {
        try
        {
            using var probe = Pipeline.Parse(description, remapAudio: false);
            probe.Play();
            if (await Task.WhenAny(probe.Playing, Task.Delay(3_000)) != probe.Playing) return false;
            await probe.Playing;
            return true;
        }
        catch (InvalidOperationException e)
        {
            Log.Write($"Not recorded ({description}): {e.Message}");
            return false;
        }
    }

    private static async Task<Recorder> StartPipelineAsync(RecordingOptions options, ScreenCast cast,
        PointerTracker pointer)
    {
        var package = ProjectStore.MakeStagingPackage();
        var audio = new List<AudioSource>();
        var hasCamera = false;
        Pipeline pipeline;
        try
        {
            var description = Describe(options, cast, package, audio, ref hasCamera);
            Log.Write($"Recording pipeline: {description}");

            // What ReadRecovery needs and the project itself does not record, kept somewhere
            // that exists from the first frame rather than only after a clean stop.
            ProjectStore.SaveRecoveryFacts(package, new RecoveryFacts(audio,
                options.Source == ScreenCast.Source.Window, options.FrameRate));

            pipeline = Pipeline.Parse(description, remapAudio: true);
        }
        catch
        {
            try { Directory.Delete(package, recursive: true); } catch (IOException) { }
            throw;
        }
        var gate = new PauseGate();
        gate.Attach(pipeline, ["gate0", "gate1", "gate2", "gate3"]);
        try
        {
            pipeline.Play();

            // Playing is asynchronous (§2.3): a source that cannot be opened does not fail
            // Play itself, it fails later on the bus, and leaving it until the user gets
            // to the stop button turns a missing microphone into lost recording (§4.6).
            if (await Task.WhenAny(pipeline.Playing, Task.Delay(15_000)) != pipeline.Playing)
                throw new InvalidOperationException("The recording did not start");
            await pipeline.Playing;
        }
        catch
        {
            pipeline.Dispose();
            gate.Dispose();
            try { Directory.Delete(package, recursive: true); } catch (IOException) { }
            throw;
        }

        return new Recorder(options, cast, pointer, pipeline, gate, package, audio, hasCamera);
    }

    /// <summary>
    /// The pipeline description: the screen and every audio source this recording was given a
    /// track for in one file, and the webcam, when there is one, in a second. Every stream runs
    /// into its <c>matroskamux</c> through a <c>queue</c>, so none of them can stall another
    /// while the disk catches up, and <c>matroskamux</c> lines them up on their capture timestamps.
    /// </summary>
    private static string Describe(RecordingOptions options, ScreenCast cast, string package,
        List<AudioSource> audio, ref bool hasCamera)
    {
        // x264 at a fixed quantiser where GStreamer has it; openh264 when the machine has no
        // x264 at all, at a high bitrate, because a video nobody can write is no video at all.
        var video = GStreamer.Has("x264enc")
            ? $"x264enc speed-preset=superfast tune=zerolatency pass=quant quantizer=16 key-int-max={options.FrameRate} ! video/x-h264,profile=high-4:4:4 ! h264parse"
            : GStreamer.First(["openh264enc"]) is { } h264
                ? $"{h264} bitrate=40000000 ! h264parse"
                : throw new InvalidOperationException("x264enc (GStreamer's ugly plugins) is not installed");

        // Eight-bit 4:2:0 input, so the profile asked for is plain high.
        video = video.Replace("profile=high-4:4:4", "profile=high");

        var pipeline = new StringBuilder();

        var video_file = Path.Combine(package, "recording.mkv");
        pipeline.Append($"pipewiresrc fd={cast.Descriptor} path={cast.Node} do-timestamp=true " +
                        // A short keepalive lets ordinary repaint gaps pass; when the stream
                        // goes away, eos is raised and the recording stops cleanly.
                        "keepalive-time=1000 always-copy=true on-disconnect=eos ! ");
        // Leaky: when the disk cannot keep up, drop frames rather than block the capture
        // side. The 0-byte/time limits make the queue count buffers only.
        pipeline.Append("queue max-size-buffers=4 max-size-bytes=0 max-size-time=0 leaky=downstream ! ");
        // n-threads=0 lets GStreamer spread the conversion over every core (§4.5).
        pipeline.Append("videoconvert n-threads=0 ! ");
        // Some windows cannot be sized exactly, so a window's picture is scaled back to the
        // negotiated size with borders rather than distorted.
        if (cast.Kind == ScreenCast.Source.Window)
            pipeline.Append("videoscale add-borders=true n-threads=0 ! ");

        // The recording's own frame rate is decided here, as everything else the user chose, and
        // not taken from whatever the desktop transmits: the pacing that matters is the moment a
        // pointer moves, and that is sampled separately.
        pipeline.Append($"videorate ! video/x-raw,format=I420,framerate={options.FrameRate}/1 ! " +
                        // The gate: silent while the recording runs, and the
                        // entire mechanism of pause (§4.6) while one is in progress.
                        "identity name=gate0 silent=true ! " +
                        $"queue max-size-buffers={Math.Max(8, options.FrameRate)} max-size-bytes=0 max-size-time=0 ! {video} ! queue ! mux. ");

        if (GStreamer.Has("pulsesrc") && GStreamer.Has("flacenc"))
        {
            // Each chosen audio source gets its own FLAC track in the same file.
            if (options.Microphone)
            {
                var device = options.MicrophoneDevice is { Length: > 0 } d ? $"device={GStreamer.Quote(d)} " : "";
                pipeline.Append(
                    $"pulsesrc {device}client-name=\"TorveTra\" provide-clock=false do-timestamp=true ! " +
                    "identity name=gate1 silent=true ! " +
                    "audioconvert ! audioresample ! audio/x-raw,rate=48000,channels=2 ! queue ! flacenc ! queue ! mux. ");
                audio.Add(AudioSource.Microphone);
            }

            if (options.SystemAudio)
            {
                pipeline.Append("pulsesrc device=@DEFAULT_MONITOR@ client-name=\"TorveTra\" provide-clock=false " +
                                "do-timestamp=true ! identity name=gate2 silent=true ! audioconvert ! audioresample ! " +
                                "audio/x-raw,rate=48000,channels=2 ! queue ! flacenc ! queue ! mux. ");
                audio.Add(AudioSource.SystemAudio);
            }
        }

        pipeline.Append($"matroskamux name=mux writing-app=\"TorveTra\" ! filesink location={GStreamer.Quote(video_file)} ");

        // The webcam goes into a separate file, rather than a second video track in the same
        // one, so it keeps its own times; the alignment up to the screen's first frame is one
        // number in the project (the lead).
        if (options.Camera && GStreamer.Has("v4l2src"))
        {
            var device = options.CameraDevice ?? GStreamer.Cameras().FirstOrDefault()?.V4l2Path ?? "/dev/video0";
            var camera_file = Path.Combine(package, "camera.mkv");
            pipeline.Append($"v4l2src device={GStreamer.Quote(device)} do-timestamp=true ! decodebin ! " +
                            "videoconvert ! videoscale ! " +
                            "video/x-raw,format=I420,width=[16,1280],height=[16,720],pixel-aspect-ratio=1/1 ! " +
                            "videorate ! video/x-raw,framerate=30/1 ! " +
                            "identity name=gate3 silent=true ! ");
            pipeline.Append(GStreamer.Has("x264enc")
                ? "queue ! x264enc speed-preset=veryfast tune=zerolatency bitrate=6000 key-int-max=30 ! h264parse ! "
                : "queue ! openh264enc bitrate=6000000 ! h264parse ! ");
            pipeline.Append($"matroskamux ! filesink location={GStreamer.Quote(camera_file)} ");
            hasCamera = true;
        }

        return pipeline.ToString();
    }

    /// <summary>Pausing stops GStreamer from writing, not the clock from which it writes (§4.6).
    /// The desktop's video keeps running the whole time, and the pointer keeps being sampled, so
    /// both are left out of the recording by the gates rather than stopped.</summary>
    public void Pause()
    {
        if (_pauses.IsPaused || _stopped) return;

        // Gates are closed rather than the pipeline brought to PAUSED, so audio and video
        // keep running in lock and a pause leaves no glitch in the finished video (§4.6).
        var now = InputDevices.Now;
        _pauses.PauseAt(now);
        _gate.Pause(RunningTime(now));
    }

    public void Resume()
    {
        if (!_pauses.IsPaused || _stopped) return;
        var now = InputDevices.Now;
        _gate.Resume(RunningTime(now));
        _pauses.ResumeAt(now);
    }

    /// <summary>
    /// How many nanoseconds of the file's own time a desktop clock is by now. The file's clock
    /// starts at the pipeline's base time, which is the same instant <c>_baseTime</c> is in
    /// desktop time, so the difference is the position in the file, and a gate keyed on it
    /// opens or closes at the same point regardless of how late the main loop was.
    /// </summary>
    private ulong RunningTime(double now) =>
        (ulong)Math.Max(0, Math.Round((now - _baseTime) * 1e9));

    public async Task<string> StopAsync(string name)
    {
        _stopped = true;
        // A recording ended while paused still has to open the gate it is holding, or the
        // pipeline cannot flush to the end of its own stream (§4.6).
        if (_pauses.IsPaused)
        {
            var now = InputDevices.Now;
            _gate.Resume(RunningTime(now));
            _pauses.ResumeAt(now);
        }

        _pipeline.SendEndOfStream();

        // The pipeline has to finish writing before the file is read, and has to be
        // disposed before the pointer log is written over the same folder. The ten-second
        // wait is the fallback for a pipeline that never delivers EOS, so this is bounded.
        await Task.WhenAny(_pipeline.Ended.ContinueWith(_ => { }, TaskScheduler.Default), Task.Delay(10_000));
        await Task.Run(_pipeline.Dispose);
        _gate.Dispose();
        await _pointer.DisposeAsync();
        await _cast.DisposeAsync();

        await FinishAsync(name);
        return Package;
    }

    /// <summary>
    /// Stops the recording without keeping it (§4.6.1). The session and its pipeline are torn
    /// down as for a kept take, and the folder the recording was written into is deleted, so a
    /// recording is never left behind for the next launch to turn into a Recovered project.
    /// </summary>
    public async Task CancelAsync()
    {
        _stopped = true;
        await Task.Run(_pipeline.Dispose);
        _gate.Dispose();
        await _pointer.DisposeAsync();
        await _cast.DisposeAsync();
        try { Directory.Delete(Package, recursive: true); }
        catch (IOException) { }
    }

    private async Task FinishAsync(string name)
    {
        var mkv = Path.Combine(Package, "recording.mkv");
        var master = await MasterInfo.ReadAsync(mkv);

        // Where the video starts on the desktop clock, so the pointer path lands on the same
        // footing as the video (§4.9): the video stream starts some measurable moment after
        // the pipeline's base time.
        var info = await FFmpeg.ProbeAsync(mkv);
        var videoStart = info.Video?.StartTime ?? 0;
        var start = _baseTime + videoStart;
        double scale = 1;

        // How much the camera's stream starts after the screen's (§4.4): the one number the
        // two files do not share a clock for.
        string cameraFile = Path.Combine(Package, "camera.mkv");
        double? cameraLead = null;
        if (HasCamera && File.Exists(cameraFile) && new FileInfo(cameraFile).Length > 0)
        {
            try { cameraLead = videoStart - ((await FFmpeg.ProbeAsync(cameraFile)).Video?.StartTime ?? videoStart); }
            catch (InvalidOperationException) { cameraLead = null; }
        }

        // The path is made before the project is saved, so the two reach the disk
        // together rather than the project existing without its pointer log for a moment.
        var log = MakeLog(master, start, ref scale);

        var project = new Project
        {
            Name = name,
            Created = DateTimeOffset.Now,
            SourceKind = _options.Source == ScreenCast.Source.Window ? SourceKind.Window : SourceKind.Display,
            SourceName = _options.Source == ScreenCast.Source.Window ? "Window" : "Display",
            Duration = master.Duration,
            PixelWidth = master.Width,
            PixelHeight = master.Height,
            Scale = scale,
            AudioSources = _audio,
            CameraLead = cameraLead,
            FramesPerSecond = _options.FrameRate,
            VideoFile = "recording.mkv",
            CameraFile = cameraLead is null ? null : "camera.mkv"
        };

        ProjectStore.Save(log, Package);
        ProjectStore.Save(project, Package);
        ProjectStore.DeleteRecoveryFacts(Package);

        // Like the pointer log, written here rather than after the user names the project,
        // so opening the library straight away already has a card to draw (§4.14).
        await ProjectStore.WriteThumbnailAsync(Package, project);
    }

    private PointerLog MakeLog(MasterInfo master, double recordingStart, ref double scale)
    {
        // The window geometries seen during the recording, which pointer samples are made
        // relative to (§2.3, §4.3).
        var geometries = _pointer.Windows.ToList();

        Func<double, (double X, double Y, double Width, double Height)?> lookup;
        if (_cast.Kind == ScreenCast.Source.Window)
        {
            // The recorded window is the one whose frame or client area best matches the
            // master's own size and aspect, preferring the active window and whole-quarter
            // scale factors (§2.4, §4.5).
            var presented = geometries
                .GroupBy(w => w.Id)
                .Select(g => g.LastOrDefault(w => w.Time <= recordingStart + 0.5) ?? g.First())
                .ToList();
            var best = double.MaxValue;
            string? chosen = null;
            var frame = true;
            foreach (var window in presented)
                foreach (var (value, width, height) in new[]
                {
                    (true, window.FrameWidth, window.FrameHeight),
                    (false, window.ClientWidth, window.ClientHeight),
                })
                {
                    if (width <= 0 || height <= 0) continue;
                    var ax = master.Width / width;
                    var d = Math.Abs(master.Height - height * ax)
                        + (window.Active ? 0 : 2)
                        + Math.Abs(Math.Round(ax * 4) / 4 - ax) * 100;
                    if (d >= best) continue;
                    best = d;
                    chosen = window.Id;
                    frame = value;
                }

            var track = geometries.Where(w => w.Id == chosen).OrderBy(w => w.Time).ToList();
            // The window as it moves: each sample uses the geometry last seen at its time (§2.4).
            lookup = time =>
            {
                if (track.Count == 0) return null;
                var applicable = track.LastOrDefault(t => t.Time <= time, track[0]);
                return frame
                    ? (applicable.FrameX, applicable.FrameY, applicable.FrameWidth, applicable.FrameHeight)
                    : (applicable.ClientX, applicable.ClientY, applicable.ClientWidth, applicable.ClientHeight);
            };
            if (track.Count > 0 && lookup(recordingStart) is { Width: > 0 } w)
                scale = master.Width / w.Width;
        }
        else
        {
            if (_cast.Position is { } p && _cast.Size is { } s && s.Width > 0)
            {
                lookup = _ => (p.X, p.Y, s.Width, s.Height);
                scale = (double)master.Width / s.Width;
            }
            else if (_pointer.Source == "x11")
            {
                // Xlib reports the pointer in the same screen pixels as the capture, so the
                // whole master is the capture rectangle.
                lookup = _ => (0, 0, master.Width, master.Height);
            }
            else
            {
                lookup = _ => null;
            }
        }

        // Under X11 the pointer is already in the video's pixels, so there is nothing to scale.
        if (_pointer.Source == "x11") scale = 1;

        var samples = new List<PointerSample>();
        foreach (var sample in _pointer.Positions)
        {
            var g = lookup(sample.Time);
            if (g is null) continue;
            if (g.Value.Width <= 0 || g.Value.Height <= 0) continue;
            samples.Add(new PointerSample(
                sample.Time,
                (sample.X - g.Value.X) / g.Value.Width,
                (sample.Y - g.Value.Y) / g.Value.Height));
        }

        samples.Sort((x, y) => x.Time.CompareTo(y.Time));

        var clicks = new List<Click>();
        foreach (var (time, button) in _pointer.Clicks)
        {
            // A click takes the position of the last pointer sample at or before it, so it is
            // in the same window-relative terms as the path (§4.10, §4.14).
            if (samples.Count == 0) continue;
            var at = samples.LastOrDefault(s => s.Time <= time, samples[0]);
            clicks.Add(new Click(time, at.X, at.Y, button));
        }

        var (shapes, changes) = CursorShapes(master);

        return PointerLog.Aligned(samples, clicks, recordingStart, master.Duration,
            shapes, changes, _pointer.Keys, _pointer.Shortcuts, _pointer.Scrolls, _pauses);
    }

    /// <summary>
    /// The distinct cursors the recording went through, as PNGs the package keeps and edits
    /// refer to by index, and when each became the one being drawn (§4.12). Identity is the
    /// cursor's name and its pixels together; a hidden cursor is recorded as index -1.
    /// </summary>
    private (List<CursorShape> Shapes, List<CursorShapeChange> Changes) CursorShapes(MasterInfo master)
    {
        var shapes = new List<CursorShape>();
        var changes = new List<CursorShapeChange>();
        var known = new Dictionary<string, int>();

        List<(double Time, PointerTracker.CursorPicture? Picture)> observed;
        lock (_pointer.Cursors) observed = _pointer.Cursors.ToList();

        foreach (var (time, picture) in observed)
        {
            if (picture is null) { changes.Add(new CursorShapeChange(time, -1)); continue; }

            var key = picture.Name + ":" + Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(picture.Bgra));
            if (!known.TryGetValue(key, out var index))
            {
                index = shapes.Count;
                var name = $"cursor-{index}.png";
                var info = new SKImageInfo(picture.Width, picture.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                using var image = SKImage.FromPixelCopy(info, picture.Bgra);
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(Path.Combine(Package, name), data.ToArray());
                shapes.Add(new CursorShape(name, picture.Width, picture.Height, picture.HotX, picture.HotY));
                known[key] = index;
            }

            changes.Add(new CursorShapeChange(time, index));
        }

        return (shapes, changes);
    }

    public async ValueTask DisposeAsync()
    {
        if (!_stopped) await CancelAsync();
    }

    /// <summary>
    /// The frame rate as the GStreamer property takes it, written the same in every culture (§2.1).
    /// </summary>
    public static string FrameRateText(int fps) => fps.ToString(CultureInfo.InvariantCulture);
}
