/*
 * Declares the contracts for finding faces in a frame and for tracking an area across frames, plus
 * the two kinds of speech item.
 */
namespace TorveTra.Core;

public enum SpeechItemKind
{
    Pause,
    Filler
}

/// <summary>Finds faces in a frame, optionally only within an area.</summary>
public interface IFaceDetector
{
    IReadOnlyList<FaceBox> Detect(AnalysisFrame frame, RectD? within);
}

/// <summary>Tracks an area from frame to frame: started on one frame, then asked where the area is on
/// each following frame and whether it was found.</summary>
public interface IFollower
{
    bool Start(AnalysisFrame frame, RectD area);
    (RectD Area, bool Lost) Next(AnalysisFrame frame);
}
