using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TorveTra.Foundation;
using Avalonia.Threading;
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;

namespace TorveTra.Platform
{
    // A portal screen-cast session, opened once per capture and closed on disposing.
    public sealed class ScreenCast : IAsyncDisposable
    {
        const string Interface = "org.freedesktop.portal.ScreenCast";
        const uint CursorHidden = 1;
        const uint CursorEmbedded = 2;
        const uint CursorMetadata = 4;
        const uint PersistUntilRevoked = 2;

        readonly string _session;
        IDisposable _closedWatch;
        bool _closed;

        // The user ended the session from the desktop's own indicator.
        public event Action Closed;

        public Source Kind { get; }
        public uint Node { get; }
        public SafeFileHandle Remote { get; }
        public bool CursorInPicture { get; }
        public (int, int)? Position { get; }
        public (int, int)? Size { get; }

        // Whether the desktop offers monitors to cast at all.
        public static async Task<bool> IsAvailableAsync()
        {
            try
            {
                return (Bus.AsInt64(await Bus.GetPropertyAsync("org.freedesktop.portal.Desktop",
                    "/org/freedesktop/portal/desktop", Interface, "AvailableSourceTypes")) & 1L) != 0;
            }
            catch (Exception caught) when (caught is not OutOfMemoryException)
            {
                return false;
            }
        }

        // Tokens are kept per source rather than in the preferences: they're opaque
        // handles the desktop asks for back, with no meaning of their own to expose.
        static string TokenFile(Source kind)
        {
            return Path.Combine(AppInfo.SettingsFolder, kind == Source.Monitor ? "screencast-display" : "screencast-window");
        }

        // Forgetting the choice makes the desktop's picker appear next time.
        public static void ForgetChoice()
        {
            try { File.Delete(TokenFile(Source.Monitor)); }
            catch (IOException) { }
        }

        public static async Task<ScreenCast> OpenAsync(Source kind, bool cursor,
            System.Threading.CancellationToken cancel = default)
        {
            // Only a monitor's choice is remembered, so a window capture never
            // tries to reuse a monitor's token.
            string token = null;
            try
            {
                if (kind == Source.Monitor && File.Exists(TokenFile(kind)))
                    token = File.ReadAllText(TokenFile(kind)).Trim();
            }
            catch (IOException) { }

            try
            {
                return await OpenOnceAsync(kind, cursor, token, cancel);
            }
            catch (Portal.CancelledException) when (token != null)
            {
                // The token is dead (a revoked session, or compositors that never
                // persist) — forgotten, and the dialog shown again directly.
                ForgetChoice();
                return await OpenOnceAsync(kind, cursor, null, cancel);
            }
        }

