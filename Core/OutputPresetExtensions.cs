namespace TorveTra.Core;

public static class OutputPresetExtensions
{
	/// <summary>The video's logical size.</summary>
	public static SizeD Size(this OutputPreset preset) => preset switch {
		OutputPreset.Landscape4K => new SizeD(3840, 2160),
		OutputPreset.Vertical1080 => new SizeD(1080, 1920),
		OutputPreset.Square1080 => new SizeD(1080, 1080),
		_ => new SizeD(1920, 1080),
	};

	/// <summary>The size shown in the player: <see cref="Size"/> scaled down to fit the maximum, with even sides.</summary>
	public static SizeD PreviewSize(this OutputPreset preset, double maximum = 1600) {
		SizeD s = preset.Size();
		double k = Math.Min(1, maximum / Math.Max(s.Width, s.Height));
		return new SizeD(Math.Round(s.Width * k / 2, MidpointRounding.AwayFromZero) * 2, Math.Round(s.Height * k / 2, MidpointRounding.AwayFromZero) * 2);
	}

}
