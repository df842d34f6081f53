/*
 * Holds a project's saved fields under fixed JSON names, plus two derived values that are kept out
 * of the JSON: the pixel size and a minutes:seconds duration. A new instance starts with a fresh
 * Guid, the current local time and a scale of 1. DefaultName builds a recording name from a date
 * in the given culture, or in the current one.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// The persisted shape of a project.
/// </summary>
public sealed record Project
{
	[JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();
	[JsonPropertyName("name")] public string Name { get; set; } = "";
	[JsonPropertyName("created")] public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;

	[JsonPropertyName("sourceKind")] public SourceKind SourceKind { get; set; }
	[JsonPropertyName("sourceName")] public string SourceName { get; set; } = "";
	[JsonPropertyName("duration")] public double Duration { get; set; }
	[JsonPropertyName("pixelWidth")] public int PixelWidth { get; set; }
	[JsonPropertyName("pixelHeight")] public int PixelHeight { get; set; }
	[JsonPropertyName("scale")] public double Scale { get; set; } = 1;
	[JsonPropertyName("audioSources")] public List<AudioSource> AudioSources { get; set; }
	[JsonPropertyName("cameraLead")] public double? CameraLead { get; set; }
	[JsonPropertyName("framesPerSecond")] public int? FramesPerSecond { get; set; }
	[JsonPropertyName("videoFile")] public string VideoFile { get; set; }
	[JsonPropertyName("cameraFile")] public string CameraFile { get; set; }

	[JsonIgnore] public SizeD PixelSize => new (PixelWidth, PixelHeight);

	public static string DefaultName(DateTime date, CultureInfo culture = null)
	{
		culture ??= CultureInfo.CurrentCulture;
		// Joins the culture's short date and short time patterns, so the stamp follows local field
		// order and clock style.
		string when = date.ToString(culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.ShortTimePattern, culture);
		return string.Format(culture, CoreText.RecordingName, when);
	}

	[JsonIgnore]
	public string DurationText {
		get {
			// Rounds halves up before splitting, so 125.5 seconds becomes 126 and shows as 2:06,
			// while 3700 seconds shows as 61:40.
			int s = (int)Math.Round(Duration, MidpointRounding.AwayFromZero);
			return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", s / 60, s % 60);
		}
	}
}
