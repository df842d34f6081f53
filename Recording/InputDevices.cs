using System.Runtime.InteropServices;
using TorveTra.Platform;

namespace TorveTra.Recording;

/// <summary>
/// The kernel's input devices (/dev/input/event*), where key presses are read from, and the clock
/// every recording log is stamped on: GStreamer's system clock, the one the recording pipeline's
/// base time is taken from.
/// </summary>
public static partial class InputDevices
{
    private const string Folder = "/dev/input";
    private const int OpenReadOnlyNonBlocking = 0x800; // O_RDONLY | O_NONBLOCK
    private const short PollIn = 1;
    private const int EventSize = 24;                  // struct input_event on 64-bit Linux
    private const ushort KeyEvent = 1;                 // EV_KEY
    private const int FirstButton = 0x100;             // BTN_MISC: codes below it are keys

    private static readonly IntPtr Clock = GStreamer.IsAvailable ? gst_system_clock_obtain() : IntPtr.Zero;

    /// <summary>Seconds on GStreamer's system clock (monotonic).</summary>
    public static double Now => Clock != IntPtr.Zero
        ? gst_clock_get_time(Clock) / 1e9
        : System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;

    /// <summary>Whether at least one input device can be opened for reading.</summary>
    public static bool CanRead => Devices().Any(path =>
    {
        var fd = open(path, OpenReadOnlyNonBlocking);
        if (fd < 0) return false;
        close(fd);
        return true;
    });

    private static IEnumerable<string> Devices() =>
        Directory.Exists(Folder) ? Directory.EnumerateFiles(Folder, "event*") : [];

    /// <summary>
    /// Reads every readable device on a thread of its own and hands each key press (the kernel's
    /// key code, and whether it went down or up) to <paramref name="key"/> with its time on
    /// <see cref="Now"/>; null when no device can be read. Disposing stops the reading.
    /// </summary>
    internal static IDisposable? Watch(Action<double, int, bool> key)
    {
        var fds = Devices().Select(path => open(path, OpenReadOnlyNonBlocking)).Where(fd => fd >= 0).ToArray();
        if (fds.Length == 0) return null;
        var watch = new Watcher(fds, key);
        watch.Start();
        return watch;
    }

    private sealed class Watcher(int[] fds, Action<double, int, bool> key) : IDisposable
    {
        private volatile bool _stop;
        private Thread? _thread;

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "Input devices" };
            _thread.Start();
        }

        private unsafe void Run()
        {
            var polls = new PollFd[fds.Length];
            for (int i = 0; i < fds.Length; i++) polls[i] = new PollFd { Fd = fds[i], Events = PollIn };
            var record = stackalloc byte[EventSize];
            while (!_stop)
            {
                fixed (PollFd* p = polls)
                    if (poll(p, (nuint)polls.Length, 100) <= 0) continue;
                foreach (var entry in polls)
                {
                    if ((entry.Revents & PollIn) == 0) continue;
                    while (read(entry.Fd, record, EventSize) == EventSize)
                    {
                        var type = *(ushort*)(record + 16);
                        var code = *(ushort*)(record + 18);
                        var value = *(int*)(record + 20);
                        // 1 is a press, 0 a release; 2 (auto-repeat) is not a new press.
                        if (type == KeyEvent && code < FirstButton && value is 0 or 1)
                            key(Now, code, value == 1);
                    }
                }
            }
            foreach (var fd in fds) close(fd);
        }

        public void Dispose()
        {
            _stop = true;
            _thread?.Join();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int open(string path, int flags);

    [LibraryImport("libc")]
    private static partial int close(int fd);

    [LibraryImport("libc")]
    private static unsafe partial nint read(int fd, byte* buffer, nint count);

    [LibraryImport("libc")]
    private static unsafe partial int poll(PollFd* fds, nuint count, int timeout);

    [LibraryImport(GStreamer.Library)]
    private static partial IntPtr gst_system_clock_obtain();

    [LibraryImport(GStreamer.Library)]
    private static partial ulong gst_clock_get_time(IntPtr clock);
}
