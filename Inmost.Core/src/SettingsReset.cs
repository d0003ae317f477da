namespace Inmost.Core;

/// <summary>
/// The confirmation the Settings panel's reset back to defaults rides: the
/// dialog's words and its cancel-first split, kept apart from the host that
/// draws it so the words and what each press writes do not move with it.
/// </summary>
public static class SettingsReset
{
    /// <summary>
    /// Cancel comes first so its value is zero. An Answer left at default(Answer) keeps every
    /// setting rather than resetting.
    /// </summary>
    public enum Answer
    {
        /// <summary>Keep every setting as it is: the default.</summary>
        Cancel,

        /// <summary>Walk every setting back to how the app first ran.</summary>
        Reset,
    }

    /// <summary>Escape and enter both keep what is there.</summary>
    public const Answer Default = Answer.Cancel;

    /// <summary>The dialog's title.</summary>
    public const string Title = "Reset settings";

    /// <summary>The dialog's message.</summary>
    public const string Body = "Puts the chord, model, bubble and text rules back.";

    /// <summary>
    /// Labels only. Writes looks at the Answer, so renaming a button does not change what a press
    /// does.
    /// </summary>
    public const string ResetButton = "Reset";
    public const string CancelButton = "Cancel";

    /// <summary>Whether a reply walks the settings back: only Reset writes.</summary>
    public static bool Writes(Answer answer) => answer == Answer.Reset;
}
