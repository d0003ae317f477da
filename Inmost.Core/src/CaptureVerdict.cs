namespace Inmost.Core;

/// <summary>The words about how a take's capture ended, and the sentences shown for it.</summary>
public static class CaptureVerdict
{
    /// <summary>The description of a take whose stop was never answered.</summary>
    public const string StopNeverArrived = "the device did not answer the stop in 2 s";

    /// <summary>Shorter than this, a take counts as too short.</summary>
    public const double MinimumSeconds = 0.35;

    /// <summary>A take of at most 0.01 seconds: the device sent no audio.</summary>
    public const string NoAudioSentence =
        "The microphone sent no audio. Pick another input in Windows Settings > System > Sound.";

    /// <summary>A take shorter than <see cref="MinimumSeconds"/> with a device that did send audio.</summary>
    public const string TooShortSentence = "That dictation was too short.";

    /// <summary>The start of the description of a device failure.</summary>
    public const string DeviceFailedWords = "the input device reported ";

    /// <summary>The sentence for a take the microphone stopped during.</summary>
    public const string DeviceStoppedSentence =
        "The microphone stopped. Check the input device, then try again.";

    /// <summary>True when a capture end's description says the microphone failed.</summary>
    public static bool DeviceStopped(string error) =>
        error.StartsWith(DeviceFailedWords, StringComparison.Ordinal);

    /// <summary>The sentence for a take that is too short, or null when it is long enough.</summary>
    public static string? TooShort(double seconds)
    {
        // The boundary is inclusive: exactly 0.35 seconds is long enough.
        if (seconds >= MinimumSeconds) return null;
        // Worked example: 0.2 seconds is too short, while 0.01 or less, including negatives, means
        // no audio arrived.
        return seconds <= 0.01 ? NoAudioSentence : TooShortSentence;
    }

    /// <summary>
    /// How a take's capture ended, given whether the stop was answered and what the device reported.
    /// </summary>
    public static CaptureEnd Classify(bool stopped, string deviceFailure) => !stopped
        ? CaptureEnd.StopTimedOut
        : deviceFailure.Length > 0 ? CaptureEnd.DeviceFailed : CaptureEnd.Stopped;

    /// <summary>The words for a take that did not end in agreement — empty when it did.</summary>
    public static string Describe(CaptureEnd end, string deviceFailure) => end switch
    {
        CaptureEnd.StopTimedOut => StopNeverArrived,
        CaptureEnd.DeviceFailed => DeviceFailedWords + deviceFailure,
        _ => string.Empty
    };

    /// <summary>
    /// A finished take's verdict, given what the stop reported and whether anything
    /// was collected.
    /// </summary>
    public static TakeVerdict ForTake(bool stopped, string deviceFailure, long collectedBytes)
    {
        // A missing stop answer outranks any device failure, because Classify tests stopped first.
        CaptureEnd end = Classify(stopped, deviceFailure);
        // KeepAudio ignores how the take ended, so audio collected before a device failure or
        // timeout is still kept.
        return new(end == CaptureEnd.Stopped, Describe(end, deviceFailure), collectedBytes > 0);
    }
}

/// <summary>A finished take's verdict.</summary>
/// <param name="KeepAudio">Whether any audio was collected during the take.</param>
public readonly record struct TakeVerdict(bool Ok, string Error, bool KeepAudio);
