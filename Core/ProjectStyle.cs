using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

// MARK: ProjectStyle

/// <summary>The look and export settings of a project.</summary>
/// <remarks>
/// Two styles are equal when they serialise to the same JSON, so equality and hashing follow
/// every persisted property.
/// </remarks>
[JsonConverter(typeof(ProjectStyleConverter))]
public sealed class ProjectStyle : IEquatable<ProjectStyle>
{
    [JsonPropertyName("backgroundKind")]
    public BackgroundKind BackgroundKind { get; set; }

    [JsonPropertyName("gradient")]
    public int Gradient { get; set; }

    [JsonPropertyName("color")]
    public RGBA Color { get; set; } = RGBA.FromHex("#1E1F24");

    [JsonPropertyName("wallpaper")]
    public string? Wallpaper { get; set; }

    [JsonPropertyName("wallpaperBlur")]
    public double WallpaperBlur { get; set; } = 0.25;

    [JsonPropertyName("animateBackground")]
    public bool AnimateBackground { get; set; } = true;

    [JsonPropertyName("padding")]
    public double Padding { get; set; } = 0.07;

    [JsonPropertyName("cornerRadius")]
    public double CornerRadius { get; set; } = 0.5;

    [JsonPropertyName("shadow")]
    public double Shadow { get; set; } = 0.6;

    [JsonPropertyName("autoZoom")]
    public bool AutoZoom { get; set; } = true;

    [JsonPropertyName("zoomDepth")]
    public double ZoomDepth { get; set; } = 1.8;

    [JsonPropertyName("zoomSpeed")]
    public double ZoomSpeed { get; set; } = 0.45;

    [JsonPropertyName("zooms")]
    public List<ZoomEdit>? Zooms { get; set; }

    [JsonPropertyName("zoomEffect")]
    public ZoomEffect ZoomEffect { get; set; } = ZoomEffect.Tilt;

    [JsonPropertyName("effectStrength")]
    public double EffectStrength { get; set; } = 0.6;

    [JsonPropertyName("motionBlur")]
    public double MotionBlur { get; set; } = 0.5;

    [JsonPropertyName("showCursor")]
    public bool ShowCursor { get; set; } = true;

    [JsonPropertyName("cursorSize")]
    public double CursorSize { get; set; } = 1.6;

    [JsonPropertyName("cursorSmoothing")]
    public double CursorSmoothing { get; set; } = 0.5;

    [JsonPropertyName("clickEffect")]
    public bool ClickEffect { get; set; } = true;

    [JsonPropertyName("cursorHidesWhenStill")]
    public bool CursorHidesWhenStill { get; set; } = true;

    [JsonPropertyName("cursorLeans")]
    public bool CursorLeans { get; set; } = true;

    [JsonPropertyName("cursorHalo")]
    public bool CursorHalo { get; set; }

    [JsonPropertyName("cursorHaloColor")]
    public RGBA CursorHaloColor { get; set; } = new RGBA(1d, 0.84, 0.2, 0.45);

    [JsonPropertyName("clickSounds")]
    public bool ClickSounds { get; set; } = true;

    [JsonPropertyName("typingSounds")]
    public bool TypingSounds { get; set; } = true;

    [JsonPropertyName("soundVolume")]
    public double SoundVolume { get; set; } = 0.5;

    [JsonPropertyName("microphoneVolume")]
    public double MicrophoneVolume { get; set; } = 1d;

    [JsonPropertyName("systemVolume")]
    public double SystemVolume { get; set; } = 1d;

    [JsonPropertyName("enhanceVoice")]
    public bool EnhanceVoice { get; set; }

    [JsonPropertyName("reduceNoise")]
    public bool ReduceNoise { get; set; }

    [JsonPropertyName("music")]
    public BackgroundMusic? Music { get; set; }

    [JsonPropertyName("showCamera")]
    public bool ShowCamera { get; set; } = true;

    [JsonPropertyName("cameraShape")]
    public CameraShape CameraShape { get; set; }

    [JsonPropertyName("cameraSize")]
    public double CameraSize { get; set; } = 0.26;

    [JsonPropertyName("cameraHorizontal")]
    public Horizontal CameraHorizontal { get; set; } = Horizontal.Trailing;

    [JsonPropertyName("cameraVertical")]
    public Vertical CameraVertical { get; set; } = Vertical.Bottom;

    [JsonPropertyName("cameraMirror")]
    public bool CameraMirror { get; set; } = true;

    [JsonPropertyName("cameraAutoMove")]
    public bool CameraAutoMove { get; set; } = true;

    [JsonPropertyName("cameraBackground")]
    public CameraBackground CameraBackground { get; set; }

    [JsonPropertyName("cameraMoments")]
    public List<CameraMoment> CameraMoments { get; set; } = new();

