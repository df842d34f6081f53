/*
 * The project's style lives in one field, and every edit goes through Change. Change edits a copy
 * and assigns it through the Style setter, which compares serialized JSON, records an undo
 * snapshot (changes less than 0.8 s apart merge into one step), rebuilds the render plan,
 * schedules a delayed save and starts sound analysis when a sound feature needs it. Rebuild makes
 * a new plan, keeps the playhead on the same moment of the recording when the cut changed, raises
 * Changed and then starts following for hidden areas whose path is missing or out of date.
 * Following runs one area at a time behind a semaphore, posts progress to the UI thread, and
 * applies a result only if the area still has the signature it was asked with. Time runs on two
 * clocks: source time on the recording, and output time on the cut version the player shows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TorveTra.Captions;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Projects;
using TorveTra.Rendering;
using TorveTra.Resources;
using TorveTra.Tracking;
using Avalonia.Threading;
using SkiaSharp;

namespace TorveTra.Editor;

/// <summary>The open project. What every editor view reads from, and where changes are made.</summary>
public sealed class EditorModel : IDisposable, IPausesHost
{
    /// <summary>
    /// Tasks keyed by FollowJob.Signature of the region and the project length. The same question
    /// gets back the same task, even after it has finished or failed. Failed tasks stay here, and
    /// FollowWhereNeeded reads them so it does not try the same question again.
    /// </summary>
    private readonly Dictionary<string, Task<FollowResult>> _followed = [];
    /// <summary>
    /// Signatures whose result an ApplyWhenFollowedAsync is waiting for. FollowWhereNeeded runs on
    /// every rebuild, and this set keeps it from starting a second waiter for the same question.
    /// The waiter removes its entry on every way out.
    /// </summary>
    private readonly HashSet<string> _applying = [];
    /// <summary>
    /// Has an entry only from the start of RunFollowAsync until its finally block, so
    /// FollowProgress returns null once an area is done.
    /// </summary>
    private readonly Dictionary<Guid, double> _followProgress = [];
    /// <summary>
    /// Spoken problem per area id. It is set when following fails, and cleared when following
    /// starts again or a result is applied.
    /// </summary>
    private readonly Dictionary<Guid, string> _followProblems = [];
    /// <summary>
    /// One source for all following work. Dispose cancels it and nothing resets it, so afterwards
    /// FollowWhereNeeded starts no new work.
    /// </summary>
    private readonly CancellationTokenSource _followCancel = new();
    /// <summary>
    /// Lets one FollowJob run at a time; other areas that ask at the same moment wait here for
    /// their turn.
    /// </summary>
    private readonly SemaphoreSlim _followOne = new(1, 1);
    /// <summary>
    /// The Request each area's path was last made or accepted for, by area id. NeedsFollowing
    /// compares against it.
    /// </summary>
    private readonly Dictionary<Guid, string> _pathOf = [];

    /// <summary>
    /// Raised when an area starts or stops following and on each progress report that gets through
    /// the throttle.
    /// </summary>
    public event Action? FollowingChanged;

    public Guid? SelectedBlurId
    {
        get => _selectedBlurId;
        // Unlike the segment, zoom and text selections, setting this one leaves the other
        // selections as they are.
        set
        {
            _selectedBlurId = value;
            Changed?.Invoke();
        }
    }

    private Guid? _selectedBlurId;

    /// <summary>How far along an area that is still following is, 0..1. Null once it is done.</summary>
    public double? FollowProgress(Guid id) => _followProgress.TryGetValue(id, out var progress) ? progress : null;

    /// <summary>What stopped an area from following, spoken. Null while all is well.</summary>
    public string? FollowProblemOf(Guid id) => _followProblems.TryGetValue(id, out var problem) ? problem : null;

    /// <summary>
    /// Known follow problems get their own message. Any other FollowProblem, and any other
    /// exception, falls back to the cannot-open message with the video's file name and the error's
    /// text.
    /// </summary>
    public string ProblemText(Exception error) => error is FollowException problem ? problem.Problem switch
    {
        FollowProblem.NoFace => Strings.Hide_NoFace,
        FollowProblem.NoWindow => Strings.Hide_NoWindow,
        FollowProblem.NoWindowData => Strings.Hide_NoWindowData,
        FollowProblem.NoFaceDetection => Strings.Hide_NoFaceDetection,
        _ => string.Format(Strings.Editor_CannotOpen, Path.GetFileName(File.VideoPath), error.Message)
    } : string.Format(Strings.Editor_CannotOpen, Path.GetFileName(File.VideoPath), error.Message);

    /// <summary>
    /// Works out where the area should be at every moment and keeps that answer. Asking again
    /// for an area whose question has not changed does no work. Several areas may ask at once;
    /// they are worked out one after another.
    /// </summary>
    public Task<FollowResult> FollowAsync(BlurRegion region)
    {
        // The signature stands for the question: two regions that give the same signature share
        // one task. A cancelled task is not reused; a new run takes its place.
        var signature = FollowJob.Signature(region, Project.Duration);
        if (_followed.TryGetValue(signature, out var task) && !task.IsCanceled)
            return task;

        // The job gets region.Copy() rather than the instance held in the current style, which
        // later changes edit or replace.
        task = RunFollowAsync(region.Copy());
        // Stored before the task completes, so a second call with the same signature while it is
        // still running returns this same task.
        _followed[signature] = task;
        return task;
    }

    private async Task<FollowResult> RunFollowAsync(BlurRegion region)
    {
        // The shared token ends both the wait for a turn and the job itself.
        var cancel = _followCancel.Token;
        // The entry exists from this point, while the area is still waiting for its turn, so a
        // queued area shows 0 rather than null.
        _followProgress[region.Id] = 0;
        _followProblems.Remove(region.Id);
        FollowingChanged?.Invoke();
        Avalonia.Threading.Dispatcher.UIThread.Post(() => Changed?.Invoke());

        // Records whether the semaphore was taken. If WaitAsync throws on cancellation, the
        // finally block must not release a slot it never held.
        bool turn = false;
        try
        {
            await _followOne.WaitAsync(cancel);
            turn = true;
            // Tick count of the last progress post, in milliseconds from Environment.TickCount64.
            // It is read and set through Interlocked.
            long lastTick = 0;
            return await FollowJob.RunAsync(Package, File.VideoPath, Project.Duration, region, p =>
            {
                long now = Environment.TickCount64;
                // Drops reports that come less than 100 ms after the last post, except p >= 1,
                // which always gets through. Example: last post at 5000 ms; p = 0.4 at 5060 ms is
                // dropped, p = 1 at 5060 ms is posted.
                if (now - Interlocked.Read(ref lastTick) < 100 && p < 1) return;
                Interlocked.Exchange(ref lastTick, now);
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // The run may have ended and removed its entry before this post runs. Without
                    // this check, a late post would make a finished area show progress again.
                    if (!_followProgress.ContainsKey(region.Id)) return;
                    _followProgress[region.Id] = p;
                    FollowingChanged?.Invoke();
                });
            }, cancel);
        }
        finally
        {
            // Releases the turn first, so the next waiting area can start while this one's
            // bookkeeping finishes.
            if (turn) _followOne.Release();
            // Removed whether the job succeeded, failed or was cancelled, so FollowProgress
            // returns null in all three cases.
            _followProgress.Remove(region.Id);
            FollowingChanged?.Invoke();
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Changed?.Invoke());
        }
    }

    /// <summary>
    /// Remembered on loading: then an existing area that asks for a different path is noticed,
    /// while one from a project before this feature is simply accepted as it is.
    /// </summary>
    public void NotePath(Guid id, string request) => _pathOf[id] = request;

    /// <summary>
    /// Returns false when there is no Follow. Returns true when the path does not cover the area's
    /// span. Otherwise it compares the Request with the remembered one. An area seen for the first
    /// time adopts its current Request as remembered and counts as up to date.
    /// </summary>
    private bool NeedsFollowing(BlurRegion region)
    {
        var follow = region.Follow;
        if (follow is null) return false;
        // Example: an area stretched from 2–8 s to 2–10 s, whose path still covers only 2–8 s, is
        // followed again.
        if (!follow.Covers(region.Start, region.End)) return true;
        if (!_pathOf.TryGetValue(region.Id, out var before)) { _pathOf[region.Id] = follow.Request; return false; }
        return before != follow.Request;
    }

    /// <summary>
    /// Called at the end of every Rebuild and once, posted, from the constructor. For each area
    /// that needs it, this starts FollowAsync plus a waiter that applies the result. It skips
    /// questions already being waited on and questions that have already failed.
    /// </summary>
    private void FollowWhereNeeded()
    {
        // After Dispose has cancelled following, rebuilds start no new jobs.
        if (_followCancel.IsCancellationRequested) return;
        // Iterates over a snapshot list of the current style's areas.
        foreach (var region in _style.Blurs.ToList())
        {
            if (!NeedsFollowing(region)) continue;
            var signature = FollowJob.Signature(region, Project.Duration);
            if (_applying.Contains(signature)) continue;

            // A failed try is not repeated for the same question; a changed area is a new one.
            if (_followed.TryGetValue(signature, out var before) && before.IsFaulted) continue;
            // Marked before starting, so a rebuild during the run sees the signature and does not
            // start a second waiter.
            _applying.Add(signature);
            // The task is discarded here; ApplyWhenFollowedAsync handles all of its own outcomes.
            _ = ApplyWhenFollowedAsync(region.Id, signature, FollowAsync(region));
        }
    }

    /// <summary>
    /// Cancellation only unmarks the signature. Any other failure, except OutOfMemoryException,
    /// unmarks it, logs the error unless it is a FollowException, records the spoken problem and
    /// raises Changed. The faulted task stays in _followed.
    /// </summary>
    private async Task ApplyWhenFollowedAsync(Guid id, string signature, Task<FollowResult> task)
    {
        FollowResult result;
        try { result = await task; }
        catch (OperationCanceledException) { _applying.Remove(signature); return; }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _applying.Remove(signature);
            if (error is not FollowException) TorveTra.Foundation.Log.Write(error, "following a hidden area");
            _followProblems[id] = ProblemText(error);
            Changed?.Invoke();
            return;
        }

        // The result is applied in a post to the UI thread, where the style and the plan are
        // replaced.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _applying.Remove(signature);
            // Looks the area up again by id, because it may have been moved, resized or removed
            // while following ran.
            int index = _style.Blurs.FindIndex(b => b.Id == id);
            // Answer for a version of the area that no longer exists. It is looked for again.
            if (index < 0 || FollowJob.Signature(_style.Blurs[index], Project.Duration) != signature) return;
            // Assigns _style directly instead of going through the Style setter. No undo step is
            // recorded and the redo stack is kept, so undo never steps back over a computed path.
            var next = _style.Copy();
            var region = next.Blurs[index];
            region.Follow = result.Applied(region.Follow);
            // Remembers the Request just fulfilled, so NeedsFollowing counts the area as up to
            // date.
            _pathOf[id] = region.Follow.Request;
            _followProblems.Remove(id);
            _style = next;
            // Rebuild calls FollowWhereNeeded again; this area now covers its span with the same
            // Request, so it is skipped.
            Rebuild();
            ScheduleSave();
            // The first moment inside the area's span where the target was lost, if there is one,
            // is reported as a note.
            if (region.Follow.FirstLost(region.Start, region.End) is double lost)
                ShowNote(string.Format(Strings.Hide_LostTarget, Localization.TimeText(lost)));
        });
    }

    /// <summary>Breaks off the work still running, both the one that started now and ones from earlier.</summary>
    private void CancelFollowing() => _followCancel.Cancel();

    /// <summary>
    /// Shifts the area and keeps its length; the start is clamped to 0 through duration − length.
    /// Example: duration 60, area 50–58 (length 8), offset +5 gives start 52 and end 60. An area
    /// longer than the project starts at 0. Each call is its own undo step.
    /// </summary>
    public void MoveBlur(Guid id, double offset) => Change(s =>
    {
        var region = s.Blurs.FirstOrDefault(b => b.Id == id);
        if (region is null) return;
        double length = region.End - region.Start;
        double start = Math.Clamp(region.Start + offset, 0, Math.Max(Project.Duration - length, 0));
        region.Start = start;
        region.End = start + length;
    }, true);

    /// <summary>
    /// Keeps at least 0.1 s between the two ends. The start stays within 0 through End − 0.1; the
    /// end stays within Start + 0.1 through the duration, and its lower bound never goes past the
    /// duration. Example: start 10, end dragged to 9.95, gives an end of 10.1.
    /// </summary>
    public void ResizeBlur(Guid id, bool start, double time) => Change(s =>
    {
        var region = s.Blurs.FirstOrDefault(b => b.Id == id);
        if (region is null) return;
        if (start) region.Start = Math.Clamp(time, 0, Math.Max(region.End - 0.1, 0));
        else region.End = Math.Clamp(time, Math.Min(region.Start + 0.1, Project.Duration), Project.Duration);
    }, true);

    /// <summary>
    /// Does nothing if the area or its Follow is missing. The keyframe is removed on the style
    /// copy, so the removal goes through undo.
    /// </summary>
    public void RemoveBlurKeyframe(Guid id, double time) => Change(s =>
        s.Blurs.FirstOrDefault(b => b.Id == id)?.Follow?.RemoveKeyframe(time), true);

    /// <summary>
    /// The pointer log and the style are loaded from the package before MakePlan, which reads both.
    /// The plan exists before Player is created with this model.
    /// </summary>
    public EditorModel(ProjectFile file)
    {
        File = file;
        Log = ProjectStore.LoadPointer(file.Path);
        _style = ProjectStore.LoadStyle(file.Path);
        Plan = MakePlan();
        // Segments starts from the plan's own list, so the first Rebuild's comparison leaves the
        // zoom selection as it is.
        Segments = Plan.Camera.Segments;
        Player = new PreviewPlayer(this);
        // Passing over a finished cut ends the preview where it ended, not a moment later.
        Player.TimeChanged += () => { EndPreviewAtItsEnd(); TimeChanged?.Invoke(); };
        // Sound library changes lead to a rebuild. Dispose removes this handler.
        SoundLibrary.Changed += OnSoundsChanged;
        // Starts analysis right away if the loaded style already uses voice enhancement, noise
        // reduction or ducking.
        AnalyzeForSoundIfNeeded();
        // Posted as well, not run now: so that nothing of this depends on the order in which the
        // views are built up around the editor.
        Avalonia.Threading.Dispatcher.UIThread.Post(FollowWhereNeeded);
    }

    /// <summary>
    /// Posted, so the rebuild always runs on the UI thread, whatever thread raises the event.
    /// </summary>
    private void OnSoundsChanged() => Avalonia.Threading.Dispatcher.UIThread.Post(Rebuild);

    /// <summary>
    /// A preview plan for the shown version's form of the style. Until analysis has run, the audio
    /// analysis is read from the package on every plan.
    /// </summary>
    private RenderPlan MakePlan() => RenderPlan.Make(Project, Log, _style.ForVersion(ShownVersion),
        Package, RenderPurpose.Preview, 60, Cache, null, _analysis ?? ProjectStore.LoadAudioAnalysis(Package),
        SoundLibrary.SetId);

    public ProjectFile File { get; }
    public Project Project => File.Project;
    public PointerLog Log { get; }
    public string Package => File.Path;
    public PreviewPlayer Player { get; }
    public event Action? Changed;

    /// <summary>What the render engine can reuse between plans instead of redoing it.</summary>
    public RenderCache Cache { get; } = new();
    public event Action? TimeChanged;
    public RenderPlan Plan { get; private set; }
    public List<ZoomSegment> Segments { get; private set; } = [];

    /// <summary>
    /// A project without sources gives a new empty list rather than null.
    /// </summary>
    public IReadOnlyList<AudioSource> AudioSources => Project.AudioSources ?? new List<AudioSource>();

    /// <summary>
    /// Needs both a camera path in the plan and that file present on disk.
    /// </summary>
    public bool HasCamera => Plan.CameraVideo != null && System.IO.File.Exists(Plan.CameraVideo);

    public ProjectStyle Style
    {
        get => _style;
        set
        {
            // Styles are compared by their JSON. An identical style does nothing: no undo step, no
            // rebuild, no save.
            string old = ProjectJson.Serialize(_style);
            if (old == ProjectJson.Serialize(value)) return;
            // A new change after undos makes the redo stack point at styles that no longer follow,
            // so it is cleared.
            RegisterUndo(old); _redo.Clear();
            _style = value;
            Rebuild();
            ScheduleSave();
            // Turning on a sound feature in this change may start analysis; it runs at most once,
            // because the method checks _analysisLoaded.
            AnalyzeForSoundIfNeeded();
        }
    }

    /// <summary>Applies a change to a copy of the style; the copy then becomes the style.</summary>
    public void Change(Action<ProjectStyle> change, bool boundary = false)
    {
        // Marking first makes this change its own undo step. With false, it can merge with changes
        // less than 0.8 s apart, as typing does.
        if (boundary) MarkUndoBoundary();
        // The change works on a copy so the current style stays untouched; the setter serializes
        // it as the undo snapshot and compares against it.
        var next = _style.Copy();
        change(next);
        Style = next;
    }

    private ProjectStyle _style;
    private DispatcherTimer? _saveTimer;
    private DispatcherTimer? _noteTimer;
    private double? _selectedSegmentStart;
    private Guid? _selectedZoomId;
    private Guid? _selectedTextId;
    private AudioAnalysis? _analysis;
    private bool _analysisLoaded;
    private double? _previewEnd;
    private VideoFormat? _shownVersion;
    private double _pauseThreshold = 0.8;
    /// <summary>
    /// Undo and redo keep whole styles as JSON, not differences.
    /// </summary>
    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();
    /// <summary>
    /// MinValue means the next change always starts a new undo step.
    /// </summary>
    private DateTime _lastUndoMark = DateTime.MinValue;

    /// <summary>
    /// Starts a new undo step with the next change. Dragging a marker, typing: those are one act
    /// each and still one step back, not one per movement or keystroke.
    /// </summary>
    public void MarkUndoBoundary() => _lastUndoMark = DateTime.MinValue;

    /// <summary>
    /// A change less than 0.8 s after the previous one pushes nothing, so the snapshot from before
    /// the whole burst stays on top. The mark moves with every change, so the window slides.
    /// Example: changes at 0.0, 0.5 and 1.1 s push only at 0.0; one undo goes back to before all
    /// three.
    /// </summary>
    private void RegisterUndo(string old)
    {
        var now = DateTime.UtcNow;
        bool coalesce = (now - _lastUndoMark).TotalSeconds <= 0.8;
        _lastUndoMark = now;
        // With an empty stack, the change always pushes, even inside the window.
        if (coalesce && _undo.Count > 0) return;
        _undo.Push(old);
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Undo()
    {
        if (_undo.Count == 0) return;
        // The current style goes to redo before the older one replaces it, so Redo can come back.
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
        // Falls back to the current style if deserializing gives null. This bypasses the Style
        // setter, so neither stack is touched again here.
        _style = ProjectJson.Deserialize<ProjectStyle>(json) ?? _style;
        // Resets the mark, so the next edit after an undo or redo starts its own step.
        _lastUndoMark = DateTime.MinValue;
        Rebuild();
        ScheduleSave();
    }

    private void ScheduleSave()
    {
        // Each call replaces the timer, so the save happens 600 ms after the last change. Example:
        // changes at 0, 300 and 500 ms give a single save at 1100 ms.
        _saveTimer?.Stop();
        _saveTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background,
            (_, _) => { _saveTimer?.Stop(); SaveNow(); });
        _saveTimer.Start();
    }

    public void SaveNow()
    {
        // Only IO and access errors are caught. They set SaveError and raise Changed; a successful
        // save clears SaveError without raising Changed.
        try
        {
            ProjectStore.Save(_style, Package);
            SaveError = null;
        }
        catch (IOException error)
        {
            SaveError = string.Format(Strings.Editor_CannotSave, error.Message);
            Changed?.Invoke();
        }
        catch (UnauthorizedAccessException error)
        {
            SaveError = string.Format(Strings.Editor_CannotSave, error.Message);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Stops background work and the pending timer, then saves right away so the last change is
    /// kept. After that it deletes copied files the saved style does not use.
    /// </summary>
    public void Dispose()
    {
        CancelCaptions();
        CancelFollowing();
        Player.Dispose();
        SoundLibrary.Changed -= OnSoundsChanged;
        _saveTimer?.Stop();
        SaveNow();
        RemoveUnusedFiles();
    }

    // ----- Versions --------------------------------------------------------------------------

    /// <summary>The version the editor is showing; the project's own format until another is chosen.</summary>
    public VideoFormat ShownVersion { get => _shownVersion ?? _style.OwnFormat; set { if (value == ShownVersion) return; _shownVersion = value; Rebuild(); } }

    /// <summary>Size of the shown version; the preview window is cut down to this shape.</summary>
    public SizeD OutputSize => Plan.Style.ResolvedOutput.Size();

    /// <summary>True when the shown version crops the computer screen down to the camera.</summary>
    public bool IsFramed => Plan.Camera.Framing is not null;

    public List<VideoFormat> ExportVersions => _style.ExportVersions;

    public void SetVersion(VideoFormat format, bool on)
    {
        Change(s => s.SetVersion(format, on), true);
        // Turning a version on shows it. Turning off the shown version switches to the first one
        // still in the export list.
        if (on) ShownVersion = format;
        else if (ShownVersion == format && !ExportVersions.Contains(format)) ShownVersion = ExportVersions[0];
    }

    public void ChooseDestination(ExportDestination destination)
    {
        // Clears the chosen version, so the shown version follows the style's OwnFormat again.
        _shownVersion = null;
        Change(s => s.ChooseDestination(destination), true);
        // If the destination was already chosen, the Style setter returns without rebuilding. This
        // size check catches a plan still made for the version shown before.
        if (OutputSize != _style.ForVersion(ShownVersion).ResolvedOutput.Size()) Rebuild();
    }

    /// <summary>The keyframes of the framing, over the length of the clip.</summary>
    public IReadOnlyList<FrameKeyframe> FrameKeys => _style.FrameKeyframes;
    /// <summary>
    /// Returns null when the key no longer exists, for example after an undo, even if the field
    /// still holds its id.
    /// </summary>
    public Guid? SelectedFrameKeyId { get => _selectedFrameKeyId is { } id && _style.FrameKeyframes.Any(k => k.Id == id) ? id : null; set { _selectedFrameKeyId = value; Changed?.Invoke(); } }
    public FrameKeyframe? SelectedFrameKey => SelectedFrameKeyId is { } id ? _style.FrameKeyframes.FirstOrDefault(k => k.Id == id) : null;
    private Guid? _selectedFrameKeyId;

    /// <summary>
    /// Null when the shown version does not frame the screen down to the camera.
    /// </summary>
    public FrameView? FrameView => Plan.Camera.Framing?.Path.View;

    /// <summary>Where the framing is held at that moment; the centre where framing is off.</summary>
    public FocusPoint FrameFocusAt(double time) =>
        FrameView is FrameView view ? view.Clamp(Plan.Camera.StateAt(time).Focus) : FocusPoint.Center;

    public void AddFrameKey(double? time = null)
    {
        // The time is clamped into the recording. The new key takes the focus where framing holds
        // at that moment, so adding a key does not move the picture.
        double at = Math.Clamp(time ?? CurrentTime, 0, Project.Duration);
        var (keys, id) = FrameKeyframes.Set(_style.FrameKeyframes, FrameFocusAt(at), at, Project.Duration);
        Change(s => s.FrameKeyframes = keys, true);
        SelectedFrameKeyId = id;
    }

    /// <summary>
    /// No undo boundary, so edits less than 0.8 s apart merge into one step.
    /// </summary>
    public void UpdateFrameKey(FrameKeyframe key) => Change(s => s.FrameKeyframes = FrameKeyframes.Replacing(s.FrameKeyframes, key, Project.Duration), false);

    public void MoveFrameKey(Guid id, double time)
    {
        Change(s => s.FrameKeyframes = FrameKeyframes.Moving(s.FrameKeyframes, id, time, Project.Duration), true);
        SelectedFrameKeyId = id;
    }

    public void RemoveFrameKey(Guid id)
    {
        Change(s => s.FrameKeyframes = s.FrameKeyframes.Where(k => k.Id != id).ToList(), true);
        if (_selectedFrameKeyId == id) SelectedFrameKeyId = null;
    }

    public void ClearFrameKeys()
    {
        // Clearing also turns FrameFollows back on.
        Change(s => { s.FrameKeyframes = []; s.FrameFollows = true; }, true);
        SelectedFrameKeyId = null;
    }

    public void SelectFrameKey(Guid id)
    {
        var key = _style.FrameKeyframes.FirstOrDefault(k => k.Id == id);
        if (key is null) return;
        // Pauses before seeking, so the playhead stays on the key.
        Pause(); Seek(key.Time);
        SelectedFrameKeyId = id;
    }

    // ----- Time ------------------------------------------------------------------------------
    // CurrentTime is measured on the original recording: captions, blur areas and mouse
    // movement follow the recording, not the version being previewed. OutputTime is what the
    // slider shows: the cut version, preview time only.
    public double CurrentTime => Plan.Edits.SourceTime(Player.OutputTime);

    public double OutputTime => Player.OutputTime;
    public double OutputDuration => Plan.Edits.Duration;
    public bool IsPlaying => Player.IsPlaying;

    /// <summary>
    /// Source seconds are clamped into the recording and converted to output time through the
    /// plan's edits.
    /// </summary>
    public void Seek(double seconds) => SeekOutput(Plan.Edits.OutputTime(Math.Clamp(seconds, 0, Project.Duration)));

    public void SeekOutput(double seconds)
    {
        // Any manual seek ends a speech preview's automatic stop.
        _previewEnd = null;
        Player.Seek(Math.Clamp(seconds, 0, Plan.Edits.Duration));
    }

    public void TogglePlayback()
    {
        _previewEnd = null;
        if (Player.IsPlaying) Player.Pause();
        else
        {
            // Within 0.05 s of the end, playback restarts from 0. Example: output length 30 s,
            // playhead at 29.97 s, starts again at 0.
            if (OutputTime >= OutputDuration - 0.05) SeekOutput(0);
            Player.Play();
        }
        Changed?.Invoke();
    }

    /// <summary>Stops whatever is playing. Does nothing if it already is; used before changing anything that is measured on the clock.</summary>
    public void Pause()
    {
        if (!Player.IsPlaying) return;
        Player.Pause();
        Changed?.Invoke();
    }

    // ----- Selection -------------------------------------------------------------------------

    public double? SelectedSegmentStart
    {
        get => _selectedSegmentStart;
        set
        {
            // The segment, zoom and text selections exclude each other: setting one to a value
            // clears the other two.
            _selectedSegmentStart = value;
            if (value is not null) { _selectedZoomId = null; _selectedTextId = null; }
            Changed?.Invoke();
        }
    }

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

    // ----- Cuts and speed --------------------------------------------------------------------

    public List<EditList.Segment> EditSegments => _style.Edits.Segments(Project.Duration);

    /// <summary>The selected piece of the cut; else the one under the playhead; else the last one.</summary>
    public EditList.Segment? TargetSegment
    {
        get
        {
            // Matches the selected start within 0.03 s. An End of 0 means no piece matched, and
            // the search moves on to the playhead.
            var segments = EditSegments;
            if (SelectedSegmentStart is double start)
            {
                var selected = segments.FirstOrDefault(s => Math.Abs(s.Start - start) < 0.03);
                if (selected.End > 0) return selected;
            }

            double now = CurrentTime;
            foreach (var segment in segments)
                if (segment.Contains(now)) return segment;
            // If the playhead is past every piece, the last piece is taken; with no pieces, the
            // result is null.
            return segments.Count > 0 ? segments[^1] : null;
        }
    }

    public bool CanSplit
    {
        get
        {
            double now = CurrentTime;
            // The playhead must be more than 0.03 s inside both trims. Example: trims at 2 and 50
            // allow splits strictly between 2.03 and 49.97.
            return now > _style.Edits.TrimStart + 0.03 && now < _style.Edits.End(Project.Duration) - 0.03;
        }
    }

    public void SplitAtPlayhead()
    {
        // The time is captured before the change, because the rebuild can move the player.
        // Afterwards the piece that contains the split time is selected.
        double time = CurrentTime;
        Change(s => s.Edits.Split(time, Project.Duration), true);
        SelectedSegmentStart = EditSegments.FirstOrDefault(s => s.Contains(time)).Start;
    }

    public void ToggleTargetSegment()
    {
        if (TargetSegment is not { } segment) return;
        // The piece is captured before the change and selected again by its start.
        Change(s => s.Edits.ToggleRemoved(segment.Start, Project.Duration), true);
        SelectedSegmentStart = segment.Start;
    }

    public void SelectSegment(double time)
    {
        foreach (var segment in EditSegments)
        {
            if (segment.Contains(time))
            {
                SelectedSegmentStart = segment.Start;
                return;
            }
        }
        // A time that falls in no piece clears the selection.
        SelectedSegmentStart = null;
    }

    public void SetTrim(double? start = null, double? end = null) =>
        Change(s => s.Edits.SetTrim(Project.Duration, start, end), true);

    public void ResetEdits()
    {
        Change(s => s.Edits = new EditList(), true);
        SelectedSegmentStart = null;
    }

    public void SetSpeed(double speed)
    {
        // Removed pieces keep their speed; the call does nothing for them.
        if (TargetSegment is not { } segment || segment.IsRemoved) return;
        Change(s => s.Edits.SetSpeed(speed, segment.Start), true);
        SelectedSegmentStart = segment.Start;
    }

    public void ResetSpeeds() => Change(s => s.Edits.ResetSpeeds(), true);

    // ----- Sound -----------------------------------------------------------------------------

    /// <summary>True while the sound of the recording is being measured.</summary>
    public bool IsListening { get; private set; }

    /// <summary>
    /// How loud the recording is over time: read from the project if it was measured before,
    /// else measured from every sound track once and kept in the project.
    /// </summary>
    public async Task<AudioAnalysis?> LoadAudioAnalysisAsync()
    {
        // Once loaded, even with a null result, the cached value is returned without touching the
        // disk again.
        if (_analysisLoaded) return _analysis;
        _analysis = ProjectStore.LoadAudioAnalysis(Package);
        if (_analysis is null)
        {
            try
            {
                var master = await MasterInfo.ReadAsync(File.VideoPath, CancellationToken.None);
                if (master.AudioTracks.Count > 0)
                {
                    AudioLevels? microphone = null;
                    var tracks = new List<float[]>();
                    for (int index = 0; index < master.AudioTracks.Count; index++)
                    {
                        // Each track is decoded and mixed down to mono, the mixing on a worker
                        // thread.
                        using var track = await PcmTrack.DecodeAsync(master.Path, master.AudioTracks[index].Number,
                            master.AudioTracks[index].Offset, CancellationToken.None);
                        var samples = await Task.Run(() => track.Mono(3));
                        tracks.Add(samples);
                        // The microphone levels come from the track whose index matches a
                        // Microphone source; if several match, the last one wins.
                        if (index < AudioSources.Count && AudioSources[index] == AudioSource.Microphone)
                            microphone = AudioLevels.Measure(samples, 16000);
                    }

                    // The mix is as long as the longest track. Tracks are summed sample by sample
                    // without scaling, so shorter tracks add nothing past their end.
                    var mixed = new float[tracks.Max(t => t.Length)];
                    foreach (var samples in tracks)
                        for (int i = 0; i < samples.Length; i++) mixed[i] += samples[i];

                    _analysis = new AudioAnalysis { Mixed = AudioLevels.Measure(mixed, 16000), Microphone = microphone };
                    // A failed save is ignored; the analysis is still used in memory.
                    try { ProjectStore.Save(_analysis, Package); }
                    catch (IOException) { }
                }
            }
            catch (Exception error) when (error is IOException or InvalidOperationException or InvalidDataException)
            {
                // After a failure, _analysis stays null. _analysisLoaded is still set below, so
                // there is no new attempt for as long as this model lives.
                TorveTra.Foundation.Log.Write(error, "audio analysis");
            }
        }

        _analysisLoaded = true;
        return _analysis;
    }

    private async void AnalyzeForSoundIfNeeded()
    {
        // && binds tighter than ||. The method returns when none of the three sound features is
        // on, when analysis is already loaded, or when a measurement is already running.
        if (!_style.EnhanceVoice && !_style.ReduceNoise && !(_style.Music?.Ducks ?? false) || _analysisLoaded || IsListening)
            return;
        IsListening = true;
        Changed?.Invoke();
        await LoadAudioAnalysisAsync();
        IsListening = false;
        // Rebuilds so the plan picks up the analysis that was just loaded.
        Rebuild();
    }

    public async void TightenPauses()
    {
        // IsListening keeps a second call from running at the same time. Playback is paused before
        // cutting.
        if (IsListening) return;
        IsListening = true;
        Pause();
        Changed?.Invoke();
        var levels = (await LoadAudioAnalysisAsync())?.Mixed;
        IsListening = false;
        if (levels is null)
        {
            ShowNote(Strings.Note_NoSound);
            return;
        }

        var pauses = PauseFinder.Pauses(Log, levels, _style.Edits, Project.Duration);
        if (pauses.Count == 0)
        {
            ShowNote(Strings.Note_NoPauses);
            return;
        }

        // Reports the total removed time. Example: pauses of 1.2 s and 0.8 s are reported as 2 s.
        // All removals happen in one Change, so they are one undo step.
        double cut = pauses.Sum(p => p.Upper - p.Lower);
        Change(s =>
        {
            foreach (var pause in pauses) s.Edits.Remove(pause, Project.Duration);
        }, true);
        string time = Localization.TimeText(cut);
        ShowNote(pauses.Count == 1 ? string.Format(Strings.Note_CutOnePause, time)
            : string.Format(Strings.Note_CutPauses, pauses.Count, time));
    }

    public async void SpeedUpWaiting()
    {
        // Unlike TightenPauses, this method goes on without sound levels and passes null to
        // WaitFinder.
        if (IsListening) return;
        IsListening = true;
        Pause();
        Changed?.Invoke();
        var levels = (await LoadAudioAnalysisAsync())?.Mixed;
        IsListening = false;

        var waits = WaitFinder.Waits(Log, levels, _style.Edits, Project.Duration);
        if (waits.Count == 0)
        {
            ShowNote(Strings.Note_NoWaiting);
            return;
        }

        // Change runs the lambda once, right away, so saved is complete when the note is written.
        double saved = 0;
        Change(s =>
        {
            foreach (var wait in waits)
            {
                double length = wait.Upper - wait.Lower;
                double speed = WaitFinder.SpeedFor(length);
                s.Edits.SetSpeed(speed, wait, Project.Duration);
                // Time saved per wait is length − length / speed. Example: a 6 s wait at speed 3
                // takes 2 s, so it saves 4 s.
                saved += length - length / speed;
            }
        }, true);
        string time = Localization.TimeText(saved);
        ShowNote(waits.Count == 1 ? string.Format(Strings.Note_SpedUpOne, time)
            : string.Format(Strings.Note_SpedUp, waits.Count, time));
    }

    // ----- Speech cleanup --------------------------------------------------------------------

    /// <summary>The shortest silence, in seconds, that counts as a pause: 0.3 to 3.</summary>
    public double PauseThreshold
    {
        get => _pauseThreshold;
        set
        {
            // Clamped to 0.3 through 3 s; for example, 5 becomes 3. A value within 1e-9 of the
            // current one is ignored and raises nothing.
            value = Math.Clamp(value, 0.3, 3);
            if (Math.Abs(value - _pauseThreshold) < 1e-9) return;
            _pauseThreshold = value;
            Changed?.Invoke();
        }
    }

    public IReadOnlyList<SpeechItem> FindSpeech()
    {
        // Busy spans come from the pointer log. When a microphone analysis exists, spans where the
        // microphone sounds are added. The analysis comes from memory, else it is read from the
        // package without being kept.
        var busy = SpeechCleanup.Busy(Log);
        var microphone = (_analysis ?? ProjectStore.LoadAudioAnalysis(Package))?.Microphone;
        if (microphone is not null) busy = [.. busy, .. SpeechCleanup.Sounding(microphone)];
        return SpeechCleanup.Find(SpeechCleanup.Words(_style.Captions, CaptionLanguage), CaptionLanguage,
            PauseThreshold, _style.Edits, Project.Duration, busy);
    }

    /// <summary>
    /// Converts source time to the cut version's output time.
    /// </summary>
    public double VideoTime(double source) => Plan.Edits.OutputTime(source);

    public void RemoveSpeech(IReadOnlyList<SpeechItem> items)
    {
        if (items.Count == 0) return;
        Pause();
        // The time saved is the output length before minus after, never below 0.
        double before = OutputDuration;
        string language = CaptionLanguage;
        Change(s => SpeechCleanup.Apply(s, items, Project.Duration, language), true);
        string saved = Localization.TimeText(Math.Max(before - OutputDuration, 0));
        ShowNote(string.Format(items.Count == 1 ? Strings.Pauses_RemovedOne : Strings.Pauses_RemovedOther, items.Count, saved));
    }

    /// <summary>Plays the item with a second on either side, then stops.</summary>
    public void PreviewSpeech(SpeechItem item)
    {
        var edits = Plan.Edits;
        // Both ends are converted to output time, widened by one second and clamped to the video.
        // Example: an item mapped to 8–10 s plays from 7 to 11 s.
        double start = Math.Max(edits.OutputTime(item.Start) - 1, 0);
        double end = Math.Min(edits.OutputTime(item.End) + 1, edits.Duration);
        // Player.Pause is called directly, so no Changed is raised until the end of this method.
        Player.Pause();
        SeekOutput(start);
        // Has to come after SeekOutput, which clears it.
        _previewEnd = end;
        Player.Play();
        Changed?.Invoke();
    }

    /// <summary>
    /// Runs on every time change. If playback stopped some other way, the preview end is forgotten;
    /// otherwise playback pauses once the end is reached.
    /// </summary>
    private void EndPreviewAtItsEnd()
    {
        if (_previewEnd is not double end) return;
        if (!Player.IsPlaying)
        {
            _previewEnd = null;
            return;
        }
        if (Player.OutputTime < end) return;
        _previewEnd = null;
        Pause();
    }

    bool IPausesHost.HasTranscript => _style.Captions.Count > 0;

    SpeechRecognition IPausesHost.Recognition => Transcriber.State;

    string? IPausesHost.DownloadNote => !Transcriber.HasModel(Transcriber.Chosen)
        ? string.Format(Strings.Captions_WillDownload, Transcriber.Chosen.Name, Transcriber.Chosen.Megabytes)
        : null;

    /// <summary>
    /// Downloading is read from a caption run that is in progress and whose stage is not the
    /// listening stage.
    /// </summary>
    bool IPausesHost.IsDownloadingModel => CaptionProgress is not null && CaptionStage != Strings.Captions_Listening;

    // ----- Music, logo and wallpaper ---------------------------------------------------------

    public void SetMusic(string source)
    {
        string extension = Path.GetExtension(source);
        // The file is copied into the package under a random eight-character name with its own
        // extension, or .m4a if it has none. The previous copy stays until RemoveUnusedFiles runs
        // in Dispose.
        string name = "music-" + Guid.NewGuid().ToString("N")[..8] + (string.IsNullOrEmpty(extension) ? ".m4a" : extension);
        System.IO.File.Copy(source, Path.Combine(Package, name));
        // The old volume and ducking are kept, with 0.25 and true as defaults when there was no
        // music.
        var old = _style.Music;
        Change(s => s.Music = new BackgroundMusic
        {
            File = name,
            Title = Path.GetFileNameWithoutExtension(source),
            Volume = old?.Volume ?? 0.25,
            Ducks = old?.Ducks ?? true
        }, true);
    }

    public void RemoveMusic() => Change(s => s.Music = null, true);

    public void SetLogo(string source)
    {
        string name = "logo-" + Guid.NewGuid().ToString("N")[..8] + ".png";
        Pictures.Save(source, Path.Combine(Package, name), 1024, true);
        // with keeps the other logo settings, or the defaults of a new ProjectLogo when there was
        // none.
        Change(s => s.Logo = (s.Logo ?? new ProjectLogo()) with { File = name }, true);
    }

    public void RemoveLogo() => Change(s => s.Logo = null, true);

    public void SetWallpaper(string source)
    {
        string name = "wallpaper-" + Guid.NewGuid().ToString("N")[..8] + ".jpg";
        Pictures.Save(source, Path.Combine(Package, name), 3840, false);
        Change(s =>
        {
            s.Wallpaper = name;
            // Setting a wallpaper also switches the background to it.
            s.BackgroundKind = BackgroundKind.Wallpaper;
        }, true);
    }

    public void RemoveWallpaper() => Change(s =>
    {
        s.Wallpaper = null;
        // Falls back to the gradient only when the wallpaper was the background in use.
        if (s.BackgroundKind == BackgroundKind.Wallpaper) s.BackgroundKind = BackgroundKind.Gradient;
    }, true);

    /// <summary>Deletes music, logos and wallpapers copied into the project that it no longer uses.</summary>
    private void RemoveUnusedFiles()
    {
        try
        {
            // Files are compared with the current style only, so a copy that only the undo history
            // refers to is deleted too. An IOException ends the loop at that file.
            foreach (string path in Directory.GetFiles(Package))
            {
                string name = Path.GetFileName(path);
                if ((name.StartsWith("music-", StringComparison.Ordinal) && name != _style.Music?.File)
                    || (name.StartsWith("logo-", StringComparison.Ordinal) && name != _style.Logo?.File)
                    || (name.StartsWith("wallpaper-", StringComparison.Ordinal) && name != _style.Wallpaper))
                    System.IO.File.Delete(path);
            }
        }
        catch (IOException) { }
    }

    // ----- Intro and outro cards -------------------------------------------------------------

    public bool IsShowingCard(CardRole role)
    {
        var edits = Plan.Edits;
        // The outro shows from VideoEnd on, the intro before VideoStart; each needs a card length
        // above 0.
        if (role != CardRole.Intro) return edits.Outro > 0 && OutputTime >= edits.VideoEnd;
        return edits.Intro > 0 && OutputTime < edits.VideoStart;
    }

    public void ShowCard(CardRole role)
    {
        Pause();
        var edits = Plan.Edits;
        if (role == CardRole.Intro)
        {
            // Seeks to three quarters of the intro, at most 1.6 s in. Example: a 4 s intro seeks
            // to 1.6 s, a 1 s intro to 0.75 s.
            if (edits.Intro > 0) SeekOutput(Math.Min(1.6, edits.Intro * 0.75));
        }
        else if (edits.Outro > 0)
        {
            // 1.6 s into the outro, but never later than 0.05 s before the end.
            SeekOutput(Math.Min(Plan.OutroStart + 1.6, edits.Duration - 0.05));
        }
    }

    // ----- Zooms -----------------------------------------------------------------------------

    /// <summary>The zoom blocks: the edited ones, else those detected automatically.</summary>
    public List<ZoomEdit> ZoomItems => _style.Zooms ?? ZoomEdits.Automatic(Segments);

    /// <summary>
    /// False while zooms still come from automatic detection.
    /// </summary>
    public bool ZoomsEdited => _style.Zooms is not null;

    public ZoomEdit? SelectedZoom => SelectedZoomId is { } id ? ZoomItems.FirstOrDefault(z => z.Id == id) : null;

    private void ChangeZooms(Func<List<ZoomEdit>, List<ZoomEdit>> change) =>
        Change(s => s.Zooms = change([.. ZoomItems.Select(z => z.Copy())]).OrderBy(z => z.Start).ToList(), true);

    /// <summary>Applies one edited block copied out of <see cref="ZoomItems"/>.</summary>
    public void UpdateZoom(ZoomEdit zoom)
    {
        // Does nothing if the block is missing or equal to the current one. There is no boundary
        // and no sorting here, so repeated updates merge into one undo step.
        var zooms = ZoomItems.Select(z => z.Copy()).ToList();
        int index = zooms.FindIndex(z => z.Id == zoom.Id);
        if (index < 0 || zooms[index] == zoom) return;
        zooms[index] = zoom;
        Change(s => s.Zooms = zooms);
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
        var zooms = ZoomItems;
        double time = CurrentTime;
        // Does not stack a block on one already there: goes to the one the playhead is inside.
        if (zooms.FirstOrDefault(z => z.Contains(time)) is { } existing)
        {
            SelectedZoomId = existing.Id;
            return;
        }

        var zoom = ZoomEdits.Adding(time, zooms, Project.Duration);
        // When Adding gives null, nothing is added.
        if (zoom is null) return;
        ChangeZooms(z => [.. z, zoom]);
        SelectedZoomId = zoom.Id;

        // Shows the new block once it has zoomed in.
        Pause();
        // Seeks the transition length plus 0.2 s past the start, but never beyond the middle.
        // Example: block 10–14 s with a 0.5 s transition gives min(10.7, 12) = 10.7.
        Seek(Math.Min(zoom.Start + _style.ZoomSettings.Transition + 0.2, (zoom.Start + zoom.End) / 2));
    }

    public void ResetZooms()
    {
        // Drops the edited list and turns automatic zoom back on.
        Change(s => { s.Zooms = null; s.AutoZoom = true; }, true);
        SelectedZoomId = null;
    }

    /// <summary>The detected region the edited block came from: its own focus and where it points.</summary>
    private ZoomSegment? SegmentOf(ZoomEdit zoom) => Plan.Camera.Segments.FirstOrDefault(
        s => Math.Abs(s.ZoomInStart - Math.Max(zoom.Start, 0)) < 0.001);

    /// <summary>
    /// The block's own focus, else that of the detected region it came from, else the centre.
    /// </summary>
    public FocusPoint ZoomFocus(ZoomEdit zoom) => zoom.Focus ?? SegmentOf(zoom)?.Focus ?? FocusPoint.Center;

    /// <summary>
    /// What a block actually shows, as a share of the screen recording (0..1), for the preview
    /// to draw. Null for a block that did not come from a detected region.
    /// </summary>
    public RectD? ZoomArea(ZoomEdit zoom)
    {
        // A block is tied to a detected region whose zoom-in starts within 0.001 s of the block's
        // start.
        var segment = SegmentOf(zoom);
        if (segment is null) return null;

        // What the cropped screen covers when it is filled in, and where its middle is. The
        // middle is read at the end of the zoom-in, where the zoom has reached its strongest.
        var state = Plan.Camera.StateAt(segment.ZoomInEnd);
        var size = OutputSize;
        var layout = new CanvasLayout(size, Project.PixelSize, _style.Padding);
        var center = layout.CameraCenter(state.Focus, state.Scale);
        var viewport = new SizeD(size.Width / state.Scale, size.Height / state.Scale);
        var screen = layout.ScreenRect;
        // The viewport is the output size divided by the scale; for example, 1920×1080 at scale 2
        // gives 960×540. The top is measured down from screen.MaxY, so y grows downward in the
        // result while it grows upward in the layout.
        return new RectD((center.X - viewport.Width / 2 - screen.MinX) / screen.Width,
            (screen.MaxY - center.Y - viewport.Height / 2) / screen.Height,
            viewport.Width / screen.Width, viewport.Height / screen.Height);
    }

    // ----- Texts -----------------------------------------------------------------------------
    public void AddText()
    {
        // Starts at the playhead and is then selected, which brings it into view.
        var overlay = TextOverlay.New(CurrentTime, Project.Duration);
        Change(s => s.Texts.Add(overlay), true);
        SelectText(overlay.Id);
    }

    public void SelectText(Guid? id)
    {
        SelectedTextId = id;
        // The text is only brought into view when the playhead is not on it already.
        if (id is not { } found || _style.Texts.FirstOrDefault(t => t.Id == found) is not { } overlay) return;
        double arrival = TextAnimator.Arrival(overlay);
        double now = CurrentTime;
        // Seeks when the playhead is before the arrival has finished or within 0.35 s of the end.
        // It goes to the arrival plus 0.3 s, no later than the middle. Example: text 5–9 s with a
        // 0.5 s arrival gives min(5.8, 7) = 5.8.
        if (now < overlay.Start + arrival || now > overlay.End - 0.35)
        {
            Pause();
            Seek(Math.Min(overlay.Start + arrival + 0.3, (overlay.Start + overlay.End) / 2));
        }
    }

    /// <summary>
    /// No boundary, so keystrokes less than 0.8 s apart are one undo step.
    /// </summary>
    public void UpdateText(TextOverlay overlay) => Change(s =>
    {
        int i = s.Texts.FindIndex(t => t.Id == overlay.Id);
        if (i >= 0) s.Texts[i] = overlay;
    }, false);

    public void RemoveText(Guid id)
    {
        Change(s => s.Texts.RemoveAll(t => t.Id == id), true);
        if (SelectedTextId == id) SelectedTextId = null;
    }

    // ----- Captions --------------------------------------------------------------------------
    public double? CaptionProgress { get; private set; }
    public string? CaptionStage { get; private set; }
    public string? CaptionError { get; set; }
    /// <summary>
    /// Non-null only while a caption run is in progress.
    /// </summary>
    private CancellationTokenSource? _captions;
    /// <summary>The language captions are made in: the one chosen, else the app's own where the recognizer knows it, else English.</summary>
    public string CaptionLanguage
    {
        // Kept in the shared preferences, not in the project, so undo does not change it.
        get => Preferences.Shared.CaptionLanguage
            ?? CaptionLanguages.Match(AppLanguage.Current.Name, Transcriber.Languages) ?? "en";
        set { Preferences.Shared.CaptionLanguage = value; Changed?.Invoke(); }
    }

    /// <summary>
    /// Downloads the recognizer's model the first time, then listens to the recording and turns
    /// what was said into captions.
    /// </summary>
    public async void CreateCaptions()
    {
        // A non-null CaptionProgress marks a run in progress; a second call returns. When the
        // recognizer is not working, only NotInstalled gets a message, and other states just
        // notify.
        if (CaptionProgress is not null) return;
        CaptionError = null;

        if (Transcriber.State != SpeechRecognition.Working)
        {
            if (Transcriber.State == SpeechRecognition.Missing) CaptionError = Strings.Captions_NotInstalled;
            Changed?.Invoke();
            return;
        }

        // A new source for every run. CancelCaptions cancels it, and finally drops it.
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
            var words = await Transcriber.TranscribeAsync(File.VideoPath, AudioSources, CaptionLanguage, p =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // A post that arrives after finally has cleared the progress would otherwise
                    // bring it back.
                    if (CaptionProgress is null) return;
                    CaptionProgress = p;
                    Changed?.Invoke();
                }), cancel);
            // A run cancelled without an exception returns without changing the style; finally
            // still runs.
            if (cancel.IsCancellationRequested) return;

            var cues = CaptionBuilder.Cues(words);
            // Replaces all captions and turns them on in one undo step, even when no words were
            // heard; the no-speech message is then set as well.
            Change(s => { s.Captions = cues; s.ShowCaptions = true; }, true);
            if (words.Count == 0) CaptionError = Strings.Captions_NoSpeech;
        }
        catch (OperationCanceledException) { }
        catch (SpeechRecognitionUnavailableException error) { TorveTra.Foundation.Log.Write(error, "captions"); }
        catch (InvalidDataException) when (!cancel.IsCancellationRequested) { CaptionError = Strings.Captions_NoAudio; }
        catch (Exception error) when (error is not OutOfMemoryException && !cancel.IsCancellationRequested)
        {
            TorveTra.Foundation.Log.Write(error, "captions");
            CaptionError = error.Message;
        }
        finally
        {
            // Clears all run state on every outcome, so the next call can start.
            CaptionProgress = null;
            CaptionStage = null;
            _captions = null;
            Changed?.Invoke();
        }
    }

    public void CancelCaptions() => _captions?.Cancel();

    public void UpdateCaption(CaptionCue cue) => Change(s =>
    {
        int i = s.Captions.FindIndex(c => c.Id == cue.Id);
        if (i >= 0) s.Captions[i] = cue;
    }, false);

    public void RemoveCaption(Guid id) => Change(s => s.Captions.RemoveAll(c => c.Id == id), true);

    /// <summary>
    /// Cue times go through the plan's edits.
    /// </summary>
    public string SubRipText => SubRip.Text(_style.Captions, Plan.Edits);

    // ----- Callouts --------------------------------------------------------------------------
    public int NextCalloutNumber => _style.Callouts.Where(c => c.Kind is CalloutKind.Number)
        .Select(c => int.TryParse(c.Text, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;

    public void SaveCallout(Callout callout)
    {
        // Inserts or replaces by id and keeps the list sorted by start.
        var normalized = callout.Normalized(Project.Duration);
        Change(s =>
        {
            int i = s.Callouts.FindIndex(c => c.Id == normalized.Id);
            if (i >= 0) s.Callouts[i] = normalized;
            else s.Callouts.Add(normalized);
            s.Callouts.Sort((a, b) => a.Start.CompareTo(b.Start));
        }, true);
        // A callout out of reach of the playhead is not drawn in the preview at all, and the
        // preview would look unchanged even though it was saved.
        if (!normalized.IsActive(CurrentTime))
            Seek(Math.Min(normalized.Start + 0.35 + 0.2, normalized.End));
    }

    public void RemoveCallout(Guid id) => Change(s => s.Callouts.RemoveAll(c => c.Id == id), true);

    // ----- Looks -----------------------------------------------------------------------------
    /// <summary>
    /// Keeps what is project-specific — camera, screen, the clips in the cut and where every
    /// picture is — and takes the rest from the look.
    /// </summary>
    public void Apply(Look look)
    {
        MarkUndoBoundary(); // one step back undoes the whole look, not the last line of it
        // The look is applied through the Style setter, so it is one undo step and triggers a
        // rebuild and a save.
        Style = _style.ApplyingLook(look.Style);
    }

    // ----- Camera moments --------------------------------------------------------------------
    /// <summary>Which moment's range is watched and can be changed on the overview.</summary>
    public Guid? FocusedMomentId { get; set; }

    public void AddCameraMoment(CameraLayout layout)
    {
        var moment = CameraMoment.New(layout, CurrentTime, Project.Duration);
        // The new moment is focused first, so the pages the change rebuilds show it; then it is added
        // and the whole list normalized, and the playhead goes 0.6 s in, no later than its end.
        FocusedMomentId = moment.Id;
        Change(s => s.CameraMoments = CameraMoment.Normalized([.. s.CameraMoments, moment], Project.Duration), true);
        Pause();
        Seek(Math.Min(moment.Start + 0.6, moment.End));
    }

    /// <summary>
    /// Replaces by id, then normalizes the whole list again.
    /// </summary>
    public void UpdateCameraMoment(CameraMoment moment) => Change(s =>
        s.CameraMoments = CameraMoment.Normalized(s.CameraMoments.Select(m => m.Id == moment.Id ? moment : m).ToList(),
            Project.Duration), true);

    public void RemoveCameraMoment(Guid id)
    {
        Change(s => s.CameraMoments.RemoveAll(m => m.Id == id), true);
        if (FocusedMomentId == id) FocusedMomentId = null;
    }

    public void FocusCameraMoment(Guid id)
    {
        var moment = _style.CameraMoments.FirstOrDefault(m => m.Id == id);
        if (moment is null) return;
        FocusedMomentId = id;
        Pause();
        Seek(Math.Min(moment.Start + 0.6, (moment.Start + moment.End) / 2));
        // Changed is raised here because setting FocusedMomentId raises nothing by itself.
        Changed?.Invoke();
    }

    // ----- Areas to cover --------------------------------------------------------------------
    /// <summary>
    /// Roughly where a new area lands, before the person has said anything: the middle of the
    /// screen, where it has a good chance of being right already.
    /// </summary>
    public BlurRegion NewBlur() => new()
    {
        X = 0.35, Y = 0.42, Width = 0.30, Height = 0.12, Start = 0, End = Project.Duration
    };

    public void SaveBlur(BlurRegion region)
    {
        // Added or replaced by id. The rebuild that follows starts following if the area asks for
        // it.
        var normalized = region.Normalized(Project.Duration, 0.01);
        Change(s =>
        {
            int i = s.Blurs.FindIndex(b => b.Id == normalized.Id);
            if (i >= 0) s.Blurs[i] = normalized; else s.Blurs.Add(normalized);
        }, true);
    }

    public void RemoveBlur(Guid id) => Change(s => s.Blurs.RemoveAll(b => b.Id == id), true);

    // ----- Chapters --------------------------------------------------------------------------
    /// <summary>Where the chapters of the video being exported come out: cut away where that was cut away.</summary>
    public List<Chapter> OutputChapters => Chapters.OutputChapters(_style.Chapters, Plan.Edits);

    public void AddChapter()
    {
        // Titled by count + 1 at the playhead's source time; the list stays sorted by time.
        var chapter = new Chapter(CurrentTime, string.Format(Strings.Chapter_Numbered, _style.Chapters.Count + 1));
        Change(s => s.Chapters = s.Chapters.Append(chapter).OrderBy(c => c.Time).ToList(), true);
    }

    /// <summary>
    /// No boundary, so typing a title is one undo step.
    /// </summary>
    public void RenameChapter(Guid id, string title) => Change(s =>
    {
        var chapter = s.Chapters.FirstOrDefault(c => c.Id == id);
        if (chapter is not null) chapter.Title = title;
    });

    public void RemoveChapter(Guid id) => Change(s => s.Chapters.RemoveAll(c => c.Id == id), true);

    /// <summary>
    /// The text added over the video is, by convention, its summary of what comes next. Making
    /// chapters from there saves typing them a second time where that is exactly what they say.
    /// </summary>
    public void MakeChaptersFromTexts()
    {
        // With no texts nothing changes. Otherwise every chapter is replaced, each titled by the
        // first line of its text.
        if (_style.Texts.Count == 0) return;
        var chapters = _style.Texts
            .Select(t => new Chapter(t.Start, t.Text.Split('\n')[0]))
            .OrderBy(c => c.Time).ToList();
        Change(s => s.Chapters = chapters, true);
    }

    /// <summary>Chapter marks for YouTube: "0:00 Intro" per line, written from the video's own 0:00:00.</summary>
    public string YouTubeChapters => Chapters.YouTubeText(OutputChapters);

    // ----- Export settings owned by the project -------------------------------------------
    /// <summary>Speeds that make sense for this footage: up to what was captured, and at least up to 60.</summary>
    public List<int> ExportFrameRateChoices => FrameRates.Standard
        .Where(r => r <= Math.Max(60, Project.FramesPerSecond ?? 60)).ToList();

    /// <summary>The speed that applies: what a destination asks for, else what the project chose.</summary>
    public int ExportFrameRate => _style.Destination.FrameRate()
        ?? FrameRates.Clamp(_style.FrameRate, ExportFrameRateChoices);

    /// <summary>An export ended, finished, canceled or failed: the views show where it stands.</summary>
    public void ExportCompleted() => Changed?.Invoke();

    public string ExportBaseName => FileNaming.ExportName(File.Name, _style.Destination, _style.ResolvedOutput);

    public string? LengthWarning
    {
        get
        {
            // A 0.05 s margin. Example: with a 60 s limit, a 60.04 s video gives no warning and a
            // 60.1 s video does.
            if (_style.Destination.LengthLimit() is not { } limit || OutputDuration <= limit + 0.05) return null;
            return Localization.LengthNote(_style.Destination) + " "
                + string.Format(Strings.Export_VideoIs, Localization.Clock(OutputDuration));
        }
    }

    // ----- Notes -----------------------------------------------------------------------------
    public string? Note { get; private set; }
    public string? SaveError { get; private set; }

    public void ShowNote(string text)
    {
        Note = text;
        Changed?.Invoke();
        // A new note replaces the one shown and restarts the 3 s timer.
        _noteTimer?.Stop();
        _noteTimer = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background,
            (_, _) => { _noteTimer?.Stop(); Note = null; Changed?.Invoke(); });
        _noteTimer.Start();
    }

    // ----- Rebuilding ------------------------------------------------------------------------
    private void Rebuild()
    {
        // The playhead's source time is taken from the old plan before it is replaced.
        double now = CurrentTime;
        var oldEdits = Plan.Edits;
        Plan = MakePlan();
        // When the automatic segments change, the selected zoom id may point at a block that no
        // longer exists, so it is dropped.
        if (_style.Zooms is null && !Plan.Camera.Segments.SequenceEqual(Segments)) _selectedZoomId = null;
        Segments = Plan.Camera.Segments;
        // The player gets a new output time only when the cut changed. Example: at source 20 s,
        // with no intro and normal speeds, removing 5–8 s moves the output time from 20 to 17.
        Player.PlanChanged(oldEdits.Equals(Plan.Edits) ? null : Plan.Edits.OutputTime(now));
        Changed?.Invoke();
        // Starts following after the views have been notified; it does nothing once Dispose has
        // cancelled.
        FollowWhereNeeded();
    }
}
