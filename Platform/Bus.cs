using System.Runtime.CompilerServices;
using Tmds.DBus.Protocol;

namespace TorveTra.Platform;

/// <summary>
/// The session bus connection shared by the desktop-specific code, with helpers for the variant
/// values that come back over it.
/// </summary>
public static class Bus
{
    static DBusConnection? s_session;

    public static DBusConnection Session => s_session
        ?? throw new InvalidOperationException("Bus.ConnectAsync was not called");

    /// <summary>Connects to the session bus. Safe to call more than once.</summary>
    public static async Task ConnectAsync()
    {
        if (s_session is not null)
        {
            return;
        }
        var address = DBusAddress.Session
            ?? throw new InvalidOperationException("No D-Bus session bus (DBUS_SESSION_BUS_ADDRESS)");
        var connection = new DBusConnection(address);
        await connection.ConnectAsync();
        // Published after it is connected, so a caller racing the first connect reads a usable
        // connection rather than one mid-handshake.
        s_session = connection;
    }

    /// <summary>
    /// Calls a method and reads its reply body.
    /// </summary>
    /// <remarks>
    /// The helpers below cover what Linux integration needs rather than the whole protocol. A
    /// caller that wants something else is the cue to use <see cref="DBusConnection"/> directly,
    /// not to grow this class into a general-purpose wrapper nobody asked for.
    /// </remarks>
    public static Task<T> CallAsync<T>(string destination, string path, string @interface,
        string member, string? signature, BodyWriter? body, MessageValueReader<T> read)
    {
        var connection = Session;
        return connection.CallMethodAsync(Build(connection, destination, path, @interface, member, signature, body), read);
    }

    /// <summary>Calls a method whose reply body is not needed.</summary>
    public static Task CallAsync(string destination, string path, string @interface,
        string member, string? signature = null, BodyWriter? body = null)
    {
        var connection = Session;
        return connection.CallMethodAsync(Build(connection, destination, path, @interface, member, signature, body));
    }

    static MessageBuffer Build(DBusConnection connection, string destination, string path,
        string @interface, string member, string? signature, BodyWriter? body)
    {
        var writer = connection.GetMessageWriter();
        try
        {
            writer.WriteMethodCallHeader(destination, path, @interface, member, signature);
            body?.Invoke(ref writer);
            return writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }
    }

    /// <summary>Reads a property, unwrapping the variant it arrives in.</summary>
    public static Task<VariantValue> GetPropertyAsync(string destination, string path,
        string @interface, string property)
        => CallAsync(destination, path, "org.freedesktop.DBus.Properties", "Get", "ss",
            (ref MessageWriter w) =>
            {
                w.WriteString(@interface);
                w.WriteString(property);
            },
            static (Message m, object? _) => m.GetBodyReader().ReadVariantValue());

    /// <summary>Whether a name has an owner on the bus, without raising if it does not.</summary>
    public static async Task<bool> HasOwnerAsync(string name)
    {
        try
        {
            return await CallAsync("org.freedesktop.DBus", "/org/freedesktop/DBus",
                "org.freedesktop.DBus", "NameHasOwner", "s",
                (ref MessageWriter w) => w.WriteString(name),
                static (Message m, object? _) => m.GetBodyReader().ReadBool());
        }
        catch
        {
            // Reported as "not owned" rather than surfaced. The probe exists to choose a path, and a
            // bus that cannot answer it is telling us to take the one that needs no answer. Surfacing
            // the failure instead would have every caller re-deciding the same question for itself.
            return false;
        }
    }

    /// <summary>Looks a key up, yielding null when it is missing.</summary>
    public static VariantValue? Get(this Dictionary<string, VariantValue> values, string key)
        => values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Unwraps variants until the real value. Portals are happy to nest these and readers should
    /// not have to care how deep.
    /// </summary>
    public static VariantValue Unwrap(this VariantValue value)
    {
        while (value.Type == VariantValueType.Variant)
        {
            value = value.GetVariantValue();
        }
        return value;
    }

    /// <summary>
    /// An integer of whatever width the sender chose, doubles included.
    /// </summary>
    public static long AsInt64(this VariantValue value)
    {
        value = value.Unwrap();
        return value.Type switch
        {
            VariantValueType.Byte => value.GetByte(),
            VariantValueType.Int16 => value.GetInt16(),
            VariantValueType.UInt16 => value.GetUInt16(),
            VariantValueType.Int32 => value.GetInt32(),
            VariantValueType.UInt32 => value.GetUInt32(),
            VariantValueType.Int64 => value.GetInt64(),
            VariantValueType.UInt64 => (long)value.GetUInt64(),
            VariantValueType.Double => (long)value.GetDouble(),
            var t => throw new InvalidCastException($"{t} is not a number"),
        };
    }

    public static double AsDouble(this VariantValue value)
    {
        value = value.Unwrap();
        return value.Type == VariantValueType.Double ? value.GetDouble() : value.AsInt64();
    }
}
