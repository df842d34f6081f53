using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Platform;

namespace TorveTra.Media;

/// <summary>
/// The timeline as heard: the microphone and system tracks, mapped through the edit list, each at
/// its own gain, plus the gesture sounds and the music layer. Drives audible preview and feeds the
/// exported track from the identical rules, so what is heard is what is exported.
/// </summary>
public sealed class AudioMixer
{
    public const int Rate = 48000;
    private const int Channels = 2;

    private readonly RenderPlan _plan;
    private readonly TrackReader? _microphone;
    private readonly TrackReader? _system;
    private readonly PcmTrack? _music;
    private readonly List<(double Time, double Gain)> _musicKeyframes;
    private readonly SoundEvent[] _sounds;
    private readonly long _length;
    private long _position;

    /// <summary>Output length in frames: exactly what the video reads.</summary>
    public long Length => _length;

    private readonly Dictionary<(SoundKind, int), float[]> _soundSamples = new();
    private float[] _scratch = Array.Empty<float>();

    public AudioMixer(RenderPlan plan, IReadOnlyList<PcmTrack> tracks, PcmTrack? music)
    {
        _plan = plan;
        _length = (long)Math.Round(plan.Edits.Duration * Rate);
        var style = plan.Style;
        for (int i = 0; i < tracks.Count; i++)
        {
            var source = i < plan.AudioSources.Count ? plan.AudioSources[i] : AudioSource.Microphone;
            if (source == AudioSource.Microphone && _microphone is null)
                _microphone = new TrackReader(tracks[i], plan.Edits, (float)style.MicrophoneVolume, plan.Voice.IsActive ? plan.Voice : null);
            else if (source == AudioSource.System && _system is null)
                _system = new TrackReader(tracks[i], plan.Edits, (float)style.SystemVolume, null);
        }
        // One project-wide music layer, its own gain curve rather than a track volume.
        _music = plan.Music is not null && music is { Length: > 0 } ? music : null;
        _musicKeyframes = _music is null ? new() : MusicMixer.Keyframes(plan.Edits.Duration,
            plan.Music!.Volume, plan.Heard);
        _sounds = SoundPlanner.Lanes(plan.Sounds.Where(s => s.Time < plan.Edits.Duration), 5)
            .SelectMany(l => l)
            .OrderBy(s => s.Time).ToArray();
        // Every variation is synthesised up front, once per kind and variant.
        foreach (var s in _sounds)
            if (!_soundSamples.ContainsKey((s.Kind, s.Variant)))
                _soundSamples[(s.Kind, s.Variant)] = SoundLibrary.Variation(s.Kind, s.Variant, null);
    }

    public double Position => _position / (double)Rate;

    /// <summary>Jump to an output time (seconds). The readers lock to their positions from there.</summary>
    public void Seek(double outputTime)
    {
        _position = Math.Max(0, (long)Math.Round(outputTime * Rate));
        _microphone?.Reset();
        _system?.Reset();
    }

    /// <summary>Stereo-interleaved output for the next <paramref name="stereo"/>.Length/2 frames.</summary>
    public void Render(Span<float> stereo)
    {
        int frames = stereo.Length / Channels;
        stereo.Clear();
        if (_scratch.Length < stereo.Length) _scratch = new float[stereo.Length];
        var one = _scratch.AsSpan(0, stereo.Length);
        long start = _position;
        foreach (var r in new[] { _microphone, _system })
        {
            if (r is null) continue;
            r.Render(start, one);
            for (int i = 0; i < one.Length; i++) stereo[i] += one[i] * r.Volume;
        }
        AddSounds(start, frames, stereo);
        AddMusic(start, frames, stereo);
        for (int i = 0; i < stereo.Length; i++) stereo[i] = Math.Clamp(stereo[i], -1f, 1f);
        _position += frames;
    }

