using System.Globalization;
using System.Text;
using System.Text.Json;
namespace Inmost.Core
{
    /// <summary>
    /// Canonical JSON writing for the two text-schema files of a project —
    /// .inmost and .insproj are both plain JSON (THEMES.md).  Objects keep
    /// their keys SORTED BY NAME — the canonical key order — so a re-save
    /// diffs only where content changed; and the indentation is two spaces
    /// a level, with the closing brace resting at its opening line's own depth.
    /// </summary>
    public static class WordsCanonical
    {
        /// <summary>A document node; JSON ancestry underneath, type decisions here.</summary>
        public abstract record Node;
        /// <summary>Members by name; written sorted by ordinal comparison.</summary>
        public sealed record ObjectNode(SortedDictionary<string, Node> Members) : Node;
        /// <summary>Items in their own order.</summary>
        public sealed record ArrayNode(IReadOnlyList<Node> Items) : Node;
        /// <summary>A text value; re-quoted and re-escaped on write.</summary>
        public sealed record StringNode(string Value) : Node;
        /// <summary>A numeral, original spelling kept — JsonElement.GetDouble.ToString would reshape it.</summary>
        public sealed record NumberNode(string Text) : Node;
        /// <summary>true, false or null, kept as their original spelling.</summary>
        public sealed record LiteralNode(string Text) : Node;

        /// <summary>A model tree, countable by hand in a test.</summary>
        public static ObjectNode Object() => new(new SortedDictionary<string, Node>(StringComparer.Ordinal));
        public static ArrayNode Array(IReadOnlyList<Node> items) => new(items);
        public static StringNode Text(string value) => new(value);
        /// <summary>
        /// Invariant culture keeps the sign and digits free of culture-specific symbols, so a value
        /// always writes the same text.
        /// </summary>
        public static NumberNode Number(long value) => new(value.ToString(CultureInfo.InvariantCulture));

        /// <summary>Lift a parsed file into the model tree; objects re-roll into sorted order.</summary>
        public static Node FromJson(JsonElement element) => element.ValueKind switch
        {
            JsonValueKind.Object => element.EnumerateObject().Aggregate(Object(),
                (obj, property) => { obj.Members[property.Name] = FromJson(property.Value); return obj; }),
            JsonValueKind.Array => new ArrayNode(element.EnumerateArray().Select(FromJson).ToArray()),
            JsonValueKind.String => new StringNode(element.GetString() ?? string.Empty),
            JsonValueKind.Number => new NumberNode(element.GetRawText()),
            _ => new LiteralNode(element.GetRawText()),
        };

        /// <summary>The whole document: canonical indentation, no trailing spaces, one final newline.</summary>
        public static string Write(Node node)
        {
            var builder = new StringBuilder();
            WriteNode(builder, node, 0);
            // The only newline after the root; nested writes end without one, and no line gets
            // trailing spaces.
            builder.Append('\n');
            return builder.ToString();
        }

        static void WriteNode(StringBuilder builder, Node node, int depth)
        {
            switch (node)
            {
                // An empty object stays on one line as {} rather than a brace pair around an empty
                // line.
                case ObjectNode obj when obj.Members.Count == 0:
                    builder.Append("{}"); return;
                case ObjectNode obj:
                    builder.Append("{\n");
                    var index = 0;
                    foreach (var member in obj.Members)
                    {
                        Indent(builder, depth + 1);
                        Quote(builder, member.Key);
                        // A space sits on each side of the colon. Changing this separator rewrites
                        // every member line of every saved file.
                        builder.Append(" : ");
                        WriteNode(builder, member.Value, depth + 1);
                        // The last member takes no comma, since JSON forbids a trailing one.
                        builder.Append(++index == obj.Members.Count ? "\n" : ",\n");
                    }
                    // The closing brace sits at the opening line's depth, one level left of the
                    // members.
                    Indent(builder, depth);
                    builder.Append('}');
                    return;
                case ArrayNode arr when arr.Items.Count == 0:
                    builder.Append("[]"); return;
                case ArrayNode arr:
                    builder.Append("[\n");
                    for (var i = 0; i < arr.Items.Count; i++)
                    {
                        Indent(builder, depth + 1);
                        WriteNode(builder, arr.Items[i], depth + 1);
                        builder.Append(i == arr.Items.Count - 1 ? "\n" : ",\n");
                    }
                    Indent(builder, depth);
                    builder.Append(']');
                    return;
                case StringNode str:
                    Quote(builder, str.Value);
                    return;
                case NumberNode num:
                    // The original spelling goes out unchanged, so 1.50 stays 1.50 rather than
                    // becoming 1.5.
                    builder.Append(num.Text);
                    return;
                case LiteralNode lit:
                    builder.Append(lit.Text);
                    return;
            }
        }

        /// <summary>
        /// Two spaces per level: depth 3 gives six spaces.
        /// </summary>
        static void Indent(StringBuilder builder, int depth) => builder.Append(' ', depth * 2);

        /// <summary>
        /// A JSON string literal from a .NET string: control characters and the
        /// characters that would end it written escaped, the rest verbatim.
        /// Hand-written rather than System.Text.Json so the escaping choices
        /// are ours.
        /// </summary>
        static void Quote(StringBuilder builder, string value)
        {
            builder.Append('"');
            foreach (var c in value)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    // Escaping the slash is optional in JSON. A reader gives back "/", and every
                    // save writes it as \/ again, so files stay stable.
                    case '/': builder.Append("\\/"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    default:
                        if (c < 0x20) builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else builder.Append(c);
                        break;
                }
            }
            builder.Append('"');
        }
    }
}
