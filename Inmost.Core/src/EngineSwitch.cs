namespace Inmost.Core;

/// <summary>
/// The model-and-language pair the engine adapter settles on after an edit - what
/// to store, and whether it ended up refusing.
/// </summary>
/// <remarks>
/// A named result rather than an out/ref pair or a tuple, so the three values
/// read by name where they are used.
/// </remarks>
public readonly record struct SettingsEdit(string Model, string Language, bool Refused);

/// <summary>
/// What changing the model or the language settles on, as a pure decision.
/// </summary>
/// <remarks>
/// A model switch and a language switch restart the engine through different
/// doors; deciding both here keeps the surfaces from showing a language the
/// engine then could not hear.
/// </remarks>
public static class EngineSwitch
{
    /// <summary>
    /// The language to settle on after the user picks a model.
    /// </summary>
    /// <remarks>
    /// A model that cannot hear the present language falls back to auto-detect -
    /// the empty string - and nothing reads as refused, because the pairing is
    /// sound.
    /// </remarks>
    public static SettingsEdit AfterModel(string model, string language) =>
        new(model, EngineCatalog.CanDo(model, language) ? language : string.Empty, false);

    /// <summary>
    /// The language to settle on after the user picks one, given the present
    /// model and the multilingual one to switch to for it.
    /// </summary>
    /// <remarks>
    /// A language with no engine behind it is never shipped: switching to the
    /// multilingual model is the cure, and where that is not to be had the
    /// previous pairing is kept with Refused set.
    /// </remarks>
    public static SettingsEdit AfterLanguage(
        string model, string current, string wanted, EngineModel? multilingual) =>
        EngineCatalog.CanDo(model, wanted)
            ? new SettingsEdit(model, wanted, false)
            : multilingual is { } target
                ? new SettingsEdit(target.Id, wanted, false)
                : new SettingsEdit(model, current, true);
}
