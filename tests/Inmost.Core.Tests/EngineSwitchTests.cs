using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class EngineSwitchTests
{
    /// <summary>Pick: a model keeps the language only when it can hear it, so an English-only one falls back to automatic.</summary>
    [Theory]
    [InlineData("tiny.en", "de", "")]
    [InlineData("base", "de", "de")]
    public void PickedModelKeepsALanguageItHears(string model, string language, string kept) =>
        Assert.Equal(new SettingsEdit(model, kept, false), EngineSwitch.AfterModel(model, language));

    /// <summary>ChooseLanguage: a language the model hears is kept, one it cannot moves to the multilingual model on disk, and with none there it is refused.</summary>
    [Theory]
    [InlineData("en", true, "tiny.en", false)]
    [InlineData("de", true, "base", false)]
    [InlineData("de", false, "tiny.en", true)]
    public void ChosenLanguageFindsAModel(string wanted, bool multilingual, string model, bool refused) =>
        Assert.Equal(new SettingsEdit(model, refused ? "fr" : wanted, refused),
            EngineSwitch.AfterLanguage("tiny.en", "fr", wanted, multilingual ? EngineCatalog.Find("base") : null));
}
