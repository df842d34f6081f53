using TorveTra.Core;
using Xunit;

namespace TorveTra.Tests;

public class BlurFollowTests
{
    static BlurFollow Follow(params BlurFrame[] path) => new()
    {
        Target = BlurTarget.Area, Anchor = new BlurFrame(0, 0.1, 0.1, 0.2, 0.2), Path = [.. path],
    };

    /// <summary>Frames of 160×120 at 15 a second, up to 1 s, with a bright patterned 30 px square moving 3 px right and 1 px down a frame.</summary>
    static IEnumerable<AnalysisFrame> Frames(double from, double until)
    {
        for (int i = (int)Math.Round(from * 15); i <= Math.Min(Math.Round(until * 15), 15); i++)
        {
            var gray = new byte[160 * 120];
            for (int p = 0; p < gray.Length; p++)
            {
                int u = p % 160 - 20 - 3 * i, v = p / 160 - 30 - i;
                gray[p] = (byte)(u is < 0 or >= 30 || v is < 0 or >= 30 ? 20 : (u / 6 + v / 6) % 2 == 0 ? 240 : 150);
            }
            yield return new AnalysisFrame(i / 15.0, 160, 120, gray);
        }
    }

    [Fact]
    public void AKeyframeCorrectsTheAreaAroundItsMoment()
    {
        var follow = Follow(new BlurFrame(0, 0.1, 0.1, 0.2, 0.2), new BlurFrame(2, 0.5, 0.1, 0.2, 0.2));

        follow.SetKeyframe(new RectD(0.5, 0.3, 0.2, 0.2), 1.02);
        follow.SetKeyframe(new RectD(0.4, 0.2, 0.2, 0.2), 1);

        var key = Assert.Single(follow.Keyframes);
        Assert.Equal(key, follow.KeyframeAt(1.04));
        Assert.Null(follow.KeyframeAt(1.1));
        Assert.Equal(new RectD(0.4, 0.2, 0.2, 0.2), R(follow.AreaAt(1)));
        Assert.Equal(new RectD(0.45, 0.15, 0.2, 0.2), R(follow.AreaAt(1.5)));
        Assert.Equal(new RectD(0.5, 0.1, 0.2, 0.2), R(follow.AreaAt(3)));
        Assert.True(follow.RemoveKeyframe(0.97));
        Assert.Equal(new RectD(0.3, 0.1, 0.2, 0.2), R(follow.AreaAt(1)));
    }

    [Fact]
    public void FollowingAnAreaMovesTheBlurWithWhatIsInIt()
    {
        var follow = Follow();
        follow.Anchor = BlurFrame.Of(0, new RectD(15 / 160.0, 25 / 120.0, 40 / 160.0, 40 / 120.0));
        var seed = new RectD(43 / 160.0, 34 / 120.0, 40 / 160.0, 40 / 120.0);   // the square at frame 9, a pixel off
        follow.SetKeyframe(seed, 0.6);
        double reported = 0;

        var result = BlurFollowing.Follow(() => new AreaFollower(), follow, 0, 1, Frames,
            FollowProblem.NoPicture, p => reported = p);

        var last = result.Path[^1];
        Assert.Equal(seed, result.Path.Single(p => Math.Abs(p.Time - 0.6) < 1e-9).Rect);
        Assert.Equal(1, last.Time, 6);
        Assert.Equal(follow.Anchor.X + 45 / 160.0, last.X, 2);
        Assert.Equal(follow.Anchor.Y + 15 / 120.0, last.Y, 2);
        Assert.Empty(result.Lost);
        Assert.InRange(reported, 0.9, 1);
    }

    [Fact]
    public void FollowingFailsWithItsReason()
    {
        var error = Assert.Throws<FollowException>(() =>
            BlurFollowing.Follow(() => new AreaFollower(), Follow(), 0, 1, (_, _) => [], FollowProblem.NoFace));
        Assert.Equal(FollowProblem.NoPicture, error.Problem);
        error = Assert.Throws<FollowException>(() => BlurFollowing.FollowWindow(new WindowLog(), Follow(), 0, 1));
        Assert.Equal(FollowProblem.NoWindowData, error.Problem);
    }

    [Theory]
    [InlineData(2, 1.25, 0.15)]       // close keys blend linearly
    [InlineData(5, 1.5, 0.05)]        // far keys each fade over a second
    [InlineData(5, 4.75, 0.253125)]
    [InlineData(5, 0.5, 0.05)]        // before the first key
    public void KeyframeCorrectionsBlendWhenCloseAndFadeWhenFar(double second, double time, double x)
    {
        var follow = Follow(new BlurFrame(0, 0, 0, 0.1, 0.1));
        follow.SetKeyframe(new RectD(0.1, 0, 0.1, 0.1), 1);
        follow.SetKeyframe(new RectD(0.3, 0, 0.1, 0.1), second);

        Assert.Equal(x, follow.AreaAt(time).X, 9);
    }

