using System.Text;

namespace Inmost.Core;

/// <summary>
/// Reads the parts a multipart upload carries in its body. The audio travels
/// under <c>file</c> while other settings travel as ordinary fields of the
/// same body, so the audio and each field are told apart with a walk over the
/// parts' own names, never a search for the first part.
/// </summary>
public static class Multipart
{
    /// <summary>
    /// The audio the body carries. A body that is not multipart at all is the
    /// raw audio of the same call, answered unchanged when it holds more than
    /// 44 bytes; one that is multipart and carries no audio part at all is
    /// refused.
    /// </summary>
    public static byte[]? ExtractFile(ReadOnlySpan<byte> body, string contentType)
    {
        // An empty body yields nothing, whether or not it is multipart.
        if (body.Length == 0)
            return null;

        // A raw body of 44 bytes or fewer is refused.
        if (!contentType.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            return body.Length > WavFile.HeaderBytes ? body.ToArray() : null;

        return TryPart(body, contentType, IsAudioPart, out var data) ? data.ToArray() : null;
    }

    /// <summary>The named text part, or empty when the request carries none.</summary>
    public static string ExtractField(ReadOnlySpan<byte> body, string contentType, string name)
    {
        // Without a body or a field name there is nothing to match, so the answer is empty.
        if (body.Length == 0 || name.Length == 0)
            return string.Empty;

        // A body that is not multipart carries no named fields.
        if (!contentType.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            return string.Empty;

        return TryPart(body, contentType, candidate => ParameterIs(candidate, "name", name), out var data)
            ? Encoding.UTF8.GetString(data).Trim()
            : string.Empty;
    }

    /// <summary>
    /// The part carrying the audio: one named <c>file</c>, one carrying a
    /// <c>filename</c>, or one answering to no name at all, so curl and a
    /// plain multipart post still work.
    /// </summary>
    static bool IsAudioPart(string headers)
        => ParameterIs(headers, "name", "file") || HasParameter(headers, "filename") || !HasParameter(headers, "name");

    /// <summary>
    /// The value compares case-insensitively, so name="File" still counts as the audio part.
    /// </summary>
    static bool ParameterIs(string headers, string key, string value)
    {
        var found = ValueOf(headers, key);
        return found is not null && found.Equals(value, StringComparison.OrdinalIgnoreCase);
    }

    static bool HasParameter(string headers, string key) => ValueOf(headers, key) is not null;

    /// <summary>
    /// The double-quoted value of <paramref name="key"/>, or the bare one a
    /// client may send without quotes. The key counts only as a whole
    /// parameter name, so a file part's <c>filename="…"</c> never satisfies
    /// <c>name</c>.
    /// </summary>
    static string? ValueOf(string headers, string key)
    {
        var start = 0;
        while ((start = headers.IndexOf(key, start, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var keyStart = start;
            start += key.Length;

            // The key must open the headers or follow a ';', spaces aside. Otherwise "filename"
            // would answer to "name".
            var before = keyStart - 1;
            while (before >= 0 && headers[before] == ' ')
                before--;

            if (before >= 0 && headers[before] != ';')
                continue;

            var equals = start;
            while (equals < headers.Length && headers[equals] == ' ')
                equals++;

            // The key must be followed by '=', so a longer word that starts with the key is
            // skipped.
            if (equals >= headers.Length || headers[equals] != '=')
                continue;

            var value = equals + 1;
            while (value < headers.Length && headers[value] == ' ')
                value++;

            if (value < headers.Length && headers[value] == '"')
            {
                var close = headers.IndexOf('"', value + 1);
                // An unterminated quote ends the search, and the parameter counts as absent.
                return close < 0 ? null : headers[(value + 1)..close];
            }

            var end = value;
            // A bare value runs to the next space, ';' or line break.
            while (end < headers.Length && headers[end] is not ('\n' or '\r' or ' ' or ';'))
                end++;

            return headers[value..end];
        }

        return null;
    }

    /// <summary>
    /// Walks the parts in order and stops at the first non-empty one
    /// <paramref name="wanted"/> accepts, so the file and the fields are told
    /// apart by name rather than by which part happens to come first.
    /// </summary>
    static bool TryPart(ReadOnlySpan<byte> body, string contentType, Func<string, bool> wanted, out ReadOnlySpan<byte> data)
    {
        data = default;

        // Without a boundary parameter no part can be found.
        var boundaryIndex = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (boundaryIndex < 0)
            return false;

        // The boundary runs up to any following ';' parameter.
        var boundary = contentType[(boundaryIndex + "boundary=".Length)..].Trim().Trim('"');
        var end = boundary.IndexOf(';');
        if (end >= 0)
            boundary = boundary[..end].Trim().Trim('"');

        if (boundary.Length == 0)
            return false;

        // Every part delimiter in the body is "--" followed by the boundary.
        var marker = Encoding.ASCII.GetBytes("--" + boundary);
        var cursor = IndexOf(body, marker, 0);

        while (cursor >= 0)
        {
            var partStart = cursor + marker.Length;

            // Part content and its CRLF end at the next boundary; the closing
            // marker comes out as the part boundary with -- right behind it.
            if (partStart + 1 < body.Length && body[partStart] == (byte)'-' && body[partStart + 1] == (byte)'-')
                return false;

            // The CRLF after a delimiter belongs to the delimiter, not to the part's headers.
            if (partStart + 1 < body.Length && body[partStart] == (byte)'\r' && body[partStart + 1] == (byte)'\n')
                partStart += 2;

            // The headers end at the first blank line. A part without one ends the walk with no
            // match.
            var headerEnd = IndexOf(body, "\r\n\r\n"u8.ToArray(), partStart);
            if (headerEnd < 0)
                return false;

            var dataStart = headerEnd + 4;

            // Every part needs a delimiter after it. A truncated last part is never returned.
            var next = IndexOf(body, marker, dataStart);
            if (next < 0)
                return false;

            var dataEnd = next;
            // The CRLF before the next delimiter is stripped from the data.
            if (dataEnd >= 2 && body[dataEnd - 2] == (byte)'\r' && body[dataEnd - 1] == (byte)'\n')
                dataEnd -= 2;

            // Only a part with content counts.
            if (dataEnd > dataStart && wanted(Encoding.ASCII.GetString(body[partStart..headerEnd])))
            {
                // The data is a slice of the body, so callers copy it before the body goes away.
                data = body[dataStart..dataEnd];
                return true;
            }

            cursor = next;
        }

        return false;
    }

    /// <summary>
    /// A plain forward search. An empty needle or a start at or past the end gives -1.
    /// </summary>
    static int IndexOf(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle, int from)
    {
        if (needle.Length == 0 || from >= haystack.Length)
            return -1;

        for (var start = from; start + needle.Length <= haystack.Length; start++)
        {
            if (haystack.Slice(start, needle.Length).SequenceEqual(needle))
                return start;
        }

        return -1;
    }
}
