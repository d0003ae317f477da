namespace Inmost.Core;

/// <summary>
/// Waiting for the chord's modifiers to come up before the paste goes out,
/// one short wait polled at a fixed step.
/// </summary>
public static class ModifierRelease
{
    /// <summary>
    /// Decide returns Wait for waited times below 500 ms and ReleaseFirst from 500 ms on.
    /// </summary>
    public const int WaitMilliseconds = 500;
    /// <summary>
    /// At this step that allows 25 looks, at 0 through 480 ms, before the wait runs out.
    /// </summary>
    public const int PollMilliseconds = 20;

    /// <summary>
    /// The chord is out of the keyboard: none of Ctrl, Alt or Shift remains
    /// down.
    /// </summary>
    public static bool Released(bool controlDown, bool altDown, bool shiftDown)
        => !controlDown && !altDown && !shiftDown;

    /// <summary>
    /// What the paste does on one look at the keyboard: paste once the
    /// modifiers are up, wait a little while they are not, and release them
    /// first once the wait has passed.
    /// </summary>
    public static PasteGate Decide(bool released, int waitedMilliseconds) => released
        ? PasteGate.Paste
        : waitedMilliseconds < WaitMilliseconds ? PasteGate.Wait : PasteGate.ReleaseFirst;
}
