namespace TorveTra.Core;

/// <summary>A single transcribed word with its timing and an optional leading space.</summary>
/// <param name="Text">The word as it appeared in the transcript.</param>
/// <param name="Start">Seconds from the transcript's start at which the word began.</param>
/// <param name="End">Seconds from the transcript's start at which the word finished.</param>
/// <param name="SpaceBefore">
/// Whether the phrase inserts a space before this word. Chunked scripts (Chinese)
/// land with <c>false</c> — no inter-word space, so the caption builder must not invent one.
/// </param>
public sealed record CaptionWord(string Text, double Start, double End, bool SpaceBefore = true)
{
    public string Text { get; set; } = Text;
    public double End { get; set; } = End;
}
