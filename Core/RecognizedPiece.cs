/*
 * Holds a text piece whose start and end times may be null.
 */
namespace TorveTra.Core;

public sealed record RecognizedPiece(string Text, double? Start = null, double? End = null);
