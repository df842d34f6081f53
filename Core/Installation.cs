using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>
/// The anonymous installation identifier and the pages that carry it. The identifier is derived
/// from the installation's own random number, so it tells installations apart and nothing more.
/// </summary>
public static class InstallationId
{
    /// <summary>A product's identifier for this installation: 32 hex digits.</summary>
    public static string For(string product, Func<string> number) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(product + ":" + number())))[..32].ToLowerInvariant();

    public static Uri ReviewAddress(string product, string language, string id) =>
        Page($"{product}/review", language, id);

    public static Uri IdeaAddress(string product, string language, string id) =>
        Page($"{product}/ideas", language, id);

    public static Uri CoffeeAddress(string language) =>
        ServerSetting.Address($"coffee?lang={Uri.EscapeDataString(language)}",
            $"https://torvetra.example/coffee?lang={Uri.EscapeDataString(language)}");

    private static Uri Page(string path, string language, string id)
    {
        string query = $"{path}?lang={Uri.EscapeDataString(language)}&id={Uri.EscapeDataString(id)}";
        return ServerSetting.Address(query, "https://torvetra.example/" + query);
    }
}

/// <summary>What this installation remembers of itself, in one small JSON file.</summary>
public sealed class InstallationStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private string _path = "";
    private readonly Lock _lock = new();

    /// <summary>The installation's random number, made on first use and kept.</summary>
    [JsonInclude, JsonPropertyName("number")]
    private string? _number;

    [JsonInclude, JsonPropertyName("reviewSent")]
    private bool _reviewSent;

    public static InstallationStore At(string path)
    {
        InstallationStore store;
        try
        {
            store = File.Exists(path)
                ? JsonSerializer.Deserialize<InstallationStore>(File.ReadAllText(path), Json) ?? new()
                : new();
        }
        catch (Exception) { store = new(); }
        store._path = path;
        return store;
    }

    [JsonIgnore]
    public string Number
    {
        get
        {
            lock (_lock)
            {
                if (_number == null)
                {
                    _number = Guid.NewGuid().ToString("N");
                    Save();
                }
                return _number;
            }
        }
    }

    [JsonIgnore]
    public bool ReviewSent
    {
        get => _reviewSent;
        set
        {
            lock (_lock)
            {
                _reviewSent = value;
                Save();
            }
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception) { }
    }
}