        static async Task<ScreenCast> OpenOnceAsync(Source kind, bool cursor, string token,
            System.Threading.CancellationToken cancel)
        {
            VariantValue sessionValue = Bus.Unwrap((await Portal.RequestAsync(Interface,
                "CreateSession", "a{sv}", null, new Dictionary<string, VariantValue>
                {
                    ["session_handle_token"] = Portal.NewToken()
                }, cancel))["session_handle"]);
            string session = sessionValue.Type == VariantValueType.ObjectPath
                ? sessionValue.GetObjectPathAsString()
                : sessionValue.GetString();

            SafeFileHandle remote = null;
            try
            {
                // An old portal may not know about cursor modes at all.
                uint modes = 3;
                try { modes = (uint)Bus.AsInt64(await Bus.GetPropertyAsync("org.freedesktop.portal.Desktop",
                    "/org/freedesktop/portal/desktop", Interface, "AvailableCursorModes")); }
                catch (Exception caught) when (caught is not OutOfMemoryException) { }
                // Embedded when wanted and offered, hidden when not wanted and offered;
                // otherwise whichever of the two is left.
                uint mode = cursor
                    ? ((modes & CursorEmbedded) != 0 ? CursorEmbedded : CursorHidden)
                    : ((modes & CursorHidden) != 0 ? CursorHidden : CursorEmbedded);

                var options = new Dictionary<string, VariantValue>
                {
                    ["types"] = VariantValue.UInt32((uint)kind),
                    ["multiple"] = VariantValue.Bool(false),
                    ["cursor_mode"] = VariantValue.UInt32(mode),
                    ["persist_mode"] = VariantValue.UInt32(kind == Source.Monitor ? PersistUntilRevoked : PersistUntilRevoked - 2)
                };
                if (token != null) options["restore_token"] = VariantValue.String(token);
                await Portal.RequestAsync(Interface, "SelectSources",
                    "oa{sv}",
                    (ref MessageWriter writer) => writer.WriteObjectPath(session),
                    options,
                    cancel);

                // An empty parent window — there's no portal interaction tied to us.
                Dictionary<string, VariantValue> results = await Portal.RequestAsync(Interface, "Start",
                    "osa{sv}",
                    (ref MessageWriter writer) => { writer.WriteObjectPath(session); writer.WriteString(""); },
                    null,
                    cancel);

                // (u, a{sv}) pairs: node id and its properties.
                VariantValue streams = Bus.Unwrap(results["streams"]);
                if (streams.Count < 1) throw new InvalidOperationException("The desktop gave no stream");
                VariantValue first = streams.GetItem(0);
                uint node = first.GetItem(0).GetUInt32();
                VariantValue properties = first.GetItem(1);

                // "position" and "size" come from a properties dictionary's own
                // variant values, so each is unwrapped again before its struct is.
                (int, int)? position = null, size = null;
                var dictionary = properties.GetDictionary<string, VariantValue>();
                if (dictionary.TryGetValue("position", out VariantValue position_value))
                {
                    VariantValue unwrapped = Bus.Unwrap(position_value);
                    position = (unwrapped.GetItem(0).GetInt32(), unwrapped.GetItem(1).GetInt32());
                }
                if (dictionary.TryGetValue("size", out VariantValue size_value))
                {
                    VariantValue unwrapped = Bus.Unwrap(size_value);
                    size = (unwrapped.GetItem(0).GetInt32(), unwrapped.GetItem(1).GetInt32());
                }

                // The grant is worth keeping, and remembering is best-effort.
                if (results.TryGetValue("restore_token", out VariantValue token_value)
                    && kind == Source.Monitor)
                {
                    try
                    {
                        Directory.CreateDirectory(AppInfo.SettingsFolder);
                        File.WriteAllText(TokenFile(kind), Bus.Unwrap(token_value).GetString());
                    }
                    catch (IOException) { }
                }

                remote = await Bus.CallAsync<SafeFileHandle>("org.freedesktop.portal.Desktop",
                    "/org/freedesktop/portal/desktop", Interface, "OpenPipeWireRemote",
                    "oa{sv}",
                    (ref MessageWriter writer) => { writer.WriteObjectPath(session);
                        writer.WriteDictionary(new Dictionary<string, VariantValue>()); },
                    (m, _) => m.GetBodyReader().ReadHandle<SafeFileHandle>());
                if (remote == null || remote.IsInvalid)
                    throw new InvalidOperationException("The desktop gave no PipeWire connection");

                var cast = new ScreenCast(session, kind, node, remote, mode == CursorEmbedded, position, size);
                await cast.WatchClosedAsync();
                return cast;
            }
            catch
            {
                remote?.Dispose();
                await CloseSessionAsync(session);
                throw;
            }
        }

        ScreenCast(string session, Source kind, uint node, SafeFileHandle remote, bool cursor,
            (int x, int y)? position, (int width, int height)? size)
        {
            _session = session;
            Kind = kind;
            Node = node;
            Remote = remote;
            CursorInPicture = cursor;
            Position = position;
            Size = size;
        }

        async Task WatchClosedAsync()
        {
            try
            {
                _closedWatch = await Bus.Session.WatchSignalAsync(null, _session,
                    "org.freedesktop.portal.Session", "Closed", error =>
                {
                    if (error != null)
                        return;
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_closed)
                            return;
                        _closed = true;
                        Closed?.Invoke();
                    });
                }, null, false, ObserverFlags.None);
            }
            catch (Exception caught) when (caught is not OutOfMemoryException) { }
        }

        public int Descriptor => (int)Remote.DangerousGetHandle();

        public async ValueTask DisposeAsync()
        {
            _closedWatch?.Dispose();
            _closedWatch = null;
            // A session the desktop already ended isn't closed again.
            bool closing = !_closed;
            _closed = true;
            if (closing)
                await CloseSessionAsync(_session);
            Remote.Dispose();
        }

        static async Task CloseSessionAsync(string session)
        {
            try { await Bus.CallAsync("org.freedesktop.portal.Desktop", session,
                    "org.freedesktop.portal.Session", "Close", null, null); }
            catch (Exception caught) when (caught is not OutOfMemoryException) { }  // already closed by the desktop
        }

        // SourceType values as the portal defines them.
        public enum Source : uint { Monitor = 1, Window = 2 }
    }
}
