using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Platform;

namespace TorveTra.Projects;

/// <summary>What the recording engine knew when it stopped, read back by crash recovery.</summary>
public sealed record RecoveryFacts(List<AudioSource> Audio, bool Window, int FrameRate);

/// <summary>
/// The package — a folder whose byte view IS its meaning. Every write lands
/// beside its target and replaces it in one call (docs/specs/05), so a crash mid-save
/// leaves the old truth intact; the signals file (the OFF-stream log) and the media
/// streams share a folder but never share a writer or a stream.
/// </summary>
public static class ProjectStore
{
    private const string RecoveryFile = "recovery.json";

    public static void Save(Project project, string package) =>
        Write(ProjectFiles.ProjectJsonPath(package), ProjectJson.Serialize(project));

    public static void Save(PointerLog log, string package) =>
        Write(ProjectFiles.PointerPath(package), ProjectJson.Serialize(log, indented: false));

    /// <summary>Where the desktop's windows were while recording, for blur regions that follow a window.</summary>
    public static void Save(WindowLog windows, string package) =>
        Write(WindowLog.Path(package), ProjectJson.Serialize(windows, indented: false));

    public static void Save(ProjectStyle style, string package) =>
        Write(ProjectFiles.StylePath(package), ProjectJson.Serialize(style));

    /// <summary>Write-behind of the waveform levels, so export needs no reload (docs/specs/03).</summary>
    public static void Save(AudioAnalysis analysis, string package) =>
        Write(ProjectFiles.AudioLevelsPath(package), ProjectJson.Serialize(analysis, indented: false));

    /// <summary>
    /// The one durable-write primitive in Foundation/Projects (docs/specs/05): the
    /// text lands beside <paramref name="path"/>, is flushed, then replaces it in a
    /// single <c>File.Move(overwrite)</c> — on APFS and NTFS both a rename of a file
    /// present on the same volume, so a crash mid-save leaves the old truth intact.
    /// </summary>
    private static void Write(string path, string text)
    {
        var sibling = path + ".new";
        File.WriteAllText(sibling, text);
        File.Move(sibling, path, overwrite: true);
    }

    /// <summary>A package by path; a package is a folder, but a scan-list row may hold its descriptor file.</summary>
    public static ProjectFile Load(string package)
    {
        package = package.TrimEnd('/');
        if (File.Exists(package) && Path.GetFileName(package) == "project.json")
            package = Path.GetDirectoryName(package)!;
        var project = ProjectJson.Deserialize<Project>(File.ReadAllText(ProjectFiles.ProjectJsonPath(package)))
                      ?? throw new InvalidDataException("project.json is empty");
        return new ProjectFile(package, project);
    }

    /// <summary>Everything a project remembers that is no media: the OFF-stream signals (docs/specs/03).</summary>
    public static PointerLog LoadPointer(string package)
    {
        try
        {
            return ProjectJson.Deserialize<PointerLog>(File.ReadAllText(ProjectFiles.PointerPath(package))) ?? new PointerLog();
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return new PointerLog(); }
    }

    /// <summary>The window log of a package; an empty log when it has none or it can't be read.</summary>
    public static WindowLog LoadWindows(string package)
    {
        try
        {
            var path = WindowLog.Path(package);
            return File.Exists(path) ? ProjectJson.Deserialize<WindowLog>(File.ReadAllText(path)) ?? new WindowLog() : new WindowLog();
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return new WindowLog(); }
    }

