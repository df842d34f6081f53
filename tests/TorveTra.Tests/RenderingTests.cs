using TorveTra.Core;
using TorveTra.Rendering;
using SkiaSharp;
using Xunit;

namespace TorveTra.Tests;

public class RenderingTests
{
    private static SKBitmap Render(ProjectStyle style, SKImage source, double at, PointerLog? log = null)
    {
        var project = new Project { Name = "t", Duration = 4, PixelWidth = 320, PixelHeight = 180 };
        var plan = RenderPlan.Make(project, log ?? new PointerLog(), style, frameRate: 30);
        var bitmap = new SKBitmap(320, 180);
        using var canvas = new SKCanvas(bitmap);
        Compositor.Frame(canvas, at, source, plan, new SKSize(320, 180));
        return bitmap;
    }

    private static double Difference(SKBitmap a, SKBitmap b, SKRectI r)
    {
        double sum = 0;
        for (var y = r.Top; y < r.Bottom; y++)
            for (var x = r.Left; x < r.Right; x++)
            {
                SKColor p = a.GetPixel(x, y), q = b.GetPixel(x, y);
                sum += Math.Abs(p.Red - q.Red) + Math.Abs(p.Green - q.Green) + Math.Abs(p.Blue - q.Blue);
            }
        return sum / (r.Width * r.Height);
    }

    [Fact]
    public void ZoomBlurAndCaptionChangeTheFrameWhereTheyAre()
    {
        // Stripes, so a blur shows.
        using var stripes = new SKBitmap(320, 180);
        for (var y = 0; y < 180; y++)
            for (var x = 0; x < 320; x++)
                stripes.SetPixel(x, y, x / 4 % 2 == 0 ? SKColors.White : SKColors.Black);
        using var source = SKImage.FromBitmap(stripes);

        ProjectStyle Plain() => new() { AutoZoom = false, ShowCursor = false, MotionBlur = 0, Padding = 0 };
        using var plain = Render(Plain(), source, 2);

        var blurred = Plain();
        blurred.Blurs.Add(new BlurRegion { X = 0.05, Y = 0.1, Width = 0.3, Height = 0.3, Start = 0, End = 4 });
        blurred.Captions.Add(new CaptionCue(0, 4, "Hello there"));
        using var withBoth = Render(blurred, source, 2);
        // The blur sits top left (y down from 0.1 to 0.4), the caption at the bottom middle.
        Assert.True(Difference(plain, withBoth, new SKRectI(40, 30, 90, 60)) > 20);
        Assert.True(Difference(plain, withBoth, new SKRectI(120, 150, 200, 165)) > 20);
        Assert.True(Difference(plain, withBoth, new SKRectI(250, 30, 300, 60)) < 1);

        var zoomed = Plain();
        zoomed.Zooms = [new ZoomEdit { Start = 0.5, End = 3.5, Depth = 2, Focus = new FocusPoint(0.5, 0.5) }];
        using var withZoom = Render(zoomed, source, 2);
        Assert.True(Difference(plain, withZoom, new SKRectI(0, 0, 320, 180)) > 20);
    }

    [Fact]
    public void AZoomOnAClickNearTheTopShowsTheClickedSpot()
    {
        // A red spot where the click lands, at the top right, on grey.
        using var marked = new SKBitmap(320, 180);
        marked.Erase(SKColors.Gray);
        marked.Erase(SKColors.Red, new SKRectI(248, 19, 264, 35));
        using var source = SKImage.FromBitmap(marked);

        var style = new ProjectStyle { AutoZoom = true, ShowCursor = false, MotionBlur = 0, Padding = 0 };
        using var frame = Render(style, source, 2, new PointerLog { Clicks = [new Click(1, 0.8, 0.15)] });
        var red = new List<SKPointI>();
        for (var y = 0; y < 180; y++)
            for (var x = 0; x < 320; x++)
                if (frame.GetPixel(x, y) is { Red: > 200, Green: < 60 })
                    red.Add(new SKPointI(x, y));
        // Zoomed 1.8 times, the spot is larger than in the source and still at the top right.
        Assert.True(red.Count > 16 * 16 * 2, $"{red.Count} red pixels");
        Assert.InRange(red.Average(p => p.Y), 0, 90);
        Assert.InRange(red.Average(p => p.X), 160, 320);
    }

    [Fact]
    public void AWordOfAWordByWordTextStaysOnceItHasArrived()
    {
        var overlay = new TextOverlay { Text = "one two three four five six", Animation = TextAnimation.Words, Start = 0, End = 10 };
        double shown = 0;
        for (double time = 0; time < 3; time += 0.02)
        {
            var words = TextAnimator.Appearance(overlay, time)!.Words;
            double first = words.Count > 0 ? words[0].Opacity : 1;
            Assert.True(first >= shown, $"the first word fades back at {time:0.00} s");
            shown = first;
        }
    }
}
