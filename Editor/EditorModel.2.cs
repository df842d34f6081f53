using TorveTra.Captions;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Projects;
using TorveTra.Rendering;
using TorveTra.Resources;
using Avalonia.Threading;

namespace TorveTra.Editor;

public sealed class EditorModel : IDisposable
{
    public ProjectFile File { get; }
    public Project Project => File.Project;
    public PointerLog Log { get; }
    public string Package => File.Path;
    public PreviewPlayer Player { get; }
    public event Action? Changed;
    public event Action? TimeChanged;

    private ProjectStyle _style;
    public RenderPlan Plan { get; private set; }
    public IReadOnlyList<AudioSource> AudioSources =>
        Project.AudioSources ?? [];
    public bool HasCamera => Plan.CameraVideo is not null && System.IO.File.Exists(Plan.CameraVideo);

    /// <summary>A status line shown at the bottom. Never a modal, so one mid-show never stops anything.</summary>
    public string? Note { get; private set; }

    /// <summary>The last time the file could not be written.</summary>
    public string? SaveError { get; private set; }

    /// <summary>Decoded frames, kept across slider drags so you can feel a fix immediately.</summary>
    public RenderCache Cache { get; } = new();

    private DispatcherTimer? _saveTimer;

    // Undo and redo are whole-state snapshots rather than inverse operations: the style is small, and a snapshot
    // cannot drift out of sync with a behaviour someone adds later.
    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();
    private DateTime _lastUndoMark = DateTime.MinValue;

    /// <summary>
    /// The camera segments the edit would produce, kept so the overlay shows the same intervals the
    /// renderer uses.
    /// </summary>
    public List<ZoomSegment> Segments { get; private set; } = [];

    public EditorModel(ProjectFile file)
    {
        File = file;
        Log = ProjectStore.LoadPointer(file.Path);
        _style = ProjectStore.LoadStyle(file.Path);
        Plan = MakePlan();
        Segments = Plan.Camera.Segments;
        Player = new PreviewPlayer(this);
        Player.TimeChanged += () => TimeChanged?.Invoke();
        SoundLibrary.Changed += OnSoundsChanged;
        AnalyzeForSoundIfNeeded();
    }

    // The dropdown starts empty while the library is still adding the recordings the user owned before it
    // existed. When that finishes, the selection is still pointing at something that genuinely is not there,
    // so re-resolve once rather than showing "Unavailable" for a sound the user never deleted.
    private void OnSoundsChanged() => Dispatcher.UIThread.Post(Rebuild);

    private RenderPlan MakePlan() => RenderPlan.Make(Project, Log, _style, Package, RenderPurpose.Preview, 60, Cache,
        null, _analysis ?? ProjectStore.LoadAudioAnalysis(Package), SoundLibrary.SetId);

    public ProjectStyle Style
    {
        get => _style;
        set
        {
            if (ProjectJson.Serialize(_style) == ProjectJson.Serialize(value)) return;
            RegisterUndo(ProjectJson.Serialize(_style));
            _redo.Clear();
            _style = value;
            Rebuild();
            ScheduleSave();
            AnalyzeForSoundIfNeeded();
        }
    }

    public void Change(Action<ProjectStyle> change, bool boundary = false)
    {
        if (boundary) MarkUndoBoundary();
        var next = _style.Copy();
        change(next);
        Style = next;
    }

    // Edited time is what the player, the ruler and "1:42" measure.
    public double CurrentTime => Plan.Edits.SourceTime(Player.OutputTime);
    public double OutputTime => Player.OutputTime;
    public double OutputDuration => Plan.Edits.Duration;
    public bool IsPlaying => Player.IsPlaying;

    public void Seek(double seconds) => SeekOutput(Plan.Edits.OutputTime(Math.Clamp(seconds, 0, Project.Duration)));

    public void SeekOutput(double seconds) => Player.Seek(Math.Clamp(seconds, 0, Plan.Edits.Duration));

    public void TogglePlayback()
    {
        if (Player.IsPlaying) Player.Pause();
        else
        {
            if (OutputTime >= OutputDuration - 0.05) SeekOutput(0);
            Player.Play();
        }
        Changed?.Invoke();
    }

    public void Pause()
    {
        if (!Player.IsPlaying) return;
        Player.Pause();
        Changed?.Invoke();
    }

