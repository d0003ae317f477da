namespace Inmost.Core;

/// <summary>Where cleanup runs, and the provider that backs it.</summary>
public static class RewriteEngines
{
    /// <summary>
    /// Every engine, in the order they are presented.
    /// </summary>
    public static readonly RewriteEngine[] All =
    [
        RewriteEngine.Rules,
        RewriteEngine.Local,
    ];

    /// <summary>The stable identifier saved in config.json.</summary>
    public static string ToId(this RewriteEngine engine) =>
        engine == RewriteEngine.Local ? "local" : "rules";

    /// <summary>
    /// Any engine other than Local is labelled as the rules engine.
    /// </summary>
    public static string ToLabel(this RewriteEngine engine) =>
        engine == RewriteEngine.Local ? "A model on this PC" : "Tidy up only";

    /// <summary>
    /// Reports what choosing this engine will really do with a transcript.
    /// </summary>
    public static string ToNote(this RewriteEngine engine) =>
        engine == RewriteEngine.Local
            ? "Inmost starts the model on this PC and asks it to tidy the sentence. "
              + "If it refuses, or is still loading, you get your own words tidied up, never nothing."
            : "Drops fillers, prints spoken punctuation, capitalizes sentences and adds the period. "
              + "Nothing is installed and nothing leaves this PC.";

    /// <summary>
    /// Maps the stable identifier back to the engine. An unrecognized value
    /// reports failure so the caller can keep its installed default.
    ///
    /// Legacy "server" is accepted only for config migration. It no longer
    /// represents a different engine, so <see cref="ToId"/> always writes
    /// the current identifier.
    /// </summary>
    public static bool TryParse(string? text, out RewriteEngine engine)
    {
        // On failure the engine stays Rules, and callers should rely on the return value, not on
        // this value.
        engine = RewriteEngine.Rules;
        // Case and surrounding whitespace are ignored, so " Local " parses.
        var id = (text ?? string.Empty).Trim().ToLowerInvariant();

        // A blank or missing setting succeeds with Rules rather than failing. Because of this, it
        // does not fall back to the caller's default.
        if (id.Length == 0)
        {
            return true;
        }

        // A config written by an earlier build deserves an answer rather than
        // silently reverting to the default on upgrade.
        if (id == "server")
        {
            // The legacy id is rewritten to the current one and then found by the loop below, so
            // it parses as Local.
            id = RewriteEngine.Local.ToId();
        }

        foreach (var candidate in All)
        {
            if (candidate.ToId().Equals(id, StringComparison.Ordinal))
            {
                engine = candidate;
                return true;
            }
        }

        return false;
    }
}
