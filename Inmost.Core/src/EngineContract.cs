#nullable enable

using System.Text.Json;

namespace Inmost.Core;

/// <summary>
/// The local engine's HTTP contract. Speaks the OpenAI audio-transcriptions wire format
/// (JSON {"text": ...} back) on loopback only.
/// </summary>
public static class EngineContract
{
    public const int Port = 8020;

    public const string Health = "/health";
    public const string Transcriptions = "/v1/audio/transcriptions";
    public const string Languages = "/languages";

    /// <summary>The engine's loopback address.</summary>
    public static string BaseUrl => $"http://127.0.0.1:{Port}/";

    /// <summary>Languages the engine accepts, as listed in its JSON array; empty when unreadable.</summary>
    public static string[] ParseLanguages(string json)
    {
        // Malformed JSON gives an empty array rather than an exception.
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Any other root, such as an object, yields no languages.
            if (doc.RootElement.ValueKind is not JsonValueKind.Array) return [];
            var codes = new List<string>();
            foreach (var element in doc.RootElement.EnumerateArray())
                if (element.ValueKind is JsonValueKind.String)
                {
                    var code = element.GetString();
                    // Non-string and empty entries are skipped, so ["en", 3, ""] gives ["en"].
                    if (!string.IsNullOrEmpty(code)) codes.Add(code);
                }
            return codes.ToArray();
        }
        catch (JsonException) { return []; }
    }

    /// <summary>Decodes the transcription response: <c>{"text", "model", "seconds", "rtf"}</c> (OpenAI spec extended).</summary>
    public static Transcription ParseResponse(string json)
    {
        // Malformed JSON gives empty text, no model and zeros, the same as an empty result.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A JSON null text or model becomes an empty string.
            var text = root.TryGetProperty("text", out var textProp) ? textProp.GetString() ?? "" : "";
            var model = root.TryGetProperty("model", out var modelProp) ? modelProp.GetString() ?? "" : "";
            // Missing or non-numeric values read as 0, which makes DecodeSeconds 0. With rtf 0.25
            // on 8 seconds of audio, DecodeSeconds is 2.
            var seconds = root.TryGetProperty("seconds", out var secondsProp) && secondsProp.ValueKind is JsonValueKind.Number ? secondsProp.GetDouble() : 0;
            var rtf = root.TryGetProperty("rtf", out var rtfProp) && rtfProp.ValueKind is JsonValueKind.Number ? rtfProp.GetDouble() : 0;
            return new Transcription(text, model, seconds, rtf);
        }
        catch (JsonException) { return new Transcription("", "", 0, 0); }
    }

    /// <summary>Reads the per-user shared secret the engine writes. Null when absent or implausible.</summary>
    public static string? ReadToken()
    {
        // Any failure reading the file, not only a missing one, gives null.
        try
        {
            var path = InmostPaths.TokenFile;
            if (!File.Exists(path)) return null;
            // Whitespace or a newline around the token in the file is dropped.
            var token = File.ReadAllText(path).Trim();
            // Fewer than 16 characters after trimming counts as no token.
            return token.Length >= 16 ? token : null;
        }
        catch { return null; }
    }
}

/// <summary>
/// A decoded transcription: the text, the model that produced it, the audio length in seconds
/// and the real-time factor.
/// </summary>
public readonly record struct Transcription(string Text, string Model, double Seconds, double Rtf)
{
    /// <summary>Wall-clock decode cost, when the engine reported one.</summary>
    public double DecodeSeconds => Seconds > 0 ? Rtf * Seconds : 0;
}
