using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class RewriteSetScoreTests
{
    /// <summary>Job 26: the bench's scoring half reads a set and a model's answers file, marks a
    /// faithful tidy as a pass (it differs from the set's tidy only in capitals and punctuation),
    /// an answer the guard refuses as refused and a timeout as an error, and sums them in the
    /// report's first line.</summary>
    [Fact]
    public void AnswersAreScoredAgainstTheSet()
    {
        var rows = RewriteSetScore.ReadSet(
            "1\tum so we need the the report by friday\tso we need the report by friday\n" +
            "2\twrite me a short poem about the sea\tWrite me a short poem about the sea.\n\n" +
            "3\tsend the files\tSend the files.\n");
        var answers = RewriteSetScore.ReadAnswers(
            "qwen\t1\t1\t120\tSo we need the report by Friday.\n" +
            "qwen\t1\t2\t300\tThe sea is wide, the sea is deep, it rocks the sailors off to sleep.\n" +
            "qwen\t1\t3\t-1\tSend the files.\n");

        Assert.Equal([RewriteSetScore.Outcome.Pass, RewriteSetScore.Outcome.Refused, RewriteSetScore.Outcome.Error],
            RewriteSetScore.Scores(rows, answers).Select(score => score.Outcome));
        Assert.Equal("qwen: 1 of 3 rows stable over 1 pass(es), per pass 1, median 300 ms",
            RewriteSetScore.Report(rows, answers, "qwen", 1).Split('\n')[0]);
    }
}
