/*
 * Parses KDE-style INI text into groups of key-value pairs and answers exact lookups. Load reads
 * each existing file in the given order and feeds its text to Add. Add merges into shared group
 * dictionaries, so a key set by a later file replaces the earlier value while untouched keys
 * survive. Get only reads, and nothing is removed once added.
 */
namespace TorveTra.Core;

/// <summary>A KDE configuration file, as grouped key-value pairs.</summary>
public sealed class KdeConfig
{
    /// <summary>
    /// Group names and keys compare ordinally, so lookups are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _groups = new(StringComparer.Ordinal);

    /// <summary>Reads and merges config files in priority order; unreadable files are skipped.</summary>
    /// <returns>Parsed groups. Without any readable file the result is empty: callers get null lookups.</returns>
    public static KdeConfig Load(IEnumerable<string> paths)
    {
        var config = new KdeConfig();
        foreach (string path in paths)
        {
            try
            {
                // A missing file is skipped without an exception; only IO and permission errors
                // are swallowed, and any other exception still propagates.
                if (File.Exists(path))
                {
                    config.Add(File.ReadAllText(path));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }
        }
        return config;
    }

    /// <summary>Parses a config file's text and merges it in; later values override earlier ones.</summary>
    /// <returns>This instance.</returns>
    public KdeConfig Add(string text)
    {
        Dictionary<string, string>? group = null;
        foreach (string raw in text.Split('\n'))
        {
            // Trim also strips a trailing carriage return, so CRLF files parse the same as LF
            // files.
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            if (line[0] == '[')
            {
                // The group name runs to the last closing bracket on the line.
                int close = line.LastIndexOf(']');
                // Without a closing bracket after the first character the current group is
                // dropped, so the keys that follow are ignored until a valid header appears.
                if (close <= 0)
                {
                    group = null;
                    continue;
                }
                // Example: [Colors:Window][$i] yields Colors:Window once the marker is stripped; a
                // header that reopens an existing group adds to it.
                string name = line[1..close];
                if (name.EndsWith("][$i", StringComparison.Ordinal))
                {
                    // Immutable marker; the written value still applies.
                    name = name[..^4];
                }
                if (!_groups.TryGetValue(name, out group))
                {
                    _groups[name] = group = new Dictionary<string, string>(StringComparer.Ordinal);
                }
                continue;
            }
            int equals = line.IndexOf('=');
            // Keys before any header, and lines with nothing before the equals sign, are dropped.
            if (group is null || equals <= 0)
            {
                continue;
            }
            string key = line[..equals].Trim();
            // Keys starting with a bracket are skipped; the [$e] and [$i] markers are stripped.
            int marker = key.IndexOf('[');
            if (marker == 0)
            {
                continue;
            }
            if (marker > 0)
            {
                if (!key.EndsWith("[$e]", StringComparison.Ordinal)
                    && !key.EndsWith("[$i]", StringComparison.Ordinal))
                {
                    // Locale-qualified and other marked keys are ignored.
                    continue;
                }
                // Icon[$e] is stored as Icon; the value is everything after the first equals sign,
                // so it may itself contain equals signs.
                key = key[..marker];
            }
            group[key] = line[(equals + 1)..].Trim();
        }
        return this;
    }

    /// <summary>The value for a group and key, or null when either is absent.</summary>
    public string? Get(string group, string key)
        => _groups.TryGetValue(group, out Dictionary<string, string>? entries) && entries.TryGetValue(key, out string? value)
            ? value
            : null;
}
