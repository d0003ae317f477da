namespace Inmost.Core;

/// <summary>
/// The proper-noun, pronoun, number, date, unit, modal, and negation symmetric difference between
/// take and answer.
/// </summary>
public static class RewriteFacts
{
    public static Facts Of(string text, string? answer = null)
    {
        var tokens = RewriteTokensKeepingCase.Split(text);
        var words = tokens.Select(token => token.ToLowerInvariant()).ToList();
        var names = Names(text, answer);
        return new Facts(
            words,
            names,
            Folded(words).Where(RewriteGuardVocabulary.Pronouns.Contains).ToList(),
            Numbers(words),
            words.Where((token, index) => IsDate(words, index)).ToList(),
            Units(words),
            Promises(words, tokens, new HashSet<string>(names, StringComparer.Ordinal), answer),
            Negations(words));
    }

    /// <summary>The first kind of fact the take states that the answer dropped, or null.</summary>
    public static Kind? Dropped(Facts take, Facts answer)
    {
        // The order of these checks decides which kind is reported when several are dropped at
        // once: a lost date wins over a lost name, and so on down to units.
        if (!Kept(take.Dates, answer.Dates)) return Kind.Date;
        if (!Kept(take.Names, answer.Names)) return Kind.Name;
        if (!Kept(take.Pronouns, answer.Pronouns)) return Kind.Person;
        if (!Kept(take.Numbers, answer.Numbers)) return Kind.Number;
        if (!Kept(take.Units, answer.Units)) return Kind.Unit;
        return null;
    }

    /// <summary>
    /// The first kind of fact the answer states that the take did not: a date, a name the take
    /// never says, a singular pronoun, a number or a unit; or null.
    /// </summary>
    public static Kind? Added(Facts take, Facts answer)
    {
        if (!Kept(answer.Dates, take.Dates)) return Kind.Date;
        // Names are matched against the take's words rather than its names, so a name the take
        // writes in lower case or respells still counts as said.
        if (answer.Names.Any(name => !IsSaid(name, take))) return Kind.Name;
        // Only singular pronouns from the answer need backing, so a plural pronoun added by the
        // rewrite is never reported.
        if (!Kept(answer.Pronouns.Where(SingularPronouns.Contains).ToArray(), take.Pronouns)) return Kind.Person;
        if (!Kept(answer.Numbers, take.Numbers)) return Kind.Number;
        if (!Kept(answer.Units, take.Units)) return Kind.Unit;
        return null;
    }

