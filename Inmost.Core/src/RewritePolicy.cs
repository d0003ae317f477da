namespace Inmost.Core;

/// <summary>
/// Decides whether the rewrite model should be asked anything at all.
///
/// A text with fewer than <see cref="MinimumWords"/> words, or with no letters,
/// has nothing to tidy and is left to the rules.
/// </summary>
public static class RewritePolicy
{
    /// <summary>
    /// With 4 words, "call me back later" is sent and "ok thanks" is not.
    /// </summary>
    public const int MinimumWords = 4;

    /// <summary>
    /// True when the text is worth sending to the model to tidy.
    /// </summary>
    public static bool ShouldAsk(string? text)
    {
        // A null text is treated as empty and never sent.
        var value = (text ?? string.Empty).Trim();
        if (value.Length == 0)
            return false;

        // A line with no letters carries nothing to tidy.
        if (!value.Any(char.IsLetter))
            return false;

        // The letter check comes first, so "12 34 56 78" has four words but is still not sent. The
        // count splits on any whitespace, and runs of it count once.
        return Words(value) >= MinimumWords;
    }

    /// <summary>Whitespace-separated count, the same rule the guard uses.</summary>
    public static int Words(string text) =>
        string.IsNullOrWhiteSpace(text) ? 0 : text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
}
