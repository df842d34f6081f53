/*
 * Builds the list of synced settings that ties the shared Preferences and the saved looks to keys
 * in a settings file, then runs a sync engine over them. Start creates the engine once, attaches
 * Preferences, and sends look-library changes to it. The engine's post callback queues work onto
 * the Avalonia UI thread. Plain settings map one to one, and their setters throw on values outside
 * the accepted set. The new-project style is split into one JSON setting per field, converted
 * through ToFile and FromFile, and each incoming field is checked by decoding it back into a
 * ProjectStyle.
 */
using BelsaRel.SettingsSync;
using TorveTra.Core;
using TorveTra.Editor;
using TorveTra.Media;
using Avalonia.Threading;
using System.Text.Json.Nodes;

namespace TorveTra.Foundation;

/// <summary>
/// Wires the settings sync for this app: the <see cref="Engine"/> the shared Preferences are
/// attached to, and the per-setting mapping between <see cref="Preferences"/> and the settings
/// file format.
/// </summary>
internal static class AppSettingsSync
{
    public const string AppId = "studio";

    /// <summary>
    /// Null until Start runs, which is why the look-library handler uses a null-conditional call.
    /// </summary>
    public static SettingsSyncEngine? Engine { get; private set; }

    /// Idempotent: does nothing once the engine exists.
    public static void Start()
    {
        if (Engine is not null)
            return;
        // The settings list is built over Preferences.Shared, so every getter and setter below
        // closes over that one instance.
        Engine = new SettingsSyncEngine(
            AppId,
            AppInfo.ShortVersion,
            AppInfo.SettingsFolder,
            Settings(Preferences.Shared),
            post: a => Dispatcher.UIThread.Post(a));
        Engine.Attach(Preferences.Shared);
        // Saved looks live outside Preferences, so their changes reach the engine only through
        // this handler.
        LookLibrary.Changed += () => Engine?.SettingChanged();
        Engine.Start();
    }

    public static void Stop() => Engine?.Dispose();

    /// <summary>
    /// Each name is a camelCase key of the serialized ProjectStyle. The loop in Settings turns each
    /// into a snake_case key, so "cursorHaloColor" becomes "new_project.cursor_halo_color".
    /// LookToFile writes these fields plus "logo".
    /// </summary>
    internal static readonly string[] StyleFields =
    {
        "backgroundKind", "gradient", "color", "wallpaperBlur", "animateBackground", "padding",
        "cornerRadius", "shadow", "autoZoom", "zoomDepth", "zoomSpeed", "zoomEffect", "effectStrength", "motionBlur",
        "showCursor", "cursorSize", "cursorSmoothing", "clickEffect", "cursorHidesWhenStill", "cursorLeans",
        "cursorHalo", "cursorHaloColor",
        "clickSounds", "typingSounds", "soundVolume", "microphoneVolume", "systemVolume", "enhanceVoice",
        "reduceNoise",
        "showCamera", "cameraShape", "cameraSize", "cameraHorizontal", "cameraVertical", "cameraMirror",
        "cameraAutoMove", "cameraBackground",
        "destination", "output", "codec", "frameRate", "showCaptions", "captionSize", "captionStyle",
        "captionHighlight", "showShortcuts", "transition", "intro", "outro", "showSpeed", "fontFamily",
    };

    /// <summary>
    /// Holds the catalog key of every ClickSound value. A file value outside this list is refused
    /// by Known, and a stored key outside it is reported to the file as null.
    /// </summary>
    private static readonly string[] ClickKeys = System.Enum.GetValues<ClickSound>()
        .Select(BuiltInSounds.Key).ToArray();

    private static readonly string[] TypingKeys = System.Enum.GetValues<TypingSound>()
        .Select(BuiltInSounds.Key).ToArray();

