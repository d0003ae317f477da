#nullable enable

using System.Text;

namespace Inmost.Core;

/// <summary>
/// Normalises and finalises on-screen text. Pure: spacing, filler words, spoken punctuation,
/// capitals and closing full stops are all applied here.
/// </summary>
public static class TextPipeline
{
    /// <summary>Filler words dropped from dictation.</summary>
    static readonly HashSet<string> Fillers = new(StringComparer.OrdinalIgnoreCase)
    { "um", "umm", "ummm", "uh", "uhh", "uhhh", "er", "erm", "hmm", "hmmm", "mm", "mhm" };

    /// <summary>Spoken phrases and the characters they name, tried in this order.</summary>
    static readonly (string Spoken, string Typed)[] SpokenPunctuation =
    [
        ("new paragraph", "\n\n"), ("new line", "\n"),
        ("exclamation mark", "!"), ("exclamation point", "!"),
        ("question mark", "?"), ("full stop", "."),
        ("open quote", "“"), ("close quote", "”"),
        ("open bracket", "("), ("close bracket", ")"),
        ("semi colon", ";"), ("semicolon", ";"),
        ("period", "."), ("comma", ","), ("colon", ":"), ("hyphen", "-"),
    ];

    /// <summary>Is this word (case-insensitively) one of the filler words?</summary>
    public static bool IsFiller(string word) => Fillers.Contains(word);

    /// <summary>
    /// Collapses horizontal whitespace within each line, drops whitespace at the ends of each
    /// line, and never emits a newline directly after a space. Collapses any run of newlines to one.
    /// </summary>
    public static string Normalise(string raw)
    {
        // Null and empty input both give an empty string, so callers never get null back.
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var sb = new StringBuilder(raw.Length);
        bool pendingSpace = false;
        foreach (var ch in raw)
        {
            if (ch is '\n')
            {
                while (sb.Length > 0 && sb[^1] is ' ') sb.Length--;
                // A newline is kept only after content and never twice in a row, so leading
                // newlines vanish and "a\n\n\nb" becomes "a\nb".
                if (sb.Length > 0 && sb[^1] is not '\n')
                    sb.Append('\n');
                // A carriage return before the newline set pendingSpace; clearing it stops "\r\n"
                // from putting a space at the start of the next line.
                pendingSpace = false;
                continue;
            }
            if (char.IsWhiteSpace(ch))
            {
                // Whitespace right after a newline never becomes a space, so each line starts at
                // its first visible character. For example, "  a \t b \r\n c " gives "a b\nc".
                pendingSpace = sb.Length > 0 && sb[^1] is not '\n';
                continue;
            }
            if (pendingSpace) sb.Append(' ');
            pendingSpace = false;
            sb.Append(ch);
        }
        // This also drops a trailing newline.
        return sb.ToString().Trim();
    }

    /// <summary>Removes filler words ("um", "uh" …) that Whisper slips between real words.</summary>
    public static string RemoveFillers(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Splitting on spaces only means a filler touching a newline, as in "um\nhello", stays
        // inside one token and is kept.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var kept = new List<string>(words.Length);
        foreach (var word in words)
        {
            // Surrounding punctuation is ignored for the test, so "um," is dropped along with its
            // comma.
            var bare = word.Trim(',', '.', '!', '?', ';', ':');
            if (bare.Length > 0 && Fillers.Contains(bare)) continue;
            kept.Add(word);
        }
        return string.Join(' ', kept);
    }

    /// <summary>
    /// Turns "new line", "comma", "full stop" and friends into the characters they name,
    /// then removes the space left before closing punctuation.
    /// </summary>
    public static string ExpandSpokenPunctuation(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Order matters: "semi colon" is tried before "colon", so it becomes ";" rather than "semi
        // :".
        foreach (var (spoken, typed) in SpokenPunctuation)
            text = ReplaceWholeWords(text, spoken, typed);
        return SpaceBeforePunctuation(text);
    }

