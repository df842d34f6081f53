using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Projects;
using Xunit;

namespace TorveTra.Tests;

[Collection("sample")]
public class ExportTests(SampleFixture sample)
{
    /// <summary>The sample's 9 s less its 3.8 s cut.</summary>
    private const double Edited = 5.2;

    private string Staged(string extension) => Path.Combine(sample.Folder, Guid.NewGuid() + "." + extension);

    [Fact]
    public async Task ASecondVersionExportsAtItsOwnSize()
    {
        var style = ProjectStore.LoadStyle(sample.Package);
        style.SetVersion(VideoFormat.Square, true);
        Assert.Equal([VideoFormat.Landscape, VideoFormat.Square], style.ExportVersions);
        var staged = Staged("mp4");
        await new Exporter().ExportAsync(ProjectStore.Load(sample.Package), ProjectStore.LoadPointer(sample.Package),
            style.ForVersion(VideoFormat.Square), 10, staged, _ => { });

        var video = await MasterInfo.ReadAsync(staged);
        Assert.Equal((1080, 1080), (video.Width, video.Height));
        File.Delete(staged);
    }

    [Fact]
    public async Task TheSampleExportsToMp4()
    {
        var file = ProjectStore.Load(sample.Package);
        var style = ProjectStore.LoadStyle(sample.Package);
        var staged = Staged("mp4");
        await new Exporter().ExportAsync(file, ProjectStore.LoadPointer(sample.Package), style, 10, staged, _ => { });
        var placed = ProjectStore.Place(staged, "Sample", "mp4", Preferences.Shared.ExportPath);

        Assert.Equal(Path.Combine(sample.Folder, "Exports", "Sample.mp4"), placed);
        var video = await MasterInfo.ReadAsync(placed);
        Assert.Equal((1920, 1080), (video.Width, video.Height));
        Assert.Equal(10, video.FrameRate, 0.01);
        Assert.Equal(Edited, video.Duration, 0.15);
    }

    [Fact]
    public async Task TheSampleExportsToGif()
    {
        var file = ProjectStore.Load(sample.Package);
        var staged = Staged("gif");
        await new Exporter().ExportGifAsync(file, ProjectStore.LoadPointer(sample.Package), ProjectStore.LoadStyle(sample.Package), staged, _ => { });
        var target = Path.Combine(Preferences.Shared.ExportPath, "Sample.gif");
        ProjectStore.Replace(target, staged);

        var gif = await MasterInfo.ReadAsync(target);
        Assert.Equal((960, 540), (gif.Width, gif.Height));
        // A GIF's delays are whole hundredths, so 12 frames a second play at 12.5.
        Assert.InRange(gif.FrameRate, 12, 12.5);
        Assert.Equal(Edited, gif.Duration, 0.3);
    }

    [Fact]
    public async Task CancelStopsAnExportAndLeavesNoFile()
    {
        var file = ProjectStore.Load(sample.Package);
        var staged = Staged("mp4");
        var exporter = new Exporter();
        var started = new TaskCompletionSource();
        var export = exporter.ExportAsync(file, ProjectStore.LoadPointer(sample.Package), ProjectStore.LoadStyle(sample.Package), 30, staged,
            p => { if (p > 0.1) started.TrySetResult(); });
        await started.Task.WaitAsync(TimeSpan.FromSeconds(30));
        exporter.Cancel();

        await Assert.ThrowsAsync<ExportCanceledException>(() => export);
        Assert.False(File.Exists(staged));
    }

    [Fact]
    public async Task AProjectWithoutItsVideoIsRefused()
    {
        var package = Path.Combine(sample.Folder, "Empty.torvetra");
        Directory.CreateDirectory(package);
        ProjectStore.Save(new Project { Name = "Empty", Duration = 1, PixelWidth = 64, PixelHeight = 64 }, package);
        var staged = Staged("mp4");
        await Assert.ThrowsAnyAsync<Exception>(() =>
            new Exporter().ExportAsync(ProjectStore.Load(package), new PointerLog(), new ProjectStyle(), 10, staged, _ => { }));
        Assert.False(File.Exists(staged));
    }
}
