using System.Globalization;
using System.IO;

namespace Inmost.Core;

/// <summary>One installable row of the rewrite catalog: the file, where it is downloaded from,
/// its hash, and how it scored.
/// <para><paramref name="Rows"/> and <paramref name="Passed"/> count the spoken-sentence rows
/// the figures are scored on and <paramref name="MedianMs"/> is the median wall time of one
/// sentence on one PC; 0 and null mean a row was never run, and a 0 there is blank in the
/// panel, not a zero. A model the local engine lists under another name carries that name in
/// <paramref name="Benchmark"/>.</para></summary>
public readonly record struct RewriteModel(
    string Id,
    string Name,
    string FileName,
    string Repo,
    long Bytes,
    string Sha256,
    string Note,
    int Passed = 0,
    int Rows = 0,
    double? MedianMs = null,
    string Benchmark = "")
{
    /// <summary>The file on Hugging Face, from the repository's main branch.</summary>
    public string Url => "https://huggingface.co/" + Repo + "/resolve/main/" + FileName;

    /// <summary>What is in the folder right now, and what downloading it costs: the installed
    /// length when the file is there, the manifest's figure when it is not, so the row never
    /// reports zero for a file that simply is not downloaded yet.</summary>
    public string Disk
    {
        get
        {
            var path = RewriteCatalog.PathOf(Id);
            // The disk is checked on every read, so the figure follows a download or deletion
            // without a refresh.
            var bytes = File.Exists(path) ? new FileInfo(path).Length : Bytes;
            // Decimal units: 491_400_032 bytes shows as "491 MB" and 1_117_320_736 as "1.1 GB".
            return bytes < 1_000_000_000 ? $"{bytes / 1e6:0} MB" : $"{bytes / 1e9:0.0} GB";
        }
    }

    /// <summary>
    /// Whether <see cref="Passed"/> and <see cref="Rows"/> were measured over the spoken
    /// sentences. A row with no rows here is 'not measured', and the panel prints that rather
    /// than a 0.
    /// </summary>
    public bool Measured => Rows > 0;

    /// <summary>
    /// Whether this file answers inside the take's own deadline on the PC that measured it:
    /// the figure has to be recorded - a row that was never timed has no median - and under
    /// the deadline.
    /// </summary>
    public bool InTime => MedianMs is { } ms && ms <= RewriteContract.Deadline.TotalMilliseconds;
}

/// <summary>
/// The rewrite files the app lists, the default it lands on, and what the panel says about
/// their scores and speed.
/// </summary>
public static class RewriteCatalog
{
    /// <summary>
    /// This is used only when no row passed to Choose has been measured.
    /// </summary>
    public const string Default = "qwen2.5-3b";

    /// <summary>Rows a file has to pass to be recommended.</summary>
    public const int Bar = 20;

    public const string DashNote = "A dash was never measured, and it is not a zero.";

    /// <summary>
    /// Every file the panel lists, in the order everyone sees them.
    /// </summary>
    public static readonly RewriteModel[] All =
    [
        new(
            "qwen2.5-0.5b",
            "Qwen2.5 0.5B Instruct",
            "qwen2.5-0.5b-instruct-q4_k_m.gguf",
            "Qwen/Qwen2.5-0.5B-Instruct-GGUF",
            491_400_032,
            "74a4da8c9fdbcd15bd1f6d01d621410d31c6fc00986f5eb687824e7b93d7a9db",
            "The smallest file here: 14 of 24 rows and 1.6 s a sentence on this PC.",
            14,
            24,
            1555),
        new(
            "qwen2.5-1.5b",
            "Qwen2.5 1.5B Instruct",
            "qwen2.5-1.5b-instruct-q4_k_m.gguf",
            "Qwen/Qwen2.5-1.5B-Instruct-GGUF",
            1_117_320_736,
            "6a1a2eb6d15622bf3c96857206351ba97e1af16c30d7a74ee38970e434e9407e",
            "The best score that answers inside the take's deadline: 19 of 24 rows and 2.4 s a sentence here.",
            19,
            24,
            2387),
        new(
            "qwen2.5-3b",
            "Qwen2.5 3B Instruct",
            "qwen2.5-3b-instruct-q4_k_m.gguf",
            "Qwen/Qwen2.5-3B-Instruct-GGUF",
            2_104_932_768,
            "626b4a6678b86442240e33df819e00132d3ba7dddfe1cdc4fbb18e0a9615c62d",
            "17 of 24 rows and 4.9 s a sentence here, which is past the take's deadline: more words right is not more useful when the answer arrives after the sentence was typed.",
            17,
            24,
            4900),
        new(
            "qwen3-4b-2507",
            "Qwen3 4B Instruct 2507",
            "Qwen3-4B-Instruct-2507-Q4_K_M.gguf",
            "unsloth/Qwen3-4B-Instruct-2507-GGUF",
            2_497_281_120,
            "3605803b982cb64aead44f6c1b2ae36e3acdb41d8e46c8a94c6533bc4c67e597",
            "The only file here over the bar - 22 of 24 rows - and 6.5 s a sentence, so it answers past the take's deadline on this PC and every take would go out in its own words.",
            22,
            24,
            6453,
            "qwen3-4b-instruct-2507"),
    ];

