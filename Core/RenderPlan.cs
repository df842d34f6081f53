namespace TorveTra.Core;

/// <summary>
/// Everything a renderer needs to produce a video, derived from project and style.
/// </summary>
public sealed record RenderPlan
{
    public required ProjectStyle Style { get; init; }
    public required CameraTrack Camera { get; init; }
    public CursorTrack Cursor { get; init; }
    public double RecordingScale { get; init; } = 1;

    /// <summary>
    /// What this render is for, as distinct from how large it is.
    /// </summary>
    public RenderPurpose Purpose { get; init; } = RenderPurpose.Preview;

    /// <summary>
    /// Frames per second the renderer will be asked for.
    /// </summary>
    public int FrameRate { get; init; } = 60;
    public IReadOnlyList<CursorShape> CursorShapes { get; init; } = [];
    public required EditMap Edits { get; init; }
    public IReadOnlyList<SoundEvent> Sounds { get; init; } = [];

    /// <summary>
    /// Every voice worth keeping, in the order the mixer will sum them. Exactly
    /// what <c>Project.AudioSources</c> decided, or the microphone alone when it
    /// decided nothing, repeated here so the plan can be made without one.
    /// </summary>
    public IReadOnlyList<AudioSource> AudioSources { get; init; } = [];
    public string? CameraVideo { get; init; }

    /// <summary>
    /// Seconds a source frame leads its nominal instant; zero when the project
    /// records none.
    /// </summary>
    public double CameraLead { get; init; }

    public CameraPlacement CameraPlacement { get; init; } = CameraPlacement.Fixed(new(Horizontal.Trailing, Vertical.Bottom));
    public IReadOnlyList<ShortcutPress> Shortcuts { get; init; } = [];
    public TitleCardContent? Intro { get; init; }
    public TitleCardContent? Outro { get; init; }
    public IReadOnlyList<TransitionWindow> Transitions { get; init; } = [];
    public IReadOnlyList<CameraMoment> CameraMoments { get; init; } = [];
    public VoiceSettings Voice { get; init; }
    /// <summary>
    /// The score itself; null when its track can't be found.
    /// </summary>
    public BackgroundMusic? Music { get; init; }

    /// <summary>
    /// The track's path, absolute, for the renderer to mix — kept apart from
    /// <see cref="Music"/>. This is empty when the track is missing or the package
    /// isn't there to supply it.
    /// </summary>
    public string? MusicFile { get; init; }

    /// <summary>
    /// The spans where speech is heard, mapped through the edits, for the music
    /// to duck under; empty unless the music ducks.
    /// </summary>
    public IReadOnlyList<Span> Heard { get; init; } = [];

    /// <summary>
    /// Absolute paths of the logo and wallpaper when supplied by a package, else
    /// null.
    /// </summary>
    public string? LogoFile { get; init; }
    public string? WallpaperFile { get; init; }

    /// <summary>The recording's pixel width, for resolving the project's coordinate space.</summary>
    public int SourcePixelWidth { get; init; }

    public string? Package { get; init; }

