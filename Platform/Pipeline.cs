using System.Runtime.InteropServices;

namespace TorveTra.Platform;

/// <summary>
/// A pipeline parsed from a gst-launch description. A background thread reads its bus:
/// <see cref="Playing"/> completes when it reaches playing, <see cref="Ended"/> at end of
/// stream, and an error faults both with an <see cref="InvalidOperationException"/>.
/// </summary>
public sealed partial class Pipeline : IDisposable
{
    private const string Library = GStreamer.Library;
    private const int StateNull = 1;
    private const int StatePlaying = 4;
    private const int StateChangeFailure = 0;
    private const int MessageEos = 1;
    private const int MessageError = 2;
    private const int MessageStateChanged = 64;
    private const int MessageTypeOffset = 64;
    private const int MessageSourceOffset = 80;
    private const int ErrorMessageOffset = 8;
    private const int FormatTime = 3;
    private const ulong PollNanoseconds = 100_000_000;

    private readonly IntPtr _pipeline;
    private readonly IntPtr _bus;
    private readonly Thread _watcher;
    private readonly TaskCompletionSource _playing = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _failedToStart;
    private int _disposed;

    /// <summary>Raised once, on the bus thread, with the first error's message.</summary>
    public event Action<string>? Error;

    /// <summary>Raised on the bus thread when the stream has ended.</summary>
    public event Action? EndOfStream;

    private Pipeline(IntPtr pipeline)
    {
        _pipeline = pipeline;
        _bus = gst_element_get_bus(pipeline);
        _watcher = new Thread(Watch) { IsBackground = true, Name = "TorveTra pipeline bus" };
        _watcher.Start();
    }

