namespace Inmost.Core;

/// <summary>
/// Streaming a file to disk instead of holding it in memory, because a large
/// model is not something to stage in memory just to write once. Progress is
/// reported as each chunk is written.
/// </summary>
public static class Download
{
    /// <summary>Downloads to a .part file beside <paramref name="destination"/>,
    /// verifies it, and only then renames it over the destination. A file that
    /// fails verification is deleted, not left under the real name where the next
    /// launch would take it for a done model.</summary>
    public static async Task<long> ToFileAsync(
        HttpClient http,
        string url,
        string destination,
        string? expectedSha256,
        string wrongBytes = "the file that arrived is not the file the manifest names",
        Action<double?>? progress = null,
        CancellationToken cancel = default)
    {
        var part = destination + ".part";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead returns once the headers arrive, so the body streams from the
        // network instead of being buffered whole.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A failed status throws before the .part file is created.
            throw new HttpRequestException($"{url} answered {(int)response.StatusCode}");
        }
        var total = response.Content.Headers.ContentLength;
        // The first report is null, the unknown-progress signal, before any byte arrives.
        progress?.Invoke(null);
        long received = 0;
        await using (var network = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
        await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None,
                                               bufferSize: 1_048_576,
                                               options: FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            var buffer = new byte[1_048_576];
            int read;
            while ((read = await network.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                received += read;
                // With a length, 512 MiB of 1 GiB reports 0.5. Without a Content-Length, every
                // report is null.
                progress?.Invoke(Fraction(received, total));
            }
        }
        // A null or empty expected hash skips the check. The hash is read only after the using
        // block has closed the .part file.
        if (expectedSha256 is { Length: > 0 } && !HashOf(part).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            // A failed delete is swallowed, so the caller sees the mismatch message rather than
            // the IO error.
            try { File.Delete(part); } catch (IOException) { }
            throw new InvalidDataException(wrongBytes);
        }
        // Overwrite replaces an older copy under the real name, and only a file that got past the
        // check above reaches it.
        File.Move(part, destination, overwrite: true);
        return received;
    }

    /// <summary>The transfer's completed fraction, unknown without a length.</summary>
    public static double? Fraction(long received, long? total) =>
        total is > 0
            ? Math.Min(1d, Math.Max(0d, (double)received / total.Value))
            : null;

    /// <summary>The SHA-256 of a file, lowercase hex, read in a streaming pass.</summary>
    public static string HashOf(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                                        bufferSize: 1_048_576, FileOptions.SequentialScan);
        // Lowercase hex, although the comparison above ignores case anyway.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file)).ToLowerInvariant();
    }
}
