using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class WakeWordsTests
{
    /// <summary>Job 5: the wake loop asks Heard about each window the engine transcribed.</summary>
    [Fact]
    public void WakeWordInTheWindowStartsATake() =>
        Assert.True(WakeWords.Heard("Hey, Innie! Start.", new Settings().WakeWordWord));

    [Theory]
    [InlineData("the innies are here", "Innie")]
    [InlineData("hey innie", "Bob")]
    public void PartOfAWordOrAnUnknownWordIsNotHeard(string transcript, string word) =>
        Assert.False(WakeWords.Heard(transcript, word));
}
