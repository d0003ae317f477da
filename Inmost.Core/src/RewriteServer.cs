/*
 * Serves a loopback-only HTTP/1.1 endpoint for an IRewriteModel over a raw TcpListener. Start
 * begins an accept loop that hands each connection to its own task. That task reads one request,
 * routes it by path and method, writes one JSON response and closes. /quit answers without a token
 * check, completes QuitRequested and stops listening; the other routes need the bearer token
 * unless the token is empty. Shutdown and Dispose share one cancellation source, which ends the
 * accept loop.
 */
namespace Inmost.Core;

using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// The rewriting model's whole life: started once, answers "the model", and
/// /quit ends it.  Loopback only; every other route sits behind the bearer
/// token when one is set.
public sealed class RewriteServer : IDisposable
{
    readonly TcpListener _listener;
    readonly IRewriteModel _rewriter;
    readonly string _token;
    /// <summary>
    /// Cancelled by Shutdown; the accept loop checks it and passes its token to the pending accept.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Completed by the /quit route so that whoever awaits QuitRequested learns a stop was asked
    /// for.
    /// </summary>
    readonly TaskCompletionSource _quit = new();
    Task? _loop;

    public Task QuitRequested => _quit.Task;

    public RewriteServer(IRewriteModel rewriter, int port, string token)
    {
        _rewriter = rewriter;
        _token = token;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    /// <summary>
    /// Reading this after Start gives the port the system actually bound, which matters when 0 was
    /// passed to let it choose.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _loop = Task.Run(AcceptLoopAsync);
    }

