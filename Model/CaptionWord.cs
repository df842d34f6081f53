/*
 * Immutable text and timing of one word, spaced before by default.
 */
namespace TorveTra.Model;

public sealed record CaptionWord(string Text, double Start, double End, bool SpaceBefore = true);
