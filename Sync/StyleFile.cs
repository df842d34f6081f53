/*
 * Converts a ProjectStyle to and from a flat JSON object that holds only the fields named in
 * LookFields. File serialises the style with ProjectJson, keeps the listed fields and passes each
 * through ToFile, which turns colour records into hex text and camelCase keys into snake_case.
 * Style and Apply go the other way. Each key is turned back to camelCase and checked against the
 * table. Its value is converted by FromFile against the default style's value as a template, then
 * deserialised. The result is re-encoded and compared with Same before the property is set, so a
 * value that does not survive the round trip is dropped.
 */
namespace TorveTra.Sync;

using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorveTra.Model;
using TorveTra.Projects;

/// <summary>
/// The look file: a <see cref="ProjectStyle"/> projected onto its style fields under snake_case keys,
/// with colours as "#RRGGBB"/"#RRGGBBAA". An empty "fontFamily" stands for the system default both ways.
/// Keys outside the table are ignored, and a value that fails its field's shape never lands.
/// </summary>
public static partial class StyleFile
{
    /// <summary>
    /// These are camelCase names that become ProjectStyle property names once Property upper-cases
    /// the first letter. The order in which File writes keys and the set of keys Apply accepts both
    /// come from this list.
    /// </summary>
    public static readonly IReadOnlyList<string> LookFields =
    [
        "backgroundKind", "gradient", "color", "wallpaperBlur", "animateBackground",
        "padding", "cornerRadius", "shadow", "autoZoom", "zoomDepth", "zoomSpeed", "zoomEffect",
        "effectStrength", "motionBlur",
        "showCursor", "cursorSize", "cursorSmoothing", "clickEffect", "cursorHidesWhenStill", "cursorLeans", "cursorHalo", "cursorHaloColor",
        "clickSounds", "typingSounds", "soundVolume", "microphoneVolume", "systemVolume", "enhanceVoice", "reduceNoise",
        "showCamera", "cameraShape", "cameraSize", "cameraHorizontal", "cameraVertical", "cameraMirror", "cameraAutoMove",
        "cameraBackground",
        "destination", "output", "codec", "frameRate",
        "showCaptions", "captionSize", "captionStyle", "captionHighlight",
        "showShortcuts", "transition", "intro", "outro", "showSpeed", "fontFamily"
    ];

    /// <summary>
    /// A low/high pair for some of the numeric look fields, keyed by the same camelCase names;
    /// booleans and text choices have no entry.
    /// </summary>
    private static readonly Dictionary<string, (double Low, double High)> Ranges = new()
    {
        ["gradient"] = (0, 7),
        ["wallpaperBlur"] = (0, 1), ["padding"] = (0, 0.2), ["cornerRadius"] = (0, 1), ["shadow"] = (0, 1),
        ["zoomDepth"] = (1.2, 3),
        ["zoomSpeed"] = (0, 1), ["effectStrength"] = (0, 1), ["motionBlur"] = (0, 1),
        ["cursorSize"] = (1, 3), ["cursorSmoothing"] = (0, 1),
        ["soundVolume"] = (0, 1), ["microphoneVolume"] = (0, 1), ["systemVolume"] = (0, 1),
        ["cameraSize"] = (0.05, 1), ["frameRate"] = (1, 240), ["captionSize"] = (0.25, 4)
    };

    /// <summary>
    /// Lets Apply test membership directly; "logo" and "entrance" are not in it, so Apply rejects
    /// them as top-level keys.
    /// </summary>
    private static readonly HashSet<string> Fields = [.. LookFields];

    /// <summary>The key under which a title card's entrance is written in the look file.</summary>
    public const string EntranceKey = "entrance";

