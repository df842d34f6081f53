using System.Reflection;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Projects;
using Xunit;

namespace TorveTra.Tests;

/// <summary>The sample project, made once in a temp folder for the tests that read or export it.</summary>
public sealed class SampleFixture : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("torvetra-sample-").FullName;
    public string Package { get; }

    public SampleFixture()
    {
        // The shared settings are kept in the temp folder, so the user's own are never written.
        var preferences = Preferences.Load(Path.Combine(Folder, "settings.json"));
        typeof(Preferences).GetField("s_shared", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, preferences);
        preferences.ProjectsFolder = Path.Combine(Folder, "Projects");
        preferences.ExportFolder = Path.Combine(Folder, "Exports");
        Package = SampleProject.CreateAsync("Sample", Path.Combine(Folder, "Sample.torvetra")).GetAwaiter().GetResult();
    }

    public void Dispose() => Directory.Delete(Folder, true);
}

[CollectionDefinition("sample")]
public sealed class SampleCollection : ICollectionFixture<SampleFixture>;

[Collection("sample")]
public class ProjectsTests(SampleFixture sample)
{
    [Fact]
    public void AProjectIsSavedAndLoadedBack()
    {
        var package = Path.Combine(sample.Folder, "Saved.torvetra");
        Directory.CreateDirectory(package);
        var project = new Project { Name = "Saved", Duration = 4.5, PixelWidth = 1920, PixelHeight = 1080, AudioSources = [AudioSource.Microphone], VideoFile = "recording.mkv" };
        var log = new PointerLog { Samples = [new PointerSample(0.5, 0.25, 0.75)], Clicks = [new Click(0.5, 0.25, 0.75)] };
        var windows = new WindowLog { Snapshots = [new WindowSnapshot { Time = 1, Windows = [new WindowPlace(1, 0.1, 0.2, 0.5, 0.5)] }] };
        ProjectStore.Save(project, package);
        ProjectStore.Save(log, package);
        ProjectStore.Save(new ProjectStyle { Padding = 0.1 }, package);
        ProjectStore.Save(windows, package);

        var read = ProjectStore.Load(package);
        Assert.Equal(ProjectJson.Serialize(project), ProjectJson.Serialize(read.Project));
        Assert.Equal(log, ProjectStore.LoadPointer(package));
        Assert.Equal(0.1, ProjectStore.LoadStyle(package).Padding);
        Assert.Equal(windows.Snapshots, ProjectStore.LoadWindows(package).Snapshots);
        Assert.Contains(ProjectStore.Items(sample.Folder), p => p.Name == "Saved");
    }

    [Fact]
    public void TheSampleProjectIsMadeAndLoaded()
    {
        foreach (var file in new[] { "project.json", "pointer.json", "style.json", "thumbnail.jpg", "screencast.mp4", "camera.mp4" })
            Assert.True(File.Exists(Path.Combine(sample.Package, file)), file);

        var read = ProjectStore.Load(sample.Package);
        Assert.Equal(SampleProject.Duration, read.Project.Duration);
        Assert.Equal((2160, 1350), (read.Project.PixelWidth, read.Project.PixelHeight));
        var screen = MasterInfo.ReadAsync(read.VideoPath).GetAwaiter().GetResult();
        Assert.Equal((2160, 1350), (screen.Width, screen.Height));
        Assert.Equal(SampleProject.Duration, screen.Duration, 0.1);
        Assert.NotNull(read.CameraPath);
        Assert.Equal(SampleProject.Duration, MasterInfo.ReadAsync(read.CameraPath!).GetAwaiter().GetResult().Duration, 0.1);
        Assert.NotEmpty(ProjectStore.LoadPointer(sample.Package).Clicks);
    }

    [Fact]
    public void PlacingKeepsWhatIsThere()
    {
        var folder = Path.Combine(sample.Folder, "Place");
        var first = Path.Combine(sample.Folder, "a.txt");
        var second = Path.Combine(sample.Folder, "b.txt");
        File.WriteAllText(first, "1");
        File.WriteAllText(second, "2");
        var placed = ProjectStore.Place(first, "Clip", "txt", folder);
        var again = ProjectStore.Place(second, "Clip", "txt", folder);
        Assert.NotEqual(placed, again);
        Assert.Equal(("1", "2"), (File.ReadAllText(placed), File.ReadAllText(again)));
    }

    [Fact]
    public void AFolderWithoutAProjectIsRefused()
    {
        var empty = Directory.CreateTempSubdirectory("torvetra-empty-").FullName;
        try
        {
            Assert.ThrowsAny<IOException>(() => ProjectStore.Load(empty));
            Assert.Empty(ProjectStore.LoadWindows(empty).Snapshots);
            Assert.Empty(ProjectStore.LoadPointer(empty).Samples);
        }
        finally { Directory.Delete(empty, true); }
    }
}