    /// <summary>
    /// Capitalises the first word of the text and every standalone "i" (also "i'm", "i'll", "i," …).
    /// </summary>
    public static string Capitalise(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < words.Length; index++)
        {
            var word = words[index];
            if (word.Length is 0) continue;
            if (index is 0) words[index] = char.ToUpperInvariant(word[0]) + word[1..];
            else if (word[0] is 'i' && (word.Length is 1 || word[1] is '\'' || (word.Length is 2 && char.IsPunctuation(word[1]))))
                words[index] = "I" + word[1..];
        }
        return string.Join(' ', words);
    }
    /// <summary>Capitalises the first letter of every line.</summary>
    public static string CapitaliseLines(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var chars = text.ToCharArray();
        var lineStart = true;
        for (var index = 0; index < chars.Length; index++)
        {
            if (chars[index] is '\n') { lineStart = true; continue; }
            // Spaces do not end a line start, so " hello" after a newline still becomes " Hello".
            if (chars[index] is ' ') continue;
            // Any other character clears the line start, so a line opening with "(" or "“" keeps
            // its lowercase letter.
            if (lineStart && char.IsLetter(chars[index])) chars[index] = char.ToUpperInvariant(chars[index]);
            lineStart = false;
        }
        return new string(chars);
    }

    /// <summary>Every line ends with a period, unless it already ends sentence-shaped or half-way.</summary>
    public static string TrailingPeriod(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var lines = text.Split('\n');
        for (var index = 0; index < lines.Length; index++)
            lines[index] = EndOfLine(lines[index].TrimEnd());
        return string.Join('\n', lines);
    }

    /// <summary>A line already ending in sentence-or-pause punctuation is left alone; empty stays empty.</summary>
    static string EndOfLine(string trimmed)
    {
        if (trimmed.Length is 0) return string.Empty;
        // Empty lines from a spoken "new paragraph" stay empty. A line ending in ")" or "”" still
        // gains one, e.g. "(aside)" gives "(aside).".
        return trimmed[^1] is '.' or '!' or '?' or ';' or ':' or ',' or '-' ? trimmed : trimmed + ".";
    }

    /// <summary>Full clean-up: normalise, the given rules, then case.</summary>
    public static string Tidy(string raw) => Tidy(raw, TextRules.Default);

    /// <summary>Full clean-up with explicit rules.</summary>
    public static string Tidy(string raw, TextRules rules)
    {
        // Normalise runs first so the later single-space splits see no tabs or runs of spaces.
        var text = Normalise(raw);
        if (rules.DropFillers) text = RemoveFillers(text);
        if (rules.SpokenPunctuation) text = ExpandSpokenPunctuation(text);
        // Capitalise handles the first word and "i"; CapitaliseLines then catches each line start
        // that the expansion created.
        if (rules.Capitalise) { text = Capitalise(text); text = CapitaliseLines(text); }
        // The period comes last, so it sees line ends after spoken punctuation was expanded.
        if (rules.EndWithPeriod) text = TrailingPeriod(text);
        return text;
    }

    /// <summary>
    /// Replaces every consecutive run of words equal (ignoring case and a trailing comma/stop
    /// Whisper attached) to <paramref name="spoken"/> with <paramref name="typed"/>.
    /// </summary>
    static string ReplaceWholeWords(string text, string spoken, string typed)
    {
        var phrase = spoken.Split(' ');
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder(text.Length);
        for (var index = 0; index < words.Length; index++)
        {
            var matches = index + phrase.Length <= words.Length;
            if (matches)
                for (var wordAt = 0; wordAt < phrase.Length; wordAt++)
                    if (!string.Equals(words[index + wordAt].Trim(',', '.', '!', '?', ';', ':'),
                        phrase[wordAt], StringComparison.OrdinalIgnoreCase))
                    { matches = false; break; }
            if (matches)
            {
                // Inserted characters get a leading space unless a space or newline precedes them;
                // SpaceBeforePunctuation later removes it before closing marks.
                if (sb.Length > 0 && sb[^1] is not ' ' and not '\n') sb.Append(' ');
                sb.Append(typed);
                index += phrase.Length - 1;
                continue;
            }
            // No space follows a newline, so the next word is glued to it and forms one token in
            // later passes.
            if (sb.Length > 0 && sb[^1] is not '\n') sb.Append(' ');
            sb.Append(words[index]);
        }
        // This also removes a newline that a spoken "new line" put at the very start or end.
        return sb.ToString().Trim();
    }

    /// <summary>Removes the space before closing punctuation and line breaks, and after opening brackets and quotes.</summary>
    static string SpaceBeforePunctuation(string text)
    {
        foreach (var mark in new[] { ".", ",", "?", "!", ";", ":", "”", ")" })
            text = text.Replace(" " + mark, mark, StringComparison.Ordinal);
        text = text.Replace("( ", "(", StringComparison.Ordinal);
        text = text.Replace("“ ", "“", StringComparison.Ordinal);
        text = text.Replace(" \n", "\n", StringComparison.Ordinal);
        return text;
    }

    /// <summary>
    /// Whole outputs Whisper produces when there is nothing to decode: the words its training
    /// data labelled silences and noise with. Compared exactly, in lowercase.
    /// </summary>
    static readonly string[] SilenceWords =
        ["silence", "blank audio", "blank_audio", "inaudible", "no speech", "music", "applause",
         "laughter", "background noise"];

    /// <summary>
    /// Is this raw Whisper output noise rather than speech — a bracketed non-speech tag
    /// ("[BLANK_AUDIO]"), one of the silence words, or punctuation with no words in it?
    /// Typing it would paste that junk.
    /// </summary>
    public static bool IsNonSpeech(string raw)
    {
        var said = Normalise(raw);
        if (said.Length is 0) return true;
        // Strip trailing stops, commas and marks before checking for tags and silence words.
        while (said.Length > 1 && said[^1] is '.' or '!' or '?' or ',')
            said = said[..^1].TrimEnd();
        if (said.Length is 0) return true;
        // Any text that opens and closes with a bracket counts, even "(one) two (three)".
        if (said[0] is '[' && said[^1] is ']' || said[0] is '(' && said[^1] is ')') return true;
        // Text made only of dots, spaces and ellipses, like "… .", is noise.
        if (said.Trim('.', ' ', '…').Length is 0) return true;
        var lower = said.ToLowerInvariant();
        // Only an exact match counts: "Music." is caught once its stop is stripped, but "some
        // music" is not.
        return SilenceWords.Any(silence => lower == silence);
    }

    /// <summary>The full path for text that should be typed: empty for noise, clean-up otherwise.</summary>
    public static string Spoken(string raw) => Spoken(raw, TextRules.Default);

    /// <summary>
    /// Noise is judged on the raw text, before clean-up can change brackets or case.
    /// </summary>
    public static string Spoken(string raw, TextRules rules) => IsNonSpeech(raw) ? string.Empty : Tidy(raw, rules);
}

/// <summary>Which clean-up rules apply.</summary>
public readonly record struct TextRules(
    bool DropFillers,
    bool SpokenPunctuation,
    bool Capitalise,
    bool EndWithPeriod)
{
    /// <summary>Everything on.</summary>
    public static readonly TextRules Default = new(true, true, true, true);

    /// <summary>Nothing — text that is typed verbatim.</summary>
    public static readonly TextRules None = new(false, false, false, false);
}