    public static IReadOnlyList<SyncSetting> Settings(Preferences p)
    {
        // Each entry pairs a file key with a second name, a getter and a setter. Setters refuse a
        // value by throwing ArgumentException, for example a countdown other than 0, 3, 5 or 10.
        var settings = new List<SyncSetting>
        {
            SyncSetting.Choice<Appearance>(
                "appearance", "Appearance", () => p.Appearance, v => p.Appearance = v,
                new[] { ("system", Appearance.System), ("light", Appearance.Light), ("dark", Appearance.Dark) }),

            SyncSetting.Int(
                "recording.countdown", "Countdown", () => p.Countdown,
                v => p.Countdown = v is 0 or 3 or 5 or 10 ? v : throw new System.ArgumentException(null, nameof(v))),
            SyncSetting.Bool("recording.camera", "Camera", () => p.Camera, v => p.Camera = v),
            SyncSetting.Bool("recording.computer_audio", "SystemAudio", () => p.SystemAudio, v => p.SystemAudio = v),
            SyncSetting.Bool("recording.microphone", "Microphone", () => p.Microphone, v => p.Microphone = v),
            SyncSetting.Bool("recording.typing", "RecordTyping", () => p.RecordTyping, v => p.RecordTyping = v),
            SyncSetting.Bool("recording.shortcuts", "RecordShortcuts", () => p.RecordShortcuts, v => p.RecordShortcuts = v),

            // A regional code (`es-MX`, `pt_BR`) is stored as its lower-case language part only.
            SyncSetting.String("editor.caption_language", "CaptionLanguage", () => p.CaptionLanguage, v =>
            {
                // Null or empty is refused before Split, which would otherwise store an empty
                // language.
                if (string.IsNullOrEmpty(v))
                    throw new System.ArgumentException(null, nameof(v));
                // A code without a region passes through lower-cased, so "EN" becomes "en".
                p.CaptionLanguage = v.Split('-', '_')[0].ToLowerInvariant();
            }),
            SyncSetting.String("sounds.click", "ClickSound", () => ClickKeys.Contains(p.ClickSound) ? p.ClickSound : null, v => p.ClickSound = Known(v, ClickKeys)),
            SyncSetting.String(
                "sounds.typing", "TypingSound", () => TypingKeys.Contains(p.TypingSound) ? p.TypingSound : null,
                v => p.TypingSound = Known(v, TypingKeys)),
            SyncSetting.Bool("updates.check_automatically", "CheckForUpdates", () => p.CheckForUpdates, v => p.CheckForUpdates = v),

            SyncSetting.Json(
                "looks.saved", "looks", () =>
                    new JsonArray(LookLibrary.Saved.Select(LookToFile).ToArray<JsonNode>()),
                node =>
                {
                    // Anything other than an array returns false and leaves the library untouched.
                    if (node is not JsonArray array)
                        return false;
                    // Entries LookFromFile cannot read come back null and are dropped by OfType,
                    // so one bad entry does not discard the rest. Replace receives the whole
                    // surviving list.
                    LookLibrary.Replace(array.Select(LookFromFile).OfType<Look>().ToList());
                    return true;
                }),

            SyncSetting.String(
                "general.language", "Language", () => p.Language, v => p.Language = v, "system", SyncScope.System),

            SyncSetting.String(
                "captions.model", "CaptionModel", () => p.CaptionModel, v =>
                {
                    // Only these five model names are accepted. Anything else throws, and the
                    // preference keeps its current value.
                    if (v != "tiny" && v != "base" && v != "small" && v != "medium" && v != "large-v3-turbo")
                        throw new System.ArgumentException(null, nameof(v));
                    p.CaptionModel = v;
                }, scope: SyncScope.System),

            SyncSetting.Bool(
                "recording.hide_control_bar", "HideControlBar", () => p.HideControlBar,
                v => p.HideControlBar = v, scope: SyncScope.System),
        };

        // The new-project style's fields, each one synced independently under its own key.
        foreach (var camel in StyleFields)
        {
            var field = camel;
            settings.Add(SyncSetting.Json(
                "new_project." + Snake(field), "NewProjectStyleJson", () =>
                {
                    // The current style is serialized afresh on each read, and a field absent from
                    // it is reported as null.
                    var node = StyleObject(p.NewProjectStyle)[field];
                    return node is null ? null : ToFile(node);
                },
                node =>
                {
                    // A null file value is refused, so a field cannot be cleared from the style
                    // through this path.
                    if (node is null)
                        return false;
                    // The single field is written into a fresh copy of the current style, and the
                    // whole object is then decoded. The field is therefore validated by
                    // ProjectStyle's own decoding together with every other field.
                    var style = StyleObject(p.NewProjectStyle);
                    var value = FromFile(node, field);
                    style[field] = value;
                    var decoded = ProjectJson.Deserialize<ProjectStyle>(style.ToJsonString());
                    if (decoded is null)
                        return false;
                    // Lossy fields: the file's value doesn't match what survived the round trip,
                    // so it is rejected.
                    if (!JsonNode.DeepEquals(ToFile(StyleObject(decoded)[field]), ToFile(value)))
                        return false;
                    // Preferences change only after both the decode check and the round-trip check
                    // pass.
                    p.NewProjectStyle = decoded;
                    return true;
                }));
        }

        return settings;
    }

