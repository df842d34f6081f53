/*
 * Plays the open project in the editor. Time is output time, on the cut version. While playing,
 * the clock is real time from where play began, with sound or without, so the playhead does not
 * wait on the sound output starting or being fed; the mixer feeds that output from the plan. A
 * timer on the UI thread reads the clock sixty times a second, raises TimeChanged and stops at the
 * end. Pictures are made on a thread of their own: it maps the output time to the recording, reads
 * the master through one ffmpeg decoder (skipping ahead while the time runs forward, restarting it
 * on a jump), draws the frame through the Compositor at preview size, with the camera clip and a
 * cut's held frame read as the export reads them, and posts the result to the UI thread.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Rendering;

namespace TorveTra.Editor;

/// <summary>The editor's player: picture through the Compositor, sound through AudioOutput.</summary>
public sealed class PreviewPlayer : IDisposable
{
    /// <summary>The longer side of a preview frame, in pixels.</summary>
    private const int Side = 1280;

    private readonly EditorModel _model;
    private readonly AudioOutput _audio = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1 / 60.0) };
    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread _drawer;
    private volatile bool _disposed;
    private readonly Lock _lock = new();
    // The decoder's own, so the sound is not held up while a picture is read.
    private readonly Lock _decoding = new();
    // Null until the recording's tracks are read.
    private List<PcmTrack>? _tracks;
    private PcmTrack? _music;
    private string? _musicFile;
    private AudioMixer? _mixer;
    private MasterInfo? _master;
    private VideoDecoder? _decoder;
    private byte[]? _pixels;
    private Exporter.CameraFeed? _camera;
    // The held frame of the transition last drawn, if it was a cut's.
    private (TransitionWindow? Window, SKImage? Image)? _held;
    private double _time;
    private readonly System.Diagnostics.Stopwatch _clock = new();

    /// <summary>Raised on the UI thread as the time moves, by playing or by a seek.</summary>
    public event Action? TimeChanged;

    /// <summary>Raised on the UI thread when a new picture is ready in Frame.</summary>
    public event Action? FrameChanged;

    /// <summary>The last picture drawn; null until the first one.</summary>
    public Bitmap? Frame { get; private set; }

    public bool IsPlaying => _audio.IsPlaying;

    /// <summary>Where the player is, in seconds of the cut version.</summary>
    public double OutputTime => Math.Clamp(IsPlaying ? _time + _clock.Elapsed.TotalSeconds : _time, 0, _model.Plan.Edits.Duration);

    public PreviewPlayer(EditorModel model)
    {
        _model = model;
        _timer.Tick += (_, _) => Tick();
        _drawer = new Thread(Draw) { IsBackground = true, Name = "TorveTra preview" };
        _drawer.Start();
        _ = LoadAsync();
    }

    public void Play()
    {
        if (IsPlaying) return;
        double duration = _model.Plan.Edits.Duration;
        // Play at the end starts over.
        if (_time >= duration - 1e-3) _time = 0;
        Start(_time);
        _timer.Start();
        TimeChanged?.Invoke();
    }

    public void Pause()
    {
        if (!IsPlaying) return;
        _time = OutputTime;
        _audio.Stop();
        _timer.Stop();
        _wake.Set();
        TimeChanged?.Invoke();
    }

    public void Seek(double output)
    {
        _time = Math.Clamp(output, 0, _model.Plan.Edits.Duration);
        if (IsPlaying) Start(_time);
        _wake.Set();
        TimeChanged?.Invoke();
    }

    /// <summary>
    /// The model made a new plan. A cut that changed hands the output time the playhead keeps;
    /// null keeps the time as it is.
    /// </summary>
    public void PlanChanged(double? output)
    {
        // Music chosen, replaced or removed is read anew, so what is heard is what is exported.
        if (_model.Plan.MusicFile != _musicFile) LoadMusic(_musicFile = _model.Plan.MusicFile);
        lock (_lock) _mixer = MakeMixer();
        if (output is { } time) Seek(time);
        else
        {
            if (IsPlaying) Start(OutputTime);
            _wake.Set();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _audio.Dispose();
        _wake.Set();
        _drawer.Join(1000);
        lock (_decoding)
        {
            _decoder?.Dispose();
            _camera?.Dispose();
            _held?.Image?.Dispose();
        }
        lock (_lock)
        {
            foreach (var track in _tracks ?? []) track.Dispose();
            _music?.Dispose();
        }
    }

    private void Start(double output)
    {
        _time = output;
        _clock.Restart();
        lock (_lock) _mixer?.Seek(output);
        _audio.Play(output, Render);
    }

    /// <summary>The next block of sound; silence before the tracks are read, null at the end.</summary>
    private float[]? Render(int frames)
    {
        lock (_lock)
        {
            if (_disposed) return null;
            var block = new float[frames * 2];
            if (_mixer is { } mixer)
            {
                if (mixer.Position >= mixer.Length / (double)AudioMixer.Rate) return null;
                mixer.Render(block);
            }
            return block;
        }
    }

    private void Tick()
    {
        if (OutputTime >= _model.Plan.Edits.Duration - 1e-3)
        {
            Pause();
            _time = _model.Plan.Edits.Duration;
        }
        _wake.Set();
        TimeChanged?.Invoke();
    }

    private async Task LoadAsync()
    {
        try
        {
            var master = await MasterInfo.ReadAsync(_model.File.VideoPath);
            _master = master;
            _wake.Set();
            List<PcmTrack> tracks = [];
            foreach (var track in master.AudioTracks)
                tracks.Add(await PcmTrack.DecodeAsync(master.Path, track.Number, track.Offset));
            if (_disposed)
            {
                foreach (var track in tracks) track.Dispose();
                return;
            }
            Dispatcher.UIThread.Post(() =>
            {
                lock (_lock) _tracks = tracks;
                PlanChanged(null);
            });
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException
                                      or System.ComponentModel.Win32Exception)
        {
            Log.Write(e, "preview");
        }
    }

    /// <summary>Decodes the plan's music, or drops it when there is none, on the UI thread.</summary>
    private async void LoadMusic(string? file)
    {
        PcmTrack? music = null;
        try
        {
            if (file is not null) music = await PcmTrack.DecodeAsync(file, 0, 0);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException
                                      or System.ComponentModel.Win32Exception)
        {
            Log.Write(e, "preview");
        }
        lock (_lock)
        {
            // A later choice, or the end of the player, makes this decode stale.
            if (_disposed || file != _musicFile) { music?.Dispose(); return; }
            _music?.Dispose();
            _music = music;
            _mixer = MakeMixer();
        }
        if (IsPlaying) Start(OutputTime);
    }

    // Once the tracks are read, the mix is the export's, gesture sounds included, even with no track.
    private AudioMixer? MakeMixer() => _tracks is null ? null : new AudioMixer(_model.Plan, _tracks, _music);

    /// <summary>The drawing thread: one picture each time it is woken, of the time then.</summary>
    private void Draw()
    {
        while (true)
        {
            _wake.WaitOne();
            if (_disposed) return;
            if (_master is not { } master) continue;
            try
            {
                var plan = _model.Plan;
                double output = OutputTime;
                double time = plan.Edits.SourceTime(output);
                using var source = Source(master, time);
                using var camera = Camera(plan, output, time);
                var size = _model.OutputSize;
                double scale = Math.Min(1, Side / Math.Max(Math.Max(size.Width, size.Height), 1));
                var info = new SKImageInfo(Math.Max(1, (int)(size.Width * scale)), Math.Max(1, (int)(size.Height * scale)),
                    SKColorType.Bgra8888, SKAlphaType.Premul);
                using var surface = SKSurface.Create(info);
                surface.Canvas.Clear(SKColors.Black);
                Compositor.Frame(surface.Canvas, output, source, plan, new SKSize(info.Width, info.Height), camera,
                    source is null ? null : Held(master, plan, output, source.Width, source.Height));
                using var image = surface.Snapshot();
                var bitmap = Bitmaps.From(image);
                Dispatcher.UIThread.Post(() =>
                {
                    var old = Frame;
                    Frame = bitmap;
                    FrameChanged?.Invoke();
                    old?.Dispose();
                });
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException)
            {
                Log.Write(e, "preview frame");
            }
        }
    }

    /// <summary>The recording's picture at a moment, from the running decoder where it can go on.</summary>
    private SKImage? Source(MasterInfo master, double time)
    {
        lock (_decoding)
        {
            if (_disposed) return null;
            double step = 1 / master.FrameRate;
            if (_decoder is not { } decoder || time < decoder.NextTime - step || time > decoder.NextTime + 1)
            {
                _decoder?.Dispose();
                double scale = Math.Min(1, (double)Side / Math.Max(Math.Max(master.Width, master.Height), 1));
                decoder = _decoder = new VideoDecoder(master, time, (int)(master.Width * scale), (int)(master.Height * scale));
                _pixels = new byte[decoder.FrameBytes];
            }
            // Frames before the moment are read past; the one at it is kept.
            do
            {
                if (!decoder.Read(_pixels)) return null;
            } while (decoder.NextTime <= time + step / 2);
            var info = new SKImageInfo(decoder.Width, decoder.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            return SKImage.FromPixelCopy(info, _pixels);
        }
    }

    /// <summary>The camera's picture at a moment, from the project's camera clip as the export reads it.</summary>
    private SKImage? Camera(RenderPlan plan, double output, double time)
    {
        lock (_decoding)
        {
            if (_disposed) return null;
            _camera ??= Exporter.CameraFeed.Of(plan, Side, Side);
            return _camera?.At(plan, output, time);
        }
    }

    /// <summary>The held frame of the cut transition at a moment, read once for each transition.</summary>
    private SKImage? Held(MasterInfo master, RenderPlan plan, double output, int width, int height)
    {
        var window = plan.TransitionAt(output);
        lock (_decoding)
        {
            if (_disposed) return null;
            if (_held is not { } held || held.Window != window)
            {
                _held?.Image?.Dispose();
                _held = held = (window, Exporter.Held(master, window, width, height));
            }
            return held.Image;
        }
    }
}
