using System.Runtime.InteropServices;

namespace TorveTra.Platform;

/// <summary>
/// GStreamer's C library, initialised once on first use. Where it is not installed,
/// <see cref="IsAvailable"/> is false and the device lists are empty.
/// </summary>
public static partial class GStreamer
{
    internal const string Library = "libgstreamer-1.0.so.0";
    private const string App = "libgstapp-1.0.so.0";
    private const string GObject = "libgobject-2.0.so.0";
    private const string GLib = "libglib-2.0.so.0";
    private const int BufferPtsOffset = 72;
    private const int BufferDurationOffset = 88;
    private const nuint TypeString = 16 << 2;

    static GStreamer()
    {
        try { IsAvailable = gst_init_check(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>Whether libgstreamer loaded and initialised.</summary>
    public static bool IsAvailable { get; }

    /// <summary>A camera: its V4L2 device path (null when it has none) and its display name.</summary>
    public sealed record Camera(string? V4l2Path, string Name);

    /// <summary>A microphone: its PulseAudio source name (null when it has none) and its display name.</summary>
    public sealed record Microphone(string? PulseName, string Name);

    /// <summary>Whether an element factory of this name is installed.</summary>
    public static bool Has(string element)
    {
        if (!IsAvailable) return false;
        var factory = gst_element_factory_find(element);
        if (factory == IntPtr.Zero) return false;
        gst_object_unref(factory);
        return true;
    }

    /// <summary>Whether this element is installed and has this property: older releases lack some.</summary>
    public static bool Has(string element, string property)
    {
        if (!Has(element)) return false;
        var instance = gst_element_factory_make(element, null);
        if (instance == IntPtr.Zero) return false;
        bool has = g_object_class_find_property(Marshal.ReadIntPtr(instance), property) != IntPtr.Zero;
        gst_object_unref(instance);
        return has;
    }

    /// <summary>The first of these element factories that is installed, or null.</summary>
    public static string? First(params string[] names) => names.FirstOrDefault(Has);

    /// <summary>A property value quoted for a pipeline description.</summary>
    public static string Quote(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>The video sources the device monitor lists.</summary>
    public static IReadOnlyList<Camera> Cameras() => Devices("Video/Source", (device, properties) =>
        new Camera(Field(properties, "api.v4l2.path") ?? Field(properties, "device.path"), Name(device)));

    /// <summary>The audio sources the device monitor lists, monitors of outputs left out.</summary>
    public static IReadOnlyList<Microphone> Microphones() => Devices("Audio/Source", (device, properties) =>
        Field(properties, "device.class") == "monitor" ? null
            : new Microphone(StringProperty(device, "internal-name"), Name(device)));

    /// <summary>Sets a buffer's presentation time and duration, in nanoseconds.</summary>
    public static void SetTimes(IntPtr buffer, long pts, long duration)
    {
        Marshal.WriteInt64(buffer, BufferPtsOffset, pts);
        Marshal.WriteInt64(buffer, BufferDurationOffset, duration);
    }

    private static List<T> Devices<T>(string classes, Func<IntPtr, IntPtr, T?> make) where T : class
    {
        var found = new List<T>();
        if (!IsAvailable) return found;
        var monitor = gst_device_monitor_new();
        gst_device_monitor_add_filter(monitor, classes, IntPtr.Zero);
        var list = gst_device_monitor_get_devices(monitor);
        for (var item = list; item != IntPtr.Zero; item = Marshal.ReadIntPtr(item, IntPtr.Size))
        {
            var device = Marshal.ReadIntPtr(item);
            var properties = gst_device_get_properties(device);
            if (make(device, properties) is { } made) found.Add(made);
            if (properties != IntPtr.Zero) gst_structure_free(properties);
            gst_object_unref(device);
        }
        g_list_free(list);
        gst_object_unref(monitor);
        return found;
    }

    private static string? Field(IntPtr structure, string name) =>
        structure == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(gst_structure_get_string(structure, name));

    private static string Name(IntPtr device)
    {
        var name = gst_device_get_display_name(device);
        try { return Marshal.PtrToStringUTF8(name) ?? ""; }
        finally { g_free(name); }
    }

    // A string property of an object, or null when its class has no such property.
    private static string? StringProperty(IntPtr instance, string name)
    {
        if (g_object_class_find_property(Marshal.ReadIntPtr(instance), name) == IntPtr.Zero) return null;
        var value = new GValue();
        g_value_init(ref value, TypeString);
        g_object_get_property(instance, name, ref value);
        var text = Marshal.PtrToStringUTF8(g_value_get_string(ref value));
        g_value_unset(ref value);
        return text;
    }

    private struct GValue
    {
        public nuint Type;
        public long Data0, Data1;
    }

    [LibraryImport(Library)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool gst_init_check(IntPtr argc, IntPtr argv, IntPtr error);

    [LibraryImport(Library)]
    public static partial void gst_object_unref(IntPtr obj);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr gst_element_factory_find(string name);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr gst_element_factory_make(string factory, string? name);

    [LibraryImport(Library)]
    public static partial IntPtr gst_buffer_new_allocate(IntPtr allocator, nuint size, IntPtr parameters);

    [LibraryImport(Library)]
    public static partial nuint gst_buffer_fill(IntPtr buffer, nuint offset, IntPtr source, nuint size);

    [LibraryImport(Library)]
    public static unsafe partial ulong gst_pad_add_probe(IntPtr pad, int mask,
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, int> callback, IntPtr userData, IntPtr destroy);

    // Takes the buffer; a non-zero flow return means the pipeline no longer accepts data.
    [LibraryImport(App)]
    public static partial int gst_app_src_push_buffer(IntPtr source, IntPtr buffer);

    [LibraryImport(App)]
    public static partial int gst_app_src_end_of_stream(IntPtr source);

    [LibraryImport(Library)]
    private static partial IntPtr gst_device_monitor_new();

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    private static partial uint gst_device_monitor_add_filter(IntPtr monitor, string classes, IntPtr caps);

    [LibraryImport(Library)]
    private static partial IntPtr gst_device_monitor_get_devices(IntPtr monitor);

    [LibraryImport(Library)]
    private static partial IntPtr gst_device_get_display_name(IntPtr device);

    [LibraryImport(Library)]
    private static partial IntPtr gst_device_get_properties(IntPtr device);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr gst_structure_get_string(IntPtr structure, string field);

    [LibraryImport(Library)]
    private static partial void gst_structure_free(IntPtr structure);

    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr g_object_class_find_property(IntPtr objectClass, string name);

    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)]
    private static partial void g_object_get_property(IntPtr instance, string name, ref GValue value);

    [LibraryImport(GObject)]
    private static partial IntPtr g_value_init(ref GValue value, nuint type);

    [LibraryImport(GObject)]
    private static partial IntPtr g_value_get_string(ref GValue value);

    [LibraryImport(GObject)]
    private static partial void g_value_unset(ref GValue value);

    [LibraryImport(GLib)]
    private static partial void g_list_free(IntPtr list);

    [LibraryImport(GLib)]
    internal static partial void g_free(IntPtr memory);
}
