using System.Runtime.InteropServices;
using TorveTra.Core;
using TorveTra.Foundation;

namespace TorveTra.Recording;

/// <summary>
/// Logs what the pointer, the keyboard and the windows do while a recording runs, every entry
/// stamped on <see cref="InputDevices.Now"/>. On X11 (Source "x11") a thread of its own polls the
/// pointer's place, takes clicks and scrolls from XInput2's raw button events (or, without
/// XInput2, from changes in the button state), takes the cursor's picture through XFixes whenever
/// it changes, and reads the windows' frames and stacking from the window manager's hints. Keys
/// come from the kernel's input devices where they can be read. The lists are complete once
/// <see cref="DisposeAsync"/> has returned.
/// </summary>
public sealed partial class PointerTracker : IAsyncDisposable
{
    private const string X11 = "libX11.so.6";
    private const string XFixes = "libXfixes.so.3";
    private const string XInput = "libXi.so.6";
    private const int PollMilliseconds = 16;
    private const double WindowInterval = 0.2;
    private const int GenericEvent = 35;
    private const int RawButtonPress = 15;         // XI_RawButtonPress
    private const int AllMasterDevices = 1;        // XIAllMasterDevices
    private const int CursorNotify = 1;            // XFixesCursorNotify
    private const uint Buttons123 = 0x700;         // Button1Mask | Button2Mask | Button3Mask
    private const int IsViewable = 2;

    /// <summary>One pointer place in root-window pixels.</summary>
    public readonly record struct Position(double Time, double X, double Y);

    /// <summary>One cursor picture: premultiplied BGRA pixels, its size and hot spot.</summary>
    public sealed record CursorPicture(string Name, int Width, int Height, int HotX, int HotY, byte[] Bgra);

    /// <summary>One window as it stood from <paramref name="Time"/> on, in root-window pixels.</summary>
    public readonly record struct WindowGeometry(double Time, string Id,
        double FrameX, double FrameY, double FrameWidth, double FrameHeight,
        double ClientX, double ClientY, double ClientWidth, double ClientHeight,
        bool Visible, bool Active);

    /// <summary>"x11" when the pointer is followed through the X server; null when it is not followed.</summary>
    public string? Source { get; private set; }

    public List<Position> Positions { get; } = [];
    public List<(double Time, ClickButton Button)> Clicks { get; } = [];
    /// <summary>Locked on itself while written.</summary>
    public List<(double Time, CursorPicture? Picture)> Cursors { get; } = [];
    public List<KeyPress> Keys { get; } = [];
    public List<ShortcutPress> Shortcuts { get; } = [];
    public List<double> Scrolls { get; } = [];
    public List<WindowGeometry> Windows { get; } = [];
    /// <summary>The windows' order from each time on, frontmost first.</summary>
    public List<(double Time, List<string> Order)> Stacking { get; } = [];

    private readonly bool _typing;
    private readonly bool _shortcuts;
    private readonly HashSet<int> _held = [];
    private IDisposable? _keys;
    private Thread? _thread;
    private volatile bool _stop;

    private PointerTracker(bool typing, bool shortcuts)
    {
        _typing = typing;
        _shortcuts = shortcuts;
    }

    private static bool? _canFollow;

    /// <summary>Whether the pointer and its cursor picture can be followed on this desktop.</summary>
    public static Task<bool> CanFollowAsync() => Task.Run(() =>
    {
        if (_canFollow is { } known) return known;
        var display = OpenDisplay();
        if (display == IntPtr.Zero) return false;
        try { return (_canFollow = XFixesQueryExtension(display, out _, out _) != 0).Value; }
        catch (DllNotFoundException) { return false; }
        finally { XCloseDisplay(display); }
    });

    /// <summary>Starts logging; typing and shortcuts are logged only as these ask.</summary>
    public static async Task<PointerTracker> StartAsync(bool recordTyping, bool recordShortcuts)
    {
        var tracker = new PointerTracker(recordTyping, recordShortcuts);
        if (recordTyping || recordShortcuts) tracker._keys = InputDevices.Watch(tracker.OnKey);
        if (await CanFollowAsync())
        {
            var started = new TaskCompletionSource();
            tracker._thread = new Thread(() => tracker.Run(started)) { IsBackground = true, Name = "Pointer" };
            tracker._thread.Start();
            await started.Task;
        }
        return tracker;
    }

    private static IntPtr OpenDisplay()
    {
        if (Environment.GetEnvironmentVariable("DISPLAY") is not { Length: > 0 } display) return IntPtr.Zero;
        try { return XOpenDisplay(display); }
        catch (DllNotFoundException) { return IntPtr.Zero; }
    }

    // --- Keys ---

    private static bool IsModifier(int code) => code is 29 or 97 or 42 or 54 or 56 or 100 or 125 or 126;

