namespace TorveTra.Captions;

/// <summary>Recognition could not be asked of its program; the message holds the last lines it wrote.</summary>
public sealed class SpeechRecognitionUnavailableException(string message) : Exception(message)
{
}
