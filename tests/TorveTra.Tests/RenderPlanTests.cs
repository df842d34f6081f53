using TorveTra.Core;
using Xunit;

namespace TorveTra.Tests;

public class RenderPlanTests
{
    static readonly Project Project = new() { Name = "Demo", Duration = 10, PixelWidth = 1920, PixelHeight = 1080 };

    static PointerLog Log() => new()
    {
        Samples = [new PointerSample(0, 0.5, 0.5), new PointerSample(10, 0.6, 0.4)],
        Clicks = [new Click(1, 0.2, 0.2), new Click(5, 0.5, 0.5), new Click(8, 0.8, 0.8)],
        Keys = [new KeyPress(5.5, KeyKind.Letter), new KeyPress(9, KeyKind.Space)],
        Shortcuts = [new ShortcutPress(5.2, "Ctrl+C"), new ShortcutPress(7, "Ctrl+V")],
    };

    static IEnumerable<Span> Rounded(IEnumerable<Span> spans) => spans.Select(s => new Span(Math.Round(s.Lower, 9), Math.Round(s.Upper, 9)));

    static ProjectStyle Style()
    {
        var style = new ProjectStyle();
        style.Edits.Remove(new Span(4, 6), 10);
        return style;
    }

    [Fact]
    public void APlanZoomsOnTheKeptClicksAndMapsEverythingThroughTheEdits()
    {
        var plan = RenderPlan.Make(Project, Log(), Style());

        Assert.Equal(8, plan.Edits.Duration, 9);
        Assert.Equal([[1.0], [8.0]], plan.Camera.Segments.Select(s => s.ClickTimes));
        Assert.All(plan.Camera.Segments, s => Assert.Equal(1.8, s.Scale));
        Assert.Null(plan.Camera.Framing);
        Assert.Equal([(1.0, SoundKind.Click), (6.0, SoundKind.Click), (7.0, SoundKind.Space)],
            plan.Sounds.Select(s => (Math.Round(s.Time, 9), s.Kind)));
        Assert.Equal(["Ctrl+V"], plan.Shortcuts.Select(s => s.Keys));
    }

    [Theory]
    [InlineData("auto", 2)]
    [InlineData("off", 0)]
    [InlineData("edited", 1)]
    public void EditedZoomsReplaceTheAutomaticOnes(string mode, int count)
    {
        var style = Style();
        style.AutoZoom = mode == "auto";
        if (mode == "edited") style.Zooms = [new ZoomEdit(6.5, 9, depth: 2.2)];

        var zooms = RenderPlan.Make(Project, Log(), style).Camera.Segments;

        Assert.Equal(count, zooms.Count);
        if (mode == "edited") Assert.Equal((2.2, new FocusPoint(0.8, 0.8)), (zooms[0].Scale, zooms[0].Focus));
    }

    [Fact]
    public void ATallCanvasFramesTheRecordingAndZoomsHalfAsDeep()
    {
        var style = Style();
        style.Destination = ExportDestination.Shorts;

        var plan = RenderPlan.Make(Project, Log(), style);

        Assert.NotNull(plan.Camera.Framing);
        Assert.All(plan.Camera.Segments, s => Assert.Equal(1.4, s.Scale, 9));
    }

    [Fact]
    public void AnIntroCardIsNamedAfterThePackageAndPushesTheVideoBack()
    {
        var style = Style();
        style.Intro.IsOn = true;
        style.Intro.Length = 3;

        var plan = RenderPlan.Make(Project, Log(), style, package: "/nowhere/My demo.torvetra/");

        Assert.Equal("My demo", plan.Intro!.Title);
        Assert.Equal(3, plan.Edits.VideoStart, 9);
        Assert.Equal(4, plan.Sounds[0].Time, 9);
        Assert.Equal(0, plan.CameraPresence(1));
    }

    [Fact]
    public void TheCacheGivesBackTracksAndPlacementsWhileTheirInputsStay()
    {
        var cache = new RenderCache();
        var style = Style();

        var first = RenderPlan.Make(Project, Log(), style, cache: cache, cameraFile: "camera.mkv");
        var second = RenderPlan.Make(Project, Log(), style, cache: cache, cameraFile: "camera.mkv");
        style.CameraSize = 0.3;
        var third = RenderPlan.Make(Project, Log(), style, cache: cache, cameraFile: "camera.mkv");

        Assert.Same(first.Cursor, second.Cursor);
        Assert.Same(first.CameraPlacement, second.CameraPlacement);
        Assert.NotSame(first.CameraPlacement, third.CameraPlacement);
    }

    [Fact]
    public void TheCameraMovesOffThePointerAndComesHomeAMinimumStayAfterItLeaves()
    {
        var style = new ProjectStyle();
        var size = new SizeD(1920, 1080);
        var home = CameraBubbleGeometry.Frame(style, size);
        var over = new PointD(home.X + home.Width / 2, home.Y + home.Height / 2);

        var plan = CameraPlacement.Plan(style, size, 40, t => t is >= 2 and < 3 ? [over] : []);

        Assert.Equal(3, plan.Moves.Count);
        Assert.NotEqual(new CameraPlacement.Place(style), plan.Moves[1].Place);
        Assert.Equal(new CameraPlacement.Place(style), plan.Moves[2].Place);
        Assert.InRange(plan.Moves[2].Time - plan.Moves[1].Time, CameraPlacement.MinimumStay, CameraPlacement.MinimumStay + 0.5);
    }

    [Fact]
    public void MusicDucksUnderSpeechHeardOnTheOutputClock()
    {
        var samples = new float[10_000];
        for (int i = 1000; i < 2000; i++) samples[i] = i % 2 == 0 ? 0.5f : -0.5f;
        var levels = AudioLevels.Measure(samples, 1000);
        var style = Style();
        style.Edits = new EditList();
        style.Edits.Remove(new Span(0, 1), 10);
        style.Music = new BackgroundMusic { File = "missing.m4a" };

        var plan = RenderPlan.Make(Project, new PointerLog(), style, analysis: new AudioAnalysis { Mixed = levels });

        Assert.Equal(200, levels.Levels.Length);
        Assert.Equal(AudioLevels.Silence, levels.Levels[0]);
        Assert.Equal(-6.02, levels.Levels[30], 2);
        Assert.Equal([new Span(0.75, 2.25)], Rounded(levels.Heard(0.25, 0.5)));
        Assert.Equal([new Span(0, 1.25)], Rounded(plan.Heard));
        Assert.Null(plan.Music);
    }

    [Fact]
    public void SoundsVaryBySoundSetAndNeverPileUpInALane()
    {
        var log = new PointerLog { Keys = [.. Enumerable.Range(0, 40).Select(i => new KeyPress(i / 64.0, KeyKind.Letter))] };
        List<SoundEvent> Events(string set, bool typing = true) => SoundPlanner.Events(log, EditMap.Identity(10), true, typing, set);

        var lanes = SoundPlanner.Lanes(Events("mechanical"), 2);

        Assert.Equal(Events("mechanical"), Events("mechanical"));
        Assert.NotEqual(Events("mechanical").Select(e => e.Variant), Events("soft").Select(e => e.Variant));
        Assert.Empty(Events("soft", typing: false));
        Assert.Equal([10, 10], lanes.Select(l => l.Count));   // each lane takes a sound only 0.05 s after its last
    }
}
