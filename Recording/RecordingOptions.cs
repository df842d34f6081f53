using TorveTra.Core;
using TorveTra.Platform;

namespace TorveTra.Recording;

/// <summary>
/// Everything chosen for a recording, fixed when it starts: what the cast records, which audio
/// sources and camera join it, the frame rate the video is encoded at (also the project's), the
/// devices (null for the default ones), and whether typing and shortcuts are logged.
/// </summary>
public sealed record RecordingOptions(ScreenCast.Source Source, bool Microphone, bool SystemAudio,
    bool Camera = false, int FrameRate = FrameRates.Default, string? MicrophoneDevice = null,
    string? CameraDevice = null, bool RecordTyping = true, bool RecordShortcuts = true);