    /// <summary>The decoration captured for a package; the user's own defaults stand in for a missing or unreadable one.</summary>
    public static ProjectStyle LoadStyle(string package)
    {
        try
        {
            var path = ProjectFiles.StylePath(package);
            if (File.Exists(path))
            {
                var style = ProjectJson.Deserialize<ProjectStyle>(File.ReadAllText(path));
                if (style != null) return style;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException) { Log.Write(ex, "style"); }
        return Preferences.Shared.NewProjectStyle;
    }

    public static AudioAnalysis? LoadAudioAnalysis(string package)
    {
        try
        {
            var path = ProjectFiles.AudioLevelsPath(package);
            return File.Exists(path) ? ProjectJson.Deserialize<AudioAnalysis>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }

    /// <summary>The project list, newest first; unreadable descriptors are skipped, not displayed.</summary>
    public static List<ProjectFile> Items(string folder)
    {
        var projects = new List<ProjectFile>();
        if (!Directory.Exists(folder)) return projects;
        foreach (var package in Directory.EnumerateDirectories(folder, "*.torvetra"))
        {
            if (Path.GetFileName(package).StartsWith('.')) continue;
            try { projects.Add(Load(package)); }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException) { }
        }
        return projects.OrderByDescending(p => p.Project.Created).ToList();
    }

    /// <summary>Enums in the recovery note are written by name.</summary>
    private static readonly JsonSerializerOptions s_recoveryJson = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>Keep what the engine knew when it stopped, so recovery can rebuild the project from it.</summary>
    public static void SaveRecoveryFacts(string package, RecoveryFacts facts) =>
        Write(Path.Combine(package, RecoveryFile), JsonSerializer.Serialize(facts, s_recoveryJson));

    /// <summary>Remove the note once a project exists; the project descriptor then holds these facts.</summary>
    public static void DeleteRecoveryFacts(string package)
    {
        try { File.Delete(Path.Combine(package, RecoveryFile)); }
        catch (IOException) { }
    }

    /// <summary>
    /// Stitch an interrupted capture into a package: a transcoding stopped between
    /// segments left the stream with no trailer (docs/specs/00), so it is copied into
    /// an indexed file — same streams, same fps: stream copy, no re-encode — and
    /// indexed masters are measured and sealed like any other; the signals start
    /// afresh and a half-written camera stream is dropped.
    /// The package is a staging folder; the finished project, thumbnail included,
    /// is moved into the user's default folder and its new path returned.
    /// </summary>
    public static async Task<string> RecoverAsync(string package)
    {
        var raw = Path.Combine(package, "recording.mkv");
        var repaired = Path.Combine(package, "recording.repaired.mkv");
        // Read before the repaired copy takes the file's place, with the time of the repair.
        var created = File.GetCreationTime(raw);
        var modified = created.Year > 2000 ? created : File.GetLastWriteTime(raw);
        await FFmpeg.RunAsync(["-v", "error", "-y", "-i", raw, "-map", "0", "-c", "copy", repaired]);
        File.Move(repaired, raw, overwrite: true);

        RecoveryFacts? facts = null;
        try
        {
            facts = JsonSerializer.Deserialize<RecoveryFacts>(
                File.ReadAllText(Path.Combine(package, RecoveryFile)), s_recoveryJson);
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }

        var master = await MasterInfo.ReadAsync(raw);

        // Tracks beyond the sources the file carries name nothing.
        var audio = (facts?.Audio.Take(master.AudioTracks.Count).ToList()
                     ?? new List<AudioSource>())!;
        var window = facts?.Window ?? false;
        var project = new Project
        {
            Name = Project.DefaultName(modified), Created = new DateTimeOffset(modified),
            SourceKind = window ? SourceKind.Window : SourceKind.Display,
            SourceName = window ? "Window" : "Display",
            Duration = master.Duration, PixelWidth = master.Width, PixelHeight = master.Height,
            Scale = 1,
            AudioSources = audio,
            FramesPerSecond = facts?.FrameRate ?? (int)Math.Round(master.FrameRate),
            VideoFile = "recording.mkv"
        };
        // A camera stream the crash cut off is dropped.
        try
        {
            File.Delete(Path.Combine(package, "camera.mkv"));
        }
        catch (IOException) { }

        Save(new PointerLog(), package);
        Save(project, package);
        DeleteRecoveryFacts(package);
        await WriteThumbnailAsync(package, project);
        return Place(package, project.Name, "torvetra", Preferences.Shared.ProjectsPath);
    }

    /// <summary>An empty staging package, invisible to the scan; becomes real when placed.</summary>
    public static string MakeStagingPackage()
    {
        var package = Path.Combine(AppInfo.StagingFolder, Guid.NewGuid().ToString().ToUpperInvariant() + ".torvetra");
        Directory.CreateDirectory(package);
        return package;
    }

    /// <summary>Move <paramref name="item"/> into <paramref name="folder"/> under a name unique there, and return the new path.</summary>
    public static string Place(string item, string name, string extension, string folder)
    {
        Directory.CreateDirectory(folder);
        var unique = FileNaming.Unique(FileNaming.SafeName(name), extension,
            n => File.Exists(Path.Combine(folder, n)) || Directory.Exists(Path.Combine(folder, n)));
        var target = Path.Combine(folder, unique);
        Move(item, target);
        return target;
    }

    /// <summary>Put <paramref name="item"/> at <paramref name="target"/>, replacing whatever is there.</summary>
    public static void Replace(string target, string item)
    {
        if (File.Exists(target)) File.Delete(target);
        Move(item, target);
    }

    /// <summary>
    /// Move, falling back to copy-then-delete across volumes. The fallback goes
    /// THROUGH a sibling and only then replaces the target, and it deletes the
    /// source only once the target is complete — so a disk dying mid-copy cannot
    /// both destroy the source and leave a half-copied <paramref name="target"/>.
    /// In every failure window some copy of the work still exists.
    /// </summary>
    private static void Move(string item, string target)
    {
        var directory = Directory.Exists(item);
        try
        {
            if (directory) Directory.Move(item, target);
            else File.Move(item, target);
            return;
        }
        catch (IOException) { /* other volume: copy, then remove the original */ }
        var sibling = Path.Combine(Path.GetDirectoryName(target)!, "." + Path.GetFileName(target) + ".partial");
        try
        {
            if (directory) CopyDirectory(item, sibling);
            else File.Copy(item, sibling, overwrite: true);
            if (directory) Directory.Move(sibling, target);
            else File.Move(sibling, target);
        }
        catch
        {
            try
            {
                if (Directory.Exists(sibling)) Directory.Delete(sibling, recursive: true);
                else File.Delete(sibling);
            }
            catch (IOException) { }
            throw;
        }
        if (directory) Directory.Delete(item, recursive: true);
        else File.Delete(item);
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        foreach (var directory in Directory.GetDirectories(source))
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Capture at most one second in and cache one frame no wider than 640. An
    /// encoder that fails to run or to finish means "no thumbnail" — the project
    /// stands — and is only logged.
    /// </summary>
    public static async Task WriteThumbnailAsync(string package, Project project)
    {
        try
        {
            var video = ProjectFiles.VideoPath(package, project);
            var seek = Math.Min(1, project.Duration / 2);
            await FFmpeg.RunAsync([
                "-v", "error", "-ss", FFmpeg.N(seek), "-i", video, "-frames:v", "1",
                "-vf", "scale='min(640,iw)':-2", "-q:v", "4", "-y",
                ProjectFiles.ThumbnailPath(package)
            ]);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            Log.Write(ex, "thumbnail");
        }
    }

    /// <summary>Recoverable deletion: into the platform trash, never a silent purge (docs/specs/08).</summary>
    public static void MoveToTrash(string path) => Trash.Move(path);
}
