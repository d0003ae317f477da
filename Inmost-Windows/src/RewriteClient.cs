using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using Inmost.Core;

namespace Inmost_Windows;

// Tidies dictated text through a locally hosted model: clicks, false starts and fillers out, the
// prose kept. Any doubt at all resolves to the text as it was said, which is exactly what an error
// hands back.
internal static class RewriteClient
{
    public static readonly TimeSpan Deadline = RewriteContract.Deadline;
    /// <summary>
    /// Every exchange through this shared client is bounded by the contract deadline. A timeout
    /// surfaces as TaskCanceledException, which AskAsync reports as "no answer inside the
    /// deadline".
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Deadline };
    public static string LastNote { get; private set; } = "none";

    /// <summary>
    /// This is static and is only ever set, never cleared here. Once a named request has worked,
    /// every later call in this process asks with the model name first.
    /// </summary>
    private static bool _namedShape;

    public static async Task<string> CleanAsync(string text, int port, string model,
                                                string token = "",
                                                RewriteStyle? style = null)
    {
        // An out-of-range port sends nothing and hands back the text unchanged.
        if (port is < 1 or > 65535) { LastNote = "port is not a port"; return text; }

        // Ask without naming the model first; if that fails and a model name is known, ask again
        // with it, and remember that shape once it has worked.
        var chosen = style ?? RewriteStyle.Default;
        var reply = await AskAsync(text, port, model, chosen, _namedShape, token).ConfigureAwait(false);
        // The named retry happens only when the unnamed ask failed and there is a model name to
        // send. If the named shape is already in use, a failure is not retried.
        if (reply is null && !_namedShape && !string.IsNullOrWhiteSpace(model))
        {
            reply = await AskAsync(text, port, model, chosen, named: true, token).ConfigureAwait(false);
            if (reply is not null) _namedShape = true;
        }
        if (reply is null) return text;

        // The reply is judged against the prompt form of the original and the style's guard, not
        // against the raw text.
        var judged = RewriteClean.Judge(reply, RewriteClean.PromptText(text), chosen.Guard);
        LastNote = judged.Outcome switch
        {
            RewriteClean.Outcome.Text => $"rewrote {text.Length} chars into {judged.Text.Length}",
            RewriteClean.Outcome.Empty => "the model answered with nothing",
            _ => "refused (" + judged.Refusal?.Kind + ")",
        };
        // Empty and refused outcomes, like transport failures, return the dictated text untouched.
        return judged.Outcome == RewriteClean.Outcome.Text ? judged.Text : text;
    }

    // One physical exchange. Null means it failed; the reason is in LastNote.
    private static async Task<string?> AskAsync(string text, int port, string model,
                                                RewriteStyle style, bool named, string token)
    {
        var url = $"http://127.0.0.1:{port}/v1/chat/completions";
        try
        {
            // This sets the shared client's default header, so it applies to every later request
            // through it. An empty token leaves whatever value was set before.
            if (token.Length > 0)
                Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var content = new StringContent(
                RewriteClean.Payload(text, named ? model : null, style), Encoding.UTF8,
                "application/json");

            using var response = await Http.PostAsync(url, content).ConfigureAwait(false);
            // The body is read before the status check so that a failing reply's error envelope
            // can still be parsed for a reason.
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The error envelope's reason, when there is one, turns "model is not loaded"
                // into words.
                LastNote = $"server said {(int)response.StatusCode} " + (RewriteReply.Refusal(raw) ?? "with no reason given");
                return null;
            }
            return RewriteReply.Content(raw);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            LastNote = e is TaskCanceledException ? "no answer inside the deadline" : "nothing listening";
            return null;
        }
    }

    // A real tidy round against the port: true only after an actual reply with text came back.
    public static async Task<(bool Ok, string Note)> ProbeAsync(
        int port, string token = "", TimeSpan? timeout = null)
    {
        // As in CleanAsync: an out-of-range port would throw from the address, not fail the probe.
        if (port is < 1 or > 65535) return (false, "port is not a port");
        var url = $"http://127.0.0.1:{port}/v1/chat/completions";
        // Started before the send, so the reported ms covers connect, prompt processing and
        // generation together.
        var watch = Stopwatch.StartNew();
        // HttpClient.Timeout cannot be changed once the shared client has sent, so a custom
        // timeout gets its own client. Only that owned client is disposed.
        using var owned = timeout is null ? null : new HttpClient { Timeout = timeout.Value };
        var client = owned ?? Http;
        try
        {
            if (token.Length > 0)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // An empty payload would test how the server reacts to nonsense rather than whether a
            // tidy works.
            using var content = new StringContent(
                RewriteClean.Payload("um, so this is a test.", null, null), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(url, content).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, $"status {(int)response.StatusCode}");

            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var reply = RewriteReply.Content(raw);
            return string.IsNullOrWhiteSpace(reply)
                ? (false, "an answer with no text")
                : (true, $"chars={reply.Length} ms={(int)watch.Elapsed.TotalMilliseconds}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // The seconds are formatted without decimals, so a 30 s timeout reads "no answer
            // inside 30 s".
            return (false, e is TaskCanceledException ? $"no answer inside {(timeout ?? Deadline).TotalSeconds:0} s" : "nothing listening");
        }
    }
}