    /// <summary>
    /// The proper nouns the text uses: capitalised words that are not acronyms or pronouns and
    /// that stand inside a sentence somewhere, open sentences in both texts, or are known given
    /// names; and the other text's names wherever this text says them, even respelt.
    /// </summary>
    private static IReadOnlyList<string> Names(string text, string? other = null)
    {
        // The inner call passes no other text, so it finds only that text's own names.
        var otherNames = other == null ? [] : Names(other);
        // A capitalised opener counts as a name only when both texts open a sentence with it and
        // neither writes it in lower case inside a sentence.
        var sharedOpeners = other == null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(Openers(other).Intersect(Openers(text)), StringComparer.Ordinal);
        var capitalisedInside = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sentence in SplitSentences(text))
        {
            var parts = RewriteTokensKeepingCase.Split(sentence);
            // Index 0 is skipped because a capital at the start of a sentence shows nothing about
            // a name.
            for (var index = 1; index < parts.Count; index++)
            {
                var token = parts[index];
                if (token.Length == 0 || !char.IsUpper(token[0]) || IsAcronym(token)) continue;
                var word = NameForm(token);
                // "I" and "Ok" take a capital without being names.
                if (word is not ("i" or "ok") && !RewriteGuardVocabulary.Pronouns.Contains(word)) capitalisedInside.Add(word);
            }
        }
        var names = new List<string>();
        foreach (var token in RewriteTokensKeepingCase.Split(text))
        {
            if (token.Length == 0) continue;
            var word = NameForm(token);
            // The other text's names are checked first, before any test of case, and are recorded
            // in the other text's spelling so that Kept compares them as equal.
            var otherName = otherNames.FirstOrDefault(candidate => candidate == word || Respelling(candidate, word));
            if (otherName != null) { names.Add(otherName); continue; }
            if (!char.IsUpper(token[0]) || word is "i" or "ok") continue;
            if (IsAcronym(token) || RewriteGuardVocabulary.Pronouns.Contains(word)) continue;
            if (capitalisedInside.Contains(word) || sharedOpeners.Contains(word) || RewriteGuardVocabulary.GivenNames.Contains(word))
                names.Add(word);
        }
        return names;
    }

    /// <summary>
    /// The words that open a sentence with a capital and never stand in lower case inside one.
    /// </summary>
    private static HashSet<string> Openers(string text)
    {
        var opens = new HashSet<string>(StringComparer.Ordinal);
        var inside = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sentence in SplitSentences(text))
        {
            var parts = RewriteTokensKeepingCase.Split(sentence);
            for (var index = 0; index < parts.Count; index++)
            {
                var token = parts[index];
                if (token.Length == 0) continue;
                var word = NameForm(token);
                if (index == 0 && char.IsUpper(token[0]) && !IsAcronym(token)) opens.Add(word);
                if (index > 0 && char.IsLower(token[0])) inside.Add(word);
            }
        }
        // Removing words also written in lower case inside a sentence keeps ordinary openers such
        // as "The" from being treated as names.
        opens.ExceptWith(inside);
        return opens;
    }

    /// <summary>
    /// At least two characters are needed, so a lone "A" is not an acronym; "A1" is, since it has a
    /// letter and is unchanged by upper-casing.
    /// </summary>
    private static bool IsAcronym(string token) => token.Length >= 2 && token.ToUpperInvariant() == token &&
        token.Any(char.IsLetter);

    /// <summary>
    /// The comparison form of a token: its first folded word, lower-cased, so that "Riding" and
    /// "riding" compare as one.
    /// </summary>
    private static string NameForm(string token) => Folded([token]).FirstOrDefault()?.ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// Whether two words are one: the same text, or the same number whether written in digits,
    /// spelled out ("One") or as an ordinal ("Third").
    /// </summary>
    public static bool SameWord(string first, string second)
    {
        if (first == second) return true;
        var firstValue = NumberValue(first);
        var secondValue = NumberValue(second);
        return firstValue != null && firstValue == secondValue;
    }

    /// <summary>
    /// A token with digits is returned as it is, so two digit spellings of one value compare as
    /// different.
    /// </summary>
    private static string? NumberValue(string token) =>
        token.Any(char.IsDigit) ? token :
        RewriteGuardVocabulary.SpelledNumberValues.TryGetValue(token, out var spelled) ? spelled :
        RewriteGuardVocabulary.OrdinalValues.GetValueOrDefault(token);

    /// <summary>Whether the take says the name, as written or respelt. The take's words are folded
    /// as names are, so "anna's" says "anna".</summary>
    private static bool IsSaid(string name, Facts take) => Folded(take.Words).Any(word => word == name ||
        Respelling(name, word));

    /// <summary>
    /// Whether word is name spelt a letter or two wrong: both at least three letters long and at
    /// most two apart in length, one error allowed in short words and only at the end, two in
    /// longer ones.
    /// </summary>
    public static bool Respelling(string name, string word)
    {
        // Example: "Mark" and "Marks" have a shorter length of 4, so the budget is 1, there is 1
        // error and the letter is added at the end, which is accepted; "Anna" and "Anne" also have
        // 1 error but are rejected because the change is inside the word.
        if (Math.Min(name.Length, word.Length) < 3) return false;
        if (Math.Abs(name.Length - word.Length) > 2) return false;
        var budget = Math.Min(name.Length, word.Length) < 5 ? 1 : 2;
        var errors = LetterErrors(name, word);
        // For short words the single allowed error must add a letter at the start or the end; a
        // changed or removed letter inside the word is refused.
        if (Math.Min(name.Length, word.Length) < 5 && errors == budget && !EditsOnlyTheEnd(name, word))
            return false;
        return errors <= budget;
    }

    /// <summary>
    /// Whether the longer word is the shorter one with at most a single letter added at its
    /// start or its end: "master" to "masters".
    /// </summary>
    private static bool EditsOnlyTheEnd(string name, string word)
    {
        var shorter = name.Length <= word.Length ? name : word;
        var longer = name.Length <= word.Length ? word : name;
        return longer.Length - shorter.Length <= 1 &&
            (longer.StartsWith(shorter, StringComparison.Ordinal) ||
                longer.EndsWith(shorter, StringComparison.Ordinal));
    }

    /// <summary>The Levenshtein distance between two words: insertions, deletions, and
    /// substitutions alike.</summary>
    private static int LetterErrors(string reference, string hypothesis)
    {
        // Only one row is kept; "diagonal" holds the previous row's value one column to the left
        // before it is overwritten. Example: "kitten" to "sitting" gives 3.
        var previous = new int[hypothesis.Length + 1];
        for (var column = 0; column <= hypothesis.Length; column++) previous[column] = column;
        for (var row = 1; row <= reference.Length; row++)
        {
            var diagonal = previous[0];
            previous[0] = row;
            for (var column = 1; column <= hypothesis.Length; column++)
            {
                // The old value is saved because it becomes the diagonal for the next column.
                var above = previous[column];
                // previous[column] is still the old row, which gives a deletion; previous[column -
                // 1] is already the new row, which gives an insertion.
                previous[column] = Math.Min(Math.Min(previous[column] + 1, previous[column - 1] + 1),
                    diagonal + (reference[row - 1] == hypothesis[column - 1] ? 0 : 1));
                diagonal = above;
            }
        }
        return previous[hypothesis.Length];
    }

    private static IReadOnlyList<string> Numbers(IReadOnlyList<string> tokens)
    {
        var numbers = new List<string>();
        var index = 0;
        while (index < tokens.Count)
        {
            var token = tokens[index];
            // Ordinals are tried first, so an ordinal word is recorded as its value and does not
            // start a run of spelled numbers.
            if (RewriteGuardVocabulary.OrdinalValues.TryGetValue(token, out var ordinal)) { numbers.Add(ordinal); index++; continue; }
            if (token.Any(char.IsDigit)) { numbers.Add(token); index++; continue; }
            if (!RewriteGuardVocabulary.SpelledNumberValues.TryGetValue(token, out _)) { index++; continue; }
            // A run of spelled numbers is one number: "two hundred fifty" is 250, so its digit
            // form is built from its scales.
            long sum = 0, current = 0;
            while (index < tokens.Count && RewriteGuardVocabulary.SpelledNumberValues.TryGetValue(tokens[index], out var scale) && long.TryParse(scale, out var value))
            {
                // Hundred and larger scales multiply the running group, and Math.Max makes a bare
                // "hundred" 100. Thousand and above close the group into the sum. Example: "two
                // thousand three hundred five" is 2000 + 305 = 2305.
                if (value >= 100) { current = Math.Max(current, 1) * value; if (value >= 1000) { sum += current; current = 0; } }
                else current += value;
                index++;
            }
            // The invariant culture keeps the digit form the same whatever the current culture is.
            numbers.Add((sum + current).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return numbers;
    }

    /// <summary>
    /// A unit word counts only right after a number, so one used as an ordinary word is not a unit.
    /// </summary>
    private static IReadOnlyList<string> Units(IReadOnlyList<string> tokens) => tokens
        .Where((token, index) => index > 0 && RewriteGuardVocabulary.UnitWords.Contains(token) &&
            IsNumber(tokens[index - 1])).ToList();

    private static bool IsNumber(string token) => token.Any(char.IsDigit) ||
        RewriteGuardVocabulary.SpelledNumberValues.ContainsKey(token) || RewriteGuardVocabulary.OrdinalValues.ContainsKey(token);

    /// <summary>
    /// Whether a token at index stands for a date. A weekday always belongs to one; a month name
    /// usually does, but "may", "august" and "march" are ordinary English words too, so
    /// a month name must stand beside a number that could be a day ("May 1", "12 August") or
    /// after a word that puts one where a month goes ("in May", "since June").
    /// </summary>
    private static bool IsDate(IReadOnlyList<string> tokens, int index)
    {
        var token = tokens[index];
        if (!RewriteGuardVocabulary.DayWords.Contains(token) && !RewriteGuardVocabulary.MonthNames.Contains(token)) return false;
        // Day words always count; only month names need the context checks below.
        if (!RewriteGuardVocabulary.MonthNames.Contains(token)) return true;
        if (index + 1 < tokens.Count && IsNumber(tokens[index + 1])) return true;
        if (index > 0 && IsNumber(tokens[index - 1])) return true;
        return index > 0 && RewriteGuardVocabulary.DateLeads.Contains(tokens[index - 1]);
    }

    /// <summary>
    /// The commitments the text makes: its promise words, and "going to" unless a name it uses
    /// follows.
    /// </summary>
    private static int Promises(IReadOnlyList<string> words, IReadOnlyList<string> kept,
        HashSet<string> named, string? other)
    {
        var folded = Folded(words);
        // Folded words can outnumber tokens, so indices into folded must be mapped back before
        // looking up the cased token in kept.
        var sources = SourceIndices(words);
        // A promise word that the texts use as a name is no promise.
        var usedAsNames = new HashSet<string>(named, StringComparer.Ordinal);
        usedAsNames.UnionWith(ModalsUsedAsNames(kept, other));
        var promiseWords = 0;
        for (var index = 0; index < folded.Count; index++)
            if (RewriteGuardVocabulary.PromiseWords.Contains(folded[index]) && !usedAsNames.Contains(folded[index]))
            {
                // "May"/"March"/"Will" written with a capital is read as a name, not a promise.
                var source = kept[sources[index]];
                if (source.Length > 0 && char.IsUpper(source[0]) && NameForm(source) == folded[index]) continue;
                promiseWords++;
            }
        var goingTo = 0;
        for (var index = 0; index < folded.Count; index++)
            if (folded[index] == "going" && index + 1 < folded.Count && folded[index + 1] == "to" &&
                (index + 2 >= folded.Count || !named.Contains(folded[index + 2]))) goingTo++;
        return promiseWords + goingTo;
    }

    /// <summary>
    /// The promise words that the text and the other one together write both with a capital and
    /// in lower case.
    /// </summary>
    private static HashSet<string> ModalsUsedAsNames(IReadOnlyList<string> kept, string? other)
    {
        if (other == null) return new HashSet<string>(StringComparer.Ordinal);
        var taken = RewriteTokensKeepingCase.Split(other);
        var keptNames = kept.Where(token => token.Length > 0 && char.IsUpper(token[0])).Select(NameForm);
        var keptWords = kept.Where(token => token.Length > 0 && char.IsLower(token[0])).Select(NameForm);
        var takenNames = taken.Where(token => token.Length > 0 && char.IsUpper(token[0])).Select(NameForm);
        var takenWords = taken.Where(token => token.Length > 0 && char.IsLower(token[0])).Select(NameForm);
        var both = new HashSet<string>(keptNames.Concat(takenNames), StringComparer.Ordinal);
        var lower = new HashSet<string>(keptWords.Concat(takenWords), StringComparer.Ordinal);
        both.IntersectWith(lower);
        both.IntersectWith(RewriteGuardVocabulary.PromiseWords);
        return both;
    }

    /// <summary>
    /// Folding can turn one token into several words: "don’t" becomes "do" and "not". This maps
    /// each folded word back to the index of the token it came from.
    /// </summary>
    private static IReadOnlyList<int> SourceIndices(IReadOnlyList<string> tokens)
    {
        var indices = new List<int>();
        for (var index = 0; index < tokens.Count; index++)
            indices.AddRange(Enumerable.Repeat(index, Folded([tokens[index]]).Count));
        return indices;
    }

    /// <summary>
    /// The number of negations the text makes, leaving out the tokens
    /// <see cref="RewriteFillers"/> marks as fillers.
    /// </summary>
    private static int Negations(IReadOnlyList<string> tokens)
    {
        // The mask is indexed by token, which is why the loop walks tokens and folds each one on
        // its own.
        var fillers = RewriteFillers.Mask(tokens);
        var count = 0;
        for (var index = 0; index < tokens.Count; index++)
            if (!fillers[index])
                foreach (var word in Folded([tokens[index]]))
                    if (IsNegation(word)) count++;
        return count;
    }

    /// <summary>
    /// Whether a folded token reverses what the sentence affirms. An n't is one on its own, so a
    /// contraction the lists happen not to name is still a negation.
    /// </summary>
    private static bool IsNegation(string token) =>
        RewriteGuardVocabulary.NegationWords.Contains(token) || token.Contains("n't", StringComparison.Ordinal);

    /// <summary>
    /// The tokens with curly apostrophes made straight and contractions split into their words:
    /// from the contraction list, an n't ending, or a clitic such as 'll or 's.
    /// </summary>
    public static IReadOnlyList<string> Folded(IEnumerable<string> tokens)
    {
        var folded = new List<string>();
        foreach (var original in tokens)
        {
            // Apostrophes are straightened first so that curly and straight spellings hit the same
            // table entries.
            var token = new string(original.Select(character => character == '’' ? '\'' : character).ToArray());
            if (RewriteGuardVocabulary.Contractions.TryGetValue(token, out var expansion))
                folded.AddRange(expansion);
            else if (token.EndsWith("n't", StringComparison.Ordinal) && token.Length > 3)
            {
                // NegationStems supplies the stem when cutting the last three letters would give
                // the wrong word; otherwise those three letters are dropped.
                folded.Add(RewriteGuardVocabulary.NegationStems.GetValueOrDefault(token, token[..^3]));
                folded.Add("not");
            }
            else
            {
                // "'s" is always read as "is", so a possessive is split too. The length test
                // leaves a bare clitic whole.
                var clitic = new[]
                {
                    ("'ll", "will"), ("'re", "are"), ("'ve", "have"), ("'m", "am"), ("'d", "would"),
                    ("'s", "is"),
                }.FirstOrDefault(pair => token.EndsWith(pair.Item1, StringComparison.Ordinal) && token.Length > pair.Item1.Length);
                if (clitic.Item1 != null)
                {
                    folded.Add(token[..^clitic.Item1.Length]);
                    folded.Add(clitic.Item2);
                }
                else folded.Add(token);
            }
        }
        return folded;
    }

    /// <summary>
    /// Whether every wanted fact has a matching found one of its own, so a fact wanted twice must
    /// be found twice.
    /// </summary>
    private static bool Kept(IReadOnlyList<string> wanted, IReadOnlyList<string> found)
    {
        // Facts are counted as a multiset. Example: wanted ["3", "3"] against found ["3"] fails
        // because the second "3" has no match.
        var remaining = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var item in found) remaining[item] = remaining.GetValueOrDefault(item) + 1;
        foreach (var item in wanted)
            if (!remaining.TryGetValue(item, out var count) || count == 0) return false;
            else remaining[item] = count - 1;
        return true;
    }

    /// <summary>Sentences end at full stops, exclamation and question marks, ellipses and line breaks.</summary>
    private static IReadOnlyList<string> SplitSentences(string text) =>
        text.Split(['.', '!', '?', '…', '\n']);

    /// <summary>
    /// The facts a text states: its words, names, pronouns, numbers, dates and units, and how many
    /// promises and negations it makes.
    /// </summary>
    public sealed record Facts(
        IReadOnlyList<string> Words,
        IReadOnlyList<string> Names,
        IReadOnlyList<string> Pronouns,
        IReadOnlyList<string> Numbers,
        IReadOnlyList<string> Dates,
        IReadOnlyList<string> Units,
        int Promises,
        int Negations);

    /// <summary>The kinds of fact a rewrite can drop or add.</summary>
    public enum Kind { Name, Person, Number, Date, Unit, Promise, Negation }

    /// <summary>
    /// The singular personal pronouns; only these count when checking whether the answer added a
    /// person.
    /// </summary>
    private static readonly HashSet<string> SingularPronouns = new(StringComparer.Ordinal)
    {
        "he", "him", "his", "himself", "she", "her", "hers", "herself",
    };
}
