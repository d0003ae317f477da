namespace Inmost.Core;

/// <summary>
/// The words Startup prints, kept where a check can read them.
/// </summary>
public static class StartupState
{
    public sealed record ModelRow(string Value, string Note, bool IsFailure);

    /// <summary>The model row's wording for the engine's state.</summary>
    public static ModelRow DictationModel(bool ready, string served, string picked, string lastError)
    {
        if (ready)
        {
            // Only a different, non-empty pick adds a note; ids compare ignoring case.
            var loadsNext = picked.Length > 0 && !string.Equals(picked, served, StringComparison.OrdinalIgnoreCase);
            return new ModelRow(served, loadsNext ? picked + " loads on the next dictation." : null, false);
        }
        // An empty error or "not started" is not a failure; the row shows the picked model.
        if (lastError.Length == 0 || string.Equals(lastError, "not started", StringComparison.Ordinal))
            return new ModelRow(picked, null, false);
        return new ModelRow("Not ready", "The engine is not answering: " + lastError, true);
    }

    /// <summary>The note a take carries while the rewrite model is still loading.</summary>
    public static string TakeNote(bool starting) => starting ? "Starting the rewrite model. This take is as you said it." : null;

    /// <summary>
    /// True only when the reason differs from the previous call's; an empty reason on the first
    /// call returns false.
    /// </summary>
    public static bool FirstTime(string reason)
    {
        if (string.Equals(_reported, reason, StringComparison.Ordinal))
            return false;
        _reported = reason;
        return true;
    }

    private static string _reported = string.Empty;
}