    /// <summary>The selected edit segment, by its start. Meaningless once the
    /// list is deleted or the duration changes, so <see cref="TargetSegment"/> falls back
    /// rather than pointing at a stale offset.</summary>
    private double? _selectedSegmentStart;
    private Guid? _selectedZoomId;

    public double? SelectedSegmentStart
    {
        get => _selectedSegmentStart;
        set
        {
            _selectedSegmentStart = value;
            // The selections are alternatives, not simultaneous: choosing one deselects the others.
            if (value is not null) { _selectedZoomId = null; _selectedTextId = null; }
            Changed?.Invoke();
        }
    }

    /// <summary>The selected camera zoom. As with <see cref="SelectedSegmentStart"/>, an id
    /// whose zoom was deleted simply resolves to nothing.</summary>
    public Guid? SelectedZoomId
    {
        get => _selectedZoomId;
        set
        {
            _selectedZoomId = value;
            if (value is not null) { _selectedSegmentStart = null; _selectedTextId = null; }
            Changed?.Invoke();
        }
    }

    private Guid? _selectedTextId;

    /// <summary>The selected text overlay. Selecting one deselects the other two: the inspector shows one set of controls.</summary>
    public Guid? SelectedTextId
    {
        get => _selectedTextId;
        set
        {
            _selectedTextId = value;
            if (value is not null) { _selectedSegmentStart = null; _selectedZoomId = null; }
            Changed?.Invoke();
        }
    }

    /// <summary>The keep/remove intervals of the edit list, not the live video snapshot.</summary>
    public List<EditList.Segment> EditSegments => _style.Edits.Segments(Project.Duration);

    /// <summary>The segment a split or toggle applies to.
    /// A remembered selection wins over the playhead, so toggling again keeps working
    /// after the playhead has moved.</summary>
    public EditList.Segment? TargetSegment
    {
        get
        {
            var segments = EditSegments;
            if (SelectedSegmentStart is { } start)
            {
                var hit = segments.FirstOrDefault(s => Math.Abs(s.Start - start) < 0.03);
                if (hit.End > 0) return hit;
            }
            double time = CurrentTime;
            foreach (var s in segments)
                if (s.Contains(time)) return s;
            return segments.Count > 0 ? segments[^1] : null;
        }
    }

    /// <summary>At the exact boundary every edit is a no-op that still wrote the
    /// file and reset playback, so the buttons are disabled there instead.</summary>
    public bool CanSplit
    {
        get
        {
            double time = CurrentTime;
            return time > _style.Edits.TrimStart + 0.03
                && time < _style.Edits.End(Project.Duration) - 0.03;
        }
    }

    public void SplitAtPlayhead()
    {
        double time = CurrentTime;
        Change(s => s.Edits.Split(time, Project.Duration), true);
        SelectedSegmentStart = EditSegments.FirstOrDefault(s => s.Contains(time)).Start;
    }

    public void ToggleTargetSegment()
    {
        if (TargetSegment is not { } segment) return;
        Change(s => s.Edits.ToggleRemoved(segment.Start, Project.Duration), true);
        SelectedSegmentStart = segment.Start;
    }

    /// <summary>Selects whatever segment contains <paramref name="time"/>, if any. Used
    /// by the timeline's own click, which has already found the segment it is over.</summary>
    public void SelectSegment(double time)
    {
        foreach (var segment in EditSegments)
            if (segment.Contains(time))
            {
                SelectedSegmentStart = segment.Start;
                return;
            }
        SelectedSegmentStart = null;
    }

    /// <summary>Moves only the named ends, so dragging one knob can never
    /// drag the other.</summary>
    public void SetTrim(double? start = null, double? end = null)
        => Change(s => s.Edits.SetTrim(Project.Duration, start, end), true);

    public void ResetEdits()
    {
        Change(s => s.Edits = new EditList(), true);
        SelectedSegmentStart = null;
    }

    public void SetSpeed(double speed)
    {
        if (TargetSegment is not { IsRemoved: false } segment) return;
        Change(s => s.Edits.SetSpeed(speed, segment.Start), true);
        SelectedSegmentStart = segment.Start;
    }

