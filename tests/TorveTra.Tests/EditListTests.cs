using TorveTra.Core;
using Xunit;

namespace TorveTra.Tests;

public class EditListTests
{
    [Fact]
    public void SplitAndRemoveShortenTheOutput()
    {
        var edits = new EditList();
        edits.Split(4, 10);
        edits.ToggleRemoved(4, 10);
        var map = new EditMap(edits, 10);
        Assert.Equal(4, map.Duration, 3);
    }

    [Fact]
    public void TrimRemovalAndSpeedMapSourceAndOutput()
    {
        var edits = new EditList();
        edits.SetTrim(20, start: 2, end: 18);
        edits.Split(5, 20);
        edits.Split(10, 20);
        edits.ToggleRemoved(5, 20);
        edits.SetSpeed(2, 10);

        var map = new EditMap(edits, 20);

        Assert.Equal([new Span(2, 5), new Span(10, 18)], edits.Kept(20));
        Assert.Equal(7, map.Duration, 9);
        Assert.Equal(12, map.SourceTime(4), 9);
        Assert.Equal(5, map.OutputTime(14), 9);
        Assert.Equal(3, map.OutputTime(7), 9);       // a cut-away moment lands where the next part starts
        Assert.Equal(0, map.OutputTime(1), 9);
        Assert.Equal(2, map.SpeedAtSource(12));
        Assert.False(map.ContainsSource(7));
        Assert.Equal(new EditMap.Cut(3, 5, 10, 3, 4), Assert.Single(map.Cuts));
    }

    [Fact]
    public void ASplitPieceKeepsWhatItHadOnBothHalves()
    {
        var edits = new EditList();
        edits.Split(6, 10);
        edits.ToggleRemoved(7, 10);
        edits.SetSpeed(4, 0);

        edits.Split(8, 10);
        edits.Split(3, 10);

        Assert.Equal(
            [(0.0, 3.0, false, 4.0), (3.0, 6.0, false, 4.0), (6.0, 8.0, true, 1.0), (8.0, 10.0, true, 1.0)],
            edits.Segments(10).Select(s => (s.Start, s.End, s.IsRemoved, s.Speed)));
        edits.ToggleRemoved(8.5, 10);
        Assert.Equal(3, edits.Parts(10).Count);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(10)]
    [InlineData(5.0000001)]
    public void SplitsAtTheEndsOrOnAnotherSplitAreIgnored(double time)
    {
        var edits = new EditList();
        edits.Split(5, 10);
        edits.Split(time, 10);
        Assert.Equal([5.0], edits.Splits);
    }

    [Theory]
    [InlineData(3.0, 8.0, 3, 8)]
    [InlineData(12.0, null, 10, 10)]
    [InlineData(null, -1.0, 0, 0)]
    [InlineData(4.0, 2.0, 4, 4)]
    public void TrimEdgesStayInOrderInsideTheRecording(double? start, double? end, double trimStart, double trimEnd)
    {
        var edits = new EditList();
        edits.SetTrim(10, start, end);
        Assert.Equal((trimStart, trimEnd), (edits.TrimStart, edits.End(10)));
    }

    [Fact]
    public void MovingTheTrimLosesNothingSetOnThePieces()
    {
        var edits = new EditList();
        edits.Remove(new Span(1, 2), 10);
        edits.SetTrim(10, start: 3);
        Assert.DoesNotContain(edits.Segments(10), s => s.IsRemoved);

        edits.SetTrim(10, start: 0);
        Assert.Equal([new Span(0, 1), new Span(2, 10)], edits.Kept(10));
    }

    [Fact]
    public void RemovingAStretchSplitsAtItsEdgesAndTakesEveryPieceInside()
    {
        var edits = new EditList();
        edits.Split(4, 10);
        edits.SetSpeed(2, new Span(1, 3), 10);

        edits.Remove(new Span(2, 6), 10);

        Assert.Equal([1.0, 2.0, 3.0, 4.0, 6.0], edits.Splits);
        Assert.Equal([new Span(0, 1), new Span(1, 2), new Span(6, 10)], edits.Kept(10));
        Assert.Equal([1.0, 2.0], edits.Speeds.Keys.Order());   // the split carried the speed over
        edits.SetSpeed(1, 1.5);
        Assert.Equal([2.0], edits.Speeds.Keys);
    }

    [Fact]
    public void SpeedChangesAreNoCutsAndFastPartsJoinThePaddingInQuietSpans()
    {
        var edits = new EditList();
        edits.SetSpeed(4, new Span(2, 4), 10);
        edits.SetSpeed(8, new Span(4, 6), 10);

        var map = new EditMap(edits, 10, intro: 1, outro: 2);

        Assert.Equal(9.75, map.Duration, 9);
        Assert.Empty(map.Cuts);
        Assert.Equal([new Span(0, 1), new Span(3, 3.75), new Span(7.75, 9.75)], map.QuietSpans);
        Assert.Equal(0, map.SourceTime(0.5));
        Assert.Equal(10, map.SourceTime(9));
        Assert.Null(map.RangeAtOutput(9));
        Assert.Equal(4, map.SpeedAtOutput(3.2), 9);
    }

    [Fact]
    public void AFrameRightAtACutIsTakenFromAfterIt()
    {
        var edits = new EditList();
        edits.Remove(new Span(0.1, 0.5), 2);
        edits.Remove(new Span(0.7, 1), 2);

        var map = new EditMap(edits, 2);

        Assert.Equal([0.1, 0.3], map.Cuts.Select(c => c.Time));
        Assert.All(map.Cuts, c => Assert.Equal((c.To, c.To), (map.SourceTime(c.Time), map.RangeAtOutput(c.Time)!.Value.Start)));
    }

    [Fact]
    public void RemovingEverythingStillLeavesTheWholeRecordingToPlay()
    {
        var edits = new EditList();
        edits.ToggleRemoved(0, 10);

        var map = new EditMap(edits, 10);

        Assert.Empty(edits.Kept(10));
        Assert.Equal(10, map.Duration, 9);
        Assert.Equal(map, EditMap.Identity(10));
    }
}
