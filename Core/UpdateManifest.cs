using System.Text.Json;

namespace TorveTra.Core;

/// <summary>What a check of the update server found.</summary>
public enum UpdateStatus
{
    Newer,
    UpToDate,
    Unreachable,
    Failed,
}

/// <summary>A check's answer: the newer build when there is one, and the manifest it was read from.</summary>
public sealed record UpdateCheck(UpdateStatus Status, UpdateInfo? Update, string? Manifest);

/// <summary>One downloadable package of a build, in one packaging format.</summary>
public sealed record UpdatePackage(PackageFormat Format, string File, Uri Address, string? Sha256, string? Signature);

/// <summary>A build the server offers.</summary>
public sealed record UpdateInfo(
    Version Version,
    string DisplayVersion,
    bool Critical,
    Uri Notes,
    Uri Download,
    IReadOnlyList<UpdatePackage> Packages)
{
    public UpdatePackage? PackageFor(PackageFormat format) => Packages.FirstOrDefault(p => p.Format == format);
}

/// <summary>
/// The update server's manifest for a platform: the newest build, the pages about it and its packages.
/// <code>
/// { "version": "1.4.2.310", "displayVersion": "1.4.2", "critical": false, "minimumKernel": "5.4",
///   "notes": "…", "download": "…",
///   "packages": [ { "format": "deb", "file": "torvetra_1.4.2_amd64.deb", "address": "…",
///                   "sha256": "…", "signature": "…" } ] }
/// </code>
/// </summary>
public static class UpdateManifest
{
    /// <summary>The update server's root, unless <see cref="ServerSetting"/> points elsewhere.</summary>
    private static Uri Root => ServerSetting.Address("updates/", "https://updates.example/");

    /// <summary>Versions compare in four parts; a part left out counts as 0.</summary>
    public static Version Normalize(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    /// <summary>The platform's folder on the server, or on <paramref name="origin"/> when one is given.</summary>
    public static Uri ServerAddress(string platform, Uri? origin) =>
        new(origin ?? Root, platform.Trim('/') + "/");

    /// <summary>The platform's manifest.</summary>
    public static Uri Address(string platform, Uri? origin) =>
        new(ServerAddress(platform, origin), "manifest.json");

    /// <summary>
    /// What a manifest says against this build and kernel; relative addresses in it are taken from
    /// <paramref name="origin"/> (or the server's root). Null when it can't be read.
    /// </summary>
    public static UpdateCheck? Read(string manifest, Version current, Version kernel, Uri? origin)
    {
        try
        {
            Uri root = origin ?? Root;
            JsonElement json = JsonDocument.Parse(manifest).RootElement;
            string Text(JsonElement e, string name) => e.GetProperty(name).GetString()!;
            Uri Link(JsonElement e, string name) => new(root, Text(e, name));

            List<UpdatePackage> packages = [];
            if (json.TryGetProperty("packages", out JsonElement list))
                foreach (JsonElement p in list.EnumerateArray())
                    if (PackageFormats.Parse(Text(p, "format")) is { } format)
                        packages.Add(new UpdatePackage(format, Text(p, "file"), Link(p, "address"),
                            p.TryGetProperty("sha256", out JsonElement sha) ? sha.GetString() : null,
                            p.TryGetProperty("signature", out JsonElement sig) ? sig.GetString() : null));

            Version version = Normalize(Version.Parse(Text(json, "version")));
            UpdateInfo update = new(version,
                json.TryGetProperty("displayVersion", out JsonElement shown) ? shown.GetString()! : version.ToString(3),
                json.TryGetProperty("critical", out JsonElement critical) && critical.GetBoolean(),
                Link(json, "notes"), Link(json, "download"), packages);

            // A build that needs a newer kernel than this one is not offered.
            bool fits = !json.TryGetProperty("minimumKernel", out JsonElement minimum)
                || kernel >= Version.Parse(minimum.GetString()!);
            return version > Normalize(current) && fits
                ? new UpdateCheck(UpdateStatus.Newer, update, manifest)
                : new UpdateCheck(UpdateStatus.UpToDate, null, manifest);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or FormatException
            or ArgumentException or InvalidOperationException or OverflowException or UriFormatException)
        {
            return null;
        }
    }
}