    /// <summary>A project's look as its on-disk shape: the style's encoding with this table's keys, each
    /// value passed through <see cref="ToFile"/> (a colour lands as a hex string), and "logo" kept only
    /// when <paramref name="keepLogo"/> is set.</summary>
    public static JsonObject File(ProjectStyle style, bool keepLogo)
    {
        // Round-trips the style through its own encoding so fields can be read by their camelCase
        // names. A field missing from that encoding is skipped, except fontFamily.
        var document = (JsonObject)JsonNode.Parse(ProjectJson.Write(style))!;
        var record = new JsonObject();
        foreach (var field in LookFields)
        {
            // a missing font family is written as the empty text, the system default.
            var node = document[field] ?? (field == "fontFamily" ? "" : null);
            // Example: cursorHaloColor is written as cursor_halo_color, with its colour record
            // turned into text such as "#FF8000".
            if (node != null) record[Snake(field)] = ToFile(node);
        }
        // The logo is written only when it is encoded as an object; a null or absent logo is left
        // out even when keepLogo is set.
        if (keepLogo && document["logo"] is JsonObject logo) record["logo"] = ToFile(logo);
        return record;
    }

    /// <summary>
    /// One submitted value into <paramref name="style"/>, verified by reading it back; false leaves the
    /// style as it was when the key is not in the table, the value is not of the field's shape, or the
    /// value read back differs from what was sent.
    /// </summary>
    public static bool Apply(ProjectStyle style, string key, JsonElement value)
    {
        // Because Camel leaves a name without underscores unchanged, both "zoom_depth" and
        // "zoomDepth" reach the zoomDepth field.
        var field = Camel(key);
        if (!Fields.Contains(field)) return false;
        var property = Property(field);
        JsonNode? node;
        if (field == "fontFamily")
        {
            if (value.ValueKind != JsonValueKind.String) return false;
            var font = value.GetString()!.Trim();
            // The font is trimmed, and blank or whitespace-only text becomes null, the system
            // default. It skips the read-back check used for other fields.
            style.FontFamily = font.Length == 0 ? null : font;
            return true;
        }
        // Parses the value into a mutable node so the title-card branch can rebuild it and Same
        // can compare against it.
        node = JsonNode.Parse(value.GetRawText())!;
        if (property.PropertyType == typeof(TitleCard))
        {
            // only keys the current title card already has are taken over; the entrance only when it names one.
            if (node is not JsonObject presented) return false;
            // The current card is put into file shape so its keys are snake_case, like the
            // submitted ones. The entrance is removed so it is present only when the submission
            // names a valid one.
            if (ToFile(Serialize(property.GetValue(style), typeof(TitleCard))) is not JsonObject target) return false;
            target.Remove(EntranceKey);
            foreach (var (name, next) in presented)
                if (name == EntranceKey)
                {
                    if (next is JsonValue entry && entry.TryGetValue(out string? text) && Entrances.FromId(text) != Entrance.None)
                        target[name] = text;
                }
                else if (target.ContainsKey(name)) target[name] = next?.DeepClone();
            node = target;
        }
        if (!Allowed(field, property.PropertyType, node)) return false;
        object? decoded;
        try
        {
            // The default style's value for this property is the template, so FromFile knows which
            // members are colour records to rebuild from hex.
            decoded = JsonSerializer.Deserialize(FromFile(node, Serialize(property.GetValue(new ProjectStyle())!, property.PropertyType)),
                property.PropertyType, ProjectJson.Options);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or
            InvalidOperationException or FormatException or ArgumentException) { return false; }
        // The decoded value is re-encoded in file shape and compared with what was sent. Example:
        // a zoomDepth sent as 2.5 that decodes to something else, or a JSON null that decodes to
        // null, returns false before SetValue runs.
        if (decoded == null || !Same(ToFile(Serialize(decoded, property.PropertyType)), node)) return false;
        property.SetValue(style, decoded);
        return true;
    }

    /// <summary>
    /// The look a look file carries — absent keys keep <see cref="ProjectStyle"/>'s defaults; "logo",
    /// where present, is read as a whole record.
    /// </summary>
    public static ProjectStyle Style(JsonElement file)
    {
        // Starts from defaults, so any key that is missing, or that Apply rejects, keeps its
        // default value.
        var style = new ProjectStyle();
        if (file.ValueKind != JsonValueKind.Object) return style;
        // Apply's result is ignored, so a bad key is skipped silently. If a key appears twice, the
        // later value wins when it applies.
        foreach (var property in file.EnumerateObject())
            if (property.Name == "logo") style.Logo = Logo(property.Value);
            else Apply(style, property.Name, property.Value);
        return style;
    }

