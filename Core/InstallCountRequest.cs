using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>What one beat of the install count says: which installation, of what, where.</summary>
public sealed record InstallCountRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("app")] string App,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("os")] string Os)
{
    public static InstallCountRequest From(string id, string app, string platform, string version, string os) =>
        new(id, app, platform, version, os);

    public string ToJson() => JsonSerializer.Serialize(this);
}
