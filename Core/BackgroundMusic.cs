using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// A music track that is played behind the video.
/// </summary>
public sealed record BackgroundMusic
{
    /// <summary>
    /// The file on disk. Inside <c>branding/music</c>, named as a SHA-256.
    /// </summary>
    [JsonPropertyName("file")]
    public string File { get; set; } = "";

    /// <summary>The title of the song.</summary>
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    /// <summary>How loud it should be.</summary>
    [JsonPropertyName("volume")]
    public double Volume { get; set; } = 0.25;

    /// <summary>Whether it momentarily lowers its volume when you are talking.</summary>
    [JsonPropertyName("ducks")]
    public bool Ducks { get; set; } = true;
}
