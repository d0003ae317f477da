namespace Inmost.Core;

/// <summary>
/// The fillers a tidy may delete, each as its lower-case words. One list serves the prompt, the
/// leading-filler trim and the guard, so what the model is told to delete is what the guard lets
/// it delete.
/// </summary>
public static class RewriteFillersGenerated
{
    /// <summary>
    /// The order is kept by the leading-filler trim for phrases of equal length. Nothing here holds
    /// a negation or a joining word (and, but, so, because), since the plain style keeps those and
    /// the guard counts negations without fillers.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> Phrases { get; } =
    [
        ["um"],
        ["umm"],
        ["uh"],
        ["uhh"],
        ["er"],
        ["erm"],
        ["ah"],
        ["hmm"],
        ["mm"],
        ["like"],
        ["yeah"],
        ["okay"],
        ["you", "know"],
    ];
}
