namespace TorveTra.Core;

public static class ExportQuality
{
	/// <summary>
	/// A fixed bitrate for the output size, raised for frame rates above 60
	/// (capped at 240). Hevc gets six tenths of it.
	/// </summary>
	public static int BitRate(OutputPreset output, VideoCodec codec, int frameRate = 60)
	{
		int resolution = output == OutputPreset.Landscape4K ? 50_000_000 : 16_000_000;
		int rated = frameRate <= 60
			? resolution
			: (int)((long)resolution * (60 + Math.Min(frameRate, 240)) / 120);
		return codec == VideoCodec.Hevc ? rated / 10 * 6 : rated;
	}
}
