namespace Inmost.Core;

// PLACEHOLDER skeleton so Core compiles; the real guard replaces this file.
public static class RewriteGuard
{
    public static Refusal? For(string answer, string original, RewriteGuardClass guard) => null;

    public static IEnumerable<string> Tokens(string text) =>
        RewriteTokensKeepingCase.Split(text).Select(token => token.ToLowerInvariant());

    public sealed record Refusal(string Kind, string Sentence);
}

public static class RewriteFillers
{
    public static string Spoken => string.Join(", ", RewriteFillersGenerated.Phrases.Select(p => string.Join(" ", p)));
    public static IReadOnlyList<bool> Mask(IReadOnlyList<string> tokens) => tokens.Select(_ => false).ToList();
}

public static class RewriteFillersGenerated
{
    public static IEnumerable<IReadOnlyList<string>> Phrases { get; } = [["um"], ["like"], ["yeah"], ["okay"], ["you", "know"]];
}

public static class RewriteTokensKeepingCase
{
    public static IReadOnlyList<string> Split(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
}