    [JsonPropertyName("destination")]
    public ExportDestination Destination { get; set; }

    [JsonPropertyName("output")]
    public OutputPreset Output { get; set; }

    [JsonPropertyName("codec")]
    public VideoCodec Codec { get; set; }

    [JsonPropertyName("frameRate")]
    public int FrameRate { get; set; } = 60;

    [JsonPropertyName("edits")]
    public EditList Edits { get; set; } = new();

    [JsonPropertyName("blurs")]
    public List<BlurRegion> Blurs { get; set; } = new();

    [JsonPropertyName("texts")]
    public List<TextOverlay> Texts { get; set; } = new();

    [JsonPropertyName("captions")]
    public List<CaptionCue> Captions { get; set; } = new();

    [JsonPropertyName("showCaptions")]
    public bool ShowCaptions { get; set; } = true;

    [JsonPropertyName("captionStyle")]
    public CaptionStyle CaptionStyle { get; set; }

    [JsonPropertyName("captionSize")]
    public double CaptionSize { get; set; } = 1d;

    [JsonPropertyName("captionHighlight")]
    public RGBA CaptionHighlight { get; set; } = new RGBA(1d, 0.82, 0.1, 1d);

    [JsonPropertyName("showShortcuts")]
    public bool ShowShortcuts { get; set; } = true;

    [JsonPropertyName("chapters")]
    public List<Chapter> Chapters { get; set; } = new();

    [JsonPropertyName("transition")]
    public CutTransition Transition { get; set; } = CutTransition.Fade;

    [JsonPropertyName("intro")]
    public TitleCard Intro { get; set; } = new();

    [JsonPropertyName("outro")]
    public TitleCard Outro { get; set; } = new();

    [JsonPropertyName("showSpeed")]
    public bool ShowSpeed { get; set; } = true;

    [JsonPropertyName("fontFamily")]
    public string? FontFamily { get; set; }

    [JsonPropertyName("logo")]
    public ProjectLogo? Logo { get; set; }

    [JsonPropertyName("callouts")]
    public List<Callout> Callouts { get; set; } = new();

    /// <summary>The formats exported besides or instead of the own one; null for the own one alone.</summary>
    [JsonPropertyName("versions")]
    public List<VideoFormat>? Versions { get; set; }

    /// <summary>Where a framed version holds its view, set by hand.</summary>
    [JsonPropertyName("frameKeyframes")]
    public List<FrameKeyframe> FrameKeyframes { get; set; } = new();

    /// <summary>Whether a framed version's view follows the cursor between the keyframes.</summary>
    [JsonPropertyName("frameFollows")]
    public bool FrameFollows { get; set; } = true;

    /// <summary>When the export this style was handed to began; not saved with the project.</summary>
    [JsonIgnore]
    public DateTimeOffset? ExportedAt { get; set; }

    /// <summary>The output preset, taken from the destination when it fixes one.</summary>
    [JsonIgnore]
    public OutputPreset ResolvedOutput => ExportDestinationExtensions.Output(Destination) ?? Output;

    /// <summary>The codec, taken from the destination when it fixes one.</summary>
    [JsonIgnore]
    public VideoCodec ResolvedCodec => ExportDestinationExtensions.Codec(Destination) ?? Codec;

    [JsonIgnore]
    public ZoomSettings ZoomSettings => new(ZoomDepth, ZoomSpeed);

    /// <summary>The shape of the output the destination and preset give.</summary>
    [JsonIgnore]
    public VideoFormat OwnFormat => VideoFormats.Of(ResolvedOutput);

    /// <summary>The formats an export makes, in order, never none; the first names the export.</summary>
    [JsonIgnore]
    public List<VideoFormat> ExportVersions => Versions is { Count: > 0 } versions ? [.. versions.Distinct()] : [OwnFormat];

    /// <summary>
    /// Adds a format to the export, or takes one out; the last one stays. Formats keep their
    /// order of choice.
    /// </summary>
    public void SetVersion(VideoFormat format, bool on)
    {
        var versions = ExportVersions;
        if (on && !versions.Contains(format)) versions.Add(format);
        else if (!on && versions.Count > 1) versions.Remove(format);
        Versions = versions;
    }

    /// <summary>
    /// Sets the destination. Where that changes the own format, the new one takes the old one's
    /// place among the versions.
    /// </summary>
    public void ChooseDestination(ExportDestination destination)
    {
        var own = OwnFormat;
        var versions = ExportVersions;
        Destination = destination;
        if (Versions is null) return;
        int at = versions.IndexOf(own);
        if (at >= 0) versions[at] = OwnFormat;
        Versions = [.. versions.Distinct()];
    }

