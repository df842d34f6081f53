using TorveTra.Core;
using Xunit;

namespace TorveTra.Tests;

public class ZoomPlannerTests
{
    static readonly ZoomSettings Settings = new();

    [Fact]
    public void ClicksBecomeOneZoomPerBurst()
    {
        var clicks = new[] { new Click(10, 0.5, 0.5), new Click(2, 0.2, 0.3), new Click(3, 0.8, 0.7) };

        var zooms = ZoomPlanner.Plan(clicks, 20, Settings);

        Assert.Equal(2, zooms.Count);
        var first = zooms[0];
        Assert.Equal([2.0, 3.0], first.ClickTimes);
        Assert.Equal((1.4, 2.4, 4.6, 5.6), (first.ZoomInStart, first.ZoomInEnd, first.ZoomOutStart, first.ZoomOutEnd));
        Assert.Equal(1.8, first.Scale);
        Assert.Equal(new FocusPoint(0.2, 0.3), first.Focus);
        var pan = Assert.Single(first.Pans);
        Assert.Equal(2.5, pan.Start, 9);
        Assert.Equal(new FocusPoint(0.8, 0.7), pan.To);
        Assert.Equal(9.4, zooms[1].ZoomInStart, 9);
        Assert.Equal(12.6, zooms[1].ZoomOutEnd, 9);
    }

    [Theory]
    [InlineData(0, 1.8)]
    [InlineData(10, 1.0)]
    public void NoLengthOrNoDepthPlansNothing(double duration, double depth)
    {
        var settings = new ZoomSettings { Depth = depth };
        Assert.Empty(ZoomPlanner.Plan([new Click(1, 0.5, 0.5)], duration, settings));
    }

    [Fact]
    public void AClickNearTheFocusKeepsItsTimeButMakesNoPan()
    {
        var zoom = Assert.Single(ZoomPlanner.Plan([new Click(2, 0.5, 0.5), new Click(3, 0.55, 0.45)], 20, Settings));

        Assert.Empty(zoom.Pans);
        Assert.Equal([2.0, 3.0], zoom.ClickTimes);
    }

    [Theory]
    [InlineData(9.8, 0.6, 1, 9.6)]   // late click: ramps shortened, the zoom ends with the clip
    [InlineData(9.8, 0.0, 0, 0)]     // no lead-in: under half a second left, no zoom
    [InlineData(10.5, 0.6, 0, 0)]    // a click past the end is left out
    public void ZoomsStayInsideTheClip(double time, double leadIn, int count, double zoomOutStart)
    {
        var settings = new ZoomSettings { LeadIn = leadIn };
        var zooms = ZoomPlanner.Plan([new Click(-1, 0.5, 0.5), new Click(time, 1.4, -0.2)], 10, settings);

        Assert.Equal(count, zooms.Count);
        if (count == 0) return;
        Assert.Equal(zoomOutStart, zooms[0].ZoomOutStart, 9);
        Assert.Equal(10, zooms[0].ZoomOutEnd, 9);
        Assert.Equal(new FocusPoint(1, 0), zooms[0].Focus);
    }

    [Fact]
    public void EditedZoomsTakeTheirFocusFromTheEditThenClicksThenPointer()
    {
        var edits = new[]
        {
            new ZoomEdit(1, 3, focus: new FocusPoint(1.5, 0.2)),
            new ZoomEdit(4, 6, depth: 2.5),
            new ZoomEdit(8, 10),
            new ZoomEdit(11, 11.05),          // too short
            new ZoomEdit(12, 14, depth: 1),   // no depth
        };
        var clicks = new[] { new Click(4.5, 0.3, 0.9) };

        var zooms = ZoomPlanner.Segments(edits, clicks, t => new FocusPoint(t / 10, 0.1), 20, Settings);

        Assert.Equal(3, zooms.Count);
        Assert.Equal(new FocusPoint(1, 0.2), zooms[0].Focus);
        Assert.Equal(new FocusPoint(0.3, 0.9), zooms[1].Focus);
        Assert.Equal(2.5, zooms[1].Scale);
        Assert.Equal(new FocusPoint(0.9, 0.1), zooms[2].Focus);   // where the pointer is once landed, at 9
        Assert.Equal((8.0, 9.0, 9.0, 10.0), (zooms[2].ZoomInStart, zooms[2].ZoomInEnd, zooms[2].ZoomOutStart, zooms[2].ZoomOutEnd));
    }

    [Theory]
    [InlineData(0.9, 0)]
    [InlineData(1.0, 0)]
    [InlineData(3.0, 1)]
    [InlineData(5.0, 0)]
    public void ProgressIsZeroOutsideAndOneWhileHolding(double time, double expected)
    {
        var segment = new ZoomSegment { ZoomInStart = 1, ZoomInEnd = 2, ZoomOutStart = 4, ZoomOutEnd = 5, Scale = 2 };
        Assert.Equal(expected, segment.Progress(time), 9);
    }
}