    /// <summary>
    /// The sound of every gesture whose moment falls inside this span of the mix, each at its own
    /// variation. Notes that begin just before the span and still ring into it are found by a
    /// binary search over their start times.
    /// </summary>
    private void AddSounds(long start, int frames, Span<float> stereo)
    {
        float gain = (float)_plan.Style.SoundVolume;
        if (gain <= 0 || _sounds.Length == 0) return;
        long end = start + frames;
        double earliest = (start - Rate * 0.25) / Rate;
        int lo = 0, hi = _sounds.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_sounds[mid].Time < earliest) lo = mid + 1;
            else hi = mid;
        }
        for (int i = lo; i < _sounds.Length; i++)
        {
            var s = _sounds[i];
            long at = (long)Math.Round(s.Time * Rate);
            if (at >= end) break;
            var note = _soundSamples[(s.Kind, s.Variant)];
            for (long f = Math.Max(start, at), e = Math.Min(end, at + note.Length); f < e; f++)
            {
                float v = note[f - at] * gain;
                stereo[(int)((f - start) * Channels)] += v;
                stereo[(int)((f - start) * Channels + 1)] += v;
            }
        }
    }

    private void AddMusic(long start, int frames, Span<float> stereo)
    {
        if (_music is null) return;
        const int Block = 256;
        for (int f = 0; f < frames; f += Block)
        {
            int n = Math.Min(Block, frames - f);
            long first = start + f;
            if (first >= _length) break;
            // The music owns its own gain curve, interpolated across each block.
            float g0 = (float)MusicMixer.VolumeAt(_musicKeyframes, first / (double)Rate);
            float g1 = (float)MusicMixer.VolumeAt(_musicKeyframes, (first + n) / (double)Rate);
            for (int i = 0; i < n; i++)
            {
                if (first + i >= _length) break;
                float gain = g0 + (g1 - g0) * i / n;
                long at = (first + i) % _music.Length;
                int o = (f + i) * Channels;
                stereo[o] += _music[at, 0] * gain;
                stereo[o + 1] += _music[at, 1] * gain;
            }
        }
    }

    /// <summary>
    /// Render the entire timeline to a WAV. This is the authoritative sync track: its length is the
    /// exact <see cref="Length"/>, and its start is sample 0 of output.
    /// </summary>
    public void WriteWav(string path, Action<double>? progress = null, CancellationToken cancel = default)
    {
        Seek(0);
        using var writer = new Wav.Writer(path);
        var buffer = new float[480 * 20 * Channels];
        long frame = 0;
        while (frame < _length)
        {
            cancel.ThrowIfCancellationRequested();
            int block = (int)Math.Min(480 * 20, _length - frame);
            var view = buffer.AsSpan(0, block * Channels);
            Render(view);
            writer.Write(view);
            frame += block;
            progress?.Invoke(frame / (double)Math.Max(_length, 1));
        }
    }

    /// <summary>One recorded track with its edit list and voice, locked to a single forward read.</summary>
    private sealed class TrackReader
    {
        private readonly PcmTrack _track;
        private readonly EditMap _edits;
        private readonly VoiceSettings? _voicing;
        private readonly Stretcher _stretcher;
        private VoiceProcessor? _voice;
        private long _expected;
        private int _range;

        public TrackReader(PcmTrack track, EditMap edits, float volume, VoiceSettings? voice)
        {
            _track = track;
            _edits = edits;
            _voicing = voice;
            _stretcher = new Stretcher(_track);
            _voice = voice is { } v ? NewVoice(v) : null;
            _expected = -1;
            _range = -1;
            Volume = volume;
        }

        public float Volume { get; }

        private static VoiceProcessor NewVoice(VoiceSettings settings)
        {
            var voice = new VoiceProcessor(settings);
            voice.Prepare(Rate, Channels);
            return voice;
        }

        public void Reset()
        {
            _expected = -1;
            _range = -1;
            _stretcher.Reset();
            if (_voicing is { } v) _voice = NewVoice(v);
        }

        public void Render(long start, Span<float> stereo)
        {
            if (start != _expected) Reset();
            int frames = stereo.Length / Channels;
            stereo.Clear();
            int written = 0;
            while (written < frames)
            {
                long frame = start + written;
                double output = frame / (double)Rate;
                int range = RangeIndex(output);
                if (range < 0)
                {
                    // Outside the kept span: silence up to the next span (or to the end of the output).
                    int silence = frames - written;
                    foreach (var r in _edits.Ranges)
                    {
                        long next = (long)Math.Round(r.OutputStart * Rate);
                        if (next > frame) { silence = (int)Math.Min(silence, next - frame); break; }
                    }
                    written += Math.Max(silence, 1);
                    _range = -1;
                    continue;
                }
                var current = _edits.Ranges[range];
                long end = (long)Math.Round(current.OutputEnd * Rate);
                int count = (int)Math.Min(frames - written, Math.Max(end - frame, 1));
                var window = stereo.Slice(written * Channels, count * Channels);
                if (current.IsFast)
                {
                    window.Clear();
                }
                else if (Math.Abs(current.Speed - 1) < 1e-6)
                {
                    _track.Read((long)Math.Round(current.Start * Rate) + (frame - (long)Math.Round(current.OutputStart * Rate)), window);
                }
                else
                {
                    // A fresh range: the stretcher carries grain state that belongs to the previous one.
                    if (_range != range) _stretcher.Reset();
                    _stretcher.Render(current, frame, window);
                }
                _range = range;
                written += count;
            }
            // Voice comes after the mapping, in a strict forward pass.
            _voice?.Process(stereo, Channels);
            _expected = start + frames;
        }

        private int RangeIndex(double output)
        {
            if (output < _edits.VideoStart || output >= _edits.VideoEnd) return -1;
            for (int i = 0; i < _edits.Ranges.Count; i++)
                if (output < _edits.Ranges[i].OutputEnd) return i;
            return _edits.Ranges.Count - 1;
        }
    }

    /// <summary>
    /// Time-stretch for ranges played at a speed other than one: Hann-windowed grains of the
    /// recording, placed at the output clock, each aligned to the grain before it by
    /// cross-correlation, and overlapped at half a window.
    /// </summary>
    private sealed class Stretcher
    {
        private readonly PcmTrack _original;
        private const int Window = 1024;
        private const int Hop = 512;
        private const int Search = 320;
        private readonly float[] _accumulator = new float[Window * Channels];
        private readonly Queue<float> _ready = new();
        private long _nextGrain = long.MinValue;
        private double _previousSource = double.NaN;

        public Stretcher(PcmTrack track) { _original = track; }

        public void Reset() { Array.Clear(_accumulator); _ready.Clear(); _nextGrain = long.MinValue; _previousSource = double.NaN; }

        public void Render(EditMap.Range range, long frame, Span<float> stereo)
        {
            if (_nextGrain == long.MinValue) _nextGrain = frame;
            int i = 0;
            while (i < stereo.Length)
            {
                if (_ready.Count == 0) Grain(range);
                stereo[i++] = _ready.Dequeue();
            }
        }

        private void Grain(EditMap.Range range)
        {
            double output = _nextGrain / (double)Rate;
            long centre = (long)Math.Round((range.Start + (output - range.OutputStart) * range.Speed) * Rate);
            if (!double.IsNaN(_previousSource))
            {
                long last = (long)_previousSource + Hop;
                double best = double.NegativeInfinity;
                long bestStart = centre;
                for (long a = centre - Search; a <= centre + Search; a += 2)
                {
                    double c = 0;
                    for (int i = 0; i < Hop; i += 2)
                        c += (_original[a + i, 0] + _original[a + i, 1])
                            * (_original[last + i, 0] + _original[last + i, 1]);
                    if (c > best) { best = c; bestStart = a; }
                }
                centre = bestStart;
            }
            for (int i = 0; i < Window; i++)
            {
                float env = Hann[i];
                _accumulator[i * 2] += _original[centre + i, 0] * env;
                _accumulator[i * 2 + 1] += _original[centre + i, 1] * env;
            }
            for (int i = 0; i < Window; i++) _ready.Enqueue(_accumulator[i]);
            Array.Copy(_accumulator, Window, _accumulator, 0, Window);
            Array.Clear(_accumulator, Window, Window);
            _previousSource = centre;
            _nextGrain += Hop;
        }

        private static readonly float[] Hann = Enumerable.Range(0, Window)
            .Select(i => (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / Window))).ToArray();
    }
}

