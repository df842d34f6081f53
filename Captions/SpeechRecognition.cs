namespace TorveTra.Captions;

/// <summary>Whether speech recognition can be asked for captions here.</summary>
public enum SpeechRecognition
{
    /// <summary>The program is not on the executable folders.</summary>
    Missing,

    /// <summary>The program is here but could not be started, or a run showed it cannot execute.</summary>
    CannotRun,

    /// <summary>The program started and ended by itself when probed.</summary>
    Working,
}