    private void OnKey(double time, int code, bool down)
    {
        if (!down) { _held.Remove(code); return; }
        if (IsModifier(code)) { _held.Add(code); return; }
        // Shift alone types; Ctrl, Alt or Super make a shortcut.
        if (_held.Any(c => c is not (42 or 54)))
        {
            if (_shortcuts) Shortcuts.Add(new ShortcutPress(time, ShortcutLabel(code)));
        }
        else if (_typing) Keys.Add(new KeyPress(time, KeyPress.KindForKeyCode(code)));
    }

    private string ShortcutLabel(int code)
    {
        var parts = new List<string>();
        if (_held.Contains(29) || _held.Contains(97)) parts.Add("Ctrl");
        if (_held.Contains(56) || _held.Contains(100)) parts.Add("Alt");
        if (_held.Contains(42) || _held.Contains(54)) parts.Add("Shift");
        if (_held.Contains(125) || _held.Contains(126)) parts.Add("Super");
        parts.Add(KeyName(code));
        return string.Join("+", parts);
    }

    private static string KeyName(int code) => code switch
    {
        >= 2 and <= 11 => "1234567890"[code - 2].ToString(),
        >= 16 and <= 25 => "QWERTYUIOP"[code - 16].ToString(),
        >= 30 and <= 38 => "ASDFGHJKL"[code - 30].ToString(),
        >= 44 and <= 50 => "ZXCVBNM"[code - 44].ToString(),
        >= 59 and <= 68 => $"F{code - 58}",
        87 => "F11", 88 => "F12",
        1 => "Esc", 14 => "Backspace", 15 => "Tab", 28 => "Enter", 57 => "Space", 111 => "Delete",
        103 => "Up", 108 => "Down", 105 => "Left", 106 => "Right",
        102 => "Home", 107 => "End", 104 => "PageUp", 109 => "PageDown",
        _ => $"Key{code}",
    };

    // --- X11 ---

