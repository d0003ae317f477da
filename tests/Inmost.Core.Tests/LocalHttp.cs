using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Inmost.Core.Tests;

/// <summary>
/// An HTTP server on 127.0.0.1 and a port the system picks, standing in for the model host,
/// the update site and the feedback server: every request gets the same answer, and the body
/// of each request is kept. A Content-Length past the body cuts the answer short.
/// </summary>
public sealed class LocalHttp : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public LocalHttp(int status, byte[] body, long? length = null)
    {
        _listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
        var answer = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} Test\r\nContent-Length: {length ?? body.Length}\r\nConnection: close\r\n\r\n").Concat(body).ToArray();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                Bodies.Enqueue(await ReadAsync(stream));
                await stream.WriteAsync(answer);
            }
        });
    }

    public LocalHttp(int status, string body = "") : this(status, Encoding.UTF8.GetBytes(body)) { }

    public string Url { get; }

    public ConcurrentQueue<string> Bodies { get; } = new();

    /// <summary>An address on this machine where nothing listens, so a request gets no answer at all.</summary>
    public static string Closed()
    {
        using var server = new LocalHttp(200);
        return server.Url;
    }

    public void Dispose() => _listener.Stop();

    private static async Task<string> ReadAsync(Stream stream)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, leaveOpen: true);
        var length = 0;
        for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..]);
        }
        var body = new char[length];
        if (length > 0) await reader.ReadBlockAsync(body);
        return new string(body);
    }
}