    /// <summary>
    /// The style as one version is made: the own format is this style; another format is a copy
    /// with that shape's preset, the codec and frame rate the destination asked for, and no
    /// destination of its own.
    /// </summary>
    public ProjectStyle ForVersion(VideoFormat format)
    {
        if (format == OwnFormat) return this;
        var version = Copy();
        version.Output = format.Output(ResolvedOutput);
        version.Codec = ResolvedCodec;
        version.FrameRate = Destination.FrameRate() ?? FrameRate;
        version.Destination = ExportDestination.Custom;
        return version;
    }

    /// <summary>Corner radius in pixels for a frame of the given size.</summary>
    public double CornerRadiusFor(SizeD size) =>
        CornerRadius * 0.045 * Math.Min(size.Width, size.Height);

    /// <summary>A deep copy made by a JSON round trip.</summary>
    public ProjectStyle Copy() =>
        ProjectJson.Deserialize<ProjectStyle>(ProjectJson.Serialize(this, false))!;

    public bool Equals(ProjectStyle? other) =>
        other != null && ProjectJson.Serialize(this, false) == ProjectJson.Serialize(other, false);

    public override bool Equals(object? obj) => Equals(obj as ProjectStyle);

    public override int GetHashCode() => ProjectJson.Serialize(this, false).GetHashCode();

    /// <summary>
    /// A copy of this style with the look's visual settings applied. Content (edits, texts,
    /// captions, export settings) stays; a wallpaper background is only taken over when this
    /// style has a wallpaper.
    /// </summary>
    public ProjectStyle ApplyingLook(ProjectStyle look)
    {
        var result = Copy();
        if (look.BackgroundKind != BackgroundKind.Wallpaper || result.Wallpaper != null)
        {
            result.BackgroundKind = look.BackgroundKind;
            result.Gradient = look.Gradient;
            result.Color = look.Color;
            if (look.BackgroundKind == BackgroundKind.Wallpaper)
                result.WallpaperBlur = look.WallpaperBlur;
        }
        result.AnimateBackground = look.AnimateBackground;
        result.Padding = look.Padding;
        result.CornerRadius = look.CornerRadius;
        result.Shadow = look.Shadow;
        result.ZoomDepth = look.ZoomDepth;
        result.ZoomSpeed = look.ZoomSpeed;
        result.ZoomEffect = look.ZoomEffect;
        result.EffectStrength = look.EffectStrength;
        result.MotionBlur = look.MotionBlur;
        result.ShowCursor = look.ShowCursor;
        result.CursorSize = look.CursorSize;
        result.CursorSmoothing = look.CursorSmoothing;
        result.ClickEffect = look.ClickEffect;
        result.CursorHidesWhenStill = look.CursorHidesWhenStill;
        result.CursorLeans = look.CursorLeans;
        result.CursorHalo = look.CursorHalo;
        result.CursorHaloColor = look.CursorHaloColor;
        result.ClickSounds = look.ClickSounds;
        result.TypingSounds = look.TypingSounds;
        result.SoundVolume = look.SoundVolume;
        result.CameraShape = look.CameraShape;
        result.CameraSize = look.CameraSize;
        result.CameraHorizontal = look.CameraHorizontal;
        result.CameraVertical = look.CameraVertical;
        result.CameraMirror = look.CameraMirror;
        result.CameraAutoMove = look.CameraAutoMove;
        result.CameraBackground = look.CameraBackground;
        result.CaptionStyle = look.CaptionStyle;
        result.CaptionSize = look.CaptionSize;
        result.CaptionHighlight = look.CaptionHighlight;
        result.Transition = look.Transition;
        result.ShowSpeed = look.ShowSpeed;
        result.FontFamily = look.FontFamily;
        result.EnhanceVoice = look.EnhanceVoice;
        result.ReduceNoise = look.ReduceNoise;
        if (result.Logo is { } logo && look.Logo is { } lookLogo)
        {
            logo.Horizontal = lookLogo.Horizontal;
            logo.Vertical = lookLogo.Vertical;
            logo.Size = lookLogo.Size;
            logo.Opacity = lookLogo.Opacity;
            logo.OnCards = lookLogo.OnCards;
        }
        return result;
    }

    /// <summary>Whether applying the look would leave this style unchanged.</summary>
    public bool HasLook(ProjectStyle look) => ApplyingLook(look).Equals(this);
}

// MARK: ProjectStyleConverter

/// <summary>
/// Writes a <see cref="ProjectStyle"/> with its properties in ordinal key order and leaves out
/// null values, so equal styles always give the same JSON.
/// </summary>
public sealed partial class ProjectStyleConverter : JsonConverter<ProjectStyle>
{
    private static readonly Dictionary<string, PropertyInfo> s_properties = typeof(ProjectStyle)
        .GetProperties()
        .Where(p => p.CanWrite && p.GetCustomAttributes(typeof(JsonPropertyNameAttribute), false).Length != 0)
        .ToDictionary(p => ((JsonPropertyNameAttribute)p.GetCustomAttributes(typeof(JsonPropertyNameAttribute), false)[0]).Name);

