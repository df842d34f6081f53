/*
 * Describes a spoken segment or pause by its source start and end, its output length and optional
 * text; IsPause tests the kind.
 */
namespace TorveTra.Model;

/// <summary>One rendered spoken segment or speech-to-speech pause. <see cref="Length"/> is
/// output time on the compressed rails; timestamps describe the original source interval.</summary>
public sealed record SpeechTrim(
	SpeechTrimKind Kind,
	double Start,
	double End,
	double Length,
	string Text = "" )
{
	public bool IsPause => Kind == SpeechTrimKind.Pause;
}
