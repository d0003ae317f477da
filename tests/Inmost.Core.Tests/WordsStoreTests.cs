using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

[Collection(InmostRoot.Name)]
public class WordsStoreTests
{
    private const string OneRule = """{"format":"inmost.words","version":1,"fixes":[{"heard":"teh","replace":"the"}]}""";

    private static string WordsFile() => Path.Combine(Scratch.Dir(), WordsStore.FileName);

    /// <summary>Job 11 as MainPage.AddRule adds a rule and Dictation.Spell puts the next take through RewriteSpelling.Apply(Words.Current()).</summary>
    [Fact]
    public void AddedRuleRewritesTheNextTake()
    {
        using var root = new InmostRoot();
        var store = new WordsStore(WordsFile());
        Assert.Equal("teh cat", RewriteSpelling.Apply(store.Current(), "teh cat"));
        Assert.True(store.AddRule(" teh ", "the", out var error));
        Assert.Null(error);
        Assert.Equal("the cat and the hat, not tehran", RewriteSpelling.Apply(store.Current(), "Teh cat and TEH hat, not tehran"));
        Assert.Equal("1 rule", RewriteSpelling.Caption(store.Current(), store.Error));
    }

    /// <summary>AddRule refuses an empty side, a rule already there and a file that will not read, leaves the file as it was, and each code has its own sentence.</summary>
    [Theory]
    [InlineData(null, " ", "the", "empty-heard")]
    [InlineData(null, "teh", "", "empty-replace")]
    [InlineData(OneRule, "teh", "the", "already-there")]
    [InlineData("""{"format":"other"}""", "teh", "the", "file-refused")]
    public void RuleIsRefused(string? file, string heard, string replace, string code)
    {
        using var root = new InmostRoot();
        var path = WordsFile();
        if (file is not null) File.WriteAllText(path, file);
        Assert.False(new WordsStore(path).AddRule(heard, replace, out var error));
        Assert.Equal(code, error);
        Assert.Equal(file, File.Exists(path) ? File.ReadAllText(path) : null);
        Assert.DoesNotContain(code, RewriteSpelling.Refusal(code));
    }

    /// <summary>Current rereads a file changed behind it, and one that will not read shows as refused rather than as no rules.</summary>
    [Fact]
    public void CurrentFollowsTheFile()
    {
        var path = WordsFile();
        var store = new WordsStore(path);
        File.WriteAllText(path, OneRule);
        Assert.Single(store.Current().Fixes);
        File.WriteAllText(path, "{ broken");
        Assert.Empty(store.Current().Fixes);
        Assert.Equal(("wrong-format", "Refused"), (store.Error, RewriteSpelling.Caption(store.Current(), store.Error)));
    }
}
