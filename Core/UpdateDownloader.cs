using System.Security.Cryptography;

namespace TorveTra.Core;

/// <summary>Fetches a package into a folder and keeps it only when its checksum and signature hold.</summary>
public sealed class UpdateDownloader(HttpClient http, byte[] publicKey)
{
    /// <summary>The downloaded file's path; throws when the download fails or the package is not the one signed.</summary>
    public async Task<string> DownloadAsync(UpdatePackage package, string folder, IProgress<double> progress,
        CancellationToken cancel)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, Path.GetFileName(package.File));
        try
        {
            using (HttpResponseMessage response = await http.GetAsync(package.Address,
                HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                long? length = response.Content.Headers.ContentLength;
                await using Stream source = await response.Content.ReadAsStreamAsync(cancel);
                await using FileStream target = File.Create(path);
                byte[] buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    if (length > 0)
                        progress.Report((double)done / length.Value);
                }
            }

            await using (FileStream file = File.OpenRead(path))
            {
                if (package.Sha256 is { } expected
                    && !Convert.ToHexString(await SHA256.HashDataAsync(file, cancel)).Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("checksum does not match");
                file.Position = 0;
                if (!UpdateSignature.Verify(file, package.Signature, publicKey))
                    throw new InvalidDataException("signature does not hold");
            }
            return path;
        }
        catch
        {
            try { File.Delete(path); } catch { }
            throw;
        }
    }
}