    /// <summary>
    /// Puts an underscore before each upper-case letter and lower-cases that letter, so "zoomDepth"
    /// becomes "zoom_depth". A leading capital gives a leading underscore.
    /// </summary>
    internal static string Snake(string camel)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in camel)
            if (char.IsUpper(c))
                sb.Append('_').Append(char.ToLowerInvariant(c));
            else
                sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Drops each underscore and upper-cases the character after it, so "cursor_halo_color" becomes
    /// "cursorHaloColor". Repeated underscores collapse, and a trailing underscore simply vanishes.
    /// </summary>
    internal static string Camel(string snake)
    {
        var sb = new System.Text.StringBuilder();
        bool upper = false;
        foreach (var c in snake)
        {
            if (c == '_') { upper = true; continue; }
            sb.Append(upper ? char.ToUpperInvariant(c) : c);
            upper = false;
        }
        return sb.ToString();
    }

    // ======================== JSON file format ===================================
    // The file uses snake_case keys where this app's codec uses camelCase. A color is written
    // to the file as "#RRGGBB" or "#RRGGBBAA"; the codec holds it as {red,green,blue,alpha}
    // in 0...1 doubles.

    internal static JsonNode? ToFile(JsonNode? value) => value switch
    {
        JsonObject o when o.ContainsKey("red") && o.ContainsKey("green") && o.ContainsKey("blue") => Hex(o),
        JsonObject o => new JsonObject(o.Select(pair => KeyValuePair.Create(
            Snake(pair.Key), ToFile(pair.Value)))),
        JsonArray a => new JsonArray(a.Select(ToFile).ToArray<JsonNode?>()),
        _ => value?.DeepClone(),
    };

    /// <summary>
    /// A string under a colour field becomes a {red,green,blue,alpha} object. Nested object keys
    /// are camel-cased, and each value is converted under its own field name. Array items get an
    /// empty field name, so colour strings inside arrays stay strings. All other values are
    /// deep-cloned.
    /// </summary>
    internal static JsonNode? FromFile(JsonNode? value, string field) => value switch
    {
        not null when s_colorFields.Contains(field) && value is JsonValue c && c.TryGetValue<string>(out var hex) =>
            Rgba(hex),
        not null when field == "fontFamily" && value is JsonValue f && f.TryGetValue<string>(out var family) && family.Length == 0 =>
            // An empty string in the file stands for "no font chosen".
            null,
        JsonObject o => new JsonObject(o.Select(pair => KeyValuePair.Create(
            Camel(pair.Key), FromFile(pair.Value, Camel(pair.Key))))),
        JsonArray a => new JsonArray(a.Select(item => FromFile(item, "")).ToArray<JsonNode?>()),
        _ => value?.DeepClone(),
    };

    /// <summary>
    /// Each channel is clamped to 0 to 1, scaled by 255 and rounded. For example, {red 1, green 0,
    /// blue 0, alpha 0.5} gives "#FF000080", because 0.5 × 255 = 127.5, which rounds to 128, or
    /// 0x80. An alpha of 0.999 or more is left off, giving six digits.
    /// </summary>
    private static string Hex(JsonObject o)
    {
        static int C(string name, JsonObject o) => (int)System.Math.Round(System.Math.Clamp((double)o[name]!, 0, 1) * 255);
        // A missing alpha counts as fully opaque.
        var a = o["alpha"] is JsonValue v ? (double)v : 1;
        var h = $"#{C("red", o):X2}{C("green", o):X2}{C("blue", o):X2}";
        return a >= 0.999 ? h : $"{h}{(int)System.Math.Round(System.Math.Clamp(a, 0, 1) * 255):X2}";
    }

    /// <summary>
    /// All leading '#' characters are trimmed. Anything other than six or eight hex digits throws
    /// FormatException, which LookFromFile catches. Six digits get an opaque alpha appended:
    /// "#FF8000" becomes 0xFF8000FF, which gives red 1, green 0.502 (128 / 255), blue 0 and alpha
    /// 1.
    /// </summary>
    private static JsonObject Rgba(string hex)
    {
        var t = hex.TrimStart('#');
        if (t.Length is not (6 or 8) || !uint.TryParse(t, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var rgba))
            throw new System.FormatException(hex);
        if (t.Length == 6)
            rgba = (rgba << 8) | 0xff;
        // Each channel is rounded to four decimals, so a hex value read back produces the same
        // JSON number each time.
        double Part(int shift) => System.Math.Round(((rgba >> shift & 0xff) / 255.0), 4);
        return new JsonObject { ["red"] = Part(24), ["green"] = Part(16), ["blue"] = Part(8), ["alpha"] = Part(0) };
    }

    /// <summary>
    /// These are the fields whose string values FromFile parses as hex colours.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> s_colorFields = new()
    {
        "color", "cursorHaloColor", "captionHighlight", "actionColor",
    };

    /// <summary>
    /// Only StyleFields and "logo" are written, under snake_case keys. The id is written as an
    /// upper-case GUID string.
    /// </summary>
    private static JsonObject LookToFile(Look look)
    {
        var all = StyleObject(look.Style);
        var style = new JsonObject();
        foreach (var c in StyleFields.Append("logo"))
            if (all[c] is { } node)
                style[Snake(c)] = ToFile(node);
        return new JsonObject
        {
            ["id"] = look.Id.ToString().ToUpperInvariant(),
            ["name"] = look.Name,
            ["style"] = style,
        };
    }

    /// <summary>
    /// Returns null, which the caller drops, when the id is missing or is not a GUID, or when the
    /// name is missing or empty. A bad colour or JSON error inside the style also returns null,
    /// through the catch.
    /// </summary>
    private static Look? LookFromFile(JsonNode? node)
    {
        try
        {
            if (node is not JsonObject obj || obj["id"] is not JsonValue rawId
                || !System.Guid.TryParse((string?)rawId, out var id))
                return null;
            if (obj["name"] is not JsonValue rawName || (string?)rawName is not { Length: > 0 } name)
                return null;
            var style = new JsonObject();
            if (obj["style"] is JsonObject raw)
                foreach (var (camel, node2) in raw)
                    style[Camel(camel)] = FromFile(node2, Camel(camel));
            // A missing style object decodes to defaults, and a null decode falls back to a new
            // ProjectStyle. Either way the result passes through NewProjectStyle.Cleaned.
            var decoded = ProjectJson.Deserialize<ProjectStyle>(style.ToJsonString()) ?? new ProjectStyle();
            return new Look { Id = id, Name = name, Style = NewProjectStyle.Cleaned(decoded) };
        }
        catch (System.Exception e) when (e is System.FormatException or System.InvalidOperationException
            or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Each call returns a fresh mutable tree, so callers can edit it without touching the style.
    /// The cast assumes the serializer writes a JSON object at the root.
    /// </summary>
    private static JsonObject StyleObject(ProjectStyle style) =>
        (JsonObject)JsonNode.Parse(ProjectJson.Serialize(style, camelCase: false))!;

    /// `Known` rejects a sound key this build's catalog doesn't know.
    private static string Known(string value, IEnumerable<string> keys)
    {
        // The match is exact and case-sensitive under the default string equality.
        if (value is null || !keys.Contains(value))
            throw new System.ArgumentException(null, nameof(value));
        return value;
    }
}
