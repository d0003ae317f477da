using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Inmost.Core;

/// <summary>
/// Rewrites agent written regular expression patterns into ones this .NET can load.
///
/// <para>The pattern is read once, its comments and directives are recognised in
/// exactly one place, and every other character is emitted once or copied through.
/// A class is tracked as a single flag rather than a depth, and anything carrying
/// meaning inside one that has no direct spelling here is refused rather than guessed
/// at.</para>
/// </summary>
internal static class WordsPattern {
    /// <summary>
    /// Every expression built here carries this limit, so a match that runs longer throws
    /// RegexMatchTimeoutException.
    /// </summary>
    public static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// GroupMap is null for a plain phrase, or when opening order and the expression's numbering
    /// already agree. Otherwise slot k holds the number of the k-th group to open, and slot 0 is
    /// unused.
    /// </summary>
    public readonly record struct Translation(Regex Expression, int[] GroupMap);

    public static Translation Compile(WordsFix fix, int index) {
        // A plain phrase is escaped whole, so it never goes through translation or group
        // remapping.
        string pattern = fix.IsRegex ? Translate(fix.Heard, index) : Literal(fix.Heard);
        Regex expression = CompileOrRefuse(pattern, fix, index);
        if (!fix.IsRegex) {
            return new Translation(expression, null);
        }

        // Translate adds only non-capturing constructs ((?:, (?> and lookarounds), so the
        // translated pattern opens the same capturing groups, in the same order, as the agent's
        // text.
        int[] map = GroupMap(expression, pattern);
        if (map == null) {
            return new Translation(expression, map);
        }

        // A reference by number counts the groups in the order they open, while the
        // expression numbers its unnamed groups first. The number is rewritten to the
        // group the expression itself gave, so the two never disagree.
        string referenced = RemapBackreferences(pattern, map);
        if (!string.Equals(referenced, pattern, StringComparison.Ordinal)) {
            expression = CompileOrRefuse(referenced, fix, index);
        }
        // Remapping changes only reference digits, never a group, so the map built from the first
        // expression still holds for the recompiled one.
        return new Translation(expression, map);
    }

