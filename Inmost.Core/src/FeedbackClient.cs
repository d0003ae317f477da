using System.Net.Http;
using System.Text;

namespace Inmost.Core;

/// <summary>
/// What one POST said, and what it means.
/// </summary>
public readonly record struct FeedbackSendResult(FeedbackVerdict Verdict, int Status, string Detail)
{
    public bool Sent => Verdict == FeedbackVerdict.Sent;

    /// <summary>
    /// Status 0 means no HTTP answer at all, and it is the only status SendAsync falls back on.
    /// 429, 5xx and 0 mean try later. Any other non-2xx, 3xx included, is a refusal.
    /// </summary>
    public static FeedbackSendResult Of(int status) => status switch
    {
        >= 200 and < 300 => new FeedbackSendResult(FeedbackVerdict.Sent, status, "sent"),
        429 => new FeedbackSendResult(
            FeedbackVerdict.Later, status, "the server is at its daily cap for this install"),
        >= 500 => new FeedbackSendResult(
            FeedbackVerdict.Later, status, "the server is not keeping up"),
        0 => new FeedbackSendResult(FeedbackVerdict.Later, 0, "no answer"),
        _ => new FeedbackSendResult(FeedbackVerdict.Refused, status, "the server refused the report")
    };

    public string Tell()
    {
        if (Verdict == FeedbackVerdict.Sent)
        {
            return "Sent. It is in the queue.";
        }
        if (Status == 0)
        {
            return "No answer from the server. Your report is kept and tried again.";
        }
        if (Verdict == FeedbackVerdict.Later)
        {
            return $"The server is busy (HTTP {Status}). Your report is kept and tried again.";
        }
        return $"The server refused the report (HTTP {Status}). It is kept, and the log says what happened.";
    }
}

public sealed class FeedbackClient : IDisposable
{
    public const string Endpoint = "https://reports.example/v1/feedback";

    public const string FallbackEndpoint = "https://reports-relay.example/v1/feedback";

    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly Uri? _fallback;

    public FeedbackClient(HttpMessageHandler? handler = null, Uri? endpoint = null, Uri? fallback = null)
    {
        // An injected handler stays owned by the caller, so disposing this client leaves it
        // usable.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // A timeout surfaces as TaskCanceledException while the caller's token is not canceled, so
        // it reaches the second catch and becomes status 0.
        _http.Timeout = TimeSpan.FromSeconds(20);
        _endpoint = endpoint ?? new Uri(Endpoint);
        _fallback = fallback ?? new Uri(FallbackEndpoint);
    }

    /// <summary>
    /// The front name first, and the delivery address only when the front name did not
    /// answer at all. A 2xx/4xx/5xx from either name is already every answer this can
    /// tell apart, so a real refusal is never sent twice; only a name that resolved to
    /// nothing, or a connection that timed out, falls through to the next one.
    /// </summary>
    public async Task<FeedbackSendResult> SendAsync(FeedbackPayload payload, CancellationToken cancel = default)
    {
        var first = await PostAsync(payload, _endpoint, cancel).ConfigureAwait(false);
        // No second try when there is no fallback, or when it is the same address as the first.
        if (first.Status != 0 || _fallback is null || _fallback == _endpoint)
        {
            return first;
        }
        return await PostAsync(payload, _fallback, cancel).ConfigureAwait(false);
    }

    private async Task<FeedbackSendResult> PostAsync(FeedbackPayload payload, Uri endpoint, CancellationToken cancel)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = new StringContent(payload.ToJson(), Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
            return FeedbackSendResult.Of((int)response.StatusCode);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // A caller's cancellation is reported as Later, so the pipe keeps the report instead
            // of marking it refused.
            return new FeedbackSendResult(FeedbackVerdict.Later, 0, "canceled");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                                   or OperationCanceledException)
        {
            // Only the exception's type and the host reach the log, never the form body.
            return new FeedbackSendResult(
                FeedbackVerdict.Later, 0, exception.GetType().Name + ": " + endpoint.Host);
        }
    }

    public void Dispose() => _http.Dispose();
}
