/*
 * What the pauses panel reads and calls: the transcript and its recognition state, the running
 * caption job, the pause threshold and language, and the speech items with their times. The
 * editor's model is the host.
 */
using TorveTra.Captions;
using TorveTra.Core;

namespace TorveTra.Editor;

/// <summary>Where the pauses panel finds the speech it shows and sends what is chosen.</summary>
public interface IPausesHost
{
    /// <summary>Raised whenever anything the panel shows may have changed.</summary>
    event Action? Changed;

    bool HasTranscript { get; }
    SpeechRecognition Recognition { get; }
    /// <summary>The model download a caption run would start, spoken; null when it is here.</summary>
    string? DownloadNote { get; }
    bool IsDownloadingModel { get; }

    /// <summary>How far a caption run has come, 0..1; null while none runs.</summary>
    double? CaptionProgress { get; }
    string? CaptionStage { get; }
    string? CaptionError { get; }
    string CaptionLanguage { get; set; }
    void CreateCaptions();
    void CancelCaptions();

    /// <summary>The shortest silence, in seconds, that counts as a pause.</summary>
    double PauseThreshold { get; set; }
    IReadOnlyList<SpeechItem> FindSpeech();
    /// <summary>A recording time as the cut video shows it.</summary>
    double VideoTime(double source);
    void Seek(double seconds);
    void PreviewSpeech(SpeechItem item);
    void RemoveSpeech(IReadOnlyList<SpeechItem> items);
}
