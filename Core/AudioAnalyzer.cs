/*
 * Shapes recorded voice and works out where the camera and screen sit in each frame. VoiceSettings
 * derives a make-up gain and a noise floor from measured levels. VoiceProcessor uses those
 * settings to run interleaved buffers in place through a high-pass filter, noise gate, compressor
 * and limiter; Prepare must run first. CameraMoment requests are clamped and ordered by
 * Normalized, and CameraStage.At turns them into a stage for any instant, blending across request
 * edges. CameraBubbleGeometry places the bubble rectangle from the style and a placement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

public readonly record struct VoiceSettings(bool Enhance = false, bool ReduceNoise = false, float Gain = 0, float NoiseFloor = -60)
{
    public const float TargetLevel = -19;
    public bool IsActive => Enhance || ReduceNoise;
    public static VoiceSettings Make(bool enhance, bool reduceNoise, AudioLevels? levels)
    {
        var settings = new VoiceSettings(enhance, reduceNoise);
        if(levels == null) return settings;
        // Gain lifts the speech level to TargetLevel plus 3 dB, clamped to -8..18 dB; speech at
        // -30 gives -19 + 30 + 3 = 14 dB.
        if(levels.SpeechLevel is float speech) settings = settings with {
            Gain = Math.Min(Math.Max(TargetLevel - speech + 3, -8), 18)
        };
        // The noise floor is the level one fifth of the way up the sorted list; with ten levels it
        // is index 2.
        var levelsArray = (from l in levels.Levels orderby l select l).ToArray();
        if(levelsArray.Length > 0) settings = settings with {
            NoiseFloor = levelsArray[Math.Min(levelsArray.Length - 1, levelsArray.Length / 5)]
        };
        return settings;
    }
}

public sealed class VoiceProcessor(VoiceSettings settings)
{
    public VoiceSettings Settings { get; } = settings;
    double _sampleRate = 48000;
    Biquad[] _filters = [];
    float _envelope;
    float _gate = 1, _compression = 1, _limit = 1;
    /// <summary>
    /// One-pole coefficient for a time constant; at 48 kHz, 0.005 s gives exp(-1/240), about 0.996,
    /// and values nearer 1 follow more slowly.
    /// </summary>
    float Smoothing(double seconds) => (float)Math.Exp(-1 / (seconds * _sampleRate));

    public void Prepare(double sampleRate, int channels)
    {
        _sampleRate = sampleRate;
        _filters = [.. from _ in Enumerable.Range(0, channels) select Biquad.HighPass(80, sampleRate)];
        // Tuple order is envelope attack/release, gate attack/release, compressor attack/release,
        // limiter release. Before Prepare, _c is all zeros, so every follower would jump straight
        // to its target.
        _c = (Smoothing(0.005), Smoothing(0.12), Smoothing(0.003), Smoothing(0.09), Smoothing(0.008), Smoothing(0.15), Smoothing(0.06));
        _envelope = 0;
        _gate = _compression = _limit = 1;
    }

    (float A, float R, float gA, float gR, float fA, float fR, float lR) _c;

    public void Process(Span<float> interleaved, int channels)
    {
        if(channels <= 0) return;
        var frames = interleaved.Length / channels;
        // A channel-count change rebuilds the filters at the last prepared rate, discarding their
        // history.
        if(_filters.Length != channels)
            _filters = [.. from _ in Enumerable.Range(0, channels) select Biquad.HighPass(80, _sampleRate)];
        // The gate opens 8 dB above the noise floor; the default -60 gives -52 dB, about 0.0025.
        var gateOpen = MathF.Pow(10, (Settings.NoiseFloor + 8) / 20);
        // Compression starts at -24 dB, about 0.063 linear; the ceiling below is -1 dB, about
        // 0.891.
        var threshold = MathF.Pow(10, -1.2f);
        const float ratio = 3;
        var gain = Settings.Enhance ? MathF.Pow(10, Settings.Gain / 20) : 1;
        var ceiling = MathF.Pow(10, -0.05f);
        var (attack, release, gAttack, gRelease, fAttack, fRelease, lRelease) = _c;

        for(var i = 0; i < frames; i++)
        {
            var level = 0f;
            for(var c = 0; c < channels; c++)
            {
                ref var sample = ref interleaved[i * channels + c];
                // Indexing the array element directly keeps each Biquad struct's history between
                // calls.
                if(Settings.Enhance) sample = _filters[c].Process(sample);
                level = Math.Max(level, Math.Abs(sample));
            }
            // Peak envelope across all channels, using the attack coefficient while rising and the
            // release coefficient while falling.
            _envelope = level > _envelope
                ? attack * _envelope + (1 - attack) * level
                : release * _envelope + (1 - release) * level;

            var g = 1f;
            if(Settings.ReduceNoise)
            {
                // Below the opening level the gate scales linearly, never under 0.25 (-12 dB); an
                // envelope at half of gateOpen targets 0.5.
                var target = _envelope < gateOpen ? Math.Max(0.25f, _envelope / gateOpen) : 1;
                _gate = target > _gate
                    ? gAttack * _gate + (1 - gAttack) * target
                    : gRelease * _gate + (1 - gRelease) * target;
                g *= _gate;
            }
            if(Settings.Enhance)
            {
                var above = 1f;
                if(_envelope > threshold)
                {
                    var overDb = 20 * MathF.Log10(_envelope / threshold);
                    // With ratio 3, 12 dB over the threshold keeps 4 dB, so the reduction is 8 dB
                    // and above is about 0.398.
                    above = MathF.Pow(10, -(overDb - overDb / ratio) / 20);
                }
                // A smaller value means more reduction, so that direction uses the attack
                // coefficient.
                _compression = above < _compression
                    ? fAttack * _compression + (1 - fAttack) * above
                    : fRelease * _compression + (1 - fRelease) * above;
                g *= _compression * gain;

                var peak = level * g;
                // The limiter clamps at once when the gained peak would exceed the ceiling.
                // Otherwise it releases toward 1 and checks again, so the release never pushes a
                // peak past the ceiling.
                if(peak * _limit > ceiling)
                    _limit = ceiling / Math.Max(peak, 1e-9f);
                else
                {
                    _limit = lRelease * _limit + (1 - lRelease) * 1;
                    if(peak * _limit > ceiling) _limit = ceiling / Math.Max(peak, 1e-9f);
                }
                g *= _limit;
            }
            // Unity gain leaves the frame untouched.
            if(g == 1) continue;
            for(var c = 0; c < channels; c++) interleaved[i * channels + c] *= g;
        }
    }
}


public struct Biquad
{
    public float B0, B1, B2, A1, A2;
    float _x1, _x2, _y1, _y2;

    public static Biquad HighPass(double frequency, double sampleRate)
    {
        var w0 = 2 * Math.PI * frequency / sampleRate;
        var alpha = Math.Sin(w0) / (2 * 0.7071);
        var cos = Math.Cos(w0);
        var a0 = 1 + alpha;
        return new()
        {
            B0 = (float)((1 + cos) / 2 / a0),
            B1 = (float)(-(1 + cos) / a0),
            B2 = (float)((1 + cos) / 2 / a0),
            A1 = (float)(-2 * cos / a0),
            A2 = (float)((1 - alpha) / a0)
        };
    }

    public float Process(float x)
    {
        var y = B0 * x + B1 * _x1 + B2 * _x2 - A1 * _y1 - A2 * _y2;
        _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
        return y;
    }
}


/// A requested camera layout over a span of the recording.
public sealed record class CameraMoment
{
	[JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
	[JsonPropertyName("layout")] public CameraLayout Layout { get; set; }
	[JsonPropertyName("start")] public double Start { get; set; }
	[JsonPropertyName("end")] public double End { get; set; }
	/// How much of a cut each side of a request ramps.
	public const double Blend = 0.6;
	/// <summary>
	/// Half-open span, so a moment ending where the next starts claims no shared instant.
	/// </summary>
	public bool Contains(double time) => time >= Start && time < End;

	public static CameraMoment New(CameraLayout layout, double time, double duration)
	{
		// Start stays at least 0.5 s before the end; with a 10 s duration, time 9.8 gives start
		// 9.5 and end 10.
		var start = Math.Min(Math.Max(time, 0), Math.Max(duration - 0.5, 0));
		return new()
		{
			Layout = layout,
			Start = start,
			End = Math.Min(start + 4, duration)
		};
	}

	/// Keeps requests clamped, ordered, and non-overlapping.
	public static List<CameraMoment> Normalized(IEnumerable<CameraMoment> moments, double duration)
	{
		var result = new List<CameraMoment>();
		foreach(var moment in moments.OrderBy(m => m.Start))
		{
			// The copy keeps callers' moments unchanged.
			var normalized = moment with { };
			// Start is taken as the smaller of start and end, and both are clamped into
			// 0..duration.
			normalized.Start = Math.Min(Math.Max(Math.Min(normalized.Start, normalized.End), 0), duration);
			normalized.End = Math.Min(Math.Max(Math.Max(normalized.Start, moment.End), 0), duration);
			// An overlap is trimmed by moving the start to the previous end; anything left shorter
			// than 0.5 s is dropped.
			if(result.Count > 0 && normalized.Start < result[^1].End) normalized.Start = result[^1].End;
			if(normalized.End - normalized.Start >= 0.5) result.Add(normalized);
		}
		return result;
	}
}

/// Where each piece of the export sits at a moment.
/// One place both the preview and the export ask, so the camera never
/// travels on one and not on the other.
public readonly record struct CameraStage(RectD Screen, RectD Camera,
	double Radius, double Chrome, double Presence)
{
	public CameraStage Interpolated(CameraStage other, double t)
	{
		double Mix(double a, double b) => a + (b - a) * t;
		RectD MixRect(RectD a, RectD b) => new(Mix(a.MinX, b.MinX), Mix(a.MinY, b.MinY),
			Mix(a.Width, b.Width), Mix(a.Height, b.Height));
		t = Easing.Smoother(t);
		// When one side has no presence, the camera rectangle holds at the visible side's spot, so
		// it fades rather than slides.
		var from = Presence > 0.001 ? Camera : other.Camera;
		var to = other.Presence > 0.001 ? other.Camera : Camera;
		return new CameraStage(MixRect(Screen, other.Screen), MixRect(from, to),
			Mix(Radius, other.Radius), Mix(Chrome, other.Chrome), Mix(Presence, other.Presence));
	}

	public static CameraStage Of(CameraLayout? layout, ProjectStyle style, SizeD size, RectD bubble)
	{
		var screen = new RectD(0, 0, size.Width, size.Height);
		var fit = Math.Min(size.Width, size.Height);
		// The inset is 4.5% of the shorter side, 48.6 for a 1080 side.
		var inset = fit * 0.045;
		switch(layout)
		{
			case CameraLayout.CameraOnly:
				// Camera fills the whole frame with square corners.
				return new(screen, screen, 0, 0, 1);
			case CameraLayout.ScreenOnly:
				// What a long Hide camera pause is when the recording had no
				// camera: the screen holds the whole frame.
				return new(screen, bubble, bubble.Height / 2, 1, 0);
			case null:
				var radius = style.CameraShape switch
				{
					CameraShape.Circle => bubble.Height / 2,
					CameraShape.Square => bubble.Height * 0.2,
					_ => bubble.Height * 0.12
				};
				// The default bubble is present only when the style shows the camera.
				return new(screen, bubble, radius, 1, style.ShowCamera ? 1 : 0);
		}
		// Portrait: the camera fills a 36% band from the inset, and the screen takes the height
		// above framed.MaxY; at 1080x1920 the band ends at 691.2.
		if(size.Height > size.Width * 1.2)
		{
			const double band = 0.36;
			var framed = new RectD(inset, inset, size.Width - inset * 2, size.Height * band - inset);
			return new(new RectD(0, framed.MaxY, size.Width, size.Height - framed.MaxY),
				framed, fit * 0.03, 1, 1);
		}
		// Landscape: the camera takes a column at the far right; at 1920x1080 it is 527.4 wide
		// from x 1344, and the screen ends there.
		var cameraWidth = size.Width * 0.3 - inset;
		var rect = new RectD(size.Width - inset - cameraWidth, inset,
			cameraWidth, size.Height - inset * 2);
		return new(new RectD(0, 0, rect.MinX, size.Height), rect, fit * 0.03,
			1, 1);
	}

	/// The stage at one instant, along the authored request line.
	public static CameraStage At(double time, IReadOnlyList<CameraMoment> moments,
		ProjectStyle style, SizeD size, RectD bubble)
	{
		const double half = 0.3;
		// Casting to double? lets FirstOrDefault return null when no edge lies within 0.3 s.
		double? at = moments.SelectMany(m => new[] { m.Start, m.End }).Cast<double?>()
			.FirstOrDefault(e => Math.Abs(e!.Value - time) < half);
		if(at is not double edge) return Of(moments.FirstOrDefault(m => m.Contains(time))?.Layout,
			style, size, bubble);
		var before = moments.FirstOrDefault(m => m.Contains(edge - 0.001))?.Layout;
		var after = moments.FirstOrDefault(m => m.Contains(edge + 0.001))?.Layout;
		// The same layout on both sides needs no blend.
		if(before == after) return Of(before, style, size, bubble);
		var near = moments.Where(m => Math.Abs(m.Start - edge) < 0.000001
			|| Math.Abs(m.End - edge) < 0.000001).ToList();
		// The ramp reaches a third of the shortest moment touching the edge, capped at 0.3 s; a
		// 0.6 s moment blends from edge-0.2 to edge+0.2.
		var reach = Math.Min(half, (near.Count > 0 ? near.Min(m => m.End - m.Start) : 1) / 3);
		// A zero reach gives t = 1, so the stage switches straight to the after layout.
		var t = reach > 0 ? (time - (edge - reach)) / (2 * reach) : 1;
		if(t <= 0) return Of(before, style, size, bubble);
		if(t >= 1) return Of(after, style, size, bubble);
		return Of(before, style, size, bubble).Interpolated(Of(after, style, size, bubble), t);
	}
}

/// Where the camera bubble sits in a video or an export.
public static class CameraBubbleGeometry
{
	/// The frame at the style's normal spot.
	public static RectD Frame(ProjectStyle style, SizeD size) =>
		Frame(style, size, new(style));

	/// The frame wherever <paramref name="place"/> puts it.  Every bubble
	/// frame goes through here, so a spot never means two shapes.
	public static RectD Frame(ProjectStyle style, SizeD size, CameraPlacement.Place place)
	{
		var fit = Math.Min(size.Width, size.Height);
		// Height is the style size clamped to 0.08..0.6 of the shorter side; the shape's aspect
		// gives the width.
		var height = Math.Min(Math.Max(style.CameraSize, 0.08), 0.6) * fit;
		var width = height * style.CameraShape.Aspect();
		var inset = 0.045 * fit;
		var x = place.Horizontal switch
		{
			Horizontal.Leading => inset,
			Horizontal.Center => (size.Width - width) / 2,
			_ => size.Width - inset - width
		};
		// Top sits near size.Height, so y grows upward here.
		var y = place.Vertical switch
		{
			Vertical.Top => size.Height - inset - height,
			Vertical.Middle => (size.Height - height) / 2,
			_ => inset
		};
		return new RectD(x, y, width, height);
	}
}
