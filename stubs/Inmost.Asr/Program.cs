// Inmost.Asr: a stand-in for the speech engine host the app starts (EngineClient, EngineLaunch),
// which is not in this code base. It serves the engine contract of EngineContract on loopback and
// hands recognition to Whisper.net with the model file it is given.

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Inmost.Core;
using Whisper.net;

namespace Inmost.Asr;

/// <summary>
/// Started as <c>Inmost.Asr --model &lt;ggml .bin&gt; --port 8020</c>. What it writes on its
/// console is what the app forwards into its log.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var model = Arg(args, "--model");
        var port = int.TryParse(Arg(args, "--port"), out var given) ? given : EngineContract.Port;
        // Without a model there is nothing to serve: the app sees the exit and reports its code.
        if (model is null || !File.Exists(model))
        {
            Console.Error.WriteLine($"asr: no model file at '{model}' (Inmost.Asr --model <ggml .bin> --port <port>)");
            return 1;
        }

        WhisperFactory factory;
        try
        {
            factory = WhisperFactory.FromPath(model);
            // The model loads with the first builder, so a file whisper cannot read fails here
            // rather than on the first take.
            factory.CreateBuilder();
        }
        catch (Exception error)
        {
            Console.Error.WriteLine($"asr: could not load {model} ({error.GetType().Name}: {error.Message})");
            return 1;
        }

        // The file name is what /health reports: the app maps it back to its catalogue id.
        var name = Path.GetFileName(model);
        // An English-only model hears English alone, whatever whisper itself can name.
        string[] languages = EngineCatalog.Find(EngineCatalog.IdOf(name)) is { EnglishOnly: true }
            ? [EngineLanguage.English]
            : WhisperFactory.GetSupportedLanguages().ToArray();

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        using var stop = new CancellationTokenSource();
        // The app's stop signal is closing our standard input.
        _ = Task.Run(() =>
        {
            Console.OpenStandardInput().CopyTo(Stream.Null);
            stop.Cancel();
        });
        // One decode at a time: each holds its own whisper state, and takes come one by one.
        using var gate = new SemaphoreSlim(1);
        Console.WriteLine($"asr: serving {name} on 127.0.0.1:{port}, {languages.Length} languages");

        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(stop.Token);
                _ = Task.Run(() => ServeAsync(client, factory, name, languages, gate));
            }
        }
        catch (OperationCanceledException)
        {
        }

        listener.Stop();
        Console.WriteLine("asr: standard input closed; stopping");
        return 0;
    }

    private static string? Arg(string[] args, string name)
    {
        var at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    private static async Task ServeAsync(
        TcpClient client, WhisperFactory factory, string name, string[] languages, SemaphoreSlim gate)
    {
        using var connection = client;
        try
        {
            var stream = client.GetStream();
            if (await ReadAsync(stream) is not var (method, path, headers, body))
            {
                return;
            }

            // With a token file, only a request carrying that token is served.
            var (status, json) =
                EngineContract.ReadToken() is { } token
                && headers.GetValueOrDefault("Authorization") != "Bearer " + token
                    ? (401, """{"error":"token"}""")
                    : (method, path) switch
                    {
                        ("GET", EngineContract.Health) => (200, JsonSerializer.Serialize(new { model = name })),
                        ("GET", EngineContract.Languages) => (200, JsonSerializer.Serialize(languages)),
                        ("POST", EngineContract.Transcriptions) => await TranscribeAsync(
                            body, headers.GetValueOrDefault("Content-Type") ?? "", factory, name, gate),
                        _ => (404, """{"error":"no route"}"""),
                    };
            await WriteAsync(stream, status, json);
        }
        catch (Exception error)
        {
            Console.WriteLine($"asr: request failed {error.GetType().Name}: {error.Message}");
        }
    }

    private static async Task<(int, string)> TranscribeAsync(
        byte[] body, string contentType, WhisperFactory factory, string name, SemaphoreSlim gate)
    {
        var wav = WavFile.Parse(Multipart.ExtractFile(body, contentType) ?? []);
        if (!wav.Ok || wav.SampleRate != 16000 || wav.Channels != 1)
        {
            return (400, JsonSerializer.Serialize(new { error = "not a 16 kHz mono WAV: " + wav.Describe() }));
        }

        // No language field means detection, which whisper does when it is given none.
        var language = Multipart.ExtractField(body, contentType, "language");
        var builder = factory.CreateBuilder();
        builder = language.Length > 0 ? builder.WithLanguage(language) : builder.WithLanguageDetection();

        var segments = new List<HeardSpeech.Segment>();
        var clock = Stopwatch.StartNew();
        await gate.WaitAsync();
        try
        {
            await using var processor = builder.Build();
            await foreach (var segment in processor.ProcessAsync(wav.Samples))
            {
                segments.Add(new HeardSpeech.Segment(segment.Text, segment.NoSpeechProbability));
            }
        }
        finally
        {
            gate.Release();
        }

        var (text, cut) = HeardSpeech.Keep(segments, wav.Seconds);
        if (cut.Length > 0)
        {
            Console.WriteLine($"asr: cut {cut}");
        }
        var rtf = wav.Seconds > 0 ? clock.Elapsed.TotalSeconds / wav.Seconds : 0;
        return (200, JsonSerializer.Serialize(new { text, model = name, seconds = wav.Seconds, rtf }));
    }

    /// <summary>
    /// Just enough HTTP/1.1 for the app's client: a request line, a header block, and a body of
    /// exactly Content-Length bytes. A TcpListener rather than HttpListener, which on Windows
    /// needs a URL reservation to bind 127.0.0.1.
    /// </summary>
    private static async Task<(string Method, string Path, Dictionary<string, string> Headers, byte[] Body)?>
        ReadAsync(NetworkStream stream)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int end;
        while ((end = buffer.GetBuffer().AsSpan(0, (int)buffer.Length).IndexOf("\r\n\r\n"u8)) < 0)
        {
            var read = await stream.ReadAsync(chunk);
            if (read <= 0 || buffer.Length > 64 * 1024)
            {
                return null;
            }
            buffer.Write(chunk, 0, read);
        }

        var lines = Encoding.ASCII.GetString(buffer.GetBuffer(), 0, end).Split("\r\n");
        var request = lines[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            if (line.IndexOf(':') is > 0 and var colon)
            {
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        var length = int.TryParse(headers.GetValueOrDefault("Content-Length"), out var declared) ? declared : 0;
        while (buffer.Length - end - 4 < length)
        {
            var read = await stream.ReadAsync(chunk);
            if (read <= 0)
            {
                return null;
            }
            buffer.Write(chunk, 0, read);
        }
        var path = request.Length > 1 ? request[1].Split('?')[0] : "/";
        return (request[0], path, headers, buffer.GetBuffer().AsSpan(end + 4, length).ToArray());
    }

    private static async Task WriteAsync(NetworkStream stream, int status, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var head = $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json\r\n" +
                   $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(body);
    }
}
