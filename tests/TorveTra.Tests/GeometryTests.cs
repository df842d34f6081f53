using TorveTra.Core;
using Xunit;

namespace TorveTra.Tests;

public class GeometryTests
{
    [Fact]
    public void RectanglesKeepEveryEdgeWhereItBelongs()
    {
        var a = new RectD(1, 2, 3, 4);

        Assert.Equal(new RectD(2, 4, 2, 2), a.Intersection(new RectD(2, 4, 5, 5)));
        Assert.True(a.Intersection(new RectD(4, 2, 1, 1)).IsEmpty);   // touching edges share nothing
        Assert.Equal(new RectD(-1, 2, 5, 6), a.Union(new RectD(-1, 5, 2, 3)));
        Assert.Equal(a, a.Union(new RectD(50, 50, 0, 10)));
        Assert.Equal(new RectD(0, 1, 3, 3), new RectD(0.5, 1.2, 2.4, 2.6).Integral());
        Assert.Equal(new RectD(0, 1, 5, 6), a.Inset(-1, -1));
        Assert.True(a.Contains(new PointD(4, 6)));
        Assert.False(a.Contains(new PointD(4.01, 6)));
    }

    [Fact]
    public void AffineAppliesInTheOrderTheStepsAreChained()
    {
        var zoom = Affine.Translation(-10, -20).Then(Affine.Scale(2, 2)).Then(Affine.Translation(100, 50));
        var turn = Affine.Rotation(Math.PI / 2);

        Assert.Equal(new PointD(100, 50), new PointD(10, 20).Applying(zoom));
        Assert.Equal(new PointD(102, 56), new PointD(11, 23).Applying(zoom));
        var down = turn.Apply(new PointD(1, 0));   // a quarter turn clockwise on screen
        Assert.Equal(0, down.X, 12);
        Assert.Equal(1, down.Y, 12);
        var both = Affine.Scale(2, 1).Then(turn).Apply(new PointD(1, 0));
        Assert.Equal(2, both.Y, 12);
    }
}