    async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Cancelling _stop makes this await throw, and the filtered catch below turns that
                // into a clean exit from the loop.
                client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other accept failure is logged by type only, and listening goes on.
                Log.Write("rewrite: accept failed " + ex.GetType().Name);
                continue;
            }
            // Not awaited, so a slow model answer on one connection never holds up accepting the
            // next.
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    async Task HandleAsync(TcpClient client)
    {
        using var connection = client;
        try
        {
            client.NoDelay = true;
            using var stream = client.GetStream();
            var request = await ReadRequestAsync(stream).ConfigureAwait(false);
            // A null request means the peer closed early, the header block passed 64 KiB, or the
            // request line was malformed. In each case the connection is dropped without any
            // reply.
            if (request is not var (method, path, headers, body))
                return;
            if (path == "/quit")
            {
                await WriteAsync(stream, 200, "{\"ok\":true}").ConfigureAwait(false);
                // The reply is sent before stopping, so the caller gets its 200 even though the
                // listener closes right after.
                _quit.TrySetResult();
                Shutdown();
                return;
            }
            if (!Authorised(headers))
            {
                await WriteAsync(stream, 401, "{\"error\":\"token\"}").ConfigureAwait(false);
                return;
            }
            if (path == "/health" && method == "GET")
            {
                // Formatting in the invariant culture keeps a '.' decimal point in loadSeconds,
                // for example 3.5 becomes "3.50".
                await WriteAsync(stream, 200, string.Create(CultureInfo.InvariantCulture,
                    $"{{\"ok\":true,\"model\":\"{_rewriter.ModelName}\",\"pid\":{Environment.ProcessId},\"threads\":{_rewriter.Threads},\"loadSeconds\":{_rewriter.LoadSeconds:0.00}}}")).ConfigureAwait(false);
            }
            else if (path == "/v1/chat/completions" && method == "POST")
            {
                var (system, user) = RewriteContract.ParseMessages(Encoding.UTF8.GetString(body));
                // A request with no user sentence gets a 400 and never reaches the model.
                if (user.Length == 0)
                {
                    await WriteAsync(stream, 400, "{\"error\":\"no sentence\"}").ConfigureAwait(false);
                    return;
                }
                var (answer, seconds) = await _rewriter.AnswerAsync(system, user).ConfigureAwait(false);
                Log.Write(string.Create(CultureInfo.InvariantCulture, $"rewrite: model {_rewriter.ModelName} answered {answer.Length} chars in {seconds:0.00}s for {user.Length} chars in"));
                await WriteAsync(stream, 200, RewriteContract.AnswerJson(answer, _rewriter.ModelName)).ConfigureAwait(false);
            }
            else
            {
                await WriteAsync(stream, 404, "{\"error\":\"no route\"}").ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Log.Write("rewrite: request failed " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    bool Authorised(List<(string, string)> headers)
    {
        // An empty token turns authorisation off for every route.
        if (_token.Length == 0)
            return true;
        foreach (var (name, value) in headers)
        {
            if (!name.Equals("authorization", StringComparison.OrdinalIgnoreCase))
                continue;
            // Only the first Authorization header is checked. A case-insensitive "Bearer " prefix
            // is stripped, so "bearer  abc " compares as "abc", and a value without the prefix is
            // compared whole.
            var given = value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? value[7..].Trim()
                : value.Trim();
            return string.Equals(given, _token, StringComparison.Ordinal);
        }
        return false;
    }

    /// Just enough HTTP/1.1: a request line, a header block, and a body of
    /// exactly Content-Length bytes.
    static async Task<(string Method, string Path, List<(string, string)> Headers, byte[] Body)?>
        ReadRequestAsync(NetworkStream stream)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int headerEnd = -1;
        while (headerEnd < 0)
        {
            int n = await stream.ReadAsync(chunk).ConfigureAwait(false);
            if (n <= 0)
                return null;
            buffer.Write(chunk, 0, n);
            // The search restarts from offset 0 on each chunk, so a terminator split across two
            // reads is still found.
            headerEnd = IndexOf(buffer.GetBuffer(), "\r\n\r\n"u8.ToArray(), 0);
            // The header block is capped at 64 KiB, checked after each chunk is appended.
            if (buffer.Length > 64 * 1024)
                return null;
        }
        var whole = buffer.GetBuffer();
        var lines = Encoding.ASCII.GetString(whole, 0, headerEnd)
            .Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0)
            return null;
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length < 2)
            return null;
        var method = requestLine[0].ToUpperInvariant();
        var path = requestLine[1];
        var headers = new List<(string, string)>(lines.Length - 1);
        int contentLength = 0;
        for (int i = 1; i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            // Lines with no colon, or with the colon first, give no header name and are skipped.
            if (colon <= 0)
                continue;
            var name = lines[i][..colon].Trim();
            var value = lines[i][(colon + 1)..].Trim();
            headers.Add((name, value));
            // A Content-Length that does not parse is ignored, and a later valid one overrides an
            // earlier one. With none, the body length is 0.
            if (name.Equals("content-length", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(value, out var n))
                contentLength = n;
        }
        int bodyStart = headerEnd + 4;
        // Body bytes that arrived with the header chunk count already. For example, headerEnd 100
        // and 150 bytes buffered give bodyStart 104 and have 46.
        int have = (int)buffer.Length - bodyStart;
        while (have < contentLength)
        {
            int n = await stream.ReadAsync(chunk).ConfigureAwait(false);
            if (n <= 0)
                break;
            buffer.Write(chunk, 0, n);
            have += n;
        }
        // If the peer closes early the body is cut to what arrived. Bytes beyond Content-Length
        // are ignored, so with have 46 and Content-Length 30 the body is 30 bytes.
        var body = new byte[Math.Min(have, contentLength)];
        Array.Copy(buffer.GetBuffer(), bodyStart, body, 0, body.Length);
        return (method, path, headers, body);
    }

    static int IndexOf(byte[] haystack, byte[] needle, int from)
    {
        // This is a plain forward scan that returns the first match offset, or -1 when the needle
        // never fits fully inside the haystack.
        for (int i = from; i + needle.Length <= haystack.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j])
                {
                    match = false;
                    break;
                }
            }
            if (match)
                return i;
        }
        return -1;
    }

    static async Task WriteAsync(NetworkStream stream, int status, string json)
    {
        // Content-Length must count UTF-8 bytes, not string characters, so the body is encoded
        // before the head is built.
        var body = Encoding.UTF8.GetBytes(json);
        // Any status other than 200, 401 or 400 is labelled "Not Found".
        var head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 401 ? "Unauthorized" : status == 400 ? "Bad Request" : "Not Found")}\r\n" +
                   $"Content-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head)).ConfigureAwait(false);
        await stream.WriteAsync(body).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }

    public void Shutdown()
    {
        // Returning early makes repeated calls harmless, from /quit and then Dispose alike.
        if (_stop.IsCancellationRequested)
            return;
        _stop.Cancel();
        // Errors from stopping the listener are swallowed so that shutdown always completes.
        try { _listener.Stop(); } catch { }
    }

    public void Dispose()
    {
        Shutdown();
        // Shutdown runs first because it reads and cancels the source that is disposed here.
        _stop.Dispose();
    }
}