    /// <summary>
    /// Example: "cursorHaloColor" becomes the property name "CursorHaloColor".
    /// </summary>
    private static PropertyInfo Property(string field) =>
        typeof(ProjectStyle).GetProperty(char.ToUpperInvariant(field[0]) + field[1..])!;

    // the style's own encoding of a value as a node.
    private static JsonNode Serialize(object? value, Type type) =>
        JsonSerializer.SerializeToNode(value, type, ProjectJson.Options)!;

    /// <summary>
    /// Gives GetDouble and GetString a JsonElement to work on. It reuses the element a JsonValue
    /// already wraps and otherwise serialises the node.
    /// </summary>
    private static JsonElement Element(JsonNode node) =>
        node is JsonValue value && value.TryGetValue(out JsonElement element) ? element :
        JsonSerializer.SerializeToElement(node);

    /// <summary>A property value's look-file shape: a colour record as "#RRGGBB"/"#RRGGBBAA"; every
    /// other object with its keys turned to snake_case and its values mapped through ToFile again,
    /// every list item too, every other value as is.</summary>
    public static JsonNode? ToFile(JsonNode? value)
    {
        switch (value)
        {
            // This is tested before the general object case, so a colour record becomes text
            // instead of an object with snake_case keys. Example: {"red":1,"green":0.5,"blue":0}
            // becomes "#FF8000".
            case JsonObject o when Components(o) is { } color: // colour records — numbers only
                return Hex(color);
            case JsonObject o:
                return new JsonObject(o.Select(p => KeyValuePair.Create(Snake(p.Key), ToFile(p.Value))));
            case JsonArray a:
                return new JsonArray(a.Select(ToFile).ToArray());
            default:
                // Scalars are cloned so the returned tree never shares nodes with the input.
                return value?.DeepClone();
        }
    }

    /// <summary>
    /// A look-file node read back: a hex colour string becomes a colour record where the template is
    /// a colour record; objects get their keys back in camelCase, each value read against the template's
    /// matching member; lists stay lists, other values stay as they are.
    /// </summary>
    public static JsonNode? FromFile(JsonNode? value, JsonNode? template)
    {
        // Hex text is turned back only where the template at the same position is a colour record.
        // Text that Color cannot parse falls through and is returned as the same string.
        if (template is JsonObject colorShape && Components(colorShape) is { } needed &&
            value is not null && value.GetValueKind() == JsonValueKind.String)
            if (Color(Element(value).GetString()!) is { } color) return JsonNode.Parse(ProjectJson.Write(color));
        switch (value)
        {
            case JsonObject o:
                // Each member's template is looked up under its camelCase name. A member the
                // template lacks gets a null template, so none of its text is turned back into a
                // colour.
                JsonNode? result = new JsonObject(o.Select(p =>
                    KeyValuePair.Create(Camel(p.Key), FromFile(p.Value, (template as JsonObject)?[Camel(p.Key)]))));
                return result;
            case JsonArray a:
                // List items are read with no template, so hex text inside a list stays text.
                return new JsonArray(a.Select(i => FromFile(i, null)).ToArray());
            default:
                return value?.DeepClone();
        }
    }

    /// <summary>A colour record's components: exactly red, green, blue and optionally alpha, all
    /// numbers — null for every other shape.</summary>
    private static Rgba? Components(JsonObject value)
    {
        var names = value.Select(p => p.Key).ToHashSet();
        double Part(string name) => Element(value[name]!).GetDouble();
        // The key set must match exactly, so an extra or missing key means the object is not a
        // colour.
        if (!names.SetEquals(["red", "green", "blue", "alpha"]) && !names.SetEquals(["red", "green", "blue"]))
            return null;
        // Every value must be a number; alpha defaults to 1 when absent. Example:
        // {"red":1,"green":1,"blue":1} gives white at full opacity.
        return value.Any(p => p.Value?.GetValueKind() != JsonValueKind.Number) ? null :
            new Rgba(Part("red"), Part("green"), Part("blue"), names.Contains("alpha") ? Part("alpha") : 1);
    }

