using Avalonia;
using Avalonia.Headless;
using System.Reflection;
using TorveTra.Core;
using TorveTra.Editor;
using TorveTra.Media;
using TorveTra.Projects;
using Xunit;

namespace TorveTra.Tests;

/// <summary>A short made recording, and the headless UI thread the editor's timers and posts run on.</summary>
public sealed class EditorFixture : IDisposable
{
    public const double Duration = 8;
    public string Folder { get; } = Directory.CreateTempSubdirectory("torvetra-editor-").FullName;
    public HeadlessUnitTestSession Session { get; } = HeadlessUnitTestSession.StartNew(typeof(Application));
    readonly string _video;

    public EditorFixture()
    {
        SampleFixture.UseSettingsIn(Folder);
        _video = Path.Combine(Folder, "screen.mp4");
        FFmpeg.RunAsync(["-v", "error", "-f", "lavfi", "-i", $"testsrc=size=320x240:rate=15:duration={Duration}",
            "-c:v", "mpeg4", "-y", _video]).GetAwaiter().GetResult();
    }

    /// <summary>A project of its own for each test: the recording, a still pointer, no automatic zooms.</summary>
    public ProjectFile Make(string name)
    {
        var package = Path.Combine(Folder, name + ".torvetra");
        Directory.CreateDirectory(package);
        File.Copy(_video, Path.Combine(package, "screen.mp4"));
        ProjectStore.Save(new Project { Name = name, Duration = Duration, PixelWidth = 320, PixelHeight = 240, AudioSources = [], VideoFile = "screen.mp4" }, package);
        ProjectStore.Save(new PointerLog { Samples = [new PointerSample(0, 0.5, 0.5), new PointerSample(Duration, 0.5, 0.5)] }, package);
        ProjectStore.Save(new ProjectStyle { AutoZoom = false }, package);
        return ProjectStore.Load(package);
    }

    /// <summary>Runs a test on the UI thread with an editor on its own project.</summary>
    public void Edit(string name, Func<EditorModel, Task> test) =>
        Session.Dispatch(async () =>
        {
            using var model = new EditorModel(Make(name));
            await test(model);
            return true;
        }, CancellationToken.None).GetAwaiter().GetResult();

    public void Dispose()
    {
        Session.Dispose();
        Directory.Delete(Folder, true);
    }
}

public class EditorTests(EditorFixture editor) : IClassFixture<EditorFixture>
{
    [Fact]
    public void ASplitAndADeleteChangeTheOutputDuration() => editor.Edit("Cut", model =>
    {
        model.Seek(5);
        model.SplitAtPlayhead();
        Assert.Equal(2, model.EditSegments.Count);
        Assert.Equal(EditorFixture.Duration, model.OutputDuration, 2);
        model.ToggleTargetSegment();
        Assert.Equal(5, model.OutputDuration, 2);
        return Task.CompletedTask;
    });

    [Fact]
    public void AZoomAddedAndMovedShowsInTheRenderPlan() => editor.Edit("Zoom", model =>
    {
        model.Seek(1);
        model.AddZoom();
        var zoom = Assert.Single(model.ZoomItems);
        Assert.Equal(zoom.Start, Assert.Single(model.Plan.Camera.Segments).ZoomInStart, 3);
        model.MoveZoom(zoom.Id, 1.5);
        Assert.Equal(zoom.Start + 1.5, Assert.Single(model.Plan.Camera.Segments).ZoomInStart, 3);
        return Task.CompletedTask;
    });

    [Fact]
    public void UndoRestoresThePreviousEdit() => editor.Edit("Undo", model =>
    {
        model.Seek(3);
        model.SplitAtPlayhead();
        model.ToggleTargetSegment();
        Assert.Equal(3, model.OutputDuration, 2);
        model.Undo();
        Assert.Equal(2, model.EditSegments.Count);
        Assert.Equal(EditorFixture.Duration, model.OutputDuration, 2);
        model.Redo();
        Assert.Equal(3, model.OutputDuration, 2);
        return Task.CompletedTask;
    });

    [Fact]
    public void TheAutosavedProjectLoadsBackWithTheEdits() => editor.Edit("Saved", async model =>
    {
        model.Seek(4);
        model.SplitAtPlayhead();
        model.ToggleTargetSegment();
        model.AddZoom();
        // the save waits for a pause in the changes; the model stays open, so only the autosave has written
        await Task.Delay(1500);
        using var loaded = new EditorModel(ProjectStore.Load(model.Package));
        Assert.Equal(4, loaded.OutputDuration, 2);
        Assert.Equal(model.ZoomItems.Select(z => (z.Id, z.Start, z.End)), loaded.ZoomItems.Select(z => (z.Id, z.Start, z.End)));
    });

    [Fact]
    public void PlayingMovesThePlayheadAtRealSpeed() => editor.Edit("Play", async model =>
    {
        model.Seek(1);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        model.TogglePlayback();
        await Task.Delay(2500);
        Assert.True(model.IsPlaying);
        Assert.Equal(1 + clock.Elapsed.TotalSeconds, model.OutputTime, 0.25);
    });

    [Fact]
    public void MusicChosenInTheEditorIsMixedIntoThePreview() => editor.Edit("Music", async model =>
    {
        var render = typeof(PreviewPlayer).GetMethod("Render", BindingFlags.NonPublic | BindingFlags.Instance)!;
        float Loudest() => ((float[])render.Invoke(model.Player, [4800])!).Max(Math.Abs);
        var tone = Path.Combine(editor.Folder, "tone.m4a");
        await FFmpeg.RunAsync(["-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=4", "-y", tone]);
        await Task.Delay(1000);
        Assert.Equal(0, Loudest());

        model.SetMusic(tone);
        for (int i = 0; i < 100 && Loudest() == 0; i++) await Task.Delay(100);

        Assert.NotEqual(0, Loudest());
    });

    [Fact]
    public void EachVersionExportsUnderANameOfItsOwn()
    {
        var style = new ProjectStyle();
        var names = Enum.GetValues<VideoFormat>().Select(v => FileNaming.ExportName("Demo", style.Destination, style.ResolvedOutput, v)).ToList();
        Assert.Equal(names.Count, names.Distinct().Count());
        Assert.Contains(FileNaming.ExportName("Demo", style.Destination, style.ResolvedOutput), names);
    }
}
