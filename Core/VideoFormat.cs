/*
 * Defines the output video shapes, stored in JSON as the lowercase names landscape, vertical and
 * square.
 */
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>The shape of the output video.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<VideoFormat>))]
public enum VideoFormat
{
    [JsonStringEnumMemberName("landscape")] Landscape,
    [JsonStringEnumMemberName("vertical")] Vertical,
    [JsonStringEnumMemberName("square")] Square,
}
