using System.IO;
using System.Net.Http;

namespace Inmost.Core;

/// <summary>
/// Brings one ggml model into the folder models load from. The engine page asks for one model by
/// name, and the file lands where the catalog says it belongs.
/// </summary>
/// <remarks>
/// The client carries no request timeout, so a large model is not cut off part way. An existing
/// copy is verified, not downloaded twice: a file whose bytes match the proof is reused, and one
/// that does not match is removed before the error is raised, so a retry starts from nothing
/// rather than from the last wrong file.
/// </remarks>
public sealed class ModelFetcher : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// This is true only when the fetcher built the client itself. Dispose reads it to decide
    /// whether the client is its to release.
    /// </summary>
    private readonly bool _ownsHttp;

    /// <summary>
    /// Verdicts already reached, per path, with the length and last-write instant they were
    /// reached for.
    /// </summary>
    private static readonly Dictionary<string, (long length, long written, bool intact)> Verdicts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A fetcher over a fresh <see cref="HttpClient"/> with no request timeout on it, or over
    /// <paramref name="handler"/> when a test needs to stand between the request and the network.
    /// </summary>
    public ModelFetcher(HttpMessageHandler? handler = null)
    {
        _ownsHttp = handler is null;
        // With disposeHandler: false, a handler passed in outlives this client. On this path no
        // timeout is set, so HttpClient's default timeout applies.
        _http = handler is null
            ? new HttpClient { Timeout = Timeout.InfiniteTimeSpan }
            : new HttpClient(handler, disposeHandler: false);
    }

    /// <summary>The file a catalog id downloads onto.</summary>
    /// <remarks>
    /// Exactly <see cref="EngineCatalog.PathOf"/>: the activation this fetcher feeds reads that
    /// folder, and no private resolver is kept here to drift from it.
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="id"/> is not in the catalog.</exception>
    public static string DestinationOf(string id) => EngineCatalog.PathOf(id);

    /// <summary>
    /// Downloads the file <paramref name="model"/>'s row names and returns the byte count on disk.
    /// </summary>
    /// <param name="progress">
    /// Bytes arrived over bytes promised, or <see langword="null"/> while no length was named.
    /// Left <see langword="null"/> to watch silently.
    /// </param>
    /// <param name="cancel">Stops the transfer.</param>
    /// <exception cref="OperationCanceledException"><paramref name="cancel"/> stopped the transfer.</exception>
    public Task<long> FetchAsync(
        EngineModel model, Action<double?>? progress, CancellationToken cancel = default) =>
        FetchAsync(
            ModelDownload.UrlFor(model.FileName), DestinationOf(model.Id),
            expectedSha256: null, progress, cancel);

    /// <summary>
    /// The fetch underneath <see cref="FetchAsync(EngineModel, Action{double?}, CancellationToken)"/>,
    /// over an arbitrary URL and with the digest to check exposed.
    /// </summary>
    /// <param name="url">The file to GET.</param>
    /// <param name="destination">The path the file is written to.</param>
    /// <param name="expectedSha256">
    /// The proof to compare against; left <see langword="null"/> (or empty) skips the digest check.
    /// </param>
    /// <param name="progress">See <see cref="FetchAsync(EngineModel, Action{double?}, CancellationToken)"/>.</param>
    /// <param name="cancel">See <see cref="FetchAsync(EngineModel, Action{double?}, CancellationToken)"/>.</param>
    /// <exception cref="InvalidDataException">
    /// An existing copy of the file does not match the proof; it has been removed.
    /// </exception>
    public async Task<long> FetchAsync(
        string url, string destination, string? expectedSha256,
        Action<double?>? progress, CancellationToken cancel = default)
    {
        // A file already at the destination is never downloaded over. With no digest it is
        // returned as it stands, and the catalog overload always passes no digest.
        if (File.Exists(destination))
        {
            var failure = await VerifyAsync(destination, expectedSha256, cancel).ConfigureAwait(false);
            // VerifyAsync has already deleted the mismatched file when it could, so a retry
            // downloads fresh.
            if (failure is not null) { throw new InvalidDataException(failure); }
            return new FileInfo(destination).Length;
        }

        // This does nothing when the folder already exists.
        Directory.CreateDirectory(InmostPaths.ModelsDir);
        return await Download.ToFileAsync(
            _http, url, destination, expectedSha256,
            "the file that arrived is not the file the row names",
            progress, cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks a file that is already on disk against the proof, off the UI thread.
    /// </summary>
    /// <returns>
    /// A reason the file is wrong, or <see langword="null"/> when it matches or when there is no
    /// digest to compare against.
    /// </returns>
    /// <remarks>
    /// The verdict is remembered per path, length and last-write instant together, so asking
    /// again does not hash a large file each time. A replacement that keeps both the length and
    /// the timestamp is not noticed.
    /// </remarks>
    public static async Task<string?> VerifyAsync(
        string path, string? expectedSha256, CancellationToken cancel = default)
    {
        // A null or empty digest means there is nothing to compare. The file is neither hashed nor
        // checked for existence.
        if (expectedSha256 is not { Length: > 0 } wanted) { return null; }
        if (!File.Exists(path)) { return "the file is not on disk"; }

        // Length and write time are read before hashing. A file rewritten during the hash is
        // stored under its older stamp, so the next call hashes it again.
        var info = new FileInfo(path);
        var length = info.Length;
        var written = info.LastWriteTimeUtc.Ticks;
        bool? known = null;
        // Verdicts is static, shared by every fetcher and thread. The lock is taken around each
        // touch and never held across the await.
        lock (Verdicts)
        {
            if (Verdicts.TryGetValue(path, out var remembered) &&
                remembered.length == length && remembered.written == written)
            {
                if (remembered.intact) { return null; }
                // A remembered mismatch is still on disk, so its delete is tried again below.
                known = false;
            }
        }

        // The hash runs on the thread pool. The token can only keep it from starting, because
        // HashOf is given no token. Hex digests match in either case.
        var intact = known ?? (await Task.Run(() => Download.HashOf(path), cancel).ConfigureAwait(false))
            .Equals(wanted, StringComparison.OrdinalIgnoreCase);
        lock (Verdicts)
        {
            // The verdict is stored before any delete, so a file that cannot be removed keeps its
            // false verdict.
            Verdicts[path] = (length, written, intact);
        }
        if (intact) { return null; }

        try
        {
            // Only an IOException becomes a sentence. An UnauthorizedAccessException from the
            // delete reaches the caller.
            File.Delete(path);
        }
        catch (IOException)
        {
            // The file is still held open elsewhere: its bytes do not match the proof and it
            // cannot be removed, so say so instead of letting the raw delete failure escape.
            return "the file on disk is not the file its row names; close Inmost and download it again";
        }
        lock (Verdicts)
        {
            // The entry is dropped once the file is gone. A later file at this path is then hashed
            // fresh, even if its length and stamp happen to match.
            Verdicts.Remove(path);
        }
        return "the file on disk is not the file its row names, so it was removed";
    }

    /// <summary>The words an operator reads when the fetch stops, as most things go.</summary>
    public static string SentenceOf(Exception error) => error switch
    {
        HttpRequestException http => "The model host did not answer: " + http.Message,
        OperationCanceledException => "The download was stopped. Nothing on disk changed.",
        UnauthorizedAccessException access => "The model file could not be written: " + access.Message,
        IOException io => "The download stopped at the disk: " + io.Message,
        _ => "The download stopped: " + error.Message,
    };

    /// <summary>Releases the socket, or leaves a shared client alone: it is someone else's.</summary>
    public void Dispose()
    {
        // A handler passed in is never disposed here.
        if (_ownsHttp) { _http.Dispose(); }
    }
}
