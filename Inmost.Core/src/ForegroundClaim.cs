namespace Inmost.Core;

/// <summary>
/// Retries claiming the text field a bounded number of times.
/// </summary>
public static class ForegroundClaim
{
    public const int MaxAttempts = 10;
    public const int PauseMs = 200;

    /// <summary>
    /// Runs the attempt until one claims or the attempts run out.
    /// Returns whether any attempt claimed and how many calls were made.
    /// </summary>
    public static async Task<(bool Claimed, int Attempts)> TryTakeAsync(Func<int, Task<bool>> attempt, int maxAttempts = MaxAttempts)
    {
        // A zero or negative count makes no calls and returns (false, 0).
        var attempts = Math.Max(0, maxAttempts);
        var made = 1;
        while (made <= attempts)
        {
            // Attempt numbers passed in start at 1.
            if (await attempt(made).ConfigureAwait(false)) return (true, made);
            made++;
        }
        // No attempt claimed, so every one ran and the count equals the limit.
        return (false, attempts);
    }
}