    /// <summary>A colour as its look-file text — "#RRGGBB" while alpha rounds to FF, "#RRGGBBAA"
    /// otherwise, uppercase hex, every channel rounded and clamped.</summary>
    public static string Hex(Rgba color)
    {
        // Example: 0.5 × 255 = 127.5 rounds away from zero to 128, which is "80"; values outside
        // 0–1 are clamped first.
        string Byte(double value) =>
            ((int)Math.Round(Math.Clamp(value, 0, 1) * 255, MidpointRounding.AwayFromZero)).ToString("X2", CultureInfo.InvariantCulture);
        var hex = "#" + Byte(color.Red) + Byte(color.Green) + Byte(color.Blue);
        // Alpha 1 gives "FF" and is left out, so opaque colours use the seven-character form.
        return Byte(color.Alpha) == "FF" ? hex : hex + Byte(color.Alpha);
    }

    /// <summary>"#RRGGBB" or "#RRGGBBAA", case-insensitive hex; null for every other text.</summary>
    public static Rgba? Color(string text)
    {
        if (text.Length is not (7 or 9) || text[0] != '#') return null;
        if (!uint.TryParse(text.AsSpan(1), System.Globalization.NumberStyles.AllowHexSpecifier,
            CultureInfo.InvariantCulture, out uint full)) return null;
        // For a seven-character text, FF is appended as the alpha byte. Example: "#FF8000" becomes
        // 0xFF8000FF, which gives red 1, green 128/255, blue 0 and alpha 1.
        if (text.Length == 7) full = (full << 8) | 0xFF;
        double Part(int shift) => ((full >> shift) & 0xFF) / 255.0;
        return new Rgba(Part(24), Part(16), Part(8), Part(0));
    }

    /// <summary>
    /// Example: "cursorHaloColor" becomes "cursor_halo_color".
    /// </summary>
    public static string Snake(string name) => string.Concat(name.Select(c =>
        char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : c.ToString()));

    public static string Camel(string name)
    {
        var parts = name.Split('_');
        // Empty parts from repeated underscores are dropped. Example: "cursor_halo_color" becomes
        // "cursorHaloColor", and "a__b" becomes "aB".
        return parts[0] + string.Concat(parts.Skip(1).Select(p => p.Length == 0 ? "" :
            char.ToUpperInvariant(p[0]) + p[1..]));
    }

    /// <summary>Structural equality of two nodes: objects and lists member by member, numbers within a
    /// small relative tolerance, strings equal or naming the same colour, anything else accepted.</summary>
    public static bool Same(JsonNode? a, JsonNode? b)
    {
        // Two nulls are equal; a null and a non-null value are not.
        if (a == null || b == null) return a == null && b == null;
        var kind = a.GetValueKind();
        // True and False are different kinds, so a changed boolean fails here, before the default
        // case.
        if (kind != b.GetValueKind()) return false;
        switch (kind)
        {
            case JsonValueKind.Object:
                var left = (JsonObject)a;
                var right = (JsonObject)b;
                // Key order does not matter; the counts must match and every key must match
                // recursively.
                return left.Count == right.Count && left.All(p => right.TryGetPropertyValue(p.Key, out var q) && Same(p.Value, q));
            case JsonValueKind.Array:
                var la = (JsonArray)a;
                var lb = (JsonArray)b;
                return la.Count == lb.Count && la.Zip(lb).All(p => Same(p.First, p.Second));
            case JsonValueKind.Number:
            {
                var x = Element(a).GetDouble();
                var y = Element(b).GetDouble();
                // The tolerance is relative above magnitude 1 and absolute below it. Example: 2
                // and 2.000000001 differ by 1e-9, which is within 2e-9, so they count as equal.
                return Math.Abs(x - y) <= 1e-9 * Math.Max(1, Math.Abs(x));
            }
            case JsonValueKind.String:
            {
                var x = Element(a).GetString()!;
                var y = Element(b).GetString()!;
                // the same colour may be spelled differently, so both sides are compared by their hex.
                Rgba? fromX;
                // Example: "#ff8000" and "#FF8000FF" both give "#FF8000" from Hex, so they count
                // as equal.
                return x == y || ((fromX = Color(x)) is { } rx && Color(y) is { } ry && Hex(rx) == Hex(ry));
            }
            default:
                // Only True, False and Null reach this case, and the kinds already match.
                return true;
        }
    }
}
