namespace Inmost.Core;

/// <summary>
/// The sentences a transcriber can come back with when a take produced no
/// transcript.
/// </summary>
public static class DictationProblems
{
    /// <summary>Said when a recording was decoded but there was nothing in it:
    /// the model comes back blank on noise. An ANSWER, not a mute - the mic was
    /// open - so it keeps the listening line, and the overlay sentence is
    /// delivered without a spoken line.</summary>
    public const string HeardNothing = "No speech heard. Try again.";

    /// <summary>Said when a take had no audio in it at all: the phrase was too
    /// short, or the microphone was busy. Unlike HeardNothing its line IS
    /// announced.</summary>
    public const string NoAudio = "No audio was captured. Try the chord again.";

    /// <summary>Said when the microphone could not be opened at all.</summary>
    public const string MicrophoneClosed = "The microphone did not open.";

    /// <summary>Said when the engine died without saying what went wrong.</summary>
    public const string EngineSilent = "The engine did not answer. See the log.";

    /// <summary>Said when the take is delivered raw because the rewrite model is
    /// still coming up, or not installed at all.</summary>
    public const string StartingRewrite =
        "Starting the rewrite model. This take is as you said it.";

    /// <summary>Whether a refusal must ALSO be announced through Changed. False
    /// only for HeardNothing, where the overlay sentence is the whole contract.</summary>
    public static bool AlsoNotifies(string sentence) =>
        !string.Equals(sentence, HeardNothing, StringComparison.Ordinal);
}
