using System.Text;
using System.Text.Json.Nodes;

namespace Inmost.Core;

/// <summary>
/// Reads the rewritten text out of the reply body a rewrite server returns.
///
/// <para>The reply field is the message's <c>"content"</c>. <c>choices[0]["text"]</c>
/// is read as well, for servers that answer in the older completions shape, and
/// a top-level <c>"content"</c> last.</para>
/// </summary>
public static class RewriteReply
{
    /// <summary>
    /// The rewritten text out of an OpenAI-shaped reply body.
    /// <c>null</c> when nothing usable is there — the caller keeps its own text.
    /// </summary>
    public static string? Content(string? body)
    {
        // A null or blank body gives null without parsing.
        if (string.IsNullOrWhiteSpace(body))
            return null;

        JsonNode? root;
        // Malformed JSON gives null instead of throwing to the caller.
        try { root = JsonNode.Parse(body); }
        catch (System.Text.Json.JsonException) { return null; }

        // A root that is an array or a bare value holds no reply.
        if (root is not JsonObject reply)
            return null;

        // Only the first choice is read.
        if (reply["choices"] is JsonArray choices && choices.Count > 0 && choices[0] is JsonObject choice)
        {
            if (choice["message"] is JsonObject message)
            {
                // A content that is missing, null or a number falls through to the choice's text.
                // An empty string "" is returned as it is.
                var content = Text(message["content"]);
                if (content is not null)
                    return content;
            }

            // Servers in the older completions shape answer with the choice's text.
            var text = Text(choice["text"]);
            if (text is not null)
                return text;
        }

        // A top-level content is read only when no choice gave text.
        return Text(reply["content"]);
    }

    /// <summary>
    /// The reason a reply refused, when the body says one — <c>null</c> when it does not.
    ///
    /// The shapes read: an error given as text, an OpenAI error object with a
    /// message, a bare <c>detail</c> or <c>message</c>.
    /// </summary>
    public static string? Refusal(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            if (JsonNode.Parse(body) is JsonObject reply)
            {
                // An error given as text is read first, then an error object's message, then
                // detail before message.
                if (Text(reply["error"]) is { } own)
                    return own;
                if (reply["error"] is JsonObject wrapped && Text(wrapped["message"]) is { } inner)
                    return inner;
                foreach (var key in new[] { "detail", "message" })
                    if (Text(reply[key]) is { } value)
                        return value;
            }
        }
        catch (System.Text.Json.JsonException) { }

        return null;
    }

    /// <summary>
    /// A node read as text: a string, or the <c>"text"</c> parts of an array
    /// joined in order. <c>null</c> for anything else.
    /// </summary>
    private static string? Text(JsonNode? node)
    {
        switch (node)
        {
            // A JSON number or boolean fails TryGetValue and ends as null. A JSON null arrives as
            // a null node and takes the default branch.
            case JsonValue value when value.TryGetValue<string?>(out var text):
                return text;
            // Parts that are not objects are skipped. A part's "text" is read through this same
            // method, so a nested array of parts is joined too.
            case JsonArray parts:
                var joined = new StringBuilder();
                foreach (var part in parts)
                    if (part is JsonObject obj)
                        if (Text(obj["text"]) is { } piece)
                            joined.Append(piece);
                // If every part is empty or missing, the result is null, even though a lone ""
                // string returns "".
                return joined.Length > 0 ? joined.ToString() : null;
            default:
                return null;
        }
    }
}