/// <summary>
/// Audible preview of the rendered timeline. Blocks are produced on demand by the render callback
/// and pushed into the sound pipeline. <see cref="Time"/> is measured in OUTPUT seconds: the
/// pipeline's position added to <see cref="Start"/>, or the elapsed wall-clock time when no
/// pipeline position is available (headless preview stays silent).
/// </summary>
public sealed class AudioOutput : IDisposable
{
    private const int BlockFrames = 960; // 20 ms

    private Pipeline? _pipeline;
    private nint _source;
    private Thread? _feeder;
    private volatile bool _stop;
    private double _start;
    private Func<int, float[]?>? _render;

    /// <summary>OUTPUT seconds at which the current play began.</summary>
    public double Start => _start;
    public bool IsPlaying { get; private set; }

    public void Play(double start, Func<int, float[]?> render)
    {
        Stop();
        _start = start;
        _render = render;
        _stop = false;
        IsPlaying = true;
        _fallback.Restart();

        if (!GStreamer.IsAvailable || !GStreamer.Has("appsrc")) return; // headless: silent

        try
        {
            var device = GStreamer.First("pulsesink", "pipewiresink", "autoaudiosink") ?? "autoaudiosink";
            var tuning = device == "pulsesink" ? " client-name=\"TorveTra\" buffer-time=100000 latency-time=20000" : "";
            _pipeline = Pipeline.Parse(
                    "appsrc name=src format=time is-live=false block=true max-bytes=76800 " +
                    "caps=\"audio/x-raw,format=F32LE,rate=48000,channels=2,layout=interleaved\" " +
                    "! audioconvert ! audioresample ! " + device + tuning,
                    false);
            _source = _pipeline.Element("src");
            _pipeline.Play();
            _feeder = new Thread(Feed) { IsBackground = true, Name = "TorveTra preview sound" };
            _feeder.Start();
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException)
        {
            Log.Write(ex, "preview sound");
            Release();
        }
    }