    /// <summary>
    /// Parses a description. With <paramref name="remapAudio"/>, every audio source takes its
    /// buffer times from the pipeline clock at capture (slave-method re-timestamp), so a
    /// recording's audio lines up with the video on the one clock.
    /// </summary>
    /// <exception cref="InvalidOperationException">GStreamer is missing or the description does not parse.</exception>
    public static Pipeline Parse(string description, bool remapAudio)
    {
        if (!GStreamer.IsAvailable) throw new InvalidOperationException("GStreamer is not installed");
        var pipeline = gst_parse_launch(description, out var error);
        if (error != IntPtr.Zero)
        {
            var message = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(error, ErrorMessageOffset));
            g_error_free(error);
            if (pipeline != IntPtr.Zero) GStreamer.gst_object_unref(pipeline);
            throw new InvalidOperationException(message);
        }
        if (pipeline == IntPtr.Zero) throw new InvalidOperationException("The pipeline did not parse");
        if (remapAudio) Retime(pipeline);
        return new Pipeline(pipeline);
    }

    /// <summary>Completes when the pipeline has reached playing.</summary>
    public Task Playing => _playing.Task;

    /// <summary>Completes at end of stream.</summary>
    public Task Ended => _ended.Task;

    /// <summary>The clock time, in nanoseconds, at which the pipeline's running time began.</summary>
    public ulong BaseTime => gst_element_get_base_time(_pipeline);

    /// <summary>The playing position in seconds, or null when the pipeline reports none.</summary>
    public double? Position =>
        _disposed == 0 && gst_element_query_position(_pipeline, FormatTime, out var position) && position >= 0
            ? position / 1e9
            : null;

    /// <summary>Starts playing; a failure shows in <see cref="Playing"/> and <see cref="Error"/>.</summary>
    public void Play()
    {
        if (gst_element_set_state(_pipeline, StatePlaying) == StateChangeFailure) _failedToStart = true;
    }

    /// <summary>Asks the sources to end the stream; <see cref="Ended"/> follows once the sinks have it.</summary>
    public void SendEndOfStream() => gst_element_send_event(_pipeline, gst_event_new_eos());

    /// <summary>The element of that name, as a new reference to release with gst_object_unref; zero when there is none.</summary>
    public IntPtr Element(string name) => gst_bin_get_by_name(_pipeline, name);

    private void Watch()
    {
        while (_disposed == 0 && !_ended.Task.IsCompleted)
        {
            var message = gst_bus_timed_pop_filtered(_bus, PollNanoseconds,
                MessageEos | MessageError | MessageStateChanged);
            if (message == IntPtr.Zero)
            {
                // The error that a failed start posts comes first, so this only covers a silent failure.
                if (_failedToStart) Fail("The pipeline did not start");
                continue;
            }
            try { Handle(message); }
            finally { gst_mini_object_unref(message); }
        }
    }

    private void Handle(IntPtr message)
    {
        switch (Marshal.ReadInt32(message, MessageTypeOffset))
        {
            case MessageStateChanged when Marshal.ReadIntPtr(message, MessageSourceOffset) == _pipeline:
                gst_message_parse_state_changed(message, out _, out var state, out _);
                if (state == StatePlaying) _playing.TrySetResult();
                break;
            case MessageEos:
                EndOfStream?.Invoke();
                _playing.TrySetResult();
                _ended.TrySetResult();
                break;
            case MessageError:
                gst_message_parse_error(message, out var error, out var debug);
                var text = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(error, ErrorMessageOffset)) ?? "GStreamer error";
                g_error_free(error);
                GStreamer.g_free(debug);
                Fail(text);
                break;
        }
    }

    // Only the bus thread calls this, and the watch stops once Ended has completed.
    private void Fail(string message)
    {
        Error?.Invoke(message);
        var failure = new InvalidOperationException(message);
        _playing.TrySetException(failure);
        _ended.TrySetException(failure);
    }

    private static unsafe void Retime(IntPtr pipeline)
    {
        var sources = gst_bin_iterate_sources(pipeline);
        gst_iterator_foreach(sources, &RetimeSource, IntPtr.Zero);
        gst_iterator_free(sources);
    }

    [UnmanagedCallersOnly]
    private static void RetimeSource(IntPtr item, IntPtr userData) =>
        gst_util_set_object_arg(g_value_get_object(item), "slave-method", "re-timestamp");

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        gst_element_set_state(_pipeline, StateNull);
        if (Thread.CurrentThread != _watcher) _watcher.Join();
        _playing.TrySetCanceled();
        _ended.TrySetCanceled();
        GStreamer.gst_object_unref(_bus);
        GStreamer.gst_object_unref(_pipeline);
    }

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr gst_parse_launch(string description, out IntPtr error);

    [LibraryImport(Library)]
    private static partial IntPtr gst_element_get_bus(IntPtr element);

    [LibraryImport(Library)]
    private static partial int gst_element_set_state(IntPtr element, int state);

    [LibraryImport(Library)]
    private static partial ulong gst_element_get_base_time(IntPtr element);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool gst_element_query_position(IntPtr element, int format, out long position);

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool gst_element_send_event(IntPtr element, IntPtr e);

    [LibraryImport(Library)]
    private static partial IntPtr gst_event_new_eos();

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr gst_bin_get_by_name(IntPtr bin, string name);

    [LibraryImport(Library)]
    private static partial IntPtr gst_bus_timed_pop_filtered(IntPtr bus, ulong timeout, int types);

    [LibraryImport(Library)]
    private static partial void gst_mini_object_unref(IntPtr obj);

    [LibraryImport(Library)]
    private static partial void gst_message_parse_state_changed(IntPtr message, out int old, out int state, out int pending);

    [LibraryImport(Library)]
    private static partial void gst_message_parse_error(IntPtr message, out IntPtr error, out IntPtr debug);

    [LibraryImport(Library)]
    private static partial IntPtr gst_bin_iterate_sources(IntPtr bin);

    [LibraryImport(Library)]
    private static unsafe partial int gst_iterator_foreach(IntPtr iterator,
        delegate* unmanaged<IntPtr, IntPtr, void> function, IntPtr userData);

    [LibraryImport(Library)]
    private static partial void gst_iterator_free(IntPtr iterator);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    private static partial void gst_util_set_object_arg(IntPtr obj, string name, string value);

    [LibraryImport("libgobject-2.0.so.0")]
    private static partial IntPtr g_value_get_object(IntPtr value);

    [LibraryImport("libglib-2.0.so.0")]
    private static partial void g_error_free(IntPtr error);
}