    public void ResetSpeeds()
    {
        // Drops every explicitly-edited segment at once. Recorded speeds are untouched, so speeding up the
        // wait is still one click away afterwards.
        Change(s => s.Edits.ResetSpeeds(), true);
    }

    public bool IsListening { get; private set; }

    private AudioAnalysis? _analysis;
    private bool _analysisLoaded;

    public async Task<AudioAnalysis?> LoadAudioAnalysisAsync()
    {
        if (_analysisLoaded) return _analysis;
        _analysis = ProjectStore.LoadAudioAnalysis(Package);
        if (_analysis is null)
        {
            try
            {
                var master = await MasterInfo.ReadAsync(File.VideoPath);
                if (master.AudioTracks.Count > 0)
                {
                    AudioLevels? microphone = null;
                    List<float[]> trackMonos = [];
                    for (int index = 0; index < master.AudioTracks.Count; index++)
                    {
                        using var track = await PcmTrack.DecodeAsync(
                            master.Path, master.AudioTracks[index].Number, master.AudioTracks[index].Offset);
                        var mono = await Task.Run(() => track.Mono(3));
                        trackMonos.Add(mono);
                        if (index < AudioSources.Count && AudioSources[index] == AudioSource.YourVoice)
                            microphone = AudioLevels.Measure(mono, 16000);
                    }
                    float[] mixed = new float[trackMonos.Max(m => m.Length)];
                    foreach (float[] mono in trackMonos)
                        for (int index = 0; index < mono.Length; index++) mixed[index] += mono[index];
                    _analysis = new AudioAnalysis
                    {
                        Mixed = AudioLevels.Measure(mixed, 16000),
                        Microphone = microphone ?? (trackMonos.Count == 1 && AudioSources.Count == 0
                            ? AudioLevels.Measure(trackMonos[0], 16000) : null),
                    };
                    try { ProjectStore.Save(_analysis, Package); }
                    catch (IOException) { /* Recomputed next time. */ }
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException)
            {
                TorveTra.Foundation.Log.Write(ex, "audio analysis");
            }
        }
        _analysisLoaded = true;
        return _analysis;
    }

    private async void AnalyzeForSoundIfNeeded()
    {
        if ((!_style.EnhanceVoice && !_style.ReduceNoise && !(_style.Music?.Ducks ?? false))
            || _analysisLoaded || IsListening)
            return;
        IsListening = true;
        Changed?.Invoke();
        await LoadAudioAnalysisAsync();
        IsListening = false;
        Rebuild();
    }

    /// <summary>
    /// Pauses are detected on the sound of the finished recording. The pointer log says where the presenter
    /// moved, but not whether that movement was a pause or part of an explanation, so it cannot answer this
    /// on its own.
    /// </summary>
    public async void TightenPauses()
    {
        if (IsListening) return;
        IsListening = true;
        Pause();
        Changed?.Invoke();
        var analysis = (await LoadAudioAnalysisAsync())?.Mixed;
        IsListening = false;
        if (analysis is null) { ShowNote(Strings.Note_NoSound); return; }
        var pauses = PauseFinder.Pauses(Log, analysis, _style.Edits, Project.Duration);
        if (pauses.Count == 0) { ShowNote(Strings.Note_NoPauses); return; }
        // Every pause goes in one edit, so one undo restores all of them.
        double saved = pauses.Sum(p => p.Upper - p.Lower);
        Change(s =>
        {
            foreach (var pause in pauses) s.Edits.Remove(pause, Project.Duration);
        }, true);
        string took = Localization.TimeText(saved);
        ShowNote(pauses.Count == 1
            ? string.Format(Strings.Note_CutOnePause, took)
            : string.Format(Strings.Note_CutPauses, pauses.Count, took));
    }

    public async void SpeedUpWaiting()
    {
        if (IsListening) return;
        IsListening = true;
        Pause();
        Changed?.Invoke();
        var analysis = (await LoadAudioAnalysisAsync())?.Mixed;
        IsListening = false;
        var waits = WaitFinder.Waits(Log, analysis, _style.Edits, Project.Duration);
        if (waits.Count == 0) { ShowNote(Strings.Note_NoWaiting); return; }
        double saved = 0;
        Change(s =>
        {
            foreach (var wait in waits)
            {
                double length = wait.Upper - wait.Lower;
                double speed = WaitFinder.SpeedFor(length);
                s.Edits.SetSpeed(speed, wait, Project.Duration);
                saved += length - length / speed;
            }
        }, true);
        string saved_text = Localization.TimeText(saved);
        ShowNote(waits.Count == 1
            ? string.Format(Strings.Note_SpedUpOne, saved_text)
            : string.Format(Strings.Note_SpedUp, waits.Count, saved_text));
    }

    // Music is kept inside the project package, so the project stays self-contained.

    public void SetMusic(string source)
    {
        string extension = Path.GetExtension(source);
        string name = "music-" + Guid.NewGuid().ToString("N")[..8]
            + (!string.IsNullOrEmpty(extension) ? extension : ".m4a");
        System.IO.File.Copy(source, Path.Combine(Package, name));
        var old = _style.Music;
        Change(s => s.Music = new BackgroundMusic
        {
            File = name, Title = Path.GetFileNameWithoutExtension(source),
            Volume = old?.Volume ?? 0.25, Ducks = old?.Ducks ?? true,
        }, true);
    }

    public void RemoveMusic() => Change(s => s.Music = null, true);

    public void SetLogo(string source)
    {
        string name = "logo-" + Guid.NewGuid().ToString("N")[..8] + ".png";
        Pictures.Save(source, Path.Combine(Package, name), 1024, transparent: true);
        Change(s => s.Logo = (s.Logo ?? new ProjectLogo()) with { File = name }, true);
    }

    public void RemoveLogo() => Change(s => s.Logo = null, true);

    public void SetWallpaper(string source)
    {
        string name = "wallpaper-" + Guid.NewGuid().ToString("N")[..8] + ".jpg";
        Pictures.Save(source, Path.Combine(Package, name), 3840, transparent: false);
        Change(s => { s.Wallpaper = name; s.BackgroundKind = BackgroundKind.Image; }, true);
    }

    public void RemoveWallpaper() => Change(s =>
    {
        s.Wallpaper = null;
        if (s.BackgroundKind == BackgroundKind.Image) s.BackgroundKind = BackgroundKind.SolidColour;
    }, true);

    /// <summary>Music, logo and wallpaper are file assets, so replaced or removed copies are deleted on exit.</summary>
    private void RemoveUnusedFiles()
    {
        try
        {
            foreach (var path in Directory.GetFiles(Package))
            {
                string name = Path.GetFileName(path);
                if ((name.StartsWith("music-", StringComparison.Ordinal) && name != _style.Music?.File)
                    || (name.StartsWith("logo-", StringComparison.Ordinal) && name != _style.Logo?.File)
                    || (name.StartsWith("wallpaper-", StringComparison.Ordinal) && name != _style.Wallpaper))
                    System.IO.File.Delete(path);
            }
        }
        catch (IOException) { /* A locked file can wait until the next successful save. */ }
    }

    public bool IsShowingCard(CardRole role)
    {
        var edits = Plan.Edits;
        return role == CardRole.Opening
            ? edits.Intro > 0 && OutputTime < edits.VideoStart
            : edits.Outro > 0 && OutputTime >= edits.VideoEnd;
    }

    public void ShowCard(CardRole role)
    {
        Pause();
        var edits = Plan.Edits;
        if (role == CardRole.Opening)
        {
            if (edits.Intro > 0) SeekOutput(Math.Min(1.6, edits.Intro * 0.75));
        }
        else if (edits.Outro > 0)
            SeekOutput(Math.Min(Plan.OutroStart + 1.6, edits.Duration - 0.05));
    }

    public List<ZoomEdit> ZoomItems => _style.Zooms ?? ZoomEdits.Automatic(Segments);
    public bool ZoomsEdited => _style.Zooms is not null;
    public ZoomEdit? SelectedZoom => _selectedZoomId is { } id ? ZoomItems.FirstOrDefault(z => z.Id == id) : null;

    /// <summary>Any change at all turns the table in: once one zoom is hand-edited, the whole track is
    /// the work that went into it, and quietly re-running auto focus underneath would undo that.</summary>
    private void ChangeZooms(Func<List<ZoomEdit>, List<ZoomEdit>> change)
    {
        var next = change([.. ZoomItems.Select(z => z.Copy())]);
        Change(s => s.Zooms = [.. next.OrderBy(z => z.Start)], boundary: true);
    }

    /// <summary>Replaces a single zoom, used while its inspector is open. Resting on a control
    /// flushes this once rather than once per tick.</summary>
    public void UpdateZoom(ZoomEdit zoom)
    {
        var all = ZoomItems.Select(z => z.Copy()).ToList();
        int index = all.FindIndex(z => z.Id == zoom.Id);
        if (index < 0 || all[index] == zoom) return;
        all[index] = zoom;
        Change(s => s.Zooms = all, boundary: false);
    }

    public void MoveZoom(Guid id, double offset) =>
        ChangeZooms(z => ZoomEdits.Moving(z, id, offset, Project.Duration));

    public void ResizeZoom(Guid id, ZoomEdits.Edge edge, double time) =>
        ChangeZooms(z => ZoomEdits.Resizing(z, id, edge, time, Project.Duration));

    public void DeleteZoom(Guid id)
    {
        ChangeZooms(z => z.Where(x => x.Id != id).ToList());
        if (SelectedZoomId == id) SelectedZoomId = null;
    }

    public void AddZoom()
    {
        var all = ZoomItems;
        // Aiming inside an existing zoom selects it instead, so adding on top of one is hard to do by mistake.
        if (all.FirstOrDefault(z => z.Contains(CurrentTime)) is { } under)
        {
            SelectedZoomId = under.Id;
            return;
        }
        var fresh = ZoomEdits.Adding(CurrentTime, all, Project.Duration);
        if (fresh is null) return;
        ChangeZooms(z => [.. z, fresh]);
        SelectedZoomId = fresh.Id;
        Pause();
        // Land inside the settled part of the zoom, or its focus is still half a transition away.
        Seek(Math.Min(fresh.Start + _style.ZoomSettings.Transition + 0.2, (fresh.Start + fresh.End) / 2));
    }

    public void ResetZooms()
    {
        Change(s => { s.Zooms = null; s.AutoZoom = true; }, boundary: true);
        SelectedZoomId = null;
    }

    /// <summary>Resolves a zoom at render time, because its parameters are not stored per item.</summary>
    private ZoomSegment? SegmentOf(ZoomEdit zoom) =>
        Plan.Camera.Segments.FirstOrDefault(s => Math.Abs(s.ZoomInStart - Math.Max(zoom.Start, 0)) < 0.001);

    public FocusPoint ZoomFocus(ZoomEdit zoom) => zoom.Focus ?? SegmentOf(zoom)?.Focus ?? FocusPoint.Center;

    public RectD? ZoomArea(ZoomEdit zoom)
    {
        if (SegmentOf(zoom) is not { } segment) return null;
        var state = Plan.Camera.StateAt(segment.ZoomInEnd);
        var surface = Style.ResolvedOutput.Size();
        var layout = new CanvasLayout(surface, Project.PixelSize, Style.Padding);
        var cameraCentreInSurface = layout.CameraCenter(state.Focus, state.Scale);
        var visible = new SizeD(surface.Width / state.Scale, surface.Height / state.Scale);
        var rect = layout.ScreenRect;
        // The actual video rectangle, not the whole composition. Focus is clamped inside that video, so this
        // selects the object being magnified rather than an empty wallpaper margin.
        return new RectD(
            (cameraCentreInSurface.X - visible.Width / 2 - rect.MinX) / rect.Width,
            (rect.MaxY - cameraCentreInSurface.Y - visible.Height / 2) / rect.Height,
            visible.Width / rect.Width,
            visible.Height / rect.Height);
    }

    public void AddText()
    {
        var overlay = TextOverlay.New(CurrentTime, Project.Duration);
        Change(s => s.Texts.Add(overlay), boundary: true);
        SelectText(overlay.Id);
    }

    public void SelectText(Guid? id)
    {
        SelectedTextId = id;
        if (id is null || _style.Texts.FirstOrDefault(t => t.Id == id) is not { } overlay) return;
        // Outside the time the text is fully shown, jump to just after it has arrived.
        double arrival = TextAnimator.Arrival(overlay);
        double time = CurrentTime;
        if (time < overlay.Start + arrival || time > overlay.End - 0.35)
        {
            Pause();
            Seek(Math.Min(overlay.Start + arrival + 0.3, (overlay.Start + overlay.End) / 2));
        }
    }

    /// <summary>Replaces one overlay by id, so editing two texts can never touch the wrong one.</summary>
    public void UpdateText(TextOverlay overlay) =>
        Change(s =>
        {
            int index = s.Texts.FindIndex(t => t.Id == overlay.Id);
            if (index >= 0) s.Texts[index] = overlay;
        });

    public void RemoveText(Guid id)
    {
        Change(s => s.Texts.RemoveAll(t => t.Id == id), boundary: true);
        if (SelectedTextId == id) SelectedTextId = null;
    }

    /// <summary>Progress of the current job over 0…1, or null when idle.</summary>
    public double? CaptionProgress { get; private set; }

    /// <summary>What the current job is doing, like “Downloading small (466 MB)”.</summary>
    public string? CaptionStage { get; private set; }

    /// <summary>Why it could not run; shown inline, not as a note that disappears.</summary>
    public string? CaptionError { get; set; }

    /// <summary>The language the transcription is told to use.</summary>
    public string CaptionLanguage
    {
        get => Preferences.Shared.CaptionLanguage
                   ?? CaptionLanguages.Match(AppLanguage.Current.Name, Transcriber.Languages)
                   ?? "en";
        set { Preferences.Shared.CaptionLanguage = value; Changed?.Invoke(); }
    }

    private CancellationTokenSource? _captions;

    public async void CreateCaptions()
    {
        if (CaptionProgress is not null) return;
        CaptionError = null;
        if (Transcriber.Program is null)
        {
            CaptionError = Strings.Captions_NotInstalled;
            Changed?.Invoke();
            return;
        }
        _captions = new CancellationTokenSource();
        var cancel = _captions.Token;
        try
        {
            var model = Transcriber.Chosen;
            if (!Transcriber.HasModel(model))
            {
                CaptionStage = string.Format(Strings.Captions_Downloading, model.Name, model.Megabytes);
                CaptionProgress = 0;
                Changed?.Invoke();
                await Transcriber.DownloadAsync(model, p => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (CaptionProgress is null || cancel.IsCancellationRequested) return;
                    CaptionProgress = p;
                    Changed?.Invoke();
                }), cancel);
            }
            CaptionStage = Strings.Captions_Listening;
            CaptionProgress = 0;
            Changed?.Invoke();
            var words = await Transcriber.TranscribeAsync(File.VideoPath, AudioSources, CaptionLanguage,
                p => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (CaptionProgress is null) return;
                    CaptionProgress = p;
                    Changed?.Invoke();
                }), cancel);
            if (cancel.IsCancellationRequested) return;
            var cues = CaptionBuilder.Cues(words);
            Change(s => { s.Captions = cues; s.ShowCaptions = true; }, true);
            if (words.Count == 0) CaptionError = Strings.Captions_NoSpeech;
        }
        catch (OperationCanceledException) { /* The user asked to stop. */ }
        catch (InvalidDataException) when (!cancel.IsCancellationRequested)
        {
            CaptionError = Strings.Captions_NoAudio;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !cancel.IsCancellationRequested)
        {
            TorveTra.Foundation.Log.Write(ex, "captions");
            CaptionError = ex.Message;
        }
        finally
        {
            CaptionProgress = null;
            CaptionStage = null;
            _captions = null;
            Changed?.Invoke();
        }
    }

    public void CancelCaptions() => _captions?.Cancel();

    public void UpdateCaption(CaptionCue cue) =>
        Change(s => { var i = s.Captions.FindIndex(c => c.Id == cue.Id); if (i >= 0) s.Captions[i] = cue; });

    public void RemoveCaption(System.Guid id) =>
        Change(s => s.Captions.RemoveAll(c => c.Id == id), true);

    /// <summary>What a sidecar .srt file would contain.</summary>
    public string SubRipText => SubRip.Text(_style.Captions, Plan.Edits);

    public int NextCalloutNumber => Style.Callouts
        .Where(c => c.Kind == CalloutKind.Number)
        .Select(c => int.TryParse(c.Text, out int value) ? value : 0)
        .DefaultIfEmpty(0)
        .Max() + 1;

    public void SaveCallout(Callout callout)
    {
        var normalized = callout.Normalized(Project.Duration);
        Change(s =>
        {
            int index = s.Callouts.FindIndex(c => c.Id == normalized.Id);
            if (index >= 0) s.Callouts[index] = normalized;
            else s.Callouts.Add(normalized);
            s.Callouts.Sort((a, b) => a.Start.CompareTo(b.Start));
        }, boundary: true);
        if (!normalized.IsActive(CurrentTime))
            Seek(Math.Min(normalized.Start + 0.35 + 0.2, normalized.End));
    }

    public void RemoveCallout(Guid id) =>
        Change(s => s.Callouts.RemoveAll(c => c.Id == id), boundary: true);

    public void Apply(Look look)
    {
        MarkUndoBoundary();
        Style = _style.ApplyingLook(look.Style);
    }

    public Guid? FocusedMomentId { get; set; }

    public void AddCameraMoment(CameraLayout layout)
    {
        var moment = CameraMoment.New(layout, CurrentTime, Project.Duration);
        Change(s => s.CameraMoments = CameraMoment.Normalized([.. s.CameraMoments, moment], Project.Duration),
            boundary: true);
        FocusedMomentId = moment.Id;
        Pause();
        Seek(Math.Min(moment.Start + 0.6, moment.End));
    }

    public void UpdateCameraMoment(CameraMoment moment) =>
        Change(s => s.CameraMoments = CameraMoment.Normalized(
            s.CameraMoments.Select(m => m.Id == moment.Id ? moment : m).ToList(), Project.Duration),
            boundary: true);

    public void RemoveCameraMoment(Guid id)
    {
        Change(s => s.CameraMoments.RemoveAll(m => m.Id == id), boundary: true);
        if (FocusedMomentId == id) FocusedMomentId = null;
    }

    public void FocusCameraMoment(Guid id)
    {
        var moment = _style.CameraMoments.FirstOrDefault(m => m.Id == id);
        if (moment is null) return;
        FocusedMomentId = id;
        Pause();
        Seek(Math.Min(moment.Start + 0.6, (moment.Start + moment.End) / 2));
        Changed?.Invoke();
    }

    /// <summary>A centered region over the whole video, for blur-out-a-password.</summary>
    public BlurRegion NewBlur() => new()
    {
        X = 0.35, Y = 0.42, Width = 0.30, Height = 0.12,
        Start = 0, End = Project.Duration,
    };

    public void SaveBlur(BlurRegion region) =>
        Change(s =>
        {
            var normalized = region.Normalized(Project.Duration);
            int index = s.Blurs.FindIndex(b => b.Id == normalized.Id);
            if (index >= 0) s.Blurs[index] = normalized; else s.Blurs.Add(normalized);
        }, boundary: true);

    public void RemoveBlur(Guid id) =>
        Change(s => s.Blurs.RemoveAll(b => b.Id == id), boundary: true);

    /// <summary>Chapters as they come out of the edited video, with the chapters inside a removed
    /// pause dropped, which is the whole reason they are kept apart from the ordinary text overlays.</summary>
    public List<Chapter> OutputChapters => Chapters.OutputChapters(_style.Chapters, Plan.Edits);

    public void AddChapter()
    {
        var chapter = new Chapter(CurrentTime, string.Format(Strings.Chapter_Numbered, _style.Chapters.Count + 1));
        Change(s => s.Chapters = s.Chapters.Append(chapter).OrderBy(c => c.Time).ToList(), boundary: true);
    }

    public void RenameChapter(Guid id, string title) =>
        Change(s =>
        {
            var chapter = s.Chapters.FirstOrDefault(c => c.Id == id);
            if (chapter is not null) chapter.Title = title;
        });

    public void RemoveChapter(Guid id) =>
        Change(s => s.Chapters.RemoveAll(c => c.Id == id), boundary: true);

    /// <summary>From the existing text overlays, each of which already marks a moment worth
    /// noting. Optional rather than adding an automatic chapter track nobody asked for.</summary>
    public void MakeChaptersFromTexts()
    {
        if (_style.Texts.Count == 0) return;
        var chapters = _style.Texts
            .Select(t => new Chapter(t.Start, t.Text.Split('\n')[0]))
            .OrderBy(c => c.Time)
            .ToList();
        Change(s => s.Chapters = chapters, boundary: true);
    }

    public string YouTubeChapters => Chapters.YouTubeText(OutputChapters);

    /// <summary>The ladder offered, from the standard rates up to the capture's own. A capture can run fractionally
    /// above its NOMINAL rate, so the ceiling is the higher of the two, otherwise a 59.8 fps capture rejects 60.</summary>
    public List<int> ExportFrameRateChoices =>
        FrameRates.Standard.Where(r => r <= Math.Max(60, Project.FramesPerSecond ?? 60)).ToList();

    /// <summary>The rate a plain Export will use right now, for its footnote.</summary>
    public int ExportFrameRate =>
        _style.Destination.FrameRate() ?? FrameRates.Clamp(_style.FrameRate, ExportFrameRateChoices);

    /// <summary>What a bare Export would be called, so the little line under the chip is true.</summary>
    public string ExportBaseName => FileNaming.ExportName(File.Name, _style.Destination, _style.ResolvedOutput);

    /// <summary>A note when the chosen limit cannot hold this video, surfaced before the render rather than after.</summary>
    public string? LengthWarning
    {
        get
        {
            if (_style.Destination.LengthLimit() is not { } limit || OutputDuration <= limit + 0.05) return null;
            return Localization.LengthNote(_style.Destination) + " "
                + string.Format(Strings.Export_VideoIs, Localization.Clock(OutputDuration));
        }
    }

    public void ShowNote(string text)
    {
        Note = text;
        Changed?.Invoke();
        _noteTimer?.Stop();
        _noteTimer = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background, (_, _) =>
        {
            _noteTimer?.Stop();
            Note = null;
            Changed?.Invoke();
        });
        _noteTimer.Start();
    }

    private DispatcherTimer? _noteTimer;

    private void Rebuild()
    {
        double time = CurrentTime;
        var previous = Plan.Edits;
        Plan = MakePlan();
        if (_style.Zooms is null && !Plan.Camera.Segments.SequenceEqual(Segments)) _selectedZoomId = null;
        Segments = Plan.Camera.Segments;
        // Positions are OUTPUT times, so they mean another thing once the lengths change.
        Player.PlanChanged(previous.Equals(Plan.Edits) ? null : Plan.Edits.OutputTime(time));
        Changed?.Invoke();
    }

    /// <summary>The next edit starts a new undo step rather than joining the previous one. Called when the
    /// selection changes, so trimming at two places reads as two changes instead of one.</summary>
    public void MarkUndoBoundary() => _lastUndoMark = DateTime.MinValue;

    /// <summary>Slider drags and typing arrive as a burst of changes; without grouping, one Ctrl+Z per pixel.</summary>
    private void RegisterUndo(string old)
    {
        var now = DateTime.UtcNow;
        bool rapid = (now - _lastUndoMark).TotalSeconds <= 0.8;
        _lastUndoMark = now;
        if (rapid && _undo.Count > 0) return;
        _undo.Push(old);
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Push(ProjectJson.Serialize(_style));
        Restore(_undo.Pop());
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(ProjectJson.Serialize(_style));
        Restore(_redo.Pop());
    }

    private void Restore(string json)
    {
        _style = ProjectJson.Deserialize<ProjectStyle>(json) ?? _style;
        _lastUndoMark = DateTime.MinValue;
        Rebuild();
        ScheduleSave();
    }

    // Changes made since the last write are flushed by <see cref="SaveNow"/> on close, so a setting
    // changed a moment before quitting is never left out.

    private void ScheduleSave()
    {
        _saveTimer?.Stop();
        _saveTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) =>
        {
            _saveTimer?.Stop();
            SaveNow();
        });
        _saveTimer.Start();
    }

    /// <summary>The current project version. Source video and pointer data remain untouched.</summary>
    public void SaveNow()
    {
        try
        {
            ProjectStore.Save(_style, Package);
            SaveError = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read-only media or a protected project must be visible, not swallowed, or edits silently never persist.
            SaveError = string.Format(Strings.Editor_CannotSave, ex.Message);
            Changed?.Invoke();
        }
    }

    public void Dispose()
    {
        CancelCaptions();
        Player.Dispose();
        SoundLibrary.Changed -= OnSoundsChanged;
        _saveTimer?.Stop();
        // The last write must be the current one, because Quit and a fold back to Library both come through here.
        SaveNow();
        RemoveUnusedFiles();
    }
}
