using TorveTra.Core;
using Xunit;

namespace TorveTra.Tests;

public class WindowLogTests
{
    static readonly RectD Area = new(100, 0, 1000, 500);

    static WindowLook Look(double time, params (string Key, double X, double Y, double W, double H)[] windows)
        => new(time, [.. windows.Select(w => (w.Key, new RectD(w.X, w.Y, w.W, w.H)))]);

    static WindowLog Log(params double[] times) => new()
    {
        Snapshots = [.. times.Select((t, i) => new WindowSnapshot { Time = t, Windows = [new WindowPlace(i + 1, 0, 0, 0.5, 0.5)] })],
    };

    [Fact]
    public void TheLogTellsWhereEachWindowWasAndWhichIsUnderAnArea()
    {
        var looks = new[]
        {
            Look(1, ("editor", 350, 0, 500, 250), ("terminal", 100, 250, 1000, 250)),
            Look(2, ("editor", 600, 0, 500, 250), ("terminal", 100, 250, 1000, 250)),
        };

        var log = WindowLog.FromLooks(looks, _ => Area, 0.5, 10);

        Assert.Equal([0.5, 1.5], log.Snapshots.Select(s => s.Time));
        Assert.Equal(new RectD(0.25, 0, 0.5, 0.5), log.BoxOf(1, 1.0));
        Assert.Equal(new RectD(0.5, 0, 0.5, 0.5), log.BoxOf(1, 7));
        Assert.Equal(2, log.WindowUnder(new RectD(0.1, 0.6, 0.2, 0.2), 1));
        Assert.Null(log.BoxOf(3, 1));
    }

    [Theory]
    [InlineData(-1, 0)]
    [InlineData(0, 0)]
    [InlineData(0.999, 0)]
    [InlineData(1.5, 1)]
    [InlineData(2, 2)]
    [InlineData(9, 2)]
    public void TheSnapshotInEffectIsTheLastAtOrBeforeTheTime(double time, int index)
    {
        var log = Log(0, 1, 2);
        Assert.Same(log.Snapshots[index], log.At(time));
    }

    [Theory]
    [InlineData(0.45, 0.45, 0.1, 0.1, 1)]    // the centre is in both: the first listed wins
    [InlineData(0.35, 0.6, 0.3, 0.4, 2)]     // the centre is in neither: the one overlapping most
    [InlineData(0.85, 0.85, 0.1, 0.1, null)] // nothing there
    public void TheWindowUnderAnAreaHoldsItsCentreOrOverlapsItMost(double x, double y, double w, double h, int? expected)
    {
        var log = new WindowLog
        {
            Snapshots = [new WindowSnapshot { Windows = [new(1, 0, 0, 0.5, 0.5), new(2, 0.3, 0.3, 0.4, 0.4), new(3, 0, 0.79, 0.1, 0.1)] }],
        };

        Assert.Equal(expected, log.WindowUnder(new RectD(x, y, w, h), 0));
    }

    [Fact]
    public void LooksBecomeSnapshotsOnTheClipsClockWithoutRepeats()
    {
        var pauses = new PauseTimeline();
        pauses.PauseAt(2.5);
        pauses.ResumeAt(2.8);
        var looks = new[]
        {
            Look(20, ("a", 100, 0, 10, 10)),
            Look(0.1, ("a", 100, 0, 10, 10)),
            Look(1, ("a", 350, 0, 500, 250), ("tiny", 100, 100, 1, 50), ("away", 2000, 0, 100, 100)),
            Look(1.0004, ("a", 360, 0, 500, 250)),
            Look(2, ("a", 360, 0, 500, 250)),
            Look(3, ("b", 100, 250, 500, 250), ("a", 360, 0, 500, 250)),
        };

        var log = WindowLog.FromLooks(looks, t => t < 0.5 ? null : Area, 0, 10, pauses);

        Assert.Equal([1.0, 2.7], log.Snapshots.Select(s => s.Time));
        Assert.Equal([new WindowPlace(1, 0.26, 0, 0.5, 0.5)], log.Snapshots[0].Windows);
        Assert.Equal([2, 1], log.Snapshots[1].Windows.Select(p => p.Id));
    }

    [Fact]
    public void AnOverwriteThatRepeatsTheSnapshotBeforeIsDropped()
    {
        var looks = new[] { Look(1, ("a", 100, 0, 500, 250)), Look(2, ("a", 600, 0, 500, 250)), Look(2.0003, ("a", 100, 0, 500, 250)) };

        var log = WindowLog.FromLooks(looks, _ => Area, 0, 10);

        Assert.Equal(1.0, Assert.Single(log.Snapshots).Time);
    }

    [Fact]
    public void PlacesAreSavedAsCompactRowsAndShortRowsAreSkipped()
    {
        var log = Log(0, 1.5);

        var json = ProjectJson.Serialize(log, indented: false);
        var read = ProjectJson.Deserialize<WindowLog>("""{"snapshots":[{"time":1,"windows":[[7,0.1,0.2,0.3,0.4,9],[2,0.5],null]}]}""")!;

        Assert.Contains("\"windows\":[[2,0,0,0.5,0.5]]", json);
        Assert.Equal(log.Snapshots, ProjectJson.Deserialize<WindowLog>(json)!.Snapshots);
        Assert.Equal([new WindowPlace(7, 0.1, 0.2, 0.3, 0.4)], read.Snapshots[0].Windows);
        Assert.Equal(WindowLog.KWinInterval, read.Interval);
    }
}