    public override void Write(Utf8JsonWriter writer, ProjectStyle value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (name, property) in s_properties.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var propertyValue = property.GetValue(value);
            if (propertyValue != null)
            {
                writer.WritePropertyName(name);
                JsonSerializer.Serialize(writer, propertyValue, property.PropertyType, ProjectJson.Options);
            }
        }
        writer.WriteEndObject();
    }
}

// MARK: Look

/// <summary>A named style preset.</summary>
public sealed record Look
{
    private static IReadOnlyList<Look>? s_builtIn;

    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("style")]
    public ProjectStyle Style { get; set; } = new();

    /// <summary>Turns a built-in look's name into the display name.</summary>
    public static Func<string, string> LocalizedName { get; set; } = name => name;

    /// <summary>The looks that ship with the app, created on first use.</summary>
    public static IReadOnlyList<Look> BuiltIn => s_builtIn ??= MakeBuiltIn();

    private static List<Look> MakeBuiltIn()
    {
        static Look Make(string id, string name, Action<ProjectStyle> change)
        {
            var style = new ProjectStyle();
            change(style);
            return new Look { Id = Guid.Parse(id), Name = LocalizedName(name), Style = style };
        }

        return
        [
            Make("100C0000-0000-4000-8000-000000000001", "Studio", _ => { }),
            Make("100C0000-0000-4000-8000-000000000002", "Clean", s =>
            {
                s.Gradient = 7;
                s.Padding = 0.05;
                s.Shadow = 0.35;
                s.ZoomEffect = ZoomEffect.None;
                s.MotionBlur = 0.3;
            }),
            Make("100C0000-0000-4000-8000-000000000003", "Vivid", s =>
            {
                s.Gradient = 2;
                s.Padding = 0.08;
                s.Shadow = 0.75;
                s.ZoomEffect = ZoomEffect.Tilt;
                s.EffectStrength = 0.85;
                s.CursorHalo = true;
                s.CaptionStyle = CaptionStyle.Highlight;
                s.Transition = CutTransition.Zoom;
            }),
            Make("100C0000-0000-4000-8000-000000000004", "Night", s =>
            {
                s.BackgroundKind = BackgroundKind.Color;
                s.Color = RGBA.FromHex("#0F1013");
                s.Padding = 0.06;
                s.Shadow = 0.85;
                s.ZoomEffect = ZoomEffect.Spotlight;
                s.CaptionStyle = CaptionStyle.Bold;
            }),
            Make("100C0000-0000-4000-8000-000000000005", "Ocean", s =>
            {
                s.Gradient = 1;
                s.ZoomEffect = ZoomEffect.Drift;
                s.CaptionStyle = CaptionStyle.Highlight;
                s.Transition = CutTransition.Slide;
            }),
            Make("100C0000-0000-4000-8000-000000000006", "Tutorial", s =>
            {
                s.Gradient = 5;
                s.CursorSize = 2d;
                s.CursorHalo = true;
                s.ZoomDepth = 2d;
                s.CaptionStyle = CaptionStyle.WordByWord;
                s.Transition = CutTransition.Fade;
            }),
        ];
    }
}

// MARK: NewProjectStyle

/// <summary>The style new projects start from.</summary>
public static class NewProjectStyle
{
    /// <summary>
    /// Read a saved style; keys missing from older files fall back to the defaults.
    /// Returns <c>null</c> when the JSON is not a style.
    /// </summary>
    public static ProjectStyle? FromJson(string json)
    {
        ProjectStyle? style;
        try
        {
            style = ProjectJson.Deserialize<ProjectStyle>(json);
        }
        catch (JsonException)
        {
            return null;
        }
        if (style == null)
            return null;

        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("transition", out _))
            style.Transition = new ProjectStyle().Transition;
        if (!document.RootElement.TryGetProperty("animateBackground", out _))
            style.AnimateBackground = new ProjectStyle().AnimateBackground;
        return Cleaned(style);
    }

    /// <summary>A copy without anything tied to one recording: content, media, logo and wallpaper.</summary>
    public static ProjectStyle Cleaned(ProjectStyle original)
    {
        var style = original.Copy();
        style.Texts = new();
        style.Captions = new();
        style.Blurs = new();
        style.Edits = new();
        style.Zooms = null;
        style.Chapters = new();
        style.Callouts = new();
        style.CameraMoments = new();
        style.FrameKeyframes = new();
        style.Music = null;
        style.Logo = null;
        style.Wallpaper = null;
        if (style.BackgroundKind == BackgroundKind.Wallpaper)
            style.BackgroundKind = BackgroundKind.Gradient;
        style.Intro.Title = "";
        return style;
    }
}
