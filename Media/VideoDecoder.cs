using System.Diagnostics;
using TorveTra.Core;
using TorveTra.Foundation;

namespace TorveTra.Media;

/// <summary>Pulls the recording a frame at a time through ffmpeg as raw 32-bit BGRA at the requested size.</summary>
public sealed class VideoDecoder : IDisposable
{
	private readonly Process _process;
	private readonly Stream _output;
	private int _frame;

	public int Width { get; }
	public int Height { get; }
	/// <summary>The rate frames come out at; may be the recording's own rather than that of the master.</summary>
	public double FrameRate { get; }
	public double Start { get; }

	public int FrameBytes => Width * Height * 4;
	public double NextTime => Start + _frame / FrameRate;

	/// <param name="maxFrames">A cap on the number of frames decoded; 0 for none.</param>
	public VideoDecoder(MasterInfo master, double start, int width, int height, double? frameRate = null, int maxFrames = 0)
	{
		Width = Math.Max(2, width & ~1); Height = Math.Max(2, height & ~1);
		FrameRate = frameRate ?? master.FrameRate;
		Start = Math.Max(start, 0);

		var startInfo = new ProcessStartInfo(FFmpeg.FFmpegPath ?? "ffmpeg") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
		foreach (var arg in new[] { "-hide_banner", "-nostdin", "-v", "error", "-threads", "0" }) startInfo.ArgumentList.Add(arg);
		// Seek on the file's own timeline, which the video starts at its offset into.
		var seek = Start + master.VideoOffset;
		if (seek > 0.0005) { startInfo.ArgumentList.Add("-ss"); startInfo.ArgumentList.Add(FFmpeg.N(seek)); }
		startInfo.ArgumentList.Add("-i"); startInfo.ArgumentList.Add(master.Path);
		foreach (var arg in new[] { "-map", "0:v:0", "-an", "-sn", "-dn" }) startInfo.ArgumentList.Add(arg);
		// Bicubic when scaling; a frame at the recording's own size is left unscaled.
		var scale = (Width == master.Width && Height == master.Height) ? "" : $"scale={Width}:{Height}:flags=bicubic,";
		startInfo.ArgumentList.Add("-vf"); startInfo.ArgumentList.Add(scale + "format=bgra");
		foreach (var arg in new[] { "-fps_mode", "cfr", "-r", FFmpeg.N(FrameRate) }) startInfo.ArgumentList.Add(arg);
		if (maxFrames > 0) { startInfo.ArgumentList.Add("-frames:v"); startInfo.ArgumentList.Add(maxFrames.ToString()); }
		foreach (var arg in new[] { "-f", "rawvideo", "-" }) startInfo.ArgumentList.Add(arg);

		_process = Process.Start(startInfo) ?? throw new InvalidOperationException("ffmpeg did not start");
		_output = _process.StandardOutput.BaseStream;
		_ = _process.StandardError.ReadToEndAsync();
	}

	/// <summary>Reads the next frame into pixels of at least FrameBytes; false when the timeline has ended.</summary>
	public bool Read(Span<byte> pixels)
	{
		var total = 0;
		while (total < FrameBytes)
		{
			int n;
			try { n = _output.Read(pixels.Slice(total, FrameBytes - total)); }
			catch (IOException) { return false; }
			catch (ObjectDisposedException) { return false; }
			if (n <= 0) return false;
			total += n;
		}
		_frame++;
		return true;
	}

	/// <summary>Reads the next frame into a plain buffer.</summary>
	public bool Skip(byte[] scratch) => Read(scratch);

	/// <summary>Decodes the single frame at a moment of the recording.</summary>
	public static byte[]? Grab(MasterInfo master, double time, int width, int height)
	{
		using var decoder = new VideoDecoder(master, Math.Min(time, Math.Max(master.Duration - 0.5 / master.FrameRate, 0)), width, height, null, maxFrames: 1);
		var bytes = new byte[decoder.FrameBytes];
		return decoder.Read(bytes) ? bytes : null;
	}

	public void Dispose()
	{
		try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
		_output.Dispose();
		_process.Dispose();
	}
}
