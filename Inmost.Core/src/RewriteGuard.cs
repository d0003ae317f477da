namespace Inmost.Core;

/// <summary>
/// Decides whether the model's answer is a tidy of the take. An answer that is not goes straight
/// into the user's text field, so anything the guard cannot account for is refused and the take is
/// kept instead.
/// </summary>
public static class RewriteGuard
{
    /// <summary>
    /// Null accepts the answer. The checks run from the plainest sign of an answer to the finest
    /// change of meaning, and the first that fails is the one reported.
    /// </summary>
    public static Refusal? For(string answer, string original, RewriteGuardClass guard)
    {
        var take = RewriteFacts.Of(original, answer);
        var said = RewriteFacts.Of(answer, original);

        // Rewording brings new words by design, so only the classes that keep the speaker's words
        // can read new ones as the model answering.
        if (guard != RewriteGuardClass.Reword && NewWords(take, said) > RewriteGuardVocabulary.AllowedNewContentWords)
            return new Refusal("answer", "The model answered the text instead of tidying it.");

        // Every class may drop the fillers, so they are left out of the take's count.
        var spoken = RewritePolicy.Words(original) - RewriteFillers.Mask(take.Words).Count(filler => filler);
        var (least, most) = Range(spoken, guard);
        var words = RewritePolicy.Words(answer);
        if (words < least || words > most)
            return new Refusal("length", $"The answer has {words} words where the take allows {Math.Ceiling(least)} to {Math.Floor(most)}.");

        if (RewriteFacts.Dropped(take, said) is { } dropped)
            return new Refusal($"dropped {Named(dropped)}", $"The answer drops a {Named(dropped)} the speaker said.");
        if (RewriteFacts.Added(take, said) is { } added)
            return new Refusal($"added {Named(added)}", $"The answer adds a {Named(added)} the speaker never said.");

        // Dropped and Added leave these two to the guard: a negation that appears or disappears
        // turns the sentence around, and a promise nobody made commits the speaker.
        if (said.Negations != take.Negations || PrefixNegates(said.Words, take.Words) || PrefixNegates(take.Words, said.Words))
            return new Refusal("negation", "A negation appears or disappears in the answer.");
        if (said.Promises > take.Promises)
            return new Refusal("promise", "The answer makes a promise the speaker did not make.");
        return null;
    }

    /// <summary>
    /// The bench's words: lower case with straight apostrophes, so a tidy that differs from the
    /// expected one only in capitals, punctuation or apostrophe style is no word away from it.
    /// </summary>
    public static IEnumerable<string> Tokens(string text) =>
        RewriteTokensKeepingCase.Split(text).Select(token => token.ToLowerInvariant().Replace('’', '\''));

    /// <summary>
    /// The answer's words the take never says, in any spelling: as written, as the same number, as
    /// a respelling (a misheard word the model put right), or as part of a number the take spells
    /// out ("twenty five" written 25).
    /// </summary>
    private static int NewWords(RewriteFacts.Facts take, RewriteFacts.Facts answer)
    {
        var said = RewriteFacts.Folded(take.Words);
        return RewriteFacts.Folded(answer.Words).Count(word => !take.Numbers.Contains(word) &&
            !said.Any(spoken => RewriteFacts.SameWord(spoken, word) || RewriteFacts.Respelling(spoken, word)));
    }

    /// <summary>
    /// Whether one text says a word of the other with a negating prefix put before it, a word the
    /// other never says itself: "clear" turned "unclear", or, read the other way, "unclear" turned
    /// "clear". The negation count sees neither, since the prefix sits inside the word.
    /// </summary>
    private static bool PrefixNegates(IReadOnlyList<string> words, IReadOnlyList<string> other) =>
        words.Any(word => !other.Contains(word) && RewriteGuardVocabulary.NegatingPrefixes.Any(prefix =>
            word.Length > prefix.Length && word.StartsWith(prefix, StringComparison.Ordinal) &&
            other.Contains(word[prefix.Length..])));

    /// <summary>
    /// The word counts each class allows. A take shorter than ShortTextAllowance words is measured
    /// as that many for the upper limit, since a ratio over two or three words would refuse a
    /// single added word; the lower limits stay with the real count. Keeping the words has no
    /// lower limit: the fact checks guard what it may not drop.
    /// </summary>
    private static (double Least, double Most) Range(int take, RewriteGuardClass guard)
    {
        var measured = Math.Max(take, RewriteGuardVocabulary.ShortTextAllowance);
        return guard switch
        {
            RewriteGuardClass.Reword => (take * RewriteGuardVocabulary.RewordMinimumRatio,
                measured * RewriteGuardVocabulary.RewordMaximumRatio),
            RewriteGuardClass.FewerWords => (take * RewriteGuardVocabulary.FewerWordsMinimumRatio,
                measured * RewriteGuardVocabulary.MaximumRatio),
            _ => (0, measured * RewriteGuardVocabulary.MaximumRatio),
        };
    }

    private static string Named(RewriteFacts.Kind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>Why an answer was refused.</summary>
    /// <param name="Kind">A short tag for the log line: answer, length, dropped or added and the
    /// kind of fact, negation or promise.</param>
    /// <param name="Sentence">The reason as a sentence, shown in place of the refused answer.</param>
    public sealed record Refusal(string Kind, string Sentence);
}
