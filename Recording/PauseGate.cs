using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TorveTra.Platform;

namespace TorveTra.Recording;

/// <summary>
/// Source-side timestamp gate. A buffer probe on a source pad shifts PTS/DTS
/// of buffers that follow a pause back by the time spent paused, and drops
/// buffers inside a pause entirely.
/// </summary>
internal sealed partial class PauseGate : IDisposable
{
    private const int ProbeTypeBuffer = 16;
    private const int ProbeDrop = 0;
    private const int ProbeOk = 1;
    private const int BufferPtsOffset = 72;
    private const int BufferDtsOffset = 80;
    private const ulong ClockTimeNone = 0xFFFFFFFFFFFFFFFFUL;
    private const int ProbeInfoDataOffset = 16;

    private GCHandle _self;

    [LibraryImport("libgstreamer-1.0.so.0")]
    private static partial void gst_pad_remove_probe(IntPtr pad, ulong id);

    [LibraryImport("libgstreamer-1.0.so.0")]
    private static partial IntPtr gst_mini_object_make_writable(IntPtr obj);

    // Returns a new reference; release it with gst_object_unref.
    [LibraryImport("libgstreamer-1.0.so.0")]
    internal static partial IntPtr gst_element_get_static_pad(
        IntPtr element, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    // (from, to) running-time spans; `to` is ClockTimeNone while paused.
    private (ulong from, ulong to)[] _pauses = Array.Empty<(ulong, ulong)>();
    private readonly List<(IntPtr pad, ulong probeId)> _probes = new();

    public PauseGate()
    {
        _self = GCHandle.Alloc(this);
    }

    /// <summary>Probes the src pad of each named gate the pipeline has; absent names are skipped.</summary>
    public unsafe void Attach(Pipeline pipeline, IEnumerable<string> gates)
    {
        foreach (var name in gates)
        {
            var element = pipeline.Element(name);
            if (element == IntPtr.Zero) continue;
            var pad = gst_element_get_static_pad(element, "src");
            GStreamer.gst_object_unref(element);
            if (pad != IntPtr.Zero)
                _probes.Add((pad, GStreamer.gst_pad_add_probe(pad, ProbeTypeBuffer, &OnBuffer, GCHandle.ToIntPtr(_self), IntPtr.Zero)));
        }
    }

    public void Pause(ulong runningTime)
    {
        _pauses = _pauses.Concat([(runningTime, ClockTimeNone)]).ToArray();
    }

    // Clamp to the pause's own start so a span never ends before it begins.
    public void Resume(ulong runningTime)
    {
        var pauses = _pauses.ToArray();
        if (pauses.Length == 0 || pauses[^1].to != ClockTimeNone) return;
        pauses[^1] = (pauses[^1].from, Math.Max(runningTime, pauses[^1].from));
        _pauses = pauses;
    }

    // False when the buffer falls inside a pause: '.to' is ClockTimeNone
    // while that pause is still open, so it compares greater than any pts.
    internal static bool Shift(
        (ulong from, ulong to)[] pauses, ulong time, out ulong shift)
    {
        shift = 0;
        foreach (var (from, to) in pauses)
        {
            if (time < from) break; // sorted ascending; nothing later applies
            if (time < to) return false;
            shift += to - from;
        }
        return true;
    }

    [UnmanagedCallersOnly]
    private static int OnBuffer(IntPtr pad, IntPtr info, IntPtr userData)
    {
        try
        {
            if (GCHandle.FromIntPtr(userData).Target is not PauseGate gate)
                return ProbeOk;
            var pauses = gate._pauses;
            if (pauses.Length == 0) return ProbeOk;

            var buf = Marshal.ReadIntPtr(info, ProbeInfoDataOffset);
            if (buf == IntPtr.Zero) return ProbeOk;
            var pts = (ulong)Marshal.ReadInt64(buf, BufferPtsOffset);
            if (pts == ClockTimeNone) return ProbeOk;

            if (!Shift(pauses, pts, out var shift)) return ProbeDrop;
            if (shift == 0) return ProbeOk;

            // Writable copy with both timestamps shifted back.
            buf = gst_mini_object_make_writable(buf);
            Marshal.WriteIntPtr(info, ProbeInfoDataOffset, buf);
            Marshal.WriteInt64(buf, BufferPtsOffset, (long)(pts - Math.Min(shift, pts)));
            var dts = (ulong)Marshal.ReadInt64(buf, BufferDtsOffset);
            if (dts != ClockTimeNone) Marshal.WriteInt64(buf, BufferDtsOffset,
                (long)(dts - Math.Min(shift, dts)));
            return ProbeOk;
        }
        catch { return ProbeOk; } // never let an exception reach native code
    }

    public void Dispose()
    {
        foreach (var (pad, id) in _probes)
        {
            gst_pad_remove_probe(pad, id);
            GStreamer.gst_object_unref(pad);
        }
        _probes.Clear();
        if (_self.IsAllocated) _self.Free();
    }
}
