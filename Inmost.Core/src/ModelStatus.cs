namespace Inmost.Core;

/// <summary>
/// What a catalog row's action button reads and does, given where the model and the switch stand.
/// </summary>
/// <remarks>
/// A model not on disk answers DOWNLOAD, or TRY AGAIN while a fetch is refusing to finish; one on
/// disk answers ACTIVATE; the model dictation runs reports ● ACTIVE, and while
/// recording, a switch waiting on the microphone reports NEXT DICTATION.
/// </remarks>
public static class ModelStatus
{
    /// <summary>Which action a row offers next.</summary>
    public enum Kind
    {
        /// <summary>The file is not on disk: press to fetch it.</summary>
        Download,

        /// <summary>Already downloaded: press to switch dictation over to this model.</summary>
        Activate,

        /// <summary>Dictation already runs this model: the chip is the whole contract.</summary>
        Active,

        /// <summary>Picked up, waiting for the next press into the mic to take it.</summary>
        Waiting
    }

    /// <summary>
    /// Which word the row's button and proof chip print, and whether the button is there to
    /// press.
    /// </summary>
    public readonly record struct Reading(Kind Kind, string Word)
    {
        /// <summary>Downloading and activating are the only two readings a row acts on.</summary>
        public bool IsPress => Kind is Kind.Download or Kind.Activate;
    }

    /// <summary>Which reading a row's button wears right now.</summary>
    /// <param name="id">The row's catalog id.</param>
    /// <param name="installed">Whether its file is on disk.</param>
    /// <param name="download">Where the rendering layer's download cell stands.</param>
    /// <param name="fraction">
    /// The download's progress, or <see langword="null"/> while none has arrived.
    /// </param>
    /// <param name="serving">The model id dictation is currently running.</param>
    /// <param name="picked">The model id a switch is waiting on, or empty.</param>
    /// <param name="takeOpen">Whether the microphone is open right now, which decides ACTIVATE versus NEXT DICTATION.</param>
    public static Reading Of(
        string id, bool installed, DownloadPhase download, double? fraction,
        string serving, string picked, bool takeOpen)
    {
        // This test runs first, so a row whose file is missing reads as a download even when it is
        // the serving or picked id.
        if (!installed)
        {
            // The caption follows the download cell. Downloading at 0.4 reads "DOWNLOADING 40%",
            // Failed reads "TRY AGAIN", and Idle reads "DOWNLOAD", all under Kind.Download.
            return new Reading(Kind.Download, ModelDownload.ButtonTitle(download, fraction, onDisk: false));
        }

        // Serving is tested before picked, so a model that is both reads ● ACTIVE.
        if (Is(id, serving))
        {
            return new Reading(Kind.Active, ModelDownload.ActiveChip);
        }

        // A picked model shows NEXT DICTATION only while the microphone is open. Once it closes,
        // the row falls back to ACTIVATE.
        if (takeOpen && Is(id, picked))
        {
            return new Reading(Kind.Waiting, ModelDownload.NextDictation);
        }

        // For an installed row the download phase is ignored. Done with onDisk true always reads
        // "ACTIVATE".
        return new Reading(Kind.Activate, ModelDownload.ButtonTitle(DownloadPhase.Done, null, onDisk: true));
    }

    /// <summary>Case-insensitive id match; two empty ids never match.</summary>
    static bool Is(string id, string other) =>
        id.Length > 0 && other.Length > 0 && id.Equals(other, StringComparison.OrdinalIgnoreCase);
}
