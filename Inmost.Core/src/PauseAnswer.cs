namespace Inmost.Core;

/// <summary>
/// One answer the pill's pause prompt offers: a key and what it does.
/// </summary>
public readonly record struct PauseAnswer(string Key, string Action);

/// <summary>
/// The pill's pause-prompt words.
/// </summary>
public static class PausePrompt
{
    /// <summary>
    /// The pill's status while a take is paused.
    /// </summary>
    public const string State = "Paused";

    /// <summary>
    /// The name shown for Escape.
    /// </summary>
    public const string CancelKey = "Esc";

    /// <summary>The words every channel uses for what the two keys do.</summary>
    public const string CancelAction = "cancel";
    public const string KeepAction = "continue";

    /// <summary>
    /// Cancel always shows Esc. The two-key Label resolves the bound key instead.
    /// </summary>
    public static PauseAnswer Cancel => new(CancelKey, CancelAction);
    public static PauseAnswer Keep(string chord) => new(chord, KeepAction);

    /// <summary>
    /// The bound cancel key's name: Esc for plain Escape or for input that
    /// does not parse, the chord's own display otherwise.
    /// </summary>
    public static string KeyName(string bound)
        => !Chord.TryParseCancel(bound, out var chord) || chord.Modifiers == 0 && chord.VirtualKey == 0x1B
            ? CancelKey : chord.Display;

    /// <summary>The prompt against the default cancel key.</summary>
    public static string Label(string chord) => $"{CancelKey} {CancelAction}   {chord} {KeepAction}";

    /// <summary>
    /// The same text against the keys the user actually bound.
    /// </summary>
    public static string Label(string cancelKey, string chord) => $"{KeyName(cancelKey)} {CancelAction}   {chord} {KeepAction}";
}

/// <summary>
/// What the pill's close box does, decided apart from the pill so it can be
/// tested: a test take only hides, an open take ends, a working pill stays.
/// </summary>
public static class PillClose
{
    /// <summary>
    /// A test take hides from any state, so testTake is checked before the state. States other than
    /// the three listed also hide.
    /// </summary>
    public static Action Decide(DictationState state, bool testTake) => testTake
        ? Action.Hide
        : state switch
        {
            // Listening and paused: the close box ends the take.
            DictationState.Listening or DictationState.Paused => Action.EndTake,
            DictationState.Working => Action.KeepPill,
            _ => Action.Hide
        };

    public enum Action
    {
        Hide,
        EndTake,
        KeepPill
    }
}
