namespace TorveTra.Core;

/// <summary>Asks the update server for its manifest and reads it against this build.</summary>
public sealed class UpdateChecker(HttpClient http, Uri server, Uri address, Uri? origin)
{
    // The manifest's address, taken from the server's when it is relative.
    private readonly Uri _address = new(server, address);

    /// <summary>Unreachable when no answer came, Failed when the answer was an error or unreadable.</summary>
    public async Task<UpdateCheck> CheckAsync(Version current, Version kernel, CancellationToken stop = default)
    {
        string manifest;
        try
        {
            using HttpResponseMessage response = await http.GetAsync(_address, stop);
            if (!response.IsSuccessStatusCode)
                return new UpdateCheck(UpdateStatus.Failed, null, null);
            manifest = await response.Content.ReadAsStringAsync(stop);
        }
        catch (HttpRequestException)
        {
            return new UpdateCheck(UpdateStatus.Unreachable, null, null);
        }
        catch (TaskCanceledException) when (!stop.IsCancellationRequested)
        {
            // The client's own timeout.
            return new UpdateCheck(UpdateStatus.Unreachable, null, null);
        }
        return UpdateManifest.Read(manifest, current, kernel, origin)
            ?? new UpdateCheck(UpdateStatus.Failed, null, null);
    }
}
