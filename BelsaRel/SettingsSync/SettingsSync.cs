namespace BelsaRel.SettingsSync;

/// <summary>Which settings to keep when a synced folder and this computer disagree.</summary>
public enum FolderAnswer { UseFolderSettings, UseThisComputersSettings, Neither }

/// <summary>What is wrong with a sync file, if anything.</summary>
public enum SyncFileProblem { None, InvalidJson, OtherApp, NewerFormat }

/// <summary>Where a synced setting belongs.</summary>
public enum SyncScope { Shared, System }

/// <summary>The state of settings sync.</summary>
public enum SyncStatusKind { Off, Synced, Waiting, Invalid }
