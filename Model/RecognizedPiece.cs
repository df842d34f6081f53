/*
 * A piece of recognized text, with an optional start and end.
 */
namespace TorveTra.Model;

public sealed record RecognizedPiece(string Text, double? Start = null, double? End = null);
