using System.Diagnostics;

namespace TorveTra.Platform;

/// <summary>
/// NixOS keeps its shared libraries out of the folders the loader searches, so X11, fontconfig
/// and GStreamer are not found. There the program starts itself again once, with the system
/// profile's library folders on LD_LIBRARY_PATH. Anywhere else it does nothing.
/// </summary>
public static class NixOS
{
    private const string Marker = "TORVETRA_NIX_LIBRARY_PATH";

    public static void EnsureLibraryPath(string[] args)
    {
        if (!File.Exists("/etc/NIXOS") || Environment.GetEnvironmentVariable(Marker) is not null)
            return;
        var current = (Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries);
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var missing = new[] { "/run/current-system/sw/lib", "/run/opengl-driver/lib", Path.Combine(home, ".nix-profile/lib") }
            .Where(Directory.Exists).Except(current).ToList();
        if (missing.Count == 0 || Environment.ProcessPath is not { } program)
            return;

        var start = new ProcessStartInfo(program) { UseShellExecute = false };
        // Run through the dotnet host, the program's own assembly comes first.
        if (Path.GetFileNameWithoutExtension(program) == "dotnet")
            start.ArgumentList.Add(Environment.GetCommandLineArgs()[0]);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["LD_LIBRARY_PATH"] = string.Join(':', missing.Concat(current));
        start.Environment[Marker] = "1";
        using var child = Process.Start(start);
        if (child is null) return;
        child.WaitForExit();
        Environment.Exit(child.ExitCode);
    }
}
