namespace TorveTra.Core;

public static class ExportDestinationExtensions
{
	/// <summary>The preset these destinations need; null means the Export tab decides.</summary>
	public static OutputPreset? Output(this ExportDestination destination) => destination switch {
		ExportDestination.YouTube or ExportDestination.LinkedIn or ExportDestination.X => OutputPreset.Landscape1080,
		ExportDestination.YouTube4K => OutputPreset.Landscape4K,
		ExportDestination.Shorts => OutputPreset.Vertical1080,
		_ => null,
	};

	/// <summary>The codec these destinations need; null means the Export tab decides.</summary>
	public static VideoCodec? Codec(this ExportDestination destination) =>
		destination == ExportDestination.Custom ? null : VideoCodec.H264;

	/// <summary>The frame rate these destinations need; null means the Export tab decides.</summary>
	public static int? FrameRate(this ExportDestination destination) =>
		destination == ExportDestination.Custom ? null : 60;

	public static string FileSuffix(this ExportDestination destination) => destination switch {
		ExportDestination.YouTube => "YouTube",
		ExportDestination.YouTube4K => "YouTube 4K",
		ExportDestination.Shorts => "Shorts",
		ExportDestination.LinkedIn => "LinkedIn",
		ExportDestination.X => "X",
		_ => null,
	};

	/// <summary>The duration limit in seconds, or null for no limit.</summary>
	public static double? LengthLimit(this ExportDestination destination) => destination switch {
		ExportDestination.Shorts => 180,
		ExportDestination.LinkedIn => 900,
		ExportDestination.X => 140,
		_ => null,
	};

	/// <summary>The file size limit in bytes, or null for no limit.</summary>
	public static long? FileSizeLimit(this ExportDestination destination) => destination switch {
		ExportDestination.LinkedIn => 5_000_000_000L,
		ExportDestination.X => 512_000_000L,
		_ => null,
	};
}
