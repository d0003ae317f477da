using System.Text.RegularExpressions;

namespace Inmost.Core;

/// <summary>
/// The word tokens of a text as it was written, for the fact checks that read case: a capital
/// inside a sentence marks a name, and "A1" is an acronym.
/// </summary>
public static class RewriteTokensKeepingCase
{
    /// <summary>
    /// Letters, marks and digits, joined across an apostrophe only when a letter or digit stands on
    /// both sides, so "don’t" and "you'll" stay whole for the folding while a quoting apostrophe
    /// falls away with the rest of the punctuation.
    /// </summary>
    private static readonly Regex Word = new(@"[\p{L}\p{M}\p{N}]+(?:['’][\p{L}\p{M}\p{N}]+)*", RegexOptions.CultureInvariant);

    /// <summary>
    /// Every match holds at least one character, so no token is empty and a sentence that begins
    /// with a space still has its first word at index 0.
    /// </summary>
    public static IReadOnlyList<string> Split(string text) =>
        Word.Matches(text).Select(match => match.Value).ToList();
}
