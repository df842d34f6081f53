using System.Runtime.CompilerServices;

namespace TorveTra.Tests;

/// <summary>Keeps the program's settings, data and cache out of the real home folder: the XDG
/// folders point at a temporary one before any test reads them.</summary>
static class TestHome
{
    public static string Folder { get; } = Directory.CreateTempSubdirectory("torvetra-home").FullName;

    [ModuleInitializer]
    internal static void Set()
    {
        foreach (var (name, sub) in new[] { ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("XDG_CACHE_HOME", "cache") })
        {
            // Made now: the runtime names no folder that does not exist yet.
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Folder, sub)).FullName);
        }
    }
}
