namespace Inmost.Core;

/// <summary>
/// The filler list as the prompt says it and as the guard reads it.
/// </summary>
public static class RewriteFillers
{
    /// <summary>
    /// The phrases joined with commas, to sit between the prompt's "wherever they appear:" and its
    /// full stop.
    /// </summary>
    public static string Spoken { get; } =
        string.Join(", ", RewriteFillersGenerated.Phrases.Select(phrase => string.Join(' ', phrase)));

    /// <summary>
    /// One flag per lower-case token, true where the token is part of a listed phrase, so that
    /// "you know" marks both words while "know" alone marks nothing.
    /// </summary>
    public static IReadOnlyList<bool> Mask(IReadOnlyList<string> tokens)
    {
        var mask = new bool[tokens.Count];
        for (var start = 0; start < tokens.Count; start++)
            foreach (var phrase in RewriteFillersGenerated.Phrases)
                if (start + phrase.Count <= tokens.Count &&
                    phrase.Select((word, at) => tokens[start + at] == word).All(same => same))
                    for (var at = 0; at < phrase.Count; at++) mask[start + at] = true;
        return mask;
    }
}
