namespace Inmost.Core;

/// <summary>
/// What the "cancel dictation" key press means right now.
/// </summary>
/// <remarks>
/// Kept outside the hook so the whole decision - including the repeat-press
/// debounce - is testable without Win32, a window, or a microphone.
/// </remarks>
public static class EscapeKey
{
    /// <summary>
    /// Presses arriving faster than this are the same press: key-repeat, or a
    /// double-fire from the filter and the poll. One physical press is one word
    /// off the STOP button; anything unclear must never do more.
    /// </summary>
    public const double BounceMs = 150;

    /// <summary>What the press means, given the state and the time it arrived.</summary>
    /// <returns><see cref="EscapeAction.Ignore"/> outside a dictation window.</returns>
    public static EscapeAction Decide(DictationState state, double msSinceLastPress) =>
        msSinceLastPress < BounceMs
            ? EscapeAction.Ignore
            : state switch
            {
                DictationState.Working => EscapeAction.Pause,
                DictationState.Listening => EscapeAction.Pause,
                DictationState.Paused => EscapeAction.Discard,
                _ => EscapeAction.Ignore,
            };

    /// <summary>
    /// Whether the watcher has anything to do in this state, so the key stops
    /// being swallowed the instant there is nothing to cancel.
    /// </summary>
    public static bool Watches(DictationState state) =>
        state is DictationState.Working or DictationState.Listening or DictationState.Paused;

    /// <summary>
    /// Whether a physical press is the cancel key: same virtual key, and exactly
    /// the configured modifiers held.
    /// </summary>
    /// <param name="held">
    /// Which of left/right Ctrl/Alt/Shift are down right now, as declared in
    /// <see cref="ChordModifiers"/>. A modifier that is down but not asked for
    /// disqualifies - otherwise the user's own <c>Ctrl+Shift+Alt+Esc</c>, the
    /// Windows task-manager chord, would pause us on its way through.
    /// </param>
    public static bool IsTheKey(uint pressed, Chord cancelKey, ChordModifiers held) =>
        pressed == cancelKey.VirtualKey && held == cancelKey.Modifiers;
}
