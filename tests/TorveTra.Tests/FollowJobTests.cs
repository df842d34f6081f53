using TorveTra.Core;
using TorveTra.Media;
using TorveTra.Tracking;
using Xunit;

namespace TorveTra.Tests;

public class FollowJobTests
{
    [Fact]
    public async Task ABlurFollowsAnAreaThatMovesAcrossTheFootage()
    {
        string folder = Directory.CreateTempSubdirectory("torvetra-follow-").FullName;
        try
        {
            // A textured square that moves 60 pixels a second to the right over 3 s.
            string video = Path.Combine(folder, "screen.mp4");
            await FFmpeg.RunAsync(["-v", "error", "-f", "lavfi", "-i", "color=c=gray:s=320x240:r=15:d=3",
                "-f", "lavfi", "-i", "testsrc=s=40x40:r=15:d=3",
                "-filter_complex", "[0][1]overlay=x='20+t*60':y=100", "-c:v", "mpeg4", "-q:v", "2", "-y", video]);
            var region = new BlurRegion
            {
                X = 20 / 320.0, Y = 0.4, Width = 40 / 320.0, Height = 40 / 240.0, Start = 0, End = 3,
                Follow = new BlurFollow
                {
                    Target = BlurTarget.Area,
                    Anchor = BlurFrame.Of(0, new RectD(20 / 320.0, 100 / 240.0, 40 / 320.0, 40 / 240.0)),
                },
            };

            FollowResult result = await FollowJob.RunAsync(folder, video, 3, region, _ => { }, CancellationToken.None);

            RectD late = BlurFollow.Interpolate(result.Path, 2)!.Value;
            Assert.InRange(late.X * 320, 120, 160);   // 20 + 2 × 60 = 140
            Assert.InRange(late.Y * 240, 90, 110);
            Assert.Empty(result.Lost);
        }
        finally { Directory.Delete(folder, true); }
    }
}
