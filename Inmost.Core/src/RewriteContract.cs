using System.Text.Json;
using System.Text.Json.Nodes;

namespace Inmost.Core;

/// <summary>
/// The wire format of a model that is served, for the rewrite path that serves one.
///
/// It is pure on purpose. Nothing here touches a socket or a file, so a test
/// can pin down every JSON shape without starting a model.
/// </summary>
public static class RewriteContract
{
    /// <summary>The idle timeout.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(60);

    /// <summary>
    /// How long a cold model has to become ready before the request fails.
    ///
    /// Deliberately independent of <see cref="Deadline"/>, and deliberately
    /// much longer.
    /// </summary>
    public static readonly TimeSpan ReadinessDeadline = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Deadline for a single completion request, measured from when the request
    /// is sent.
    /// </summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(2.5);

    /// <summary>The readiness poll interval.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// The port the service listens on, on loopback.
    /// </summary>
    public const int Port = 8021;
    public const string Health = "/health";
    public const string Completions = "/v1/chat/completions";

    /// <summary>
    /// The service's base address on loopback.
    /// </summary>
    public static string BaseUrl(int port = Port) =>
        $"http://127.0.0.1:{port}/";

    /// <param name="Ready">The process is up and the model has finished loading.</param>
    public readonly record struct RewriteHealth(bool Ready, string Model, int Pid, int Threads)
    {
        /// <summary>
        /// Returned for any body that is not valid JSON.
        /// </summary>
        public static readonly RewriteHealth NotReady = new(false, string.Empty, 0, 0);
    }

    /// <summary>
    /// Reads a /health body. A body that does not say ok is not ready.
    /// </summary>
    public static RewriteHealth ParseHealth(string json)
    {
        // Only JsonException is caught. An empty or malformed body therefore reads as not ready.
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // Only a JSON true counts. A string "true" or a 1 leaves the model not ready.
            var ok = root.TryGetProperty("ok", out var okValue)
                && okValue.ValueKind == JsonValueKind.True;

            var model = root.TryGetProperty("model", out var modelValue)
                            ? modelValue.GetString() ?? string.Empty
                            : string.Empty;

            // A missing or non-numeric pid reads as 0, and so do missing or non-numeric threads.
            var pid = root.TryGetProperty("pid", out var pidValue)
                && pidValue.ValueKind == JsonValueKind.Number
                ? pidValue.GetInt32() : 0;

            var threads = root.TryGetProperty("threads", out var threadsValue)
                && threadsValue.ValueKind == JsonValueKind.Number
                ? threadsValue.GetInt32() : 0;

            return new RewriteHealth(ok, model, pid, threads);
        }
        catch (JsonException)
        {
            return RewriteHealth.NotReady;
        }
    }

    /// <summary>
    /// The tidied sentence, or <see cref="string.Empty"/> when there is not one.
    ///
    /// Only the first choice's message content is read; the response's own
    /// <c>model</c> field is not.
    /// </summary>
    public static string ParseAnswer(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);

            if (!document.RootElement.TryGetProperty("choices", out var choices))
            {
                return string.Empty;
            }

            // A missing, non-array or empty choices value yields empty text, which Judge reports
            // as Empty.
            if (choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
            {
                return string.Empty;
            }

            var first = choices[0];

            if (!first.TryGetProperty("message", out var message))
            {
                return string.Empty;
            }

            if (!message.TryGetProperty("content", out var content))
            {
                return string.Empty;
            }

            // A JSON null content gives empty text.
            return content.GetString() ?? string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Pulls the system and user text out of an incoming request body, so the
    /// wire layout is decided in exactly one place.
    /// </summary>
    public static (string System, string User) ParseMessages(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);

            if (!document.RootElement.TryGetProperty("messages", out var messages))
            {
                return (string.Empty, string.Empty);
            }

            if (messages.ValueKind != JsonValueKind.Array)
            {
                return (string.Empty, string.Empty);
            }

            var system = string.Empty;
            var user = string.Empty;

            // Roles are matched without regard to case, and any other role is ignored. If a role
            // repeats, the last message with it wins.
            foreach (var message in messages.EnumerateArray())
            {
                var role = message.TryGetProperty("role", out var roleValue)
                            ? roleValue.GetString() ?? string.Empty
                            : string.Empty;

                var content = message.TryGetProperty("content", out var contentValue)
                                ? contentValue.GetString() ?? string.Empty
                                : string.Empty;

                if (role.Equals("system", StringComparison.OrdinalIgnoreCase))
                {
                    system = content;
                }
                else if (role.Equals("user", StringComparison.OrdinalIgnoreCase))
                {
                    user = content;
                }
            }

            return (system, user);
        }
        // A role or content that is not a string, such as content sent as an array of parts,
        // throws InvalidOperationException from GetString and reads as no text too.
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// The response body for an answer produced in process, in the shape
    /// <see cref="ParseAnswer"/> reads.
    /// </summary>
    public static string AnswerJson(string text, string model)
    {
        // Serialize yields a quoted, escaped JSON string, so each value is spliced in as a
        // complete token. The triple-dollar literal keeps the JSON's own braces literal.
        var contentJson = JsonSerializer.Serialize(text);
        var modelJson = JsonSerializer.Serialize(model);

        return $$$"""{"choices":[{"index":0,"message":{"role":"assistant","content":{{{contentJson}}}}}],"model":{{{modelJson}}}}""";
    }
}
