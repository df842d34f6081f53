namespace TorveTra.Core;

/// <summary>A spoken word or a pause between words, with its start, end and length.</summary>
public sealed record SpeechItem(SpeechItemKind Kind, double Start, double End, double Length, string Word = "")
{
    /// <summary>Whether this item is a pause rather than a word.</summary>
    public bool IsPause => Kind == SpeechItemKind.Pause;
}