    private unsafe void Run(TaskCompletionSource started)
    {
        var display = OpenDisplay();
        if (display == IntPtr.Zero) { started.SetResult(); return; }
        Source = "x11";
        try
        {
            InstallErrorHandler();
            var root = XDefaultRootWindow(display);
            XFixesQueryExtension(display, out var fixesEvent, out _);
            XFixesSelectCursorInput(display, root, 1);
            var xi = SelectRawButtons(display, root);
            XFlush(display);
            var atoms = new Atoms(display);
            TakeCursor(display);
            started.SetResult();

            var eventBuffer = stackalloc byte[192];
            uint lastMask = 0;
            double lastX = double.NaN, lastY = double.NaN, nextWindows = 0;
            var lastWindows = new Dictionary<string, WindowGeometry>();
            List<string> lastOrder = [];
            while (!_stop)
            {
                while (XPending(display) > 0)
                {
                    XNextEvent(display, eventBuffer);
                    var type = *(int*)eventBuffer;
                    if (type == fixesEvent + CursorNotify) TakeCursor(display);
                    else if (type == GenericEvent && xi is { } opcode && *(int*)(eventBuffer + 32) == opcode
                        && XGetEventData(display, eventBuffer) != 0)
                    {
                        if (*(int*)(eventBuffer + 36) == RawButtonPress)
                            OnButton(InputDevices.Now, *(int*)(*(byte**)(eventBuffer + 48) + 56));
                        XFreeEventData(display, eventBuffer);
                    }
                }

                var now = InputDevices.Now;
                if (XQueryPointer(display, root, out _, out _, out var x, out var y, out _, out _, out var mask) != 0)
                {
                    if (x != lastX || y != lastY) Positions.Add(new Position(now, x, y));
                    (lastX, lastY) = (x, y);
                    // Without XInput2, a button that went down since the last poll is a click.
                    if (xi is null)
                    {
                        var pressed = mask & ~lastMask & Buttons123;
                        if ((pressed & 0x100) != 0) OnButton(now, 1);
                        if ((pressed & 0x200) != 0) OnButton(now, 2);
                        if ((pressed & 0x400) != 0) OnButton(now, 3);
                    }
                    lastMask = mask;
                }
                if (now >= nextWindows)
                {
                    nextWindows = now + WindowInterval;
                    ReadWindows(display, root, atoms, now, lastWindows, ref lastOrder);
                }
                Thread.Sleep(PollMilliseconds);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Log.Write(error, "following the pointer");
            started.TrySetResult();
        }
        finally { XCloseDisplay(display); }
    }

    private void OnButton(double time, int button)
    {
        switch (button)
        {
            case 1: Clicks.Add((time, ClickButton.Left)); break;
            case 3: Clicks.Add((time, ClickButton.Right)); break;
            case >= 4 and <= 7: Scrolls.Add(time); break;
            default: Clicks.Add((time, ClickButton.Other)); break;
        }
    }

    // The XInput opcode when raw button presses are selected on the root window, else null.
    private static unsafe int? SelectRawButtons(IntPtr display, ulong root)
    {
        try
        {
            if (XQueryExtension(display, "XInputExtension", out var opcode, out _, out _) == 0) return null;
            int major = 2, minor = 2;
            if (XIQueryVersion(display, ref major, ref minor) != 0) return null;
            var bits = stackalloc byte[4];
            bits[RawButtonPress / 8] = 1 << (RawButtonPress % 8);
            var mask = new EventMask { DeviceId = AllMasterDevices, Length = 4, Mask = bits };
            return XISelectEvents(display, root, &mask, 1) == 0 ? opcode : null;
        }
        catch (DllNotFoundException) { return null; }
    }

    private unsafe void TakeCursor(IntPtr display)
    {
        var image = XFixesGetCursorImage(display);
        if (image == IntPtr.Zero) return;
        try
        {
            var p = (byte*)image;
            int width = *(ushort*)(p + 4), height = *(ushort*)(p + 6);
            int hotX = *(ushort*)(p + 8), hotY = *(ushort*)(p + 10);
            var pixels = *(ulong**)(p + 24);
            var name = Marshal.PtrToStringUTF8(*(IntPtr*)(p + 40)) ?? "";
            // Each pixel is premultiplied ARGB in the low 32 bits of a long: little-endian BGRA.
            var bgra = new byte[width * height * 4];
            fixed (byte* b = bgra)
                for (int i = 0; i < width * height; i++) ((uint*)b)[i] = (uint)pixels[i];
            var picture = new CursorPicture(name, width, height, hotX, hotY, bgra);
            lock (Cursors) Cursors.Add((InputDevices.Now, picture));
        }
        finally { XFree(image); }
    }

    private sealed class Atoms(IntPtr display)
    {
        public readonly ulong Stacking = XInternAtom(display, "_NET_CLIENT_LIST_STACKING", 0);
        public readonly ulong ActiveWindow = XInternAtom(display, "_NET_ACTIVE_WINDOW", 0);
        public readonly ulong FrameExtents = XInternAtom(display, "_NET_FRAME_EXTENTS", 0);
    }

    // The managed windows bottom to top: the window manager's stacking list, else the root's
    // mapped children.
    private static unsafe List<ulong> StackingOrder(IntPtr display, ulong root, Atoms atoms)
    {
        var listed = Property(display, root, atoms.Stacking);
        if (listed.Count > 0) return listed;
        var order = new List<ulong>();
        if (XQueryTree(display, root, out _, out _, out var children, out var count) == 0) return order;
        for (int i = 0; i < count; i++) order.Add(((ulong*)children)[i]);
        if (children != IntPtr.Zero) XFree(children);
        return order;
    }

    private unsafe void ReadWindows(IntPtr display, ulong root, Atoms atoms, double now,
        Dictionary<string, WindowGeometry> last, ref List<string> lastOrder)
    {
        var active = Property(display, root, atoms.ActiveWindow).FirstOrDefault();
        var order = new List<string>();
        var seen = new HashSet<string>();
        var attributes = stackalloc byte[256];
        foreach (var window in StackingOrder(display, root, atoms))
        {
            if (XGetWindowAttributes(display, window, attributes) == 0) continue;
            int width = *(int*)(attributes + 8), height = *(int*)(attributes + 12);
            var visible = *(int*)(attributes + 92) == IsViewable;
            if (XTranslateCoordinates(display, window, root, 0, 0, out var x, out var y, out _) == 0) continue;
            var extents = Property(display, window, atoms.FrameExtents); // left, right, top, bottom
            var (left, right, top, bottom) = extents.Count == 4
                ? ((double)extents[0], (double)extents[1], (double)extents[2], (double)extents[3]) : (0, 0, 0, 0);
            var id = window.ToString("x", System.Globalization.CultureInfo.InvariantCulture);
            var geometry = new WindowGeometry(now, id, x - left, y - top, width + left + right, height + top + bottom,
                x, y, width, height, visible, window == active);
            seen.Add(id);
            if (visible) order.Insert(0, id);
            if (!last.TryGetValue(id, out var before) || before with { Time = now } != geometry)
            {
                Windows.Add(geometry);
                last[id] = geometry;
            }
        }
        // A window that is gone is reported hidden where it last stood.
        foreach (var (id, before) in last.Where(w => !seen.Contains(w.Key) && w.Value.Visible).ToList())
        {
            var gone = before with { Time = now, Visible = false, Active = false };
            Windows.Add(gone);
            last[id] = gone;
        }
        if (!order.SequenceEqual(lastOrder))
        {
            Stacking.Add((now, order));
            lastOrder = order;
        }
    }

    // A window property of 32-bit items (which Xlib hands over as longs), empty when it is unset.
    private static unsafe List<ulong> Property(IntPtr display, ulong window, ulong atom)
    {
        var items = new List<ulong>();
        if (XGetWindowProperty(display, window, atom, 0, 4096, 0, 0, out _, out var format,
                out var count, out _, out var data) != 0) return items;
        if (data == IntPtr.Zero) return items;
        if (format == 32)
            for (ulong i = 0; i < count; i++) items.Add(((ulong*)data)[i]);
        XFree(data);
        return items;
    }

    // A window that closes between being listed and being read is a BadWindow error, which
    // Xlib's own handler ends the process on. The errors of this class's connections are ignored;
    // others go to the handler that was there before.
    private static IntPtr _previousHandler;
    private static int _handlerInstalled;

    private static unsafe void InstallErrorHandler()
    {
        if (Interlocked.Exchange(ref _handlerInstalled, 1) == 1) return;
        _previousHandler = XSetErrorHandler(&OnError);
    }

    [UnmanagedCallersOnly]
    private static unsafe int OnError(IntPtr display, IntPtr error)
    {
        if (_previousHandler == IntPtr.Zero || Thread.CurrentThread.Name == "Pointer") return 0;
        return ((delegate* unmanaged<IntPtr, IntPtr, int>)_previousHandler)(display, error);
    }

    public async ValueTask DisposeAsync()
    {
        _stop = true;
        if (_thread is { } thread) await Task.Run(thread.Join);
        _keys?.Dispose();
        _keys = null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct EventMask
    {
        public int DeviceId;
        public int Length;
        public byte* Mask;
    }

    [LibraryImport(X11, StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr XOpenDisplay(string? name);

    [LibraryImport(X11)]
    private static partial int XCloseDisplay(IntPtr display);

    [LibraryImport(X11)]
    private static partial ulong XDefaultRootWindow(IntPtr display);

    [LibraryImport(X11)]
    private static partial int XFlush(IntPtr display);

    [LibraryImport(X11)]
    private static partial int XPending(IntPtr display);

    [LibraryImport(X11)]
    private static unsafe partial int XNextEvent(IntPtr display, byte* xevent);

    [LibraryImport(X11)]
    private static unsafe partial int XGetEventData(IntPtr display, byte* cookie);

    [LibraryImport(X11)]
    private static unsafe partial void XFreeEventData(IntPtr display, byte* cookie);

    [LibraryImport(X11)]
    private static partial int XFree(IntPtr data);

    [LibraryImport(X11, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int XQueryExtension(IntPtr display, string name, out int opcode, out int firstEvent, out int firstError);

    [LibraryImport(X11)]
    private static partial int XQueryPointer(IntPtr display, ulong window, out ulong root, out ulong child,
        out int rootX, out int rootY, out int windowX, out int windowY, out uint mask);

    [LibraryImport(X11, StringMarshalling = StringMarshalling.Utf8)]
    private static partial ulong XInternAtom(IntPtr display, string name, int onlyIfExists);

    [LibraryImport(X11)]
    private static partial int XGetWindowProperty(IntPtr display, ulong window, ulong property, nint offset,
        nint length, int delete, ulong type, out ulong actualType, out int actualFormat, out ulong count,
        out ulong bytesAfter, out IntPtr data);

    [LibraryImport(X11)]
    private static unsafe partial int XGetWindowAttributes(IntPtr display, ulong window, byte* attributes);

    [LibraryImport(X11)]
    private static partial int XTranslateCoordinates(IntPtr display, ulong source, ulong destination,
        int x, int y, out int destinationX, out int destinationY, out ulong child);

    [LibraryImport(X11)]
    private static partial int XQueryTree(IntPtr display, ulong window, out ulong root, out ulong parent,
        out IntPtr children, out uint count);

    [LibraryImport(X11)]
    private static unsafe partial IntPtr XSetErrorHandler(delegate* unmanaged<IntPtr, IntPtr, int> handler);

    [LibraryImport(XFixes)]
    private static partial int XFixesQueryExtension(IntPtr display, out int firstEvent, out int firstError);

    [LibraryImport(XFixes)]
    private static partial void XFixesSelectCursorInput(IntPtr display, ulong window, ulong mask);

    [LibraryImport(XFixes)]
    private static partial IntPtr XFixesGetCursorImage(IntPtr display);

    [LibraryImport(XInput)]
    private static partial int XIQueryVersion(IntPtr display, ref int major, ref int minor);

    [LibraryImport(XInput)]
    private static unsafe partial int XISelectEvents(IntPtr display, ulong window, EventMask* masks, int count);
}
