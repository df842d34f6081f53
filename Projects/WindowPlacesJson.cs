/*
 * Converts window placements to and from JSON as an array of five-number arrays. Writing builds
 * the whole text with FlatNumbers and emits it raw. Reading hands each inner array to FlatNumbers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorveTra.Model;

namespace TorveTra.Projects;

/// <summary>Window placements written compactly, one array of numbers per window: id, X, Y, Width, Height.</summary>
public sealed class WindowPlacesJson : JsonConverter<List<WindowPlace>>
{
    public override List<WindowPlace> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var places = new List<WindowPlace>();
        // A value that isn't an array is skipped whole and read as an empty list, so one bad field
        // doesn't fail the snapshot.
        if (reader.TokenType != JsonTokenType.StartArray) { reader.Skip(); return places; }
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            var numbers = FlatNumbers.Read(ref reader);
            // Entries without exactly five numbers are dropped, and the id is cast back from a
            // number.
            if (numbers is { Count: 5 })
                places.Add(new WindowPlace((int)numbers[0], numbers[1], numbers[2], numbers[3], numbers[4]));
        }
        return places;
    }

    public override void Write(Utf8JsonWriter writer, List<WindowPlace> value, JsonSerializerOptions options)
    {
        var sb = new StringBuilder("[");
        foreach (var place in value)
        {
            // A length above one means an entry already follows the opening bracket.
            if (sb.Length > 1) sb.Append(',');
            sb.Append('[').Append(place.Id).Append(',');
            FlatNumbers.Append(sb, place.X, 5).Append(',');
            FlatNumbers.Append(sb, place.Y, 5).Append(',');
            FlatNumbers.Append(sb, place.Width, 5).Append(',');
            FlatNumbers.Append(sb, place.Height, 5).Append(']');
        }
        // Passing true skips the writer's validation, so this text must stay well-formed JSON.
        writer.WriteRawValue(sb.Append(']').ToString(), true);
    }
}
