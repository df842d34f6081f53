using System.Diagnostics;
using Tmds.DBus.Protocol;
using TorveTra.Platform;
using Xunit;

namespace TorveTra.Tests;

/// <summary>The single-instance claim and relay, on a private session bus of the test's own.</summary>
public sealed class SingleInstanceTests : IDisposable
{
    readonly Process _daemon;

    public SingleInstanceTests()
    {
        _daemon = Process.Start(new ProcessStartInfo("dbus-daemon", "--session --nofork --print-address")
        {
            RedirectStandardOutput = true,
        })!;
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", _daemon.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        _daemon.Kill();
        _daemon.Dispose();
    }

    [Fact]
    public async Task ALaterLaunchReachesTheOneThatClaimedTheName()
    {
        await Bus.ConnectAsync();
        await Assert.ThrowsAnyAsync<DBusException>(() => SingleInstance.SendAsync("--settings"));

        Assert.NotNull(await SingleInstance.TryClaimAsync(_ => { }));
        Assert.True(await Bus.HasOwnerAsync("com.belsarel.TorveTra"));
        await SingleInstance.SendAsync("--settings");
    }
}
