/*
 * Starts RewriteServer on port 0 and reads back its Port. The model is a test model that
 * upper-cases the user text and records what it receives. The tests then send HTTP requests with
 * an optional bearer token and check four things: completions, rejection of a bad token or a bad
 * take, health, and quit without a token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

/// <summary>RewriteServer with a test model, asked in the shape the app's RewriteClient and RewriteHost use.</summary>
[Collection(InmostRoot.Name)]
public class RewriteServerTests
{
    /// <summary>Answers with the take upper-cased and remembers what it was asked.</summary>
    private sealed class Upper : IRewriteModel
    {
        /// <summary>
        /// System and User keep the last pair the server forwarded. Both start empty, which the
        /// refusal test relies on.
        /// </summary>
        public string System = string.Empty;
        public string User = string.Empty;
        public string ModelName => "qwen2.5-0.5b-instruct-q4_k_m.gguf";
        /// <summary>
        /// The health test expects this value as the last field of the health reply.
        /// </summary>
        public int Threads => 3;
        public double LoadSeconds => 1.5;
        public DateTime LastAskedUtc { get; private set; }

        public Task<(string, double)> AnswerAsync(string system, string user, CancellationToken cancel = default)
        {
            (System, User, LastAskedUtc) = (system, user, DateTime.UtcNow);
            return Task.FromResult((user.ToUpperInvariant(), 0.1));
        }
    }

    private const string Token = "0123456789abcdef0123";
    private const string Said = "um, so this is a test.";

    private static async Task<(HttpStatusCode Status, string Body)> SendAsync(
        RewriteServer server, HttpMethod method, string path, string? json, string? token)
    {
        using var http = new HttpClient();
        // Each path is resolved relative to the contract's base URL for the port the server
        // reports.
        using var request = new HttpRequestMessage(method, new Uri(new Uri(RewriteContract.BaseUrl(server.Port)), path));
        if (json is not null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request);
        // The body is read whatever the status, so callers get both the status and the body.
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AnswersTheAppsRequest()
    {
        using var root = new InmostRoot();
        var model = new Upper();
        using var server = new RewriteServer(model, 0, Token);
        server.Start();

        var (status, body) = await SendAsync(server, HttpMethod.Post, RewriteContract.Completions,
            RewriteClean.Payload(Said, "qwen2.5-0.5b"), Token);

        Assert.Equal(HttpStatusCode.OK, status);
        // The model receives the rewrite prompt as system text and the filler-trimmed take as user
        // text, not the raw phrase.
        Assert.Equal(RewriteClean.Prompt, model.System);
        Assert.Equal(RewriteClean.PromptText(Said), model.User);
        Assert.Equal(model.User.ToUpperInvariant(), RewriteReply.Content(body));
    }

    [Fact]
    public async Task RefusesWithoutTheTokenOrATake()
    {
        using var root = new InmostRoot();
        var model = new Upper();
        using var server = new RewriteServer(model, 0, Token);
        server.Start();
        var payload = RewriteClean.Payload(Said, "");

        // Both a missing token and a token with one extra character must get Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await SendAsync(server, HttpMethod.Post, RewriteContract.Completions, payload, null)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await SendAsync(server, HttpMethod.Post, RewriteContract.Completions, payload, Token + "x")).Status);
        Assert.Equal(HttpStatusCode.BadRequest,
            (await SendAsync(server, HttpMethod.Post, RewriteContract.Completions, RewriteClean.Payload("", ""), Token)).Status);
        // Content sent as an array of typed parts instead of a plain string is rejected too.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(server, HttpMethod.Post, RewriteContract.Completions,
            """{"messages":[{"role":"user","content":[{"type":"text","text":"hi"}]}]}""", Token)).Status);
        // No rejected request reached the model, so User is still empty.
        Assert.Equal(string.Empty, model.User);
    }

    [Fact]
    public async Task HealthReadsAsReady()
    {
        using var root = new InmostRoot();
        var model = new Upper();
        using var server = new RewriteServer(model, 0, Token);
        server.Start();

        var (_, body) = await SendAsync(server, HttpMethod.Get, RewriteContract.Health, null, Token);

        // Health must read as ready, with the model's file name, this process's id and the thread
        // count.
        Assert.Equal(new RewriteContract.RewriteHealth(true, model.ModelName, Environment.ProcessId, 3),
            RewriteContract.ParseHealth(body));
    }

    [Fact]
    public async Task QuitEndsItWithoutTheToken()
    {
        using var root = new InmostRoot();
        using var server = new RewriteServer(new Upper(), 0, Token);
        server.Start();

        var (status, _) = await SendAsync(server, HttpMethod.Post, "quit", null, null);

        Assert.Equal(HttpStatusCode.OK, status);
        // QuitRequested must complete within five seconds, or WaitAsync throws and the test fails.
        await server.QuitRequested.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
