/*
 * Keeps an immutable set of text fixes and counted words, reads and writes it as versioned JSON,
 * and rewrites text through the fixes. Create is the gate for every document built from data: it
 * checks each entry and compiles each fix into a CompiledFix kept at the same index, so Apply can
 * pair the two lists. TryParse checks format and version, reads the entries into lists and hands
 * them to Create, turning its exception messages into error codes. The With methods build changed
 * lists and also pass back through Create. WordsPage separately loads a fixed list of page rows
 * from an embedded JSON resource on first read.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Inmost.Core;

/// <summary>
/// Immutable: each With method returns a new instance, or the same instance when nothing changes.
/// </summary>
public sealed class WordsDocument
{
    /// <summary>The JSON format name, version 1.</summary>
    public const string FormatName = "inmost.words";

    /// <summary>The only version this build reads and writes.</summary>
    public const int VersionNumber = 1;

    /// <summary>
    /// Holds one compiled fix per entry in Fixes, in the same order; Apply reads _compiled[i]
    /// together with Fixes[i], so both lists must keep the same length.
    /// </summary>
    private readonly IReadOnlyList<CompiledFix> _compiled;

    /// <summary>
    /// Wraps the arrays read-only; Create passes arrays it copied itself with ToArray, so a
    /// caller's lists are never held.
    /// </summary>
    private WordsDocument(IReadOnlyList<WordsFix> fixes, IReadOnlyList<WordsWord> words, IReadOnlyList<CompiledFix> compiled)
    {
        Fixes = Array.AsReadOnly(fixes as WordsFix[] ?? fixes.ToArray());
        Words = Array.AsReadOnly(words as WordsWord[] ?? words.ToArray());
        _compiled = Array.AsReadOnly(compiled as CompiledFix[] ?? compiled.ToArray());
    }

    public IReadOnlyList<WordsFix> Fixes { get; }

    public IReadOnlyList<WordsWord> Words { get; }

    /// <summary>
    /// Throws ArgumentException whose message is a short code (empty-heard, empty-replace,
    /// empty-word, uses-below-one, duplicate-word), which TryParse reports as its error. Fixes are
    /// checked and compiled first, so a bad fix stops the call before any word is checked. Words
    /// clash when their NFC forms are equal, so a precomposed é and an e followed by a combining
    /// accent count as a duplicate.
    /// </summary>
    public static WordsDocument Create(IReadOnlyList<WordsFix> fixes, IReadOnlyList<WordsWord> words)
    {
        var fixArray = fixes.ToArray();
        var wordArray = words.ToArray();
        var compiled = new List<CompiledFix>(fixArray.Length);
        for (var index = 0; index < fixArray.Length; index++)
        {
            var fix = fixArray[index];
            if (fix.Heard.Length == 0)
                throw new ArgumentException("empty-heard");
            if (fix.Replace.Length == 0)
                throw new ArgumentException("empty-replace");
            compiled.Add(CompileFix(fix, index));
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < wordArray.Length; index++)
        {
            var word = wordArray[index];
            if (word.Word.Length == 0)
                throw new ArgumentException("empty-word");
            if (word.Uses < 1)
                throw new ArgumentException("uses-below-one");
            if (!seen.Add(Word.Identity(word.Word)))
                throw new ArgumentException("duplicate-word");
        }
        return new(fixArray, wordArray, compiled);
    }

    /// <summary>
    /// Returns false with document set to Empty and a code. The code is wrong-format for bad JSON,
    /// a non-object root, or a format other than FormatName. It is unknown-version unless version
    /// is the integer 1, so 1.5 or "1" fail. It is wrong-type for misshapen arrays or entries, or
    /// unknown-match. It can also be any code thrown by Create. Absent fixes or words arrays read
    /// as empty lists.
    /// </summary>
    public static bool TryParse(string json, out WordsDocument document, out string? error)
    {
        document = Empty;
        error = null;
        JsonDocument parsed;
        try
        {
            parsed = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            error = "wrong-format";
            return false;
        }

        using (parsed)
        {
            JsonElement root = parsed.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = "wrong-format";
                return false;
            }
            if (!root.TryGetProperty("format", out JsonElement format)
                || format.ValueKind != JsonValueKind.String
                || format.GetString() != FormatName)
            {
                error = "wrong-format";
                return false;
            }
            if (!root.TryGetProperty("version", out JsonElement version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out int number)
                || number != VersionNumber)
            {
                error = "unknown-version";
                return false;
            }

            List<WordsFix> fixList = [];
            if (root.TryGetProperty("fixes", out JsonElement fixes))
            {
                if (fixes.ValueKind != JsonValueKind.Array)
                {
                    error = "wrong-type";
                    return false;
                }
                foreach (JsonElement element in fixes.EnumerateArray())
                {
                    if (element.ValueKind != JsonValueKind.Object)
                    {
                        error = "wrong-type";
                        return false;
                    }
                    bool regex = false;
                    // A fix without a match property is literal.
                    if (element.TryGetProperty("match", out JsonElement match))
                    {
                        if (match.ValueKind != JsonValueKind.String)
                        {
                            error = "wrong-type";
                            return false;
                        }
                        switch (match.GetString())
                        {
                            case "regex":
                                regex = true;
                                break;
                            case "literal":
                                break;
                            default:
                                error = "unknown-match";
                                return false;
                        }
                    }
                    // A missing heard or replace reads as empty text and passes here, then Create
                    // rejects it as empty-heard or empty-replace; a JSON null is not a string and
                    // fails here as wrong-type.
                    if (!TryText(element, "heard", out string heard) || !TryText(element, "replace", out string replace))
                    {
                        error = "wrong-type";
                        return false;
                    }
                    fixList.Add(new(heard, replace, regex));
                }
            }

            List<WordsWord> wordList = [];
            if (root.TryGetProperty("words", out JsonElement words))
            {
                if (words.ValueKind != JsonValueKind.Array)
                {
                    error = "wrong-type";
                    return false;
                }
                foreach (JsonElement element in words.EnumerateArray())
                {
                    if (element.ValueKind != JsonValueKind.Object)
                    {
                        error = "wrong-type";
                        return false;
                    }
                    if (!TryText(element, "word", out string word))
                    {
                        error = "wrong-type";
                        return false;
                    }
                    // A missing uses stays 0, which Create rejects as uses-below-one; a fractional
                    // or out-of-range number fails TryGetInt64 and is reported as wrong-type.
                    long uses = 0;
                    if (element.TryGetProperty("uses", out JsonElement count)
                        && (!count.ValueKind.Equals(JsonValueKind.Number) || !count.TryGetInt64(out uses)))
                    {
                        error = "wrong-type";
                        return false;
                    }
                    wordList.Add(new(word, uses));
                }
            }

            try
            {
                document = Create(fixList, wordList);
                return true;
            }
            catch (ArgumentException problem)
            {
                error = problem.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Returns true with an empty value when the property is absent, and false only when it exists
    /// with a non-string kind.
    /// </summary>
    private static bool TryText(JsonElement element, string name, out string value)
    {
        value = string.Empty;
        if (!element.TryGetProperty(name, out JsonElement held))
            return true;
        if (held.ValueKind != JsonValueKind.String)
            return false;
        value = held.GetString() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Key used by WithFix: kind, heard and replace joined with a NUL character between them and
    /// compared ordinally, so fixes differing only in letter case or match kind are distinct.
    /// </summary>
    private static string Identity(WordsFix fix) =>
        string.Join((char)0, fix.IsRegex ? "regex" : "literal", fix.Heard, fix.Replace);

    /// <summary>
    /// A literal fix keeps an empty template because CompiledFix.Apply inserts its replacement text
    /// directly.
    /// </summary>
    private static CompiledFix CompileFix(WordsFix fix, int index)
    {
        var translation = WordsPattern.Compile(fix, index);
        return new(translation.Expression, fix.IsRegex ? fix.Replace : string.Empty, translation.GroupMap);
    }

    /// <summary>The whole vocabulary over one text, each entry over the previous entry's output, in file order.</summary>
    public string Apply(string text)
    {
        // If any fix times out, the original input is returned and the output of earlier fixes is
        // dropped; the log line gives the 1-based fix number and the length of the text being
        // rewritten when it timed out.
        string held = text;
        for (int index = 0; index < _compiled.Count; index++)
        {
            try
            {
                held = _compiled[index].Apply(held, Fixes[index]);
            }
            catch (RegexMatchTimeoutException)
            {
                Log.Write($"words: pattern timed out fix={index + 1} chars={held.Length} applied=0");
                return text;
            }
        }
        return held;
    }

    /// <summary>
    /// An empty fixes or words array is left out of the output, and TryParse reads those absences
    /// back as empty lists.
    /// </summary>
    public string Encode()
    {
        var root = WordsCanonical.Object();
        root.Members["format"] = WordsCanonical.Text(FormatName);
        root.Members["version"] = WordsCanonical.Number(VersionNumber);
        if (Fixes.Count > 0)
        {
            List<WordsCanonical.Node> array = new(Fixes.Count);
            foreach (WordsFix fix in Fixes)
            {
                WordsCanonical.ObjectNode entry = WordsCanonical.Object();
                entry.Members["heard"] = WordsCanonical.Text(fix.Heard);
                entry.Members["match"] = WordsCanonical.Text(fix.IsRegex ? "regex" : "literal");
                entry.Members["replace"] = WordsCanonical.Text(fix.Replace);
                array.Add(entry);
            }
            root.Members["fixes"] = WordsCanonical.Array(array);
        }
        if (Words.Count > 0)
        {
            List<WordsCanonical.Node> words = new(Words.Count);
            foreach (WordsWord word in Words)
            {
                WordsCanonical.ObjectNode entry = WordsCanonical.Object();
                entry.Members["uses"] = WordsCanonical.Number(word.Uses);
                entry.Members["word"] = WordsCanonical.Text(word.Word);
                words.Add(entry);
            }
            root.Members["words"] = WordsCanonical.Array(words);
        }
        return WordsCanonical.Write(root);
    }

    /// <summary>A new document with the fix appended unless an entry already has the same identity.</summary>
    public WordsDocument WithFix(WordsFix fix)
    {
        // Matching is exact, so adding a fix that is already present leaves the document and that
        // fix's position unchanged.
        string identity = Identity(fix);
        foreach (WordsFix existing in Fixes)
        {
            if (Identity(existing) == identity)
                return this;
        }
        return Create(new List<WordsFix>(Fixes) { fix }, Words);
    }

    /// <summary>
    /// An out-of-range position, including any position on an empty list, returns this unchanged.
    /// </summary>
    public WordsDocument WithoutFixAt(int position)
    {
        if (position < 0 || position >= Fixes.Count)
            return this;
        List<WordsFix> held = new(Fixes.Count - 1);
        for (int index = 0; index < Fixes.Count; index++)
            if (index != position)
                held.Add(Fixes[index]);
        return Create(held, Words);
    }

    /// <summary>Counts one more use of the word, creating it at one, saturating at <see cref="long.MaxValue"/>.</summary>
    public WordsDocument WithSighting(string word)
    {
        // Entries match by NFC form, but a new entry keeps the caller's spelling. Example: Uses 4
        // becomes 5, and long.MaxValue stays long.MaxValue. Create allows one entry per identity,
        // so at most one entry is incremented. Because the result passes through Create, an empty
        // word throws empty-word.
        string identity = Word.Identity(word);
        List<WordsWord> held = new(Words.Count + 1);
        bool found = false;
        foreach (WordsWord entry in Words)
        {
            if (Word.Identity(entry.Word) == identity)
            {
                held.Add(entry with { Uses = entry.Uses == long.MaxValue ? long.MaxValue : entry.Uses + 1 });
                found = true;
            }
            else
            {
                held.Add(entry);
            }
        }
        if (!found)
            held.Add(new(word, 1));
        return Create(Fixes, held);
    }

    /// <summary>
    /// Returns this when no entry matched, and a new document only when something was removed.
    /// </summary>
    public WordsDocument WithoutWord(string word)
    {
        string identity = Word.Identity(word);
        List<WordsWord> held = new(Words.Count);
        foreach (WordsWord entry in Words)
            if (Word.Identity(entry.Word) != identity)
                held.Add(entry);
        return held.Count == Words.Count ? this : Create(Fixes, held);
    }

    /// <summary>
    /// Built directly, bypassing Create, since there is nothing to check or compile; TryParse hands
    /// it out on every failure.
    /// </summary>
    public static WordsDocument Empty { get; } = new(
        Array.Empty<WordsFix>(), Array.Empty<WordsWord>(), Array.Empty<CompiledFix>());

    /// <summary>
    /// Expression comes from WordsPattern.Compile; GroupMap turns group numbers written in the
    /// template into group numbers of Expression.
    /// </summary>
    private sealed record CompiledFix(Regex Expression, string Template, int[] GroupMap)
    {
        /// <summary>Each match replaced: by a literal fix's replacement as written, or through a regex fix's template.</summary>
        public string Apply(string text, WordsFix fix)
        {
            // The evaluator returns the replacement as written, so $ and \ in a literal
            // replacement are never read as substitutions, as they would be by the string overload
            // of Regex.Replace.
            if (!fix.IsRegex)
                return Expression.Replace(text, _ => fix.Replace);
            return Expression.Replace(text, match => Expand(Template, match, GroupMap));
        }

        /// <summary>
        /// $n, $nn and ${n} insert a group, and a backslash copies the next character literally. A
        /// reference counts only when its number is below match.Groups.Count; otherwise the $ is
        /// copied and scanning goes on after it. Example with 5 groups: "$12" tries 12, which is
        /// too high, and falls back to group 1 followed by a literal 2. The template "\$1" yields
        /// "$1".
        /// </summary>
        private static string Expand(string template, Match match, int[] map)
        {
            var result = new System.Text.StringBuilder(template.Length + 8);
            int count = match.Groups.Count;
            for (int index = 0; index < template.Length; index++)
            {
                char c = template[index];
                if (c == '\\' && index + 1 < template.Length)
                {
                    result.Append(template[++index]);
                    continue;
                }
                if (c == '$' && index + 1 < template.Length)
                {
                    char next = template[index + 1];
                    if (next == '{')
                    {
                        // close > index + 2 needs at least one character between the braces, and
                        // NumberStyles.None accepts only digits, so ${}, ${-1} and ${ 1} stay
                        // literal.
                        int close = template.IndexOf('}', index + 2);
                        if (close > index + 2
                            && int.TryParse(template.AsSpan(index + 2, close - index - 2), NumberStyles.None, CultureInfo.InvariantCulture, out int group)
                            && group < count)
                        {
                            result.Append(match.Groups[Number(group, map)].Value);
                            index = close;
                            continue;
                        }
                    }
                    else if (next >= '0' && next <= '9')
                    {
                        int first = next - '0';
                        // Two digits are tried before one, so $10 means group 10 when it exists
                        // and group 1 followed by 0 when it does not.
                        if (index + 2 < template.Length && template[index + 2] >= '0' && template[index + 2] <= '9')
                        {
                            int two = first * 10 + (template[index + 2] - '0');
                            if (two < count)
                            {
                                result.Append(match.Groups[Number(two, map)].Value);
                                index += 2;
                                continue;
                            }
                        }
                        if (first < count)
                        {
                            result.Append(match.Groups[Number(first, map)].Value);
                            index += 1;
                            continue;
                        }
                    }
                }
                // A backslash or $ that ends the template is copied as itself.
                result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// The bound check above uses the template number before mapping; a null map or a number
        /// past its end passes through unchanged. Example: map [0, 2, 3] turns 1 into 2, and 5
        /// stays 5.
        /// </summary>
        private static int Number(int group, int[] map) => map != null && group < map.Length ? map[group] : group;
    }
}

/// <summary>
/// Word equality throughout: two spellings are the same word when their NFC forms are ordinally
/// equal.
/// </summary>
internal static class Word
{
    /// <summary>The word in Unicode normalization form C.</summary>
    public static string Identity(string word) => word.Normalize(System.Text.NormalizationForm.FormC);
}

/// <summary>One row of the words page.</summary>
public sealed record WordsPageRow(string Id, string Title, string Sentence, string Input, string Example);

/// <summary>
/// The rows of the words page, read from an embedded JSON resource.
/// </summary>
public static class WordsPage
{
    /// <summary>The JSON format name, version 1.</summary>
    public const string FormatName = "inmost.words.page";

    public const int VersionNumber = 1;

    /// <summary>
    /// Manifest resource name, which must equal the embedded file's logical name.
    /// </summary>
    private const string ResourceName = "Inmost.Core.page.json";

    /// <summary>
    /// Lazy in its default mode runs Load at most once, even with concurrent readers, and if Load
    /// throws, later reads rethrow the same exception.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<WordsPageRow>> Cached = new(Load);

    /// <summary>The recorded rows, loaded once.</summary>
    public static IReadOnlyList<WordsPageRow> Rows => Cached.Value;

    /// <summary>
    /// Throws InvalidOperationException when the resource is missing or names another format; a
    /// missing rows property throws from GetProperty.
    /// </summary>
    private static IReadOnlyList<WordsPageRow> Load()
    {
        using Stream stream = typeof(WordsPage).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The words page resource Inmost.Core.page.json is not embedded.");
        using StreamReader reader = new(stream);
        using JsonDocument document = JsonDocument.Parse(reader.ReadToEnd());
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("format", out JsonElement format)
            || format.ValueKind != JsonValueKind.String
            || format.GetString() != FormatName)
            throw new InvalidOperationException("The words page resource does not name inmost.words.page.");
        // Rows keep resource order, and a field that is absent or not a string becomes empty text.
        List<WordsPageRow> rows = [];
        foreach (JsonElement element in root.GetProperty("rows").EnumerateArray())
            rows.Add(new(Text(element, "id"), Text(element, "title"), Text(element, "sentence"), Text(element, "input"), Text(element, "example")));
        return rows;
    }

    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement held) && held.ValueKind == JsonValueKind.String ? held.GetString() ?? string.Empty : string.Empty;
}
