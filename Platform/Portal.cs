using Tmds.DBus.Protocol;

namespace TorveTra.Platform;

/// <summary>
/// Calls to the desktop portal whose answer comes later, as a Response signal on a request
/// object of their own, and reads of the desktop's settings.
/// </summary>
public static class Portal
{
    const string Service = "org.freedesktop.portal.Desktop";
    const string DesktopPath = "/org/freedesktop/portal/desktop";
    const string RequestInterface = "org.freedesktop.portal.Request";

    /// <summary>The user closed the portal's dialog, or the portal turned the request down.</summary>
    public sealed class CancelledException() : Exception("The request was cancelled");

    /// <summary>
    /// One of the desktop's settings, unwrapped; null when the portal has no such setting. ReadOne
    /// where the portal has it, the older Read otherwise.
    /// </summary>
    public static async Task<VariantValue?> ReadSettingAsync(string @namespace, string key)
    {
        const string SettingsInterface = "org.freedesktop.portal.Settings";
        Task<VariantValue> Read(string method) => Bus.CallAsync<VariantValue>(Service, DesktopPath, SettingsInterface, method, "ss",
            (ref MessageWriter writer) => { writer.WriteString(@namespace); writer.WriteString(key); },
            (m, _) => m.GetBodyReader().ReadVariantValue());
        try
        {
            try { return (await Read("ReadOne")).Unwrap(); }
            catch (DBusErrorReplyException e) when (e.ErrorName == "org.freedesktop.DBus.Error.UnknownMethod")
            {
                return (await Read("Read")).Unwrap();
            }
        }
        catch (DBusErrorReplyException e) when (e.ErrorName == "org.freedesktop.portal.Error.NotFound")
        {
            return null;
        }
    }

    /// <summary>A token no other request of this run has used.</summary>
    public static string NewToken() => "torvetra" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Calls <paramref name="method"/> with the arguments <paramref name="leading"/> writes, then
    /// the options, and waits for the portal's answer.
    /// </summary>
    public static async Task<Dictionary<string, VariantValue>> RequestAsync(string @interface, string method,
        string signature, BodyWriter? leading, Dictionary<string, VariantValue>? options, CancellationToken cancel)
    {
        string token = NewToken();
        options = new Dictionary<string, VariantValue>(options ?? new()) { ["handle_token"] = VariantValue.String(token) };
        string sender = Bus.Session.UniqueName!.TrimStart(':').Replace('.', '_');
        string path = $"{DesktopPath}/request/{sender}/{token}";

        // Watched before the call, so an answer that comes at once is not missed.
        var answer = new TaskCompletionSource<(uint, Dictionary<string, VariantValue>)>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var watch = await Bus.Session.WatchSignalAsync(Service, path, RequestInterface, "Response",
            (m, _) =>
            {
                Reader reader = m.GetBodyReader();
                return (reader.ReadUInt32(), reader.ReadDictionaryOfStringToVariantValue());
            },
            (error, response) =>
            {
                if (error != null) answer.TrySetException(error);
                else answer.TrySetResult(response);
            }, null, false, ObserverFlags.None);

        await Bus.CallAsync<string>(Service, DesktopPath, @interface, method, signature,
            (ref MessageWriter writer) =>
            {
                leading?.Invoke(ref writer);
                writer.WriteDictionary(options);
            },
            (m, _) => m.GetBodyReader().ReadObjectPathAsString());

        using (cancel.Register(() =>
        {
            _ = Bus.CallAsync(Service, path, RequestInterface, "Close");
            answer.TrySetCanceled(cancel);
        }))
        {
            var (code, results) = await answer.Task;
            return code switch
            {
                0 => results,
                1 => throw new CancelledException(),
                _ => throw new InvalidOperationException($"The desktop portal could not {method}"),
            };
        }
    }
}
