namespace Inmost.Core;

/// <summary>
/// Downloading a ggml model and activating it are adjacent rows of the engine page, and the one
/// button in that row wears the word the row needs: <see cref="DownloadPhase.Idle"/> reads
/// DOWNLOAD (ACTIVATE once the file is on disk already), a run in flight reads DOWNLOADING with
/// its percent, a refusal reads TRY AGAIN, a finished fetch reads ACTIVATE. This names the
/// readings the page is allowed to print as one button, so a view never hard-codes a caption the
/// model does not speak.
/// </summary>
public static class ModelDownload
{
    /// <summary>
    /// The hub repository the whisper.cpp ggml files are fetched from.
    /// </summary>
    public const string HubRepo = "ggerganov/whisper.cpp";

    /// <summary>The word the currently loaded model prints at its proof chip.</summary>
    public const string ActiveChip = "● ACTIVE";

    /// <summary>The word a row prints while a switch is waiting on the microphone.</summary>
    public const string NextDictation = "NEXT DICTATION";

    /// <summary>The hub URL for a ggml file name.</summary>
    public static string UrlFor(string fileName) =>
        $"https://huggingface.co/{HubRepo}/resolve/main/{fileName}";

    /// <summary>The phase a freshly selected row starts from.</summary>
    public static DownloadPhase Idle => DownloadPhase.Idle;

    /// <summary>Whether a fetch is in flight, and so the button cannot start another one.</summary>
    public static bool IsBusy(DownloadPhase phase) => phase == DownloadPhase.Downloading;

    /// <summary>
    /// The one caption the row's button wears for a phase.
    /// </summary>
    /// <param name="phase">Which reading the row wants.</param>
    /// <param name="fraction">
    /// Bytes arrived over bytes promised, or <see langword="null"/> while no length was known —
    /// the phase still reads DOWNLOADING.
    /// </param>
    /// <param name="onDisk">Whether the file is already on disk.</param>
    /// <remarks>
    /// A file already on disk wears ACTIVATE the moment the page opens — the operator's first
    /// click is never a download, because there is nothing to download. A fresh install wears
    /// DOWNLOAD until the button is pressed once.
    /// </remarks>
    public static string ButtonTitle(DownloadPhase phase, double? fraction, bool onDisk) => phase switch
    {
        DownloadPhase.Downloading when fraction is { } percent => $"DOWNLOADING {Math.Round(percent * 100)}%",
        DownloadPhase.Downloading => "DOWNLOADING…",
        DownloadPhase.Failed => "TRY AGAIN",
        DownloadPhase.Done => "ACTIVATE",
        _ => onDisk ? "ACTIVATE" : "DOWNLOAD",
    };

    /// <summary>
    /// The readings the button and chip can print, in the order a row walks through them.
    /// </summary>
    public static IReadOnlyList<string> CellReadings() =>
    [
        ButtonTitle(DownloadPhase.Idle, null, onDisk: false),
        ButtonTitle(DownloadPhase.Downloading, 1, onDisk: false),
        ButtonTitle(DownloadPhase.Downloading, null, onDisk: false),
        ButtonTitle(DownloadPhase.Failed, null, onDisk: false),
        ButtonTitle(DownloadPhase.Done, null, onDisk: false),
        ActiveChip,
        NextDictation,
    ];

    /// <summary>Whether a word came out of <see cref="ButtonTitle"/> or a proof chip.</summary>
    public static bool IsCellReading(string word) =>
        CellReadings().Contains(word) ||
        Enumerable.Range(0, 101).Any(percent => ButtonTitle(DownloadPhase.Downloading, percent / 100.0, false) == word);

    /// <summary>
    /// The voice a reading is printed in.
    /// </summary>
    /// <exception cref="ArgumentException">The word is not a reading the cell can print.</exception>
    public static CellVoice VoiceOf(string word)
    {
        // The guard runs before the switch so that a word no row can print throws instead of
        // falling through to Press. Percents are checked in whole steps from 0 to 100 because
        // ButtonTitle rounds them. Math.Round rounds halves to even, so 0.125 prints "DOWNLOADING
        // 12%" and 0.456 prints "DOWNLOADING 46%".
        if (!IsCellReading(word))
        {
            throw new ArgumentException($"the status cell cannot print \"{word}\"", nameof(word));
        }

        // The two chips are matched before the prefix test. The "DOWNLOADING" prefix covers both
        // the percent form and the ellipsis form. "DOWNLOAD", "TRY AGAIN" and "ACTIVATE" do not
        // start with that prefix, so they take the Press voice.
        return word switch
        {
            ActiveChip => CellVoice.ChipBold,
            NextDictation => CellVoice.Chip,
            _ when word.StartsWith("DOWNLOADING", StringComparison.Ordinal) => CellVoice.ChipBold,
            _ => CellVoice.Press,
        };
    }

    /// <summary>The sentence a failed download prints: its own reason, or a default when none was given.</summary>
    public static string SentenceOf(string reason) => reason switch
    {
        { Length: 0 } => "The download did not finish. Nothing on disk changed.",
        { } text => text,
    };

    /// <summary>
    /// One happening, against the phase it lands in. Pure, so the cell's behaviour is visible
    /// here instead of only in a picture.
    /// </summary>
    public static DownloadPhase Reduce(DownloadPhase phase, DownloadEvent what) => what switch
    {
        DownloadEvent.Press when phase is DownloadPhase.Idle or DownloadPhase.Failed => DownloadPhase.Downloading,
        DownloadEvent.Press => phase,
        DownloadEvent.Progress when phase is DownloadPhase.Downloading => DownloadPhase.Downloading,
        DownloadEvent.Progress => phase,
        DownloadEvent.Finished when phase is DownloadPhase.Downloading => DownloadPhase.Done,
        DownloadEvent.Finished => phase,
        DownloadEvent.Failed when phase is DownloadPhase.Downloading => DownloadPhase.Failed,
        DownloadEvent.Failed => phase,
        _ => phase,
    };
}
