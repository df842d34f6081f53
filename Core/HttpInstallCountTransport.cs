using System.Text;

namespace TorveTra.Core;

/// <summary>Carries a beat of the install count as an HTTP POST and answers with the status code.</summary>
public sealed class HttpInstallCountTransport : IInstallCountTransport
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel)
    {
        using StringContent content = new(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await Http.PostAsync(address, content, cancel);
        return (int)response.StatusCode;
    }
}
