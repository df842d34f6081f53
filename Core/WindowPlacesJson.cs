/*
 * Converts a list of window places to and from compact JSON, one array of five numbers per place.
 * It reuses BlurFollowConverter's helpers for reading and formatting numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>Reads and writes a list of places as <c>[id,x,y,width,height]</c> arrays.
/// A malformed entry is skipped rather than failing the whole list.</summary>
public sealed class WindowPlacesJson : JsonConverter<List<WindowPlace>>
{
    public override List<WindowPlace> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var places = new List<WindowPlace>();
        // A value that is not an array is skipped and read as an empty list.
        if (reader.TokenType != JsonTokenType.StartArray) { reader.Skip(); return places; }
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            var n = BlurFollowConverter.Numbers(ref reader);
            // An entry that does not give exactly five numbers is dropped; the id is truncated to
            // an int.
            if (n is { Count: 5 }) places.Add(new WindowPlace((int)n[0], n[1], n[2], n[3], n[4]));
        }
        return places;
    }

    public override void Write(Utf8JsonWriter writer, List<WindowPlace> value, JsonSerializerOptions options)
    {
        var b = new System.Text.StringBuilder("[");
        foreach (var p in value)
        {
            // Only the opening bracket is in the buffer before the first entry, so that entry gets
            // no leading comma.
            if (b.Length > 1) b.Append(',');
            b.Append('[').Append(p.Id).Append(',');
            BlurFollowConverter.Append(b, p.X, 5).Append(',');
            BlurFollowConverter.Append(b, p.Y, 5).Append(',');
            BlurFollowConverter.Append(b, p.Width, 5).Append(',');
            BlurFollowConverter.Append(b, p.Height, 5).Append(']');
        }
        // The whole array is built as text and written as one raw value, with input validation
        // skipped.
        writer.WriteRawValue(b.Append(']').ToString(), true);
    }
}
