using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class RewriteCatalogTests
{
    private static RewriteModel Row(string id, long bytes, int passed, double? ms) =>
        new(id, id, id + ".gguf", "x/y", bytes, "", "", passed, passed > 0 ? 24 : 0, ms);

    /// <summary>Job 10 as RewritePage lists the rows under a pressed header, with their score and latency cells.</summary>
    [Fact]
    public void PageOrdersRowsAndWordsTheirFigures()
    {
        var unrun = Row("unrun", 1, 0, null);
        var rows = RewriteCatalog.All.Append(unrun).ToList();
        Assert.Equal(["qwen3-4b-2507", "qwen2.5-1.5b", "qwen2.5-3b", "qwen2.5-0.5b", "unrun"],
            RewriteCatalog.Order(rows, RewriteSortKey.Score, descending: true).Select(row => row.Id));
        Assert.Equal(["qwen2.5-0.5b", "qwen2.5-1.5b", "qwen2.5-3b", "qwen3-4b-2507", "unrun"],
            RewriteCatalog.Order(rows, RewriteSortKey.Latency, descending: false).Select(row => row.Id));
        Assert.Equal(["19 of 24", "2387 ms", "—", "—", "tidied none of 24"],
            [RewriteCatalog.ScoreText(rows[1]), RewriteCatalog.LatencyText(rows[1]), RewriteCatalog.ScoreText(unrun),
             RewriteCatalog.LatencyText(unrun), RewriteCatalog.ScoreText(unrun with { Rows = 24 })]);
    }

    /// <summary>RewriteRow: no choice gives the recommended file; a saved choice is found by name in any case or by the local engine's model name; one the catalog lost gives nothing.</summary>
    [Theory]
    [InlineData("", "qwen2.5-1.5b")]
    [InlineData(" QWEN2.5 3B INSTRUCT ", "qwen2.5-3b")]
    [InlineData("mlx-community/Qwen3-4B-Instruct-2507-4bit", "qwen3-4b-2507")]
    [InlineData("gone-model", null)]
    public void SavedChoiceResolves(string saved, string? id) => Assert.Equal(id, RewriteCatalog.Resolve(saved)?.Id);

    /// <summary>Choose: the smallest in-time file over the bar, else the best score in time, else the best timed, and the catalog default with nothing measured.</summary>
    [Fact]
    public void ChooseFallsBackInOrder()
    {
        Assert.Equal("small", RewriteCatalog.Choose([Row("big", 9, 23, 1000), Row("small", 1, 21, 2000)], 20).Id);
        Assert.Equal("fast", RewriteCatalog.Choose([Row("slow", 1, 23, 9000), Row("fast", 9, 15, 2000)], 20).Id);
        Assert.Equal("best", RewriteCatalog.Choose([Row("best", 9, 23, 9000), Row("worse", 1, 15, 5000), Row("untimed", 1, 24, null)], 20).Id);
        Assert.Equal(RewriteCatalog.Default, RewriteCatalog.Choose([Row("unrun", 1, 0, null)], 20).Id);
    }
}
