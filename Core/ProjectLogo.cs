using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// A logo to render on top of the video.
/// </summary>
public sealed record ProjectLogo
{
    /// <summary>The file on disk. Inside <c>branding/logo</c>, named as a SHA-256.</summary>
    [JsonPropertyName("file")]
    public string File { get; set; } = "";

    /// <summary>Where within the horizontal direction to lay the logo.</summary>
    [JsonPropertyName("horizontal")]
    public Horizontal Horizontal { get; set; } = Horizontal.Trailing;

    /// <summary>Where within the vertical direction to lay the logo.</summary>
    [JsonPropertyName("vertical")]
    public Vertical Vertical { get; set; } = Vertical.Top;

    /// <summary>How tall the logo is, as a fraction of the video's height.</summary>
    [JsonPropertyName("size")]
    public double Size { get; set; } = 0.08;

    /// <summary>How opaque the logo is, from 0 to 1.</summary>
    [JsonPropertyName("opacity")]
    public double Opacity { get; set; } = 0.85;

    /// <summary>True to render the logo on the cards, false to leave them bare.</summary>
    [JsonPropertyName("onCards")]
    public bool OnCards { get; set; } = true;
}
