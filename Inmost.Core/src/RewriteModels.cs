using System.Linq;

namespace Inmost.Core;

/// <summary>
/// The AI models panel — the cells it shows for each measured model, and
/// which row the running app uses.
/// </summary>
public static class RewriteModels
{
    /// <summary>The id of the rules-only row.</summary>
    public const string RulesId = "rules-only";

    /// <summary>
    /// What a dash in a figure column means.
    /// </summary>
    public const string DashNote = "A dash was never measured, and it is not a zero.";

    public static IReadOnlyList<RewriteMetrics.Row> All => RewriteMetrics.All;

    /// <summary>
    /// A null or blank id gives null. The match ignores case and surrounding spaces, and the first
    /// row in ledger order wins.
    /// </summary>
    public static RewriteMetrics.Row? ById(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;

        foreach (var row in All)
            if (row.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase))
                return row;

        return null;
    }

    /// <summary>
    /// The row the running app uses.
    ///
    /// With the rules-only engine that is the rules row, whatever model was
    /// left in the settings.
    ///
    /// Returns <c>null</c> for a model name no row names.
    /// </summary>
    public static RewriteMetrics.Row? Chosen(string? engine, string? model)
    {
        // An engine that doesn't parse falls back to the rules row as well, so a missing or
        // misspelled engine never gives null here. It gives null only if the ledger has no rules
        // row.
        if (!RewriteEngines.TryParse(engine, out var parsed) || parsed == RewriteEngine.Rules)
            return ById(RulesId);

        var wanted = (model ?? string.Empty).Trim();
        // A model engine with no model named gives null, not the rules row.
        if (wanted.Length == 0)
            return null;

        foreach (var row in All)
        {
            // Both tests run on each row in turn, so an earlier row that matches by id beats a
            // later row that matches by model name.
            if (row.ChatModel.Length > 0 && row.ChatModel.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                return row;

            // Also accept an id in case a hand-edited settings file names one.
            if (row.Id.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                return row;
        }

        return null;
    }

    /// <summary>
    /// The Score cell — the passed count written as the count it is
    /// (<c>18 of 20</c>), or a dash when nothing was measured.
    /// </summary>
    public static string ScoreCell(RewriteMetrics.Row row) =>
        row.Rows <= 0 ? "—" :
        row.Passed == 0 ? $"tidied none of {row.Rows}" :
        $"{row.Passed} of {row.Rows}";

    /// <summary>
    /// The score as a number to sort by; <c>null</c> when nothing was measured.
    /// </summary>
    public static double? Score(RewriteMetrics.Row row) =>
        row.Rows <= 0 ? null : (double)row.Passed / row.Rows;

    /// <summary>The score as a percentage, to one decimal place.</summary>
    public static double Percent(RewriteMetrics.Row row) =>
        row.Rows <= 0 ? 0 : Math.Round(row.Passed * 100d / row.Rows, 1);

    /// <summary>
    /// The "0" format rounds to whole milliseconds, so 412.6 prints "413 ms". A measured 0 prints
    /// "0 ms", not a dash.
    /// </summary>
    public static string LatencyCell(RewriteMetrics.Row row) =>
        row.LatencyMs is { } ms ? $"{ms:0} ms" : "—";

    /// <summary>
    /// 1024 MB and up prints in GB to one decimal, so 1536 prints "1.5 GB" and 800 prints "800 MB".
    /// A size of zero or below prints a dash.
    /// </summary>
    public static string SizeCell(RewriteMetrics.Row row) =>
        row.SizeMb is { } mb && mb > 0
            ? (mb >= 1024 ? $"{mb / 1024:0.0} GB" : $"{mb:0} MB")
            : "—";

    /// <summary>
    /// The Status cell the panel renders for a row: the rules row is always on,
    /// the chosen row is in use, and any other row reads by whether the server
    /// answered.
    /// </summary>
    public static RewriteStatus StatusOf(RewriteMetrics.Row row, RewriteMetrics.Row? chosen, bool serverAnswered)
    {
        // This test runs before the chosen test, because Chosen returns the rules row under the
        // rules engine, and that row must still read Always on.
        if (row.Id.Equals(RulesId, StringComparison.OrdinalIgnoreCase))
            return RewriteStatus.AlwaysOn;

        if (chosen is not null && chosen.Id.Equals(row.Id, StringComparison.OrdinalIgnoreCase))
            return RewriteStatus.InUse;

        // serverAnswered decides the cell only for rows that are neither rules nor chosen.
        return serverAnswered ? RewriteStatus.ServerAnswers : RewriteStatus.NoServer;
    }

    /// <summary>The word the Status column prints for a status.</summary>
    public static string StatusWord(RewriteStatus status) => status switch
    {
        RewriteStatus.AlwaysOn => "Always on",
        RewriteStatus.InUse => "● In use",
        RewriteStatus.ServerAnswers => "Server answers",
        _ => "No server",
    };

    /// <summary>
    /// Every word the rewrite table — or the model download's reading — can
    /// print, with the voice each must carry.
    /// </summary>
    public static IReadOnlyList<(string Word, CellVoice Voice)> CellReadings() =>
    [
        ("USE", CellVoice.Press),
        (StatusWord(RewriteStatus.InUse), CellVoice.ChipBold),
        .. ModelDownload.CellReadings()
            .Where(word => word != "● ACTIVE" && word != "NEXT DICTATION")
            .Select(word => (word, ModelDownload.VoiceOf(word))),
    ];

    /// <summary>
    /// The list is rebuilt on every call. Download percentages are not in it, so they are matched
    /// by prefix below, and any other word throws.
    /// </summary>
    public static CellVoice VoiceOf(string word)
    {
        foreach (var (w, voice) in CellReadings())
            if (w == word)
                return voice;

        // A download's percentage is its own reading.
        if (word.StartsWith("DOWNLOADING ", StringComparison.Ordinal) && ModelDownload.IsCellReading(word))
            return ModelDownload.VoiceOf(word);

        throw new ArgumentException("the rewrite table cannot print \"" + word + "\"", nameof(word));
    }

    /// <summary>
    /// Whether a column's first press should put its biggest figure first —
    /// true only for Score.
    /// </summary>
    public static bool DefaultDescending(RewriteSortKey key) =>
        key == RewriteSortKey.Score;

    /// <summary>
    /// The ledger in the order a column shows it.
    /// </summary>
    public static IReadOnlyList<RewriteMetrics.Row> Order(IEnumerable<RewriteMetrics.Row> rows, RewriteSortKey key, bool descending)
    {
        // Latency and Size sort by their raw figures. Score, and any key not listed, sort by the
        // passed fraction, so 18 of 20 sorts as 0.9. For descending the figure is negated: 0.9 and
        // 0.6 become -0.9 and -0.6, so an ascending sort puts 0.9 first.
        Func<RewriteMetrics.Row, double?> value = key switch
        {
            RewriteSortKey.Latency => r => r.LatencyMs,
            RewriteSortKey.Size => r => r.SizeMb,
            _ => Score,
        };

        // An empty cell sorts last whichever way is asked; equal figures are
        // ordered by name.
        return rows
            .OrderByDescending(r => value(r).HasValue)
            .ThenBy(r => descending ? -value(r) ?? 0 : value(r) ?? 0)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The caption under the panel's two headings — where the speed and size
    /// figures of the rows shown were measured.
    /// </summary>
    public static string PanelNote(IReadOnlyList<RewriteMetrics.Row> rows)
    {
        // Only the first row's MeasuredOn is read. An empty list or an empty field reads "another
        // machine". "this Mac" is reworded to "a Mac" because the caption goes on to speak of
        // "this PC".
        var where = rows.Count > 0 && rows[0].MeasuredOn.Length > 0 ? rows[0].MeasuredOn : "another machine";

        where = where.Replace("this Mac", "a Mac", StringComparison.Ordinal);
        return "Speed and size were measured on " + where + ", " +
               "so this PC will be slower or faster than the figures here. " +
               "The score is the part that does not move between machines.";
    }
}
