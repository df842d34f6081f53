using Tmds.DBus.Protocol;
using TorveTra.Platform;
using Xunit;

namespace TorveTra.Tests;

/// <summary>The single-instance claim and relay, on the session bus of the tests' desktop session.</summary>
[Collection("Desktop session")]
public sealed class SingleInstanceTests(DesktopSession session)
{
    [Fact]
    public async Task ALaterLaunchReachesTheOneThatClaimedTheName()
    {
        Assert.NotNull(session);
        await Bus.ConnectAsync();
        await Assert.ThrowsAnyAsync<DBusException>(() => SingleInstance.SendAsync("--settings"));

        Assert.NotNull(await SingleInstance.TryClaimAsync(_ => { }));
        Assert.True(await Bus.HasOwnerAsync("com.belsarel.TorveTra"));
        await SingleInstance.SendAsync("--settings");
    }
}
