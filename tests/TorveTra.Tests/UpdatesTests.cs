using System.Net;
using System.Net.Sockets;
using System.Text;
using TorveTra.Core;
using Xunit;

namespace TorveTra.Tests;

public class UpdatesTests
{
    static int FreePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    /// <summary>A manifest server on this machine that names <paramref name="version"/>.</summary>
    static HttpListener Serve(int port, string version)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                byte[] body = Encoding.UTF8.GetBytes($$"""
                    { "version": "{{version}}", "notes": "/notes", "download": "/download",
                      "packages": [ { "format": "deb", "file": "t.deb", "address": "/t.deb" } ] }
                    """);
                context.Response.StatusCode = context.Request.Url!.AbsolutePath.EndsWith("/manifest.json") ? 200 : 404;
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        return listener;
    }

    static Task<UpdateCheck> Check(int port) =>
        new UpdateChecker(new HttpClient { Timeout = TimeSpan.FromSeconds(10) },
            UpdateManifest.ServerAddress("studio-linux", new Uri($"http://127.0.0.1:{port}/")),
            UpdateManifest.Address("studio-linux", new Uri($"http://127.0.0.1:{port}/")),
            new Uri($"http://127.0.0.1:{port}/"))
        .CheckAsync(new Version(1, 2), new Version(6, 1));

    [Fact]
    public async Task ACheckFindsANewerBuild()
    {
        int port = FreePort();
        using var server = Serve(port, "1.3.0.7");
        var check = await Check(port);
        Assert.Equal(UpdateStatus.Newer, check.Status);
        Assert.Equal(new Version(1, 3, 0, 7), check.Update!.Version);
        Assert.Equal($"http://127.0.0.1:{port}/t.deb", check.Update.PackageFor(PackageFormat.Deb)!.Address.AbsoluteUri);
    }

    [Fact]
    public async Task ACheckOfTheSameBuildIsUpToDate()
    {
        int port = FreePort();
        using var server = Serve(port, "1.2");
        Assert.Equal(UpdateStatus.UpToDate, (await Check(port)).Status);
    }

    [Fact]
    public async Task ACheckWithNoServerIsUnreachable()
    {
        Assert.Equal(UpdateStatus.Unreachable, (await Check(FreePort())).Status);
    }

    [Fact]
    public void AnUpdateIsAnnouncedOnce()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.True(UpdateAnnouncement.ShouldAnnounce("1.3-7", false, null, null, true, now));
        Assert.False(UpdateAnnouncement.ShouldAnnounce("1.3-7", false, "1.3-7", null, true, now));
        Assert.False(UpdateAnnouncement.ShouldAnnounce("1.3-7", false, null, null, false, now));
    }

    [Fact]
    public async Task APackageWithoutTheSignatureIsRefused()
    {
        int port = FreePort();
        using var server = Serve(port, "1.3");
        var package = new UpdatePackage(PackageFormat.Deb, "t.deb", new Uri($"http://127.0.0.1:{port}/update/manifest.json"), null, null);
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateDownloader(new HttpClient(), UpdateSignature.PublicKey)
            .DownloadAsync(package, folder, new Progress<double>(), CancellationToken.None));
        Assert.Empty(Directory.GetFiles(folder));
    }
}

public class InstallCountTests
{
    sealed class Transport(Func<string, int> post) : IInstallCountTransport
    {
        public Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel) => Task.FromResult(post(json));
    }

    [Fact]
    public async Task TheCountPostsOnceADayAndNotWhenOff()
    {
        var posts = new List<string>();
        string? day = null;
        bool on = true;
        var now = new DateTimeOffset(2025, 3, 4, 10, 0, 0, TimeSpan.Zero);
        var counter = new InstallCounter(new Transport(json => { posts.Add(json); return 204; }),
            () => InstallCountRequest.From("id", "studio", "linux", "1.0", "Linux"),
            isOn: () => on, lastDay: () => day, setLastDay: d => day = d, now: () => now);

        Assert.True(await counter.CountAsync());
        Assert.False(await counter.CountAsync());
        Assert.Single(posts);
        Assert.Equal("2025-03-04", day);

        now = now.AddDays(1);
        on = false;
        Assert.False(await counter.CountAsync());
        on = true;
        Assert.True(await counter.CountAsync());
        Assert.Equal(2, posts.Count);
    }
}

public class ReviewTests
{
    [Fact]
    public void ATooShortReviewIsRefused()
    {
        Assert.Equal("text", ReviewRules.InvalidField(new ReviewDraft(5, "Ana", "  Good app.  ")));
        Assert.Null(ReviewRules.InvalidField(new ReviewDraft(5, "Ana", "Records and edits my screen well.")));
    }
}
