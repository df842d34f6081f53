using System.Runtime.InteropServices;
using TorveTra.Platform;
using Xunit;

namespace TorveTra.Tests;

public class PipelineTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task PlaysToEndOfStream()
    {
        using var pipeline = Pipeline.Parse("audiotestsrc num-buffers=10 ! fakesink", false);
        var ended = 0;
        pipeline.EndOfStream += () => ended++;
        pipeline.Play();
        await pipeline.Playing.WaitAsync(Limit);
        await pipeline.Ended.WaitAsync(Limit);
        Assert.Equal(1, ended);
    }

    [Fact]
    public async Task PushedBuffersReachTheEnd()
    {
        using var pipeline = Pipeline.Parse("appsrc name=src format=time " +
            "caps=\"audio/x-raw,format=F32LE,rate=48000,channels=2,layout=interleaved\" ! fakesink", false);
        var source = pipeline.Element("src");
        pipeline.Play();
        var block = new float[960 * 2];
        var handle = GCHandle.Alloc(block, GCHandleType.Pinned);
        for (long i = 0; i < 5; i++)
        {
            var buffer = GStreamer.gst_buffer_new_allocate(IntPtr.Zero, (nuint)(block.Length * 4), IntPtr.Zero);
            GStreamer.gst_buffer_fill(buffer, 0, handle.AddrOfPinnedObject(), (nuint)(block.Length * 4));
            GStreamer.SetTimes(buffer, i * 20_000_000, 20_000_000);
            Assert.Equal(0, GStreamer.gst_app_src_push_buffer(source, buffer));
        }
        handle.Free();
        GStreamer.gst_app_src_end_of_stream(source);
        await pipeline.Ended.WaitAsync(Limit);
        GStreamer.gst_object_unref(source);
    }

    [Fact]
    public void UnknownElementFailsToParse() =>
        Assert.Throws<InvalidOperationException>(() => Pipeline.Parse("nosuchelement ! fakesink", false));

    [Fact]
    public async Task FailureWhilePlayingRaisesError()
    {
        using var pipeline = Pipeline.Parse("filesrc location=/nonexistent/file ! fakesink", false);
        string? error = null;
        pipeline.Error += message => error = message;
        pipeline.Play();
        await Assert.ThrowsAsync<InvalidOperationException>(() => pipeline.Ended.WaitAsync(Limit));
        Assert.NotNull(error);
    }
}
