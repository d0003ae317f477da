namespace Inmost.Core;

using System.Globalization;
using System.Text;

/// <summary>
/// The pure half of the rewrite-model bench: reads the set it is scored against and the
/// answers gathered from a model, marks each answer by RewriteClean's own rules, and sums
/// the lines of a summary.
/// </summary>
public static class RewriteSetScore
{
    public readonly record struct Row(int Number, string Heard, string Tidy);

    /// <summary>
    /// Pass is the 1-based run the answer came from. A negative LatencyMs marks a timeout.
    /// </summary>
    public readonly record struct Answer(string Model, int Pass, int Row, int LatencyMs, string Text);

    public enum Outcome { Pass, Refused, Empty, Changed, Error }

    public sealed record Score(int Pass, int Row, Outcome Outcome, string Answer, string? Refusal);

    public sealed class SetFormatException(string message) : Exception(message);

    /// <summary>
    /// Blank lines are skipped. Every other line must split into three non-empty trimmed fields,
    /// and the first must be an integer. The number in the error message counts rows already
    /// accepted, not file lines.
    /// </summary>
    public static IReadOnlyList<Row> ReadSet(string text)
    {
        var rows = new List<Row>();
        foreach (var line in (text ?? string.Empty).Split('\n'))
        {
            if (line.Trim().Length == 0) continue;
            var fields = line.Split('\t').Select(field => field.Trim()).ToArray();
            if (fields.Length != 3
                || fields.Any(field => field.Length == 0)
                || !int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var number))
                throw new SetFormatException(
                    $"rewrite-set.tsv row {rows.Count + 1} does not have three tab-separated fields");
            rows.Add(new Row(number, fields[1], fields[2]));
        }
        return rows;
    }

    /// <summary>
    /// Answers are sorted by pass, then row, and the output ends in a newline. The field order is
    /// the one ReadAnswers expects, and OneLine keeps each answer on a single line.
    /// </summary>
    public static string AnswersFile(IEnumerable<Answer> answers) => string.Join('\n', answers
        .OrderBy(answer => answer.Pass).ThenBy(answer => answer.Row)
        .Select(answer => string.Join('\t', answer.Model,
            answer.Pass.ToString(CultureInfo.InvariantCulture),
            answer.Row.ToString(CultureInfo.InvariantCulture),
            answer.LatencyMs.ToString(CultureInfo.InvariantCulture), OneLine(answer.Text)))) + "\n";

    public static IReadOnlyList<Answer> ReadAnswers(string text)
    {
        var answers = new List<Answer>();
        foreach (var line in (text ?? string.Empty).Split('\n'))
        {
            if (line.Trim().Length == 0) continue;
            // Fields are not trimmed here, so the answer text keeps its own spacing.
            var fields = line.Split('\t');
            if (fields.Length != 5
                || !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var pass)
                || !int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var row)
                || !int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var latency))
                throw new SetFormatException(
                    $"an answer line has five tab-separated fields; line {answers.Count + 1} does not");
            answers.Add(new Answer(fields[0], pass, row, latency, fields[4]));
        }
        return answers;
    }

    /// <summary>
    /// The sink writes one answer per newline, so a stray carriage return or tab the model
    /// echoed would silently become extra answers on the way back in — flattened to spaces.
    /// </summary>
    private static string OneLine(string text) => (text ?? string.Empty)
        .Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>
    /// A timeout (a negative latency) is charged as an error. Otherwise an answer passes when
    /// it is at most one word away from the tidy text.
    /// </summary>
    public static Score Judge(Row row, Answer answer)
    {
        // A timeout scores as an error whatever text came back, before the text is judged at all.
        if (answer.LatencyMs < 0)
            return new Score(answer.Pass, row.Number, Outcome.Error, answer.Text, null);
        var judged = RewriteClean.Judge(answer.Text, row.Heard, RewriteGuardClass.SameWords);
        switch (judged.Outcome)
        {
            case RewriteClean.Outcome.Empty:
                return new Score(answer.Pass, row.Number, Outcome.Empty, answer.Text, null);
            case RewriteClean.Outcome.Refused:
                return new Score(answer.Pass, row.Number, Outcome.Refused, answer.Text,
                    judged.Refusal?.Sentence);
            default:
                // The distance is measured on the cleaned text against Tidy. With tidy "the cat
                // sat", "the cat sits" is 1 (pass) and "a cat sits" is 2 (changed). The score
                // still stores the raw answer.
                var outcome = Distance(DistanceTokens(judged.Text), DistanceTokens(row.Tidy)) <= 1
                    ? Outcome.Pass
                    : Outcome.Changed;
                return new Score(answer.Pass, row.Number, outcome, answer.Text, null);
        }
    }

    public static IReadOnlyList<Score> Scores(IReadOnlyList<Row> rows,
        IEnumerable<Answer> answers)
    {
        // ToDictionary throws if two rows share a number. Answers whose row number is not in the
        // set are dropped without a score.
        var byNumber = rows.ToDictionary(row => row.Number);
        var scores = new List<Score>();
        foreach (var answer in answers.OrderBy(a => a.Pass).ThenBy(a => a.Row))
            if (byNumber.TryGetValue(answer.Row, out var row))
                scores.Add(Judge(row, answer));
        return scores;
    }

    private static List<string> DistanceTokens(string text) => RewriteGuard.Tokens(text).ToList();

    /// <summary>Edit distance in whole words between two token lists.</summary>
    public static int Distance(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        // This is two-row Levenshtein over words: only the previous row is kept, so memory is one
        // array of right.Count + 1.
        if (left.Count == 0) return right.Count;
        if (right.Count == 0) return left.Count;
        var previous = new int[right.Count + 1];
        for (var j = 0; j <= right.Count; j++) previous[j] = j;
        for (var i = 1; i <= left.Count; i++)
        {
            var current = new int[right.Count + 1];
            current[0] = i;
            for (var j = 1; j <= right.Count; j++)
            {
                var substitute = previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1);
                // The three options are deletion, insertion or substitution, and substitution is
                // free when the words match.
                current[j] = Math.Min(previous[j] + 1, Math.Min(current[j - 1] + 1, substitute));
            }
            previous = current;
        }
        return previous[right.Count];
    }

    /// <summary>One Pass count per pass, in pass order: the drift of the exactly-same input.</summary>
    public static IReadOnlyList<int> PassedByPass(IReadOnlyList<Score> scores, int passes)
    {
        var counts = new List<int>();
        // There is at least one count even when passes is zero or negative. Scores from passes
        // outside 1..passes are not counted.
        for (var pass = 1; pass <= Math.Max(passes, 1); pass++)
            counts.Add(scores.Count(score => score.Pass == pass
                && score.Outcome == Outcome.Pass));
        return counts;
    }

    /// <summary>Rows scored on every pass AND Pass every pass.</summary>
    public static int Stable(IReadOnlyList<Score> scores, int passes)
    {
        var byRow = new Dictionary<int, List<Score>>();
        foreach (var score in scores)
        {
            if (!byRow.TryGetValue(score.Row, out var rowScores)) byRow[score.Row] = rowScores = [];
            rowScores.Add(score);
        }
        // A row counts only when its number of scores equals the pass count and every one is Pass.
        // A row missing from any pass is therefore not stable.
        return byRow.Values.Count(rowScores => rowScores.Count == Math.Max(passes, 1)
            && rowScores.All(score => score.Outcome == Outcome.Pass));
    }

    /// <summary>Latency of the answers the model actually gave, in whole milliseconds.</summary>
    public static int? MedianMs(IEnumerable<Answer> answers)
    {
        var measured = answers.Where(answer => answer.LatencyMs >= 0)
            .Select(answer => answer.LatencyMs).OrderBy(ms => ms).ToList();
        // An even count takes the upper middle, not an average: 100, 200, 300, 400 gives 300. The
        // result is null when there were no answers or every one timed out.
        return measured.Count == 0 ? null : measured[measured.Count / 2];
    }

    /// <summary>
    /// The passed share of the rows as a whole percentage. "—" where there were no rows,
    /// because a percentage over nothing is no figure.
    /// </summary>
    public static string ScoreCell(int passed, int rows) => rows > 0
        ? ((int)double.Round(passed * 100.0 / rows)).ToString(CultureInfo.InvariantCulture)
        : "—";

    public static string Report(IReadOnlyList<Row> rows, IReadOnlyList<Answer> answers,
        string model, int passes)
    {
        var scores = Scores(rows, answers);
        var byPass = PassedByPass(scores, passes);
        var stable = Stable(scores, passes);
        var median = MedianMs(answers);
        var report = new StringBuilder();
        report.Append($"{model}: {stable} of {rows.Count} rows stable over {passes} pass(es), ")
            .Append($"per pass {string.Join('/', byPass)}, ")
            .Append($"median {(median is int ms ? $"{ms} ms" : "not measured")}").Append('\n');
        // Only non-passing scores are listed. A refusal shows its sentence, anything else shows
        // the raw answer in quotes. Rows print two digits wide, so 7 becomes 07.
        foreach (var score in scores.Where(score => score.Outcome != Outcome.Pass))
            report.Append($"  row {score.Row:00} pass {score.Pass} {score.Outcome.ToString().ToLowerInvariant()}"
                + $"{(score.Refusal is { Length: > 0 } ? " (" + score.Refusal + ")" : " \"" + score.Answer + "\"")}").Append('\n');
        return report.ToString();
    }
}
