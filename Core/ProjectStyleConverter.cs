using System.Text.Json;

namespace TorveTra.Core;

public sealed partial class ProjectStyleConverter
{
    /// <summary>
    /// Reads the properties it knows onto a default style, so a key missing from an older file
    /// keeps its default and one it doesn't know is passed over.
    /// </summary>
    public override ProjectStyle Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("A style is a JSON object");
        var style = new ProjectStyle();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            string name = reader.GetString()!;
            reader.Read();
            if (s_properties.TryGetValue(name, out var property))
                property.SetValue(style, JsonSerializer.Deserialize(ref reader, property.PropertyType, ProjectJson.Options));
            else
                reader.Skip();
        }
        return style;
    }
}
