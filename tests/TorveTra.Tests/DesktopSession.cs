using System.Diagnostics;
using Xunit;

// The tests share this process's environment (DISPLAY, the session bus), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorveTra.Tests;

/// <summary>
/// A desktop session of the tests' own (stubs/desktop-session: Xvfb, D-Bus, PipeWire, PulseAudio,
/// the portal stand-in), held open while the tests of its collection run; its X display, session
/// bus and runtime folder are this process's.
/// </summary>
public sealed class DesktopSession : IDisposable
{
    readonly Process _session;
    readonly string _environment = Path.Combine(Path.GetTempPath(), $"torvetra-session-{Guid.NewGuid():N}.env");

    public IReadOnlyDictionary<string, string> Variables { get; }

    public DesktopSession()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "desktop-session"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo(Path.Combine(root, "stubs", "desktop-session"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // The command writes the session's environment, then waits for its input to close.
        foreach (var argument in new[] { "sh", "-c", "env > \"$0.part\" && mv \"$0.part\" \"$0\"; exec cat", _environment })
            start.ArgumentList.Add(argument);
        start.Environment.Remove("DISPLAY");
        // No stand-in web servers: the tests that need them start their own.
        start.Environment["TORVETRA_SERVER"] = "http://127.0.0.1:9";
        _session = Process.Start(start)!;
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!File.Exists(_environment))
        {
            if (DateTime.UtcNow > until || _session.HasExited)
                throw new InvalidOperationException("The desktop session did not start");
            Thread.Sleep(100);
        }
        Variables = File.ReadAllLines(_environment).Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1]);
        foreach (var name in new[] { "DISPLAY", "DBUS_SESSION_BUS_ADDRESS", "XDG_RUNTIME_DIR" })
            Environment.SetEnvironmentVariable(name, Variables[name]);
    }

    /// <summary>Runs a program inside the session and waits for it, at most ten seconds.</summary>
    public void Run(string program, params string[] arguments)
    {
        var start = new ProcessStartInfo(program);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        foreach (var (name, value) in Variables) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        if (!process.WaitForExit(10_000)) process.Kill(true);
        Assert.Equal(0, process.ExitCode);
    }

    public void Dispose()
    {
        _session.StandardInput.Close();
        if (!_session.WaitForExit(10_000)) _session.Kill(true);
        _session.Dispose();
        File.Delete(_environment);
    }
}

[CollectionDefinition("Desktop session")]
public sealed class DesktopSessionCollection : ICollectionFixture<DesktopSession>;
