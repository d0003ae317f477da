using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class RewriteSpellingTests
{
    /// <summary>Apply over a take: a literal rule holds across either apostrophe, a pattern rule fills in its groups, and each rule sees the one before it.</summary>
    [Theory]
    [InlineData("""[{"heard":"don't","replace":"do not"}]""", "I don’t know", "I do not know")]
    [InlineData("""[{"heard":"(\\d+) percent","replace":"$1%","match":"regex"}]""", "up 50 percent", "up 50%")]
    [InlineData("""[{"heard":"a","replace":"b"},{"heard":"b","replace":"c"}]""", "a b", "c c")]
    [InlineData("""[{"heard":"\\p{Lu}++ team","replace":"the team","match":"regex"}]""", "ask QA team", "ask the team")]
    public void RulesApplyToATake(string fixes, string take, string expected)
    {
        var document = RewriteSpelling.Read($$"""{"format":"inmost.words","version":1,"fixes":{{fixes}}}""", out var error);
        Assert.Null(error);
        Assert.Equal(expected, RewriteSpelling.Apply(document, take));
    }
}