    private static Regex CompileOrRefuse(string pattern, WordsFix fix, int index) {
        try {
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                             MatchTimeout);
        } catch (ArgumentException exception) {
            // A RegexParseException carries the error kind and offset. Any other ArgumentException
            // is logged with a generic code and offset -1.
            string code = exception is RegexParseException parse
                ? parse.Error.ToString()
                : "invalid-pattern";
            int offset = exception is RegexParseException parseOffset ? parseOffset.Offset : -1;
            Log.Write($"words: pattern refused fix={index + 1} chars={fix.Heard.Length} code={code} at={offset}");
            // The thrown message is a fixed code. The detail reaches only the log, which records
            // the length of the agent's text but never the text.
            throw new ArgumentException("invalid-pattern");
        }
    }

    /// <summary>
    /// Rewrites a number reference to the index of the group it names. Only a reference
    /// is touched; everything else, comments and classes included, passes through.
    /// </summary>
    private static string RemapBackreferences(string pattern, int[] map) {
        StringBuilder output = new(pattern.Length);
        Spacing spaces = Scan(pattern);
        bool characterClass = false;
        bool remapped = false;
        for (int position = 0; position < pattern.Length; position++) {
            if (spaces.Comment[position]) {
                // A number inside a comment is prose, never a reference.
                output.Append(pattern[position]);
                continue;
            }
            char current = pattern[position];
            if (current == '\\' && position + 1 < pattern.Length) {
                char next = pattern[position + 1];
                if (!characterClass && next is >= '1' and <= '9') {
                    int end = position + 1;
                    // At most two digits are read. \12 is taken as reference twelve, and in \123
                    // the 3 is copied as a literal digit.
                    while (end < pattern.Length && end - position <= 2 &&
                           pattern[end] is >= '0' and <= '9') {
                        end++;
                    }
                    int referenced = int.Parse(pattern.AsSpan(position + 1, end - position - 1),
                                               CultureInfo.InvariantCulture);
                    // A reference past the last group, or one whose number already agrees, is
                    // copied as written.
                    if (referenced < map.Length && map[referenced] != referenced) {
                        output.Append('\\').Append(map[referenced]);
                        remapped = true;
                    } else {
                        output.Append(pattern, position, end - position);
                    }
                    position = end - 1;
                    continue;
                }
                output.Append(current).Append(next);
                position++;
                continue;
            }
            if (current == '[') {
                characterClass = true;
            } else if (current == ']') {
                characterClass = false;
            }
            output.Append(current);
        }
        return remapped ? output.ToString() : pattern;
    }

    /// <summary>
    /// The number the expression gave every capturing group, in the order the groups
    /// open. <code>null</code> where there is no group, or every group is named, or
    /// none is, so the agent's integers are left untouched.
    /// </summary>
    private static int[] GroupMap(Regex expression, string pattern) {
        // One entry per capturing group, in opening order: null for an unnamed group, the name for
        // a named one.
        List<string> groupNames = new();
        Spacing spaces = Scan(pattern);
        bool characterClass = false;
        for (int position = 0; position < pattern.Length; position++) {
            if (spaces.Comment[position]) {
                // A parenthesis inside a comment is not a group.
                continue;
            }
            char current = pattern[position];
            // The escaped character is skipped, so \( opens no group.
            if (current == '\\') {
                position++;
                continue;
            }
            if (characterClass) {
                if (current == ']') {
                    characterClass = false;
                }
                continue;
            }
            if (current == '[') {
                characterClass = true;
                continue;
            }
            if (current != '(') {
                continue;
            }
            // A '(' not followed by '?' is an unnamed capturing group. Any (?...) form other than
            // a named group adds nothing.
            if (position + 1 >= pattern.Length || pattern[position + 1] != '?') {
                groupNames.Add(null);
                continue;
            }
            if (position + 2 >= pattern.Length) {
                continue;
            }
            char marker = pattern[position + 2];
            bool named = marker is '\'' or '<';
            if (named) {
                // (?<= and (?<! are lookbehinds, not names.
                bool lookbehind = marker == '<' && position + 3 < pattern.Length
                                  && pattern[position + 3] is '!' or '=';
                if (!lookbehind) {
                    char closing = marker == '<' ? '>' : '\'';
                    int close = pattern.IndexOf(closing, position + 3);
                    if (close >= 0) {
                        groupNames.Add(pattern[(position + 3)..close]);
                    }
                }
            }
        }
        int unnamed = groupNames.Count(name => name == null);
        if (groupNames.Count == 0 || unnamed == 0 || unnamed == groupNames.Count) {
            // Either every group is named, so the list carries nothing the
            // expression does not already say, or none is and the list is it.
            return null;
        }
        // Unnamed groups are numbered first, from one, in the order they open; a
        // named group takes the number the expression gave it.
        int[] map = new int[groupNames.Count + 1];
        int counter = 0;
        for (int index = 0; index < groupNames.Count; index++) {
            string name = groupNames[index];
            // Worked example: in (?<a>x)(y)\2 the groups open as a, then an unnamed one. The
            // expression numbers the unnamed group 1 and a as 2, so the map is [0, 2, 1] and \2 is
            // rewritten to \1.
            map[index + 1] = name == null ? ++counter : expression.GroupNumberFromName(name);
        }
        return map;
    }

    private readonly record struct Spacing(bool[] Comment);

    /// <summary>Which positions a whitespace introducer or a comment covers.</summary>
    private static Spacing Scan(string pattern) {
        bool[] comment = new bool[pattern.Length];
        bool characterClass = false;
        Stack<bool> boundaries = new();
        bool ignorePatternWhitespace = false;

        for (int position = 0; position < pattern.Length; position++) {
            char current = pattern[position];
            if (comment[position]) {
                continue;
            }
            if (current == '\\') {
                // A \Q...\E run is skipped whole, so a quoted '#', '(' or '[' is never read as
                // syntax. An unclosed run reaches the end.
                if (position + 1 < pattern.Length && pattern[position + 1] == 'Q') {
                    int end = pattern.IndexOf(@"\E", position + 2, StringComparison.Ordinal);
                    position = end < 0 ? pattern.Length : end + 1;
                } else {
                    position++;
                }
                continue;
            }
            if (characterClass) {
                if (current == ']') {
                    characterClass = false;
                }
                continue;
            }
            // '#' starts a comment only while whitespace is ignored. The comment runs to the
            // newline, and the newline itself stays unmarked.
            if (ignorePatternWhitespace && current == '#') {
                int newline = pattern.IndexOf('\n', position);
                int until = newline < 0 ? pattern.Length : newline;
                for (int fill = position; fill < until; fill++) {
                    comment[fill] = true;
                }
                position = until - 1;
                continue;
            }
            if (current == '[') {
                characterClass = true;
                continue;
            }
            if (current == ')') {
                if (boundaries.Count > 0) {
                    ignorePatternWhitespace = boundaries.Pop();
                }
                continue;
            }
            if (current != '(') {
                continue;
            }
            if (position + 2 < pattern.Length && pattern[position + 1] == '?' &&
                pattern[position + 2] == '#') {
                // A comment group ends at the first ')', with no nesting or escape. Without one
                // the scan stops, and nothing after it is marked.
                int close = pattern.IndexOf(')', position + 3);
                if (close < 0) {
                    break;
                }
                for (int fill = position; fill <= close; fill++) {
                    comment[fill] = true;
                }
                position = close;
                continue;
            }
            // A scoped (?x:...) saves the outer mode for its ')' to restore. An inline (?x) has no
            // group of its own, so it changes the mode until the enclosing group closes; that
            // group saved the earlier mode when it opened.
            if (FlagGroupAt(pattern, position, ignorePatternWhitespace) is { } flags) {
                if (flags.Scoped) {
                    boundaries.Push(ignorePatternWhitespace);
                }
                ignorePatternWhitespace = flags.Free;
                position = flags.End;
                continue;
            }
            // Every other group saves the mode it opened under, so its ')' undoes any inline
            // change made inside it.
            boundaries.Push(ignorePatternWhitespace);
        }
        return new Spacing(comment);
    }

    private readonly record struct FlagGroup(int End, bool Scoped, bool Free);

    private static FlagGroup? FlagGroupAt(string pattern, int start, bool free) {
        if (start + 1 >= pattern.Length || pattern[start + 1] != '?') {
            return null;
        }
        bool ignorePatternWhitespace = false;
        bool disables = false;
        bool negated = false;
        int index = start + 2;
        for (; index < pattern.Length; index++) {
            char option = pattern[index];
            if (option is ':' or ')') {
                break;
            }
            if (option == '-') {
                negated = true;
                continue;
            }
            // Any other character, such as '<', '=', '!' or an uppercase letter, means this is not
            // taken as an option group.
            if (option is < 'a' or > 'z') {
                return null;
            }
            if (option == 'x') {
                if (negated) {
                    disables = true;
                } else {
                    ignorePatternWhitespace = true;
                }
            }
        }
        // Reaching the end without ':' or ')' means this is not an option group.
        if (index >= pattern.Length) {
            return null;
        }
        // Only a group that turns ignored whitespace on or off matters to the scan.
        if (!ignorePatternWhitespace && !disables) {
            return null;
        }
        // (?x) gives Free true and Scoped false, and (?-x:...) gives Free false and Scoped true.
        // When x is both set and cleared, as in (?x-x), clearing wins.
        bool freeAfter = !disables && (ignorePatternWhitespace || free);
        return new FlagGroup(index, pattern[index] == ':', freeAfter);
    }

    private static string Literal(string heard) {
        // Word lookarounds rather than \b, so the edges follow the same word class
        // the translated patterns use.
        StringBuilder builder = new StringBuilder(@"(?<!").Append(WordClass).Append(')');
        // An empty phrase leaves only the two lookarounds, which match an empty span wherever
        // neither neighbour is a word character.
        foreach (char mark in heard) {
            // Straight and curly apostrophes are the same apostrophe heard two ways, and a
            // name written with one should still hold across what the hearer returns.
            if (mark is '\'' or '’') {
                builder.Append("['’]");
            } else {
                // Every other character is escaped on its own, so regex syntax in the phrase is
                // matched literally.
                builder.Append(Regex.Escape(mark.ToString()));
            }
        }
        return builder.Append(@"(?!").Append(WordClass).Append(')').ToString();
    }

    //
    // Word and space classes spelt out as the Unicode categories they cover, so the
    // shorthands mean the same inside and outside a class.
    //
    private const string WordClassBody =
        @"\p{L}\p{Nl}\p{Mn}\p{Mc}\p{Me}\p{Nd}\p{Pc}\u200C\u200D";
    private const string WordClass = "[" + WordClassBody + "]";
    private const string NotWordClass = "[^" + WordClassBody + "]";
    private const string SpaceClassBody = @"\t\n\u000B\f\r\u0085\p{Z}";
    private const string SpaceClass = "[" + SpaceClassBody + "]";
    private const string NotSpaceClass = "[^" + SpaceClassBody + "]";

    /// <summary>
    /// The Unicode Alphabetic property: letters, letter numbers and the marks it adds.
    /// </summary>
    private const string AlphabeticBody =
        @"\p{L}\p{Nl}ͣͅ-ְͯ-ֽֿׁ-ׂׄ-ׇׅؐ-ًؚ-ٗٙ-ٰٟۖ-ۜۡ-ۤۧ-ܑۭۨܰ-ܿަ-ްࠖ-ࠗࠛ-ࠣࠥ-ࠧࠩ-ࠬࢗࣔ-ࣣࣟ-ࣰࣩ-ःऺ-ऻा-ौॎ-ॏॕ-ॗॢ-ॣঁ-ঃা-ৄে-ৈো-ৌৗৢ-ৣਁ-ਃਾ-ੂੇ-ੈੋ-ੌੑੰ-ੱੵઁ-ઃા-ૅે-ૉો-ૌૢ-ૣૺ-ૼଁ-ଃା-ୄେ-ୈୋ-ୌୖ-ୗୢ-ୣஂா-ூெ-ைொ-ௌௗఀ-ఄా-ౄె-ైొ-ౌౕ-ౖౢ-ౣಁ-ಃಾ-ೄೆ-ೈೊ-ೌೕ-ೖೢ-ೣೳഀ-ഃാ-ൄെ-ൈൊ-ൌൗൢ-ൣඁ-ඃා-ුූෘ-ෟෲ-ෳัิ-ฺํັິ-ູົ-ຼໍཱ-ྃྍ-ྗྙ-ྼါ-ံးျ-ှၖ-ၙၞ-ၠၢ-ၤၧ-ၭၱ-ၴႂ-ႍႏႚ-ႝᜒ-ᜓᜲ-ᜳᝒ-ᝓᝲ-ᝳា-ៈᢅ-ᢆᢩᤠ-ᤫᤰ-ᤸᨗ-ᨛᩕ-ᩞᩡ-ᩴᪿ-ᫀᫌ-ᫎᬀ-ᬄᬵ-ᭃᮀ-ᮂᮡ-ᮩᮬ-ᮭᯧ-ᯱᰤ-ᰶᷓ-ᷴⒶ-ⓩⷠ-ⷿꙴ-ꙻꚞ-ꚟꠂꠋꠣ-ꠧꢀ-ꢁꢴ-ꣃꣅꣿꤦ-ꤪꥇ-ꥒꦀ-ꦃꦴ-ꦿꧥꨩ-ꨶꩃꩌ-ꩍꩻ-ꩽꪰꪲ-ꪴꪷ-ꪸꪾꫫ-ꫯꫵꯣ-ꯪﬞ";

    /// <summary>The POSIX bracket classes by name, as class bodies.</summary>
    private static readonly Dictionary<string, string> PosixClasses = new(StringComparer.Ordinal) {
        ["alnum"] = AlphabeticBody + @"\p{Nd}",
        ["alpha"] = AlphabeticBody,
        ["blank"] = @"\t\p{Zs}",
        ["cntrl"] = @"\p{Cc}",
        ["digit"] = @"\p{Nd}",
        ["graph"] = @"\p{L}\p{Nl}\p{M}\p{Nd}\p{P}\p{S}",
        ["lower"] = @"\p{Ll}",
        ["print"] = @"\p{L}\p{Nl}\p{M}\p{Nd}\p{P}\p{S}\p{Zs}",
        ["punct"] = @"\p{P}\p{S}",
        ["space"] = SpaceClassBody,
        ["upper"] = @"\p{Lu}",
        ["word"] = WordClassBody,
        ["xdigit"] = @"0-9A-Fa-f\uFF10-\uFF19\uFF21-\uFF26\uFF41-\uFF46",
    };

    /// <summary>
    /// Rewrites the constructs whose meaning differs between .NET and the engines
    /// language models were trained against.
    ///
    /// <para>POSIX classes, possessive quantifiers, quoting with \Q and \E, and the
    /// word, space, digit and boundary shorthands are rewritten; every other escape
    /// is copied through as written.</para>
    /// </summary>
    private static string Translate(string pattern, int index) {
        StringBuilder output = new(pattern.Length + 48);
        Spacing spaces = Scan(pattern);
        bool characterClass = false;
        int classOpen = -1;
        // Where the output atom that a following quantifier applies to begins; -1 when there is
        // none, as after '(' or a boundary.
        int operandStart = -1;
        Stack<int> groupStarts = new();

        for (int position = 0; position < pattern.Length; position++) {
            if (spaces.Comment[position]) {
                // A comment is dropped from the translation.
                continue;
            }
            char current = pattern[position];
            // Output length before this step, which is where the atom now being emitted starts.
            int here = output.Length;

            if (current == '\\' && position + 1 < pattern.Length) {
                char kind = pattern[position + 1];
                if (kind == 'Q') {
                    int end = pattern.IndexOf(@"\E", position + 2, StringComparison.Ordinal);
                    if (end < 0) {
                        throw Refused(index, "quoting has no end", pattern.Length);
                    }
                    // Each quoted character is escaped, so the run matches literally.
                    for (int cursor = position + 2; cursor < end; cursor++) {
                        output.Append(Regex.Escape(pattern[cursor].ToString()));
                    }
                    position = end + 1;
                    // The whole quoted run counts as one operand, so a possessive mark after \E
                    // wraps all of it.
                    operandStart = here;
                    continue;
                }
                position++;
                switch (kind) {
                    case 'w':
                        // Inside a class only the body is spliced in, because a nested '[' would
                        // be read there as a literal.
                        output.Append(characterClass ? WordClassBody : WordClass);
                        break;
                    case 'W':
                        if (characterClass) {
                            throw Refused(index, "a negated word class inside a class has no translation here", pattern.Length);
                        }
                        output.Append(NotWordClass);
                        break;
                    case 's':
                        output.Append(characterClass ? SpaceClassBody : SpaceClass);
                        break;
                    case 'S':
                        if (characterClass) {
                            throw Refused(index, "a negated space class inside a class has no translation here", pattern.Length);
                        }
                        output.Append(NotSpaceClass);
                        break;
                    case 'd':
                        output.Append(@"\p{Nd}");
                        break;
                    case 'D':
                        output.Append(@"\P{Nd}");
                        break;
                    case 'b':
                        if (characterClass) {
                            // Inside a class \b means backspace, as it does here too.
                            output.Append(@"\u0008");
                        } else {
                            output.Append("(?:(?<=").Append(WordClass).Append(")(?!")
                                  .Append(WordClass).Append(")|(?<!").Append(WordClass).Append(")(?=")
                                  .Append(WordClass).Append("))");
                            // A boundary consumes no character, so a quantifier after it has no
                            // operand to wrap.
                            operandStart = -1;
                            continue;
                        }
                        break;
                    case 'B':
                        output.Append("(?:(?<=").Append(WordClass).Append(")(?=").Append(WordClass)
                              .Append(")|(?<!").Append(WordClass).Append(")(?!").Append(WordClass).Append("))");
                        operandStart = -1;
                        continue;
                    default:
                        // A multi-character escape (\p{L}, \x41, \u0041, \12) is copied whole, so a
                        // quantifier after it applies to all of it.
                        int last = position;
                        if (kind is 'p' or 'P' or 'x' && last + 1 < pattern.Length && pattern[last + 1] == '{') {
                            last = Math.Max(last, pattern.IndexOf('}', last + 1));
                        } else if (kind is 'x' or 'u') {
                            while (last - position < (kind == 'x' ? 2 : 4) && last + 1 < pattern.Length && Uri.IsHexDigit(pattern[last + 1])) {
                                last++;
                            }
                        } else if (char.IsAsciiDigit(kind)) {
                            while (last + 1 < pattern.Length && char.IsAsciiDigit(pattern[last + 1])) {
                                last++;
                            }
                        }
                        output.Append('\\').Append(pattern, position, last - position + 1);
                        position = last;
                        break;
                }
                // An escape inside a class is only part of the class, never an operand.
                if (!characterClass) {
                    operandStart = here;
                }
                continue;
            }

            if (characterClass) {
                if (current == '[' && position + 1 < pattern.Length && pattern[position + 1] == ':') {
                    int nameEnd = pattern.IndexOf(":]", position + 2, StringComparison.Ordinal);
                    if (nameEnd < 0) {
                        throw Refused(index, "a POSIX class has no end", pattern.Length);
                    }
                    ReadOnlySpan<char> name = pattern.AsSpan(position + 2, nameEnd - position - 2);
                    if (name.Length > 0 && name[0] == '^') {
                        throw Refused(index, "a negated POSIX class has no translation here", pattern.Length);
                    }
                    if (!PosixClasses.TryGetValue(name.ToString(), out string translated)) {
                        throw Refused(index, "an unknown POSIX class name", pattern.Length);
                    }
                    output.Append(translated);
                    // Worked example: [[:digit:]x] becomes [\p{Nd}x]. The position stops on the
                    // ']' of ":]", so the class's own ']' is still read later.
                    position = nameEnd + 1;
                    continue;
                }
                output.Append(current);
                if (current == ']') {
                    characterClass = false;
                    // A quantifier after a class applies to the whole class, starting from its
                    // '['.
                    operandStart = classOpen;
                }
                continue;
            }

            switch (current) {
                case '(':
                    groupStarts.Push(here);
                    output.Append('(');
                    operandStart = -1;
                    continue;
                case ')':
                    output.Append(')');
                    // A quantifier after ')' applies to the whole group, starting from its '('. An
                    // unmatched ')' stands alone.
                    operandStart = groupStarts.Count > 0 ? groupStarts.Pop() : here;
                    continue;
                case '[':
                    classOpen = here;
                    characterClass = true;
                    output.Append('[');
                    continue;
            }

            bool quantifier = current is '*' or '+' or '?';
            // A '+' after *, + or ? makes the quantifier possessive, which the translation spells
            // as an atomic group.
            bool possessive = quantifier && position + 1 < pattern.Length && pattern[position + 1] == '+';
            if (!possessive && current == '{') {
                int braceEnd = BracedQuantifierEnd(pattern, position);
                possessive = braceEnd > 0 && braceEnd + 1 < pattern.Length && pattern[braceEnd + 1] == '+';
            }
            // Worked example: a++ becomes (?>a+), x{2,3}+ becomes (?>x{2,3}), and (ab)*+ becomes
            // (?>(ab)*).
            if (possessive && operandStart >= 0) {
                int tail = current == '{' ? BracedQuantifierEnd(pattern, position) : position;
                string quant = pattern.Substring(position, tail - position + 1);
                string operand = output.ToString(operandStart, output.Length - operandStart);
                output.Length = operandStart;
                output.Append("(?>").Append(operand).Append(quant).Append(')');
                position = tail + 1;
                operandStart = here;
                continue;
            }
            output.Append(current);
            operandStart = current == '*' ? -1 : here;
        }
        return output.ToString();
    }

    /// <summary>
    /// Returns the index of the '}' that closes a braced quantifier at start, or -1. The body must
    /// be digits with at most one comma and at least one digit, so {3}, {2,5}, {2,} and {,5}
    /// qualify; {} and {,} do not.
    /// </summary>
    private static int BracedQuantifierEnd(string pattern, int start) {
        int end = pattern.IndexOf('}', start + 1);
        if (end < 0 || end == start + 1) {
            return -1;
        }
        int digits = 0;
        bool comma = false;
        for (int cursor = start + 1; cursor < end; cursor++) {
            char current = pattern[cursor];
            if (current is >= '0' and <= '9') {
                digits++;
            } else if (current == ',' && !comma) {
                comma = true;
            } else {
                return -1;
            }
        }
        return digits > 0 ? end : -1;
    }

    private static ArgumentException Refused(int index, string reason, int chars) {
        // This gives the same message as a failed compile, so a caller sees one refusal whichever
        // stage refused. chars is the length of the agent's text.
        Log.Write($"words: pattern refused fix={index + 1} chars={chars} reason={reason}");
        return new ArgumentException("invalid-pattern");
    }
}
