/*
 * Contracts for settings sync: a state holder for the on/off switch, the folder, a sync id and two
 * timestamps; settings that export and import shared and per-system JSON values; and a status
 * kind.
 */
namespace TorveTra.Sync;

using System.Text.Json;
using System.Text.Json.Nodes;

public interface ISettingsSyncState
{
    bool Enabled { get; set; }

    string Folder { get; set; }

    string SyncId { get; set; }

    DateTimeOffset? LastModified { get; set; }

    DateTimeOffset? LastSynced { get; set; }
}

public interface ISyncedSettings
{
    (IDictionary<string, JsonNode> Shared, IDictionary<string, JsonNode> System) Export();

    /// <summary>
    /// Export returns mutable JsonNode maps, while Import receives read-only JsonElement maps for
    /// the same two groups.
    /// </summary>
    void Import(IReadOnlyDictionary<string, JsonElement> shared, IReadOnlyDictionary<string, JsonElement> system);
}

public enum SettingsSyncStatus { Off, Synced, WaitingForFolder, CannotRead }
