using Inmost.Core;

namespace Inmost.Core;

/// <summary>
/// What must be TRUE about on-disk state before this PC's Data page may claim
/// it. This PC keeps take recordings (one WAV per hold-to-speak), the local
/// models, and a log. Every number the page shows is read here, once, by this
/// pure type, and the folder listing is injectable so the arithmetic can be
/// proven against temporary folders.
/// </summary>
public static class Diagnostics
{
    /// <summary>
    /// A recording, a kept transcript and the log drawn straight off their
    /// files. <paramref name="lastTake"/> comes from the process that did the
    /// last dictation, because that number is never written to disk.
    /// </summary>
    /// <param name="files">The paths under a folder, or nothing. Injected, so
    /// the arithmetic is proven on a folder that is not the disk's.</param>
    public static DiagnosticsNumbers Read(string root, string version,
        string build, TakeTiming? lastTake,
        Func<string, IReadOnlyList<string>>? files = null)
    {
        // A missing folder lists as empty, so a fresh install reads zero counts instead of
        // throwing.
        files ??= folder =>
            Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>();
        var logs = Path.Combine(root, "logs");
        // Only files named take-*.wav count as recordings, which keeps the log that shares this
        // folder out of the count and the byte total.
        var recordings = files(logs)
            .Where(path => Path.GetFileName(path).StartsWith("take-", StringComparison.OrdinalIgnoreCase)
                           && path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var models = Path.Combine(root, "models");
        var modelFiles = files(models);
        var history = Path.Combine(root, "history.json");
        var kept = new TakeHistory(history, TakeHistory.Kept).Load();
        var log = Path.Combine(logs, "inmost.log");
        return new DiagnosticsNumbers(
            recordings.Length, recordings.Sum(Size),
            kept.Count, File.Exists(history) ? new FileInfo(history).Length : 0,
            modelFiles.Count(path => path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)
                                || path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)),
            modelFiles.Sum(Size),
            File.Exists(log) ? new FileInfo(log).Length : 0,
            version, build, lastTake);
    }

    /// <summary>Zero for a file that is not there, so Data says nothing rather
    /// than "0 MB" or crashing.</summary>
    private static long Size(string path)
    {
        // A file deleted between the listing and this read throws FileNotFoundException, which is
        // an IOException, so it counts as zero bytes.
        try
        {
            return new FileInfo(path).Length;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    /// <summary>What the Diagnostics card says, and the counts it reads from.</summary>
    public static DiagnosticsRow[] Rows(DiagnosticsNumbers numbers) =>
        [
            new("recordings", $"{(numbers.Recordings == 0 ? "None" : numbers.Recordings.ToString())} · {Text(numbers.RecordingBytes)}",
                "One WAV per take, kept so a bad transcript can be replayed. They go when the folder fills."),
            new("kept", $"{(numbers.Kept == 0 ? "None" : numbers.Kept.ToString())} · {Text(numbers.HistoryBytes)}",
                "The list the History page draws, and the file behind it."),
            new("models", $"{(numbers.Models == 0 ? "None" : numbers.Models.ToString())} · {Text(numbers.ModelBytes)}",
                "Downloaded once each. This PC keeps its own copy, where the Mac asks a server."),
            new("log", Text(numbers.LogBytes),
                "One timestamped line per dictation, chord, refusal and engine answer."),
            new("last-take", numbers.LastTake is null ? "—"
                : $"{numbers.LastTake.TotalMs / 1000.0:0.00} s, {numbers.LastTake.Outcome}",
                "From the chord to the insert, on this PC. The last take only: one file is what this PC keeps."),
            new("version", numbers.Version,
                "The version this copy of the app says it is."),
            new("build", numbers.Build,
                "The commit this copy was built from."),
        ];

    /// <summary>The card's folded line: how many transcripts are kept.</summary>
    public static string Summary(DiagnosticsNumbers numbers) =>
        numbers.Kept == 0
            ? "NOTHING KEPT YET"
            : $"{numbers.Kept} KEPT";

    /// <summary>A size a normal person reads as one: KB under a megabyte, so a
    /// model download is 1.2 GB and a small file is not "0 MB".</summary>
    public static string Text(long bytes)
    {
        // Zero, and a negative length, read as "0 MB" rather than "0 KB".
        if (bytes <= 0)
        {
            return "0 MB";
        }
        const double Kilobyte = 1024d;
        double value = bytes / Kilobyte;
        if (value < Kilobyte)
        {
            // Math.Max lifts a tiny file to 1 KB: 300 bytes is 0.29 KB, which rounds to 0 but
            // shows as "1 KB".
            return $"{Math.Max(1, (int)Math.Round(value))} KB";
        }
        value /= Kilobyte;
        // Binary units throughout: 1_624_555_275 bytes is 1549.3 MB and shows as "1.5 GB". The
        // test runs before rounding, so 1023.7 MB shows as "1024 MB".
        return value < Kilobyte
            ? $"{(int)Math.Round(value)} MB"
            : $"{value / Kilobyte:0.0} GB";
    }
}
