/*
 * Three vertical placements that JSON reads and writes as the lowercase strings "top", "middle"
 * and "bottom".
 */
using System.Text.Json.Serialization;

namespace TorveTra.Core;

[JsonConverter(typeof(JsonStringEnumConverter<Vertical>))]
public enum Vertical
{
    [JsonStringEnumMemberName("top")] Top,
    [JsonStringEnumMemberName("middle")] Middle,
    [JsonStringEnumMemberName("bottom")] Bottom,
}