    private void Feed()
    {
        // Release clears the field while this thread may still be running, so the source is read once.
        var source = _source;
        long framesOut = 0;
        while (!_stop)
        {
            var block = _render?.Invoke(BlockFrames);
            if (block is null) { GStreamer.gst_app_src_end_of_stream(source); return; }

            int n = block.Length * 4;
            var buffer = GStreamer.gst_buffer_new_allocate(IntPtr.Zero, (nuint)n, IntPtr.Zero);
            var handle = GCHandle.Alloc(block, GCHandleType.Pinned);
            try
            {
                GStreamer.gst_buffer_fill(buffer, nuint.Zero, handle.AddrOfPinnedObject(), (nuint)n);
            }
            finally
            {
                handle.Free();
            }

            long frames = block.Length / 2;
            GStreamer.SetTimes(buffer, framesOut * 1_000_000_000 / AudioMixer.Rate, frames * 1_000_000_000 / AudioMixer.Rate);
            framesOut += frames;
            if (GStreamer.gst_app_src_push_buffer(source, buffer) != 0) break;
        }
    }

    /// <summary>
    /// OUTPUT seconds: <see cref="Start"/> plus the pipeline's position, or plus the real elapsed
    /// time when the pipeline reports none.
    /// </summary>
    public double Time
    {
        get
        {
            if (!IsPlaying) return _start;
            if (_pipeline?.Position is { } rendered) return _start + rendered;
            return _start + _fallback.Elapsed.TotalSeconds;
        }
    }

    public void Stop()
    {
        if (IsPlaying) _start = Time;
        IsPlaying = false;
        _stop = true;
        Release();
    }

    private void Release()
    {
        var pipeline = _pipeline;
        var feeder = _feeder;
        var source = _source;
        _pipeline = null;
        _feeder = null;
        _source = IntPtr.Zero;
        if (pipeline is null) return;
        pipeline.Dispose();
        feeder?.Join(500);
        if (source != IntPtr.Zero) GStreamer.gst_object_unref(source);
    }

    public void Dispose() => Stop();

    private readonly System.Diagnostics.Stopwatch _fallback = new();
}
