/*
 * Holds the window frames noted at one time, stored through a compact JSON converter, with a
 * lookup by id and an in-order comparison with another snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using TorveTra.Model;

namespace TorveTra.Projects;

/// <summary>Window placements captured at one moment.</summary>
public sealed record WindowSnapshot
{
    public double Time { get; init; }

    [JsonConverter(typeof(WindowPlacesJson))]
    public List<WindowPlace> Windows { get; init; } = new();

    public WindowPlace? Find(int id)
    {
        foreach (var w in Windows)
            if (w.Id == id) return w;
        return null;
    }

    /// <summary>
    /// Order counts: the same windows listed in a different order are not equal.
    /// </summary>
    public bool SameWindows(WindowSnapshot other) => Windows.SequenceEqual(other.Windows);
}
