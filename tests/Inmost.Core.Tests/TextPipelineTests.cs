/*
 * Runs heard words through TextPipeline.Spoken. The rules drop fillers, turn spoken punctuation
 * and line words into marks, capitalise, and end with a period. Default Settings turn every rule
 * on. Each switch case turns one off against the same sentence. Noise-only input types nothing.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class TextPipelineTests
{
    /// <summary>
    /// This one sentence exercises every rule: the filler "um", "new line", "comma" and a
    /// lower-case "i".
    /// </summary>
    const string Heard = "um so new line i said hello comma world";

    /// <summary>Job 1: the engine's words as DictationController hands them on, with the
    /// rules App wires from Settings.</summary>
    [Fact]
    public void HeardWordsBecomeTypedText() =>
        Assert.Equal("So.\nI said hello, world.", TextPipeline.Spoken(Heard, new Settings().Rules()));

    /// <summary>
    /// Capitals off gives "so.\ni said" but still ends with a period. Period off leaves "So"
    /// unmarked before the break.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, true, "Um so.\nI said hello, world.")]
    [InlineData(true, false, true, true, "So new line I said hello comma world.")]
    [InlineData(true, true, false, true, "so.\ni said hello, world.")]
    [InlineData(true, true, true, false, "So\nI said hello, world")]
    public void EachSwitchTurnsItsRuleOff(bool fillers, bool punctuation, bool capitals, bool period, string typed)
    {
        var settings = new Settings { DropFillers = fillers, SpokenPunctuation = punctuation, Capitalise = capitals, EndWithPeriod = period };
        Assert.Equal(typed, TextPipeline.Spoken(Heard, settings.Rules()));
    }

    [Theory]
    [InlineData("wait semi colon go", "Wait; go.")]
    [InlineData("sure i'm in", "Sure I'm in.")]
    [InlineData("yes i comma for one", "Yes I, for one.")]
    [InlineData("one new paragraph two", "One.\n\nTwo.")]
    public void RulesMeetInTheirOrder(string heard, string typed) => Assert.Equal(typed, TextPipeline.Spoken(heard));

    [Theory]
    [InlineData("[BLANK_AUDIO]")]
    [InlineData(" Music. ")]
    [InlineData("… .")]
    public void NoiseTypesNothing(string heard) => Assert.Equal("", TextPipeline.Spoken(heard));
}
