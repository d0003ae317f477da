using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class RewriteStyleTests
{
    /// <summary>Job 10 as the style picker's choice is read back by ParsedRewriteStyle: a stored id finds its style, and one that is not in the catalog, case included, the default.</summary>
    [Theory]
    [InlineData("professional", "professional")]
    [InlineData("Plain", "concise")]
    public void StoredStyleIsFound(string stored, string id) =>
        Assert.Equal(id, new Settings { RewriteStyleId = stored }.ParsedRewriteStyle().Id);

    /// <summary>The catalog's promises: one default, concise; unique ids; SameWords for plain, FewerWords for concise and Reword for the rest.</summary>
    [Fact]
    public void EveryStyleCarriesTheGuardItsNoteAllows()
    {
        Assert.Equal("concise", Assert.Single(RewriteStyle.All, style => style.IsDefault).Id);
        Assert.Equal(RewriteStyle.All.Count, RewriteStyle.All.Select(style => style.Id).Distinct().Count());
        Assert.All(RewriteStyle.All, style => Assert.Equal(
            style.Id switch { "plain" => RewriteGuardClass.SameWords, "concise" => RewriteGuardClass.FewerWords, _ => RewriteGuardClass.Reword },
            style.Guard));
    }
}
