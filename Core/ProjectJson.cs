using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>How a package's files are written and read: one set of JSON options for them all.</summary>
public static class ProjectJson
{
    public static readonly JsonSerializerOptions Options = Make(true);

    private static readonly JsonSerializerOptions s_pascal = Make(false);

    private static JsonSerializerOptions Make(bool camelCase) => new()
    {
        PropertyNamingPolicy = camelCase ? JsonNamingPolicy.CamelCase : null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public static string Serialize<T>(T value, bool indented = true, bool camelCase = true) =>
        JsonSerializer.Serialize(value, new JsonSerializerOptions(camelCase ? Options : s_pascal) { WriteIndented = indented });

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
