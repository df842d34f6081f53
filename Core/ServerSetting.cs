namespace TorveTra.Core;

/// <summary>
/// Where the app's web services are asked: <c>TORVETRA_SERVER</c>, when set, points every one of
/// them at that server (a local stand-in, say); otherwise each keeps its own address.
/// </summary>
public static class ServerSetting
{
    public const string Variable = "TORVETRA_SERVER";

    /// <summary><paramref name="path"/> on the set server, or <paramref name="fallback"/> when none is set.</summary>
    public static Uri Address(string path, string fallback) =>
        Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } server
            ? new Uri(new Uri(server.TrimEnd('/') + "/"), path)
            : new Uri(fallback);
}
