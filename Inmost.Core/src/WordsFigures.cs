namespace Inmost.Core
{
    /// <summary>"add a fix {heard, replace, is_regex}" (AUDIOMOST-ANCESTRY.md).</summary>
    public sealed record WordsFix(string Heard, string Replace, bool IsRegex);
    /// <summary>"add a word {word, uses}" (AUDIOMOST-ANCESTRY.md).</summary>
    public sealed record WordsWord(string Word, long Uses);
}
