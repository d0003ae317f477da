/*
 * Runs EngineClient against an HttpListener on a loopback port that answers each request through a
 * test handler. The tests cover transcription over the EngineContract paths, the multipart upload
 * as the engine parses it, caching languages until Stop, and refused or non-JSON replies giving
 * empty results. Resolve and Launch are replaced with delegates, and Launch records the model id
 * it is asked to start.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

/// <summary>EngineClient against a loopback engine the test starts, speaking the engine contract.</summary>
[Collection(InmostRoot.Name)]
public class EngineClientTests
{
    /// <summary>Answers each request on a free loopback port with the handler's status and body.</summary>
    private sealed class Engine : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Counted with Interlocked because the serving loop runs on a pool thread while the test
        /// reads the count.
        /// </summary>
        public int Requests;

        public Engine(Func<string, byte[], string, (int Status, string Body)> answer)
        {
            // Binding a TcpListener to port 0 lets the OS choose a free port; it is read and
            // released, and then HttpListener listens on it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/");
            free.Stop();
            _listener.Prefixes.Add(Url.ToString());
            _listener.Start();
            // The loop serves one request at a time until Dispose closes the listener.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    Interlocked.Increment(ref Requests);
                    using var body = new MemoryStream();
                    await context.Request.InputStream.CopyToAsync(body);
                    // The handler gets the path, the raw request body, and the content type, or an
                    // empty string when none was sent.
                    var (status, reply) = answer(context.Request.Url!.AbsolutePath, body.ToArray(),
                        context.Request.ContentType ?? string.Empty);
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                    context.Response.Close();
                }
            });
        }

        public Uri Url { get; }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// 16000 zero samples at 16000 Hz: one second of silence as 16-bit PCM.
    /// </summary>
    private static readonly byte[] Take = WavFile.ToPcm16(new float[16000], 16000);

    [Fact]
    public async Task TranscribesThroughTheContract()
    {
        using var root = new InmostRoot();
        using var engine = new Engine((path, body, type) => path switch
        {
            EngineContract.Health => (200, """{"model":"ggml-tiny.en.bin"}"""),
            EngineContract.Transcriptions => (200,
                $$"""{"text":"{{Multipart.ExtractField(body, type, "language")}} {{Multipart.ExtractFile(body, type)?.Length}}","model":"ggml-tiny.en.bin","seconds":1.0,"rtf":0.25}"""),
            _ => (404, "{}"),
        });
        // The identity Resolve means the id the client asks for is passed on unchanged.
        using var client = new EngineClient(engine.Url) { Resolve = id => id, Launch = _ => null };

        var heard = await client.TranscribeAsync(Take, "en", "tiny.en");

        // The file name the engine reports is the wanted catalogue id, so nothing is amiss.
        Assert.Equal(string.Empty, client.LastError);
        Assert.Equal(new Transcription($"en {Take.Length}", "ggml-tiny.en.bin", 1.0, 0.25), heard);
    }

    /// <summary>The engine side reads an upload whose quoted boundary has another parameter after it.</summary>
    [Fact]
    public void QuotedBoundaryBeforeAnotherParameterReadsTheFields()
    {
        // The boundary is quoted and followed by a charset parameter, and the field is still
        // found.
        var body = Encoding.ASCII.GetBytes("--b1\r\nContent-Disposition: form-data; name=\"language\"\r\n\r\nde\r\n--b1--\r\n");
        Assert.Equal("de", Multipart.ExtractField(body, "multipart/form-data; boundary=\"b1\"; charset=utf-8", "language"));
    }

    [Fact]
    public async Task AsksLanguagesOnceAndKeepsThem()
    {
        using var root = new InmostRoot();
        // The engine's list includes an empty code, which the client drops.
        using var engine = new Engine((_, _, _) => (200, """["en","de",""]"""));
        using var client = new EngineClient(engine.Url);

        var first = await client.AskLanguagesAsync();
        var second = await client.AskLanguagesAsync();

        Assert.Equal(["en", "de"], first.Select(language => language.Code));
        // Getting the same instance back and seeing one request show the first answer was cached.
        Assert.Same(first, second);
        Assert.Equal(1, engine.Requests);

        // A stopped engine may come back serving another model, so its languages are asked again.
        client.Stop();
        await client.AskLanguagesAsync();
        Assert.Equal(2, engine.Requests);
    }

    [Fact]
    public async Task RefusedOrBrokenRepliesFailQuietly()
    {
        using var root = new InmostRoot();
        var health = """{"model":"ggml-tiny.en.bin"}""";
        using var engine = new Engine((path, _, _) => path switch
        {
            EngineContract.Health => (200, health),
            EngineContract.Languages => (200, "[]"),
            _ => (401, """{"error":"token"}"""),
        });
        string? launched = null;
        using var client = new EngineClient(engine.Url)
        {
            Resolve = id => id,
            Launch = id => { launched = id; return null; },
        };

        // A 401 on transcription yields an all-empty Transcription instead of an exception.
        Assert.Equal(new Transcription("", "", 0, 0), await client.TranscribeAsync(Take, "", "tiny.en"));
        Assert.Empty(await client.AskLanguagesAsync());
        // An empty list from the languages path is recorded as a readable problem.
        Assert.Equal("the engine named no languages", client.LanguagesProblem);

        // A health answer that is not JSON counts as no engine, so the next ensure launches one.
        health = "not json";
        // With health no longer JSON, EnsureAsync returns false, Ready is false, and Launch was
        // called with the wanted model id.
        Assert.False(await client.EnsureAsync("tiny.en"));
        Assert.False(client.Ready);
        Assert.Equal("tiny.en", launched);
    }
}
