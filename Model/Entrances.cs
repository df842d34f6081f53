/*
 * Maps each animated entrance to a stable string id, a capture animation, a display title and a
 * default duration, and reads and writes entrances in JSON as that id. FromId compares against Id
 * for the Animated list only, so the literal "none" and any unlisted id read back as
 * Entrance.None.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveTra.Model;

/// <summary>String aliases of the motion enum. The id is the sidecar's string and a
/// declaration's name; <see cref="Animation"/> the shared presentation; and
/// <see cref="Duration(Entrance)"/> the single timing fallback used by replay.</summary>
public static class Entrances
{
	public static string Id(
		this Entrance entrance ) => entrance switch
		{
			Entrance.Lift => "lift",
			Entrance.Card => "card",
			Entrance.Flip => "flip",
			Entrance.Polaroid => "polaroid",
			Entrance.Hologram => "hologram",
			_ => "none"
		};

	/// <summary>
	/// The comparison is exact and case-sensitive; a null or unknown id gives None.
	/// </summary>
	public static Entrance FromId(
		string? id )
	{
		foreach ( var type in Animated )
			if ( Id(
				type ) == id )
				return type;

		return Entrance.None;
	}

	public static TorveTra.Animation.CaptureAnimation? Animation(
		this Entrance entrance ) => entrance switch
		{
			Entrance.Lift => TorveTra.Animation.CaptureAnimation.Lift,
			Entrance.Card => TorveTra.Animation.CaptureAnimation.Card,
			Entrance.Flip => TorveTra.Animation.CaptureAnimation.Flip,
			Entrance.Polaroid => TorveTra.Animation.CaptureAnimation.Polaroid,
			Entrance.Hologram => TorveTra.Animation.CaptureAnimation.Hologram,
			_ => null
		};

	public static string Title(
		this Entrance entrance ) => entrance.Animation() is { } animation
			? TorveTra.Animation.CaptureAnimationTitles.Title( animation )
			: TorveTra.Resources.Strings.Transition_None;

	public static double Duration(
		this Entrance entrance ) => entrance.Animation() is { } animation
			? TorveTra.Animation.CaptureMotion.Duration( animation, false )
			: 0;

	/// <summary>
	/// Caps the entrance at half the available length, with a negative length treated as zero: an
	/// entrance lasting 0.6 on a clip of length 1 is cut to 0.5.
	/// </summary>
	public static double Duration(
		this Entrance entrance,
		double length ) => Math.Min(
			entrance.Duration(),
			Math.Max( length, 0 ) * 0.5 );

	/// <summary>The entrances that can arrive, in offering order. They render as themselves
	/// from the first frame and never as a repositioning.</summary>
	public static IReadOnlyList<Entrance> Animated { get; } =
		[ Entrance.Lift, Entrance.Card, Entrance.Flip, Entrance.Polaroid, Entrance.Hologram ];
}

/// <summary>Accepts the identifier, and reads any other value as none, so an
/// enum written by an older build never aborts the project.</summary>
public sealed class EntranceJson : JsonConverter<Entrance>
{
	public override Entrance Read(
		ref Utf8JsonReader reader,
		Type typeToConvert,
		JsonSerializerOptions options ) => reader.TokenType == JsonTokenType.String
			? Entrances.FromId( reader.GetString() )
			: Skip( ref reader );

	/// <summary>
	/// Skip consumes the whole unsupported value, object or array included, so the reader ends on
	/// its last token as a converter requires.
	/// </summary>
	static Entrance Skip(
		ref Utf8JsonReader reader )
	{
		reader.Skip();
		return Entrance.None;
	}

	public override void Write(
		Utf8JsonWriter writer,
		Entrance value,
		JsonSerializerOptions options ) => writer.WriteStringValue( value.Id() );
}
