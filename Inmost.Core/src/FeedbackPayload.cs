/*
 * Builds the feedback report that is both posted and queued, and reads it back. Compose takes a
 * draft and a Source, trims and caps the user's text, keeps only the end of the log and
 * transcript, and leaves each opted-out field null, which the shared Json options then omit.
 * ToJson and FromJson use those same options, so the POST body and the outbox file share one
 * shape, and FromJson turns malformed JSON or an empty id into null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Inmost.Core;

public sealed class FeedbackPayload
{
    public const string SchemaName = "inmost.feedback/1";
    public const string PlatformName = "windows";

    /// <summary>
    /// Every property has a setter and a default, so a stored file that lacks a field deserializes
    /// to that default instead of failing.
    /// </summary>
    [JsonPropertyName("schema")] public string Schema { get; set; } = SchemaName;
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Filled by Stamp in a fixed-width UTC form, so the outbox's ordinal sort on this text follows
    /// time order.
    /// </summary>
    [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = string.Empty;
    [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;
    [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("install_id")] public string InstallID { get; set; } = string.Empty;
    [JsonPropertyName("platform")] public string Platform { get; set; } = PlatformName;
    [JsonPropertyName("logs")] public string? Logs { get; set; }
    [JsonPropertyName("transcript")] public string? Transcript { get; set; }
    [JsonPropertyName("app_version")] public string? AppVersion { get; set; }
    [JsonPropertyName("build")] public string? Build { get; set; }
    [JsonPropertyName("os_version")] public string? OsVersion { get; set; }
    [JsonPropertyName("architecture")] public string? Architecture { get; set; }

    /// <summary>
    /// The log tail and transcript are functions, so Compose reads them only when the draft
    /// includes them.
    /// </summary>
    public sealed record Source(string InstallID, string AppVersion, string Build,
                                string OsVersion, string Architecture, Func<string> LogTail,
                                Func<string> Transcript);

    /// <summary>
    /// Both JSON writers are this one: a change to the field contract lands here and
    /// in the outbox file together.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    [JsonIgnore] public int MessageChars => Message.Length;
    [JsonIgnore] public int LogChars => Logs?.Length ?? 0;
    [JsonIgnore] public int TranscriptChars => Transcript?.Length ?? 0;

    public static FeedbackPayload Compose(FeedbackDraft draft, Source source, string? id = null,
                                          DateTimeOffset? now = null)
    {
        // Trimmed before the cap, so outer whitespace does not count: a 9000-character message
        // keeps its first 8000 characters.
        var message = draft.Message.Trim();
        if (message.Length > 8000)
        {
            message = message[..8000];
        }
        // Without ReplyToMe the email is dropped, and an empty result becomes null below, so no
        // email key is written.
        var email = draft.ReplyToMe ? draft.Email.Trim() : string.Empty;
        if (email.Length > 200)
        {
            email = email[..200];
        }
        return new FeedbackPayload
        {
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id!,
            CreatedAt = Stamp(now ?? DateTimeOffset.UtcNow),
            Kind = FeedbackKinds.Id(draft.Kind),
            Message = message,
            Email = email.Length == 0 ? null : email,
            InstallID = source.InstallID,
            Logs = draft.IncludeLogs ? Tail(source.LogTail(), 64000) : null,
            Transcript = draft.IncludeTranscript
                ? Tail(source.Transcript(), 8000)
                : null,
            AppVersion = draft.IncludeSystemInfo ? source.AppVersion : null,
            Build = draft.IncludeSystemInfo ? source.Build : null,
            OsVersion = draft.IncludeSystemInfo ? source.OsVersion : null,
            Architecture = draft.IncludeSystemInfo ? source.Architecture : null
        };
    }

    /// <summary>
    /// Keeps the end, not the start: a 70000-character log becomes its last 64000 characters.
    /// </summary>
    private static string Tail(string text, int max) =>
        text.Length <= max ? text : text[^max..];

    /// <summary>
    /// UTC, to the whole second, with a trailing Z.
    /// </summary>
    public static string Stamp(DateTimeOffset when) =>
        when.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    public static FeedbackPayload? FromJson(string text)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<FeedbackPayload>(text, Json);
            // An empty id counts as unreadable, and null here makes the outbox delete the file;
            // only JsonException is caught, so other errors reach the caller.
            return payload is null || payload.Id.Length == 0 ? null : payload;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