    [Fact]
    public void WithoutAPathTheAnchorHoldsAndAShrinkingKeyNeverEmptiesTheBox()
    {
        var follow = Follow();
        follow.SetKeyframe(new RectD(0.6, 0.6, 0.1, 0.1), 1);
        Assert.Equal(follow.Anchor.Rect, follow.AreaAt(1));

        follow.Path = [new BlurFrame(0, 0, 0, 0.1, 0.1)];
        follow.SetKeyframe(new RectD(0, 0, 0.1, 0.1), 2);
        follow.Keyframes[0] = new BlurFrame(1, 0, 0, -0.5, 0.1);
        Assert.Equal(0.002, follow.AreaAt(1).Width, 9);
    }

    [Fact]
    public void SimplifiedDropsOnlyWhatTheBlendDrawsAnyway()
    {
        var path = new List<BlurFrame>
        {
            new(0, 0, 0, 0.1, 0.1), new(1, 0.1, 0, 0.1, 0.1), new(2, 0.2, 0, 0.1, 0.1),
            new(3, 0.6, 0, 0.1, 0.1), new(4, 0.6, 0, 0.1, 0.1), new(4.001, 0.6, 0, 0.1, 0.1), new(5, 0.6, 0, 0.1, 0.1),
        };

        Assert.Equal([0, 2, 3, 4, 4.001, 5], BlurFollow.Simplified(path).Select(p => p.Time));
    }

    [Fact]
    public void LostSpansRunFromOnToOffAndMerge()
    {
        var moments = new[] { (0.0, false), (1.0, true), (2.0, true), (3.0, false), (4.0, true) };

        Assert.Equal([new BlurSpan(1, 3), new BlurSpan(4, 6)], BlurFollow.Spans(moments, 6));
        Assert.Equal([new BlurSpan(1, 5), new BlurSpan(6, 7)],
            BlurFollow.Merged([new BlurSpan(3, 5), new BlurSpan(1, 3), new BlurSpan(2, 2.5), new BlurSpan(6, 7)]));
    }

    [Fact]
    public void AFollowSavesRoundedAndReadsBack()
    {
        var follow = Follow(new BlurFrame(0, 0.1234567, 0, 0.1, 0.1), new BlurFrame(0.5, 0.2, 0, 0.1, 0.1)) with
        {
            Target = BlurTarget.Window, Window = 3, Lost = [new BlurSpan(0.2, 0.3)],
        };
        follow.SetKeyframe(new RectD(0.3, 0.3, 0.1, 0.1), 0.25);

        var back = ProjectJson.Deserialize<BlurFollow>(ProjectJson.Serialize(follow))!;

        Assert.Equal(0.12346, back.Path[0].X);
        Assert.Equal(follow with { Path = [follow.Path[0] with { X = 0.12346 }, follow.Path[1]] }, back);
        Assert.Null(ProjectJson.Deserialize<BlurFollow>(ProjectJson.Serialize(follow with { Target = BlurTarget.Area }))!.Window);
    }

    const string Box = "\"anchor\":{\"time\":0,\"x\":0,\"y\":0,\"width\":1";

    [Theory]
    [InlineData("{" + Box + ",\"height\":1}}", "none")]
    [InlineData("""{"target":"cloud",""" + Box + ",\"height\":1}}", "none")]
    [InlineData("""{"target":"area",""" + Box + "}}", "none")]
    [InlineData("""{"target":"face",""" + Box + ""","height":1},"path":[1,0,0,1,1,0,0,0,1,1],"extra":[1]}""", "path 0, lost 0")]
    [InlineData("""{"target":"face",""" + Box + ""","height":1},"path":[0,0,0,1,1,1,0,0,1],"lost":[[1,2],[3,2],"x",[4,"5"]]}""", "path 1, lost 1")]
    public void AMalformedFollowLosesOnlyWhatCannotBeRead(string json, string expected)
    {
        var follow = ProjectJson.Deserialize<BlurFollow>(json);
        Assert.Equal(expected, follow is null ? "none" : $"path {follow.Path.Count}, lost {follow.Lost.Count}");
    }

    static RectD R(RectD r) => new(Math.Round(r.X, 9), Math.Round(r.Y, 9), Math.Round(r.Width, 9), Math.Round(r.Height, 9));
}
