namespace TorveTra.Core;

public static class RecordingQuality
{
	/// <summary>The largest picture a recording may have.</summary>
	public static readonly SizeD MaximumSize = new(8192, 4320);

	/// <summary>
	/// A recording's bitrate from its pixel count and motion: up to 60 frames count fully,
	/// every frame above that counts half, capped at 240, with a floor of 4 Mb/s.
	/// </summary>
	public static int BitRate(SizeD size, int fps)
	{
		double load = fps <= 60 ? fps : 60 + (Math.Min(fps, 240) - 60) / 2.0;
		return Math.Max((int)(size.Width * size.Height * load * 0.1), 4_000_000);
	}

	/// <summary>
	/// <paramref name="pixels"/> scaled down to fit <see cref="MaximumSize"/> and snapped
	/// down to even sides of at least 2.
	/// </summary>
	public static SizeD VideoSize(SizeD pixels)
	{
		double fit = Math.Min(1, Math.Min(MaximumSize.Width / Math.Max(pixels.Width, 1), MaximumSize.Height / Math.Max(pixels.Height, 1)));
		double Even(double value) => Math.Max(2, Math.Floor(value * fit / 2) * 2);
		return new SizeD(Even(pixels.Width), Even(pixels.Height));
	}
}
