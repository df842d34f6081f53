namespace TorveTra.Media;

/// <summary>The size, frame rate, duration and audio tracks of a recording, read from its own header.</summary>
public sealed record MasterInfo(string Path, int Width, int Height, double FrameRate, double Duration, double VideoOffset, IReadOnlyList<MasterInfo.AudioTrack> AudioTracks)
{
	public static async Task<MasterInfo> ReadAsync(string path, CancellationToken cancel = default)
	{
		var probe = await FFmpeg.ProbeAsync(path, cancel);
		var video = probe.Video ?? throw new InvalidDataException("The recording has no video");
		// Where the file begins: the earliest start of its video and audio streams.
		var origin = probe.Streams.Where(s => s.Type is "video" or "audio").Select(s => s.StartTime).DefaultIfEmpty(0).Min();
		var tracks = probe.Audio.Select((s, i) => new AudioTrack(i, Math.Max(s.Channels, 1), s.SampleRate > 0 ? s.SampleRate : 48000, s.StartTime - video.StartTime)).ToList();
		var duration = video.Duration > 0 ? video.Duration : probe.Duration - (video.StartTime - origin);
		return new(path, video.Width, video.Height, video.FrameRate > 0 ? video.FrameRate : 60, Math.Max(duration, 0), video.StartTime - origin, tracks);
	}

	/// <summary>One recorded audio track and where it starts relative to the video.</summary>
	public sealed record AudioTrack(int Number, int Channels, int SampleRate, double Offset);
}
