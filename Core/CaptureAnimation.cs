using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>How a captured clip arrives.</summary>
public enum CaptureAnimation { Standard, Shrink, FlashArc, Lift, Trail, Card, Genie, Polaroid, Shatter, Flip, Shutter, Hologram }

/// <summary>A capture animation that rides as an entrance. Written by the ids <see cref="EntranceFrames.Id"/> gives.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<Entrance>))]
public enum Entrance
{
    [JsonStringEnumMemberName("none")] None,
    [JsonStringEnumMemberName("lift")] Lift,
    [JsonStringEnumMemberName("card")] Card,
    [JsonStringEnumMemberName("flip")] Flip,
    [JsonStringEnumMemberName("polaroid")] Polaroid,
    [JsonStringEnumMemberName("hologram")] Hologram,
}