    /// <summary>
    /// If the deadline falls between 2387 and 4900 ms, no in-time row reaches 20. The pick is then
    /// the best in-time score: the 1.5B row at 19 of 24.
    /// </summary>
    public static RewriteModel Recommended => Choose(All, Bar);

    public static RewriteModel? Find(string id)
    {
        // A null id is treated like an empty one, and surrounding spaces are ignored. A blank id
        // matches nothing.
        var wanted = (id ?? string.Empty).Trim();
        if (wanted.Length == 0)
        {
            return null;
        }

        foreach (var row in All)
        {
            // Id, display name and file name are all accepted, ignoring case. The first row in All
            // that matches wins.
            if (row.Id.Equals(wanted, StringComparison.OrdinalIgnoreCase)
                || row.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase)
                || row.FileName.Equals(wanted, StringComparison.OrdinalIgnoreCase))
            {
                return row;
            }
        }

        // A name the local engine's model list knows resolves to the row that carries that
        // model's id as its benchmark.
        var local = RewriteModels.Chosen(RewriteEngines.ToId(RewriteEngine.Local), wanted);
        if (local is not null)
        {
            foreach (var row in All)
            {
                if (row.Benchmark.Equals(local.Id, StringComparison.OrdinalIgnoreCase))
                {
                    return row;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The file this machine rewrites: its own choice when it has made one, or no file when
    /// the catalog no longer lists that choice; with no choice made, the recommended file.
    /// </summary>
    public static RewriteModel? Resolve(string id)
    {
        // A blank or whitespace id means no choice was made. A non-blank id the catalog cannot
        // find gives null rather than a fallback, which is the case Unnamed words.
        if (!string.IsNullOrWhiteSpace(id))
        {
            return Find(id);
        }

        return Recommended;
    }

    /// <summary>Where a file lives once installed - {models}\{FileName} - or where it
    /// would live, since existence is answered in <see cref="RewriteCatalog.IsInstalled"/>.
    /// An unknown id falls back to the first row.</summary>
    public static string PathOf(string id)
    {
        var row = Find(id) ?? All[0];
        return Path.Combine(InmostPaths.ModelsDir, row.FileName);
    }

    public static bool IsInstalled(string id) => File.Exists(PathOf(id));

    /// <summary>The whole selection rule this page's recommendation runs on: prefer the
    /// smallest file that passes <paramref name="bar"/> AND answers inside the take's deadline;
    /// otherwise the best score among the files that answer in time, then among the timed
    /// files, then among every measured file, a smaller file breaking a tie. With nothing
    /// measured, the catalog default.</summary>
    public static RewriteModel Choose(IReadOnlyList<RewriteModel> rows, int bar)
    {
        var measured = rows.Where(row => row.Measured).ToList();
        if (measured.Count == 0)
        {
            var fallback = Find(Default);
            // The default is found by id, and the first row is used only if it is missing; rows
            // must hold at least one row for that.
            return fallback ?? rows[0];
        }

        var inTime = measured.Where(row => row.InTime).ToList();
        // Among the in-time rows that reach the bar, the smallest file wins. Speed and a higher
        // score do not count once the bar is met.
        var clears = inTime.Where(row => row.Passed >= bar).OrderBy(row => row.Bytes).FirstOrDefault();
        // FirstOrDefault on a struct yields default(RewriteModel), whose Id is null, so a null Id
        // here means no in-time row reaches the bar.
        if (clears.Id is not null)
        {
            return clears;
        }

        var timed = measured.Where(row => row.MedianMs is not null).ToList();
        // Each fallback is used only when the narrower set is empty. Since measured is never empty
        // here, best is never empty, and First cannot throw.
        var best = inTime.Count > 0 ? inTime : timed.Count > 0 ? timed : measured;
        // On an equal Passed count, the smaller download wins.
        return best.OrderByDescending(row => row.Passed).ThenBy(row => row.Bytes).First();
    }

    /// <summary>Why the take would run with nothing on it, in words: a saved choice whose name
    /// no longer resolves, which <see cref="Resolve"/> answers with no file rather than
    /// guessing one.</summary>
    public static string Unnamed(string id) =>
        "'" + id + "' is not one of the models this build carries, so no model runs until a row from this list is chosen.";

    /// <summary>
    /// What the panel says under one measured file, or null when it was never scored on
    /// these spoken sentences: the count the rows showed and the median time a sentence.
    /// </summary>
    public static string? MeasuredNote(RewriteModel model) =>
        model.Measured ? $"{model.Passed} of {model.Rows} rows of the 24-row set on this PC, median {model.MedianMs switch { { } ms => $"{ms:0} ms", _ => "not recorded" }} a sentence." : null;

    /// <summary>'On disk, 2.0 GB.' / 'Not on disk yet: 410 MB to download.' - state plus the
    /// size the file costs.</summary>
    public static string StateNote(RewriteModel model) => IsInstalled(model.Id)
        ? $"On disk, {model.Disk}."
        : $"Not on disk yet: {model.Disk} to download.";

    /// <summary>The score cell: the spoken-sentence score in rows, never a bare percentage,
    /// and a dash for a file that was never run over them - a dash here is silence, not a
    /// zero.</summary>
    public static string ScoreText(RewriteModel model) =>
        model.Measured
            ? (model.Passed == 0
                ? $"tidied none of {model.Rows}"
                : $"{model.Passed} of {model.Rows}")
            : "—";

    /// <summary>The latency cell: the median in whole milliseconds, or a dash when none was
    /// recorded.</summary>
    public static string LatencyText(RewriteModel model) => model.MedianMs switch
    {
        null => "—",
        var ms => $"{ms:0} ms",
    };

    /// <summary>Header click order: the chosen column in the chosen direction, the name
    /// breaking a tie.</summary>
    public static IReadOnlyList<RewriteModel> Order(IEnumerable<RewriteModel> rows, RewriteSortKey key, bool descending)
    {
        // An unrun file has no figure to rank by: it is held below the finite block under
        // either direction.
        double? value(RewriteModel row) => key switch
        {
            RewriteSortKey.Latency => row.MedianMs,
            RewriteSortKey.Size => File.Exists(PathOf(row.Id)) ? new FileInfo(PathOf(row.Id)).Length : row.Bytes,
            _ => row.Measured ? (double)row.Passed / row.Rows : null,
        };
        // Rows with a figure sort first under either direction, so unrun rows stay at the bottom.
        // Descending is done by negating the value: medians 1555 and 2387 become -1555 and -2387,
        // putting 2387 first. The name then settles ties, ignoring case.
        return rows
            .OrderByDescending(row => value(row) is not null)
            .ThenBy(row => descending ? -(value(row) ?? 0) : value(row) ?? 0)
            .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>What the panel says under its rows, from the whole catalog.</summary>
    public static string PanelNote => Note(All, Bar);

    /// <summary>
    /// The note for any measured block: the file <see cref="Choose"/> picks, its score and
    /// speed, and whether it clears <paramref name="bar"/> inside
    /// <see cref="RewriteContract.Deadline"/> - worded for each case.
    /// </summary>
    public static string Note(IReadOnlyList<RewriteModel> rows, int bar)
    {
        var measured = rows.Where(row => row.Measured).ToList();
        if (measured.Count == 0)
        {
            return "Score and speed are a dash until a file here has been run over the 24 spoken sentences these figures are scored on.";
        }

        var pick = Choose(rows, bar);
        var total = pick.Rows > 0 ? pick.Rows : rows.Count;
        // The invariant culture keeps a dot as the separator; 2.5 s prints "2.5" and 3 s prints
        // "3".
        var deadline = RewriteContract.Deadline.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture);
        // This is the same test as Choose's first branch, so this wording appears only when the
        // pick reached the bar in time.
        if (pick.InTime && pick.Passed >= bar)
        {
            return $"Measured here over the 24 spoken sentences these figures are scored on. {pick.Name} passes {pick.Passed} of {total} in {LatencyText(pick)} a sentence: it clears {bar} of {total} and answers inside {deadline} s, so " +
                   "it is the row this page recommends.";
        }

        var timed = measured.Where(row => row.MedianMs is not null).ToList();
        if (timed.Count == 0)
        {
            return $"Score and speed are a dash until a file here has been timed over the 24 spoken sentences these figures are scored on.";
        }

        // The best score is ranked among timed rows only, and a tie goes to the smaller file.
        var best = timed.OrderByDescending(row => row.Passed).ThenBy(row => row.Bytes).First();
        // With no timed row inside the deadline, the note names the best score instead of an
        // in-time pick.
        if (!timed.Any(row => row.InTime))
        {
            return $"Measured here over the 24 spoken sentences these figures are scored on. No file answers inside {deadline} s: {best.Name} passes {best.Passed} of {total} in {LatencyText(best)} a sentence, the best score here, and a take on it goes out in " +
                   "the person's own words every time.";
        }

        // Reaching here means some timed row is in time, so pick is the best in-time score, below
        // the bar.
        return $"Measured here over the 24 spoken sentences these figures are scored on. No file both clears {bar} of {total} and answers inside {deadline} s: {pick.Name} passes {pick.Passed} of {total} in {LatencyText(pick)} a sentence, the best that " +
               $"answers in time, and the best score here is {best.Name} at {best.Passed} of {total} in {LatencyText(best)}.";
    }
}
