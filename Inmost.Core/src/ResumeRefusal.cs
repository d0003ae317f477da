namespace Inmost.Core;

/// <summary>
/// What is said when the microphone did not open again on Resume and the
/// take ends there; one sentence serves every way of getting there.
/// </summary>
public static class ResumeRefusal
{
    /// <summary>
    /// Refuse holds only when the microphone stayed shut and the take is still listening. A paused
    /// or working take is never refused.
    /// </summary>
    public const string Sentence = "The microphone did not open again, so the take ended here. Press the chord to start a new one.";

    /// <summary>
    /// Whether the failed microphone recovery answers this ending instead of
    /// finishing it. Only a take that is still listening is answered.
    /// </summary>
    public static bool Refuse(bool opened, DictationState state)
        => !opened && state == DictationState.Listening;
}