    public static RenderPlan Make(
        Project project,
        PointerLog log,
        ProjectStyle style,
        string? package = null,
        RenderPurpose purpose = RenderPurpose.Preview,
        int frameRate = 60,
        RenderCache? cache = null,
        string? cameraFile = null,
        AudioAnalysis? analysis = null,
        string soundSet = "")
    {
        var name = package is null ? project.Name : Path.GetFileNameWithoutExtension(package.TrimEnd('/'));
        var intro = style.Intro.Content(CardRole.Intro, name);
        var outro = style.Outro.Content(CardRole.Outro, name);
        var edits = new EditMap(style.Edits, project.Duration, intro?.Length ?? 0, outro?.Length ?? 0);
        var clicks = log.Clicks.Where(c => edits.ContainsSource(c.Time)).ToList();
        // When the recording is framed at a base scale on the canvas, zooms go
        // half as deep as the style asks.
        var resolution = style.ResolvedOutput.Size();
        var availableRect = new CanvasLayout(resolution, project.PixelSize, style.Padding).ScreenRect.Size;
        var growth = Framing.BaseScaleFor(availableRect, resolution);
        var zoom = style.ZoomSettings;
        if (growth is not null) zoom.Depth = 1 + (style.ZoomDepth - 1) * 0.5;
        // Cursor motion is a stiffness, not a choice of algorithm.
        var cursor = TrackFor(CursorTrack.Stiffness(style.CursorSmoothing), log, project.Duration, cache);
        var zooms = style.Zooms is { } plan
            ? ZoomPlanner.Segments(plan.Select(z =>
            {
                var copy = z.Copy();
                var depth = copy.Depth ?? style.ZoomDepth;
                copy.Depth = growth is null ? depth : 1 + (depth - 1) * 0.5;
                return copy;
            }).ToList(), clicks, t => cursor.PositionAt(t), project.Duration, zoom)
            : style.AutoZoom
                ? ZoomPlanner.Plan(clicks, project.Duration, zoom)
                : [];
        var framing = growth is { } scale
            ? new Framing(scale, new FramePath(TrackFor(2.2, log, project.Duration, cache).PositionAt, project.Duration,
                FrameView.For(new CanvasLayout(resolution, project.PixelSize, style.Padding), scale),
                style.FrameKeyframes, style.FrameFollows))
            : null;
        var camera = new CameraTrack(zooms, style.ZoomEffect, style.EffectStrength, framing);
        var sources = cameraFile
            ?? (package is not null && project.CameraLead is not null ? ProjectFiles.CameraPath(package, project) : null);
        var placement = CameraPlacement.Fixed(new(style));
        if (style.ShowCamera && style.CameraAutoMove && sources is { })
        {
            var inputs = new RenderCache.PlacementInputs(camera, style.CursorSmoothing, style.ShowCursor,
                style.CameraSize, style.CameraShape, new(style), style.Padding, resolution, project.Duration);
            if (cache?.Placement(inputs) is { } remembered) placement = remembered;
            else
            {
                var layout = new CanvasLayout(resolution, project.PixelSize, style.Padding);
                var still = framing?.BaseScale ?? 1;
                placement = CameraPlacement.Plan(style, resolution, project.Duration,
                    time =>
                    {
                        var state = camera.StateAt(time);
                        var points = new List<PointD>();
                        if (style.ShowCursor && cursor.PositionAt(time) is { } position)
                            points.Add(layout.OutputPoint(position, state));
                        if (state.Scale > still * 1.05)
                            points.Add(layout.OutputPoint(state.Focus, state));
                        return points;
                    });
                cache?.Remember(placement, inputs);
            }
        }

        // A file inside the package, absolute, or null when it isn't there.
        string? Resolve(string? f) => f is not null && package is not null && File.Exists(Path.Combine(package, f))
            ? Path.Combine(package, f) : null;

        var musicFile = Resolve(style.Music?.File);

        return new RenderPlan
        {
            Style = style,
            Camera = camera,
            Cursor = cursor,
            RecordingScale = project.Scale,
            Purpose = purpose,
            FrameRate = frameRate,
            CursorShapes = log.Shapes,
            Edits = edits,
            Sounds = SoundPlanner.Events(log, edits, style.ClickSounds, style.TypingSounds, soundSet),
            AudioSources = project.AudioSources ?? [AudioSource.Microphone],
            CameraVideo = sources,
            CameraLead = project.CameraLead ?? 0,
            CameraPlacement = placement,
            Shortcuts = style.ShowShortcuts ? log.Shortcuts.Where(s => edits.ContainsSource(s.Time)).ToList() : [],
            Intro = intro,
            Outro = outro,
            Transitions = TransitionWindow.Plan(edits, style.Transition),
            CameraMoments = sources is null ? [] : CameraMoment.Normalized(style.CameraMoments, project.Duration),
            Voice = VoiceSettings.Make(style.EnhanceVoice, style.ReduceNoise, analysis?.Microphone),
            // Same resolution-or-nothing rule as the wallpaper: a track the
            // package doesn't carry, or one gone missing since it was analysed,
            // leaves the render looking exactly as it would with no score at all.
            Music = musicFile is not null ? style.Music : null,
            MusicFile = musicFile,
            Heard = (style.Music?.Ducks ?? false)
                ? MusicMixer.Heard(analysis?.Mixed.Heard(0.25, 0.5) ?? [], edits)
                : [],
            LogoFile = Resolve(style.Logo?.File),
            WallpaperFile = style.BackgroundKind == BackgroundKind.Wallpaper ? Resolve(style.Wallpaper) : null,
            Package = package,
            SourcePixelWidth = project.PixelWidth,
        };
    }

    /// <summary>
    /// The cursor track for a stiffness, taken from the cache when it holds one
    /// and remembered there otherwise.
    /// </summary>
    private static CursorTrack TrackFor(double? stiffness, PointerLog log, double duration, RenderCache? cache)
    {
        if (cache?.CursorTrackFor(stiffness) is { } hit) return hit;
        var track = CursorTrack.WithStiffness(log, duration, stiffness);
        cache?.Remember(track, stiffness);
        return track;
    }

    // MARK: - Lookups shared by renderers / composition

    /// <summary>The transition covering output time <paramref name="output"/>, if any.</summary>
    public TransitionWindow? TransitionAt(double output)
        => Transitions.FirstOrDefault(t => t.Contains(output));

    /// Long enough to read as a glide rather than a snap; anything longer would
    /// spend whole seconds of the presenter arriving and leaving.
    public const double CameraFade = 0.3;

    /// <summary>Presenter presence at <paramref name="output"/>.</summary>
    public double CameraPresence(double output)
    {
        var presence = 1.0;
        foreach (var span in Edits.QuietSpans)
        {
            if (span.Contains(output)) return 0;
            var gap = output < span.Lower ? span.Lower - output : output - span.Upper;
            presence = Math.Min(presence, Easing.Smoother(gap / CameraFade));
        }
        return presence;
    }

    /// <summary>Where the outro content begins: its first card when there is one, otherwise the kept clip's end.</summary>
    public double OutroStart => Transitions.LastOrDefault(t => t.Kind == TransitionWindow.WindowKind.Outro)?.Start ?? Edits.VideoEnd;
}
