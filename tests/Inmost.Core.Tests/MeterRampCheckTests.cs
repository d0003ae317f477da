using System.Text.Json;
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class MeterRampCheckTests
{
    /// <summary>As --ramp-check judges a capture, with the app's own limits.</summary>
    private static MeterRampCheck.Result Check(string change = "") =>
        MeterRampCheck.Evaluate(MeterRampCheck.MeterSample.Read(Sample(change)), 40, 24, 10, 0.6, 48, true, 0.5, 0.3);

    /// <summary>Thirty slots of a red-to-blue ramp: even slots are tall bars coloured out to both outer rows, odd ones quiet bars dark there; a change breaks one part.</summary>
    private static string Sample(string change)
    {
        var expected = Enumerable.Range(0, 30).Select(i => $"#{i * 8:X2}40{255 - i * 8:X2}").ToArray();
        var outer = expected.Select((color, i) => i % 2 == 0 ? (change == "short" ? "#000000" : color) : change == "quiet" ? color : null).ToArray();
        return JsonSerializer.Serialize(new
        {
            sampled = change == "flat" ? expected.Select(_ => "#808080") : expected,
            expected,
            heights = change == "noheights" ? [] : expected.Select((_, i) => i % 2 == 0 ? 0.8 : 0.1),
            above = outer,
            below = outer,
        });
    }

    /// <summary>Job 25's --ramp-check on a meter that follows its log.</summary>
    [Fact]
    public void FaithfulRampPasses() => Assert.Empty(Check().Problems);

    /// <summary>A flat fill, tall bars that stop short, quiet bars that reach the edge and a sample without heights each fail with their own line.</summary>
    [Theory]
    [InlineData("flat", "distinct colors across 30 slots, which is a flat fill")]
    [InlineData("short", "0 of 15 tall bars stopped short")]
    [InlineData("quiet", "15 slots reported under 0.3 of the strip still carried their color")]
    [InlineData("noheights", "no heights or outer rows in the sample")]
    public void BrokenRampFails(string change, string problem) =>
        Assert.Contains(Check(change).Problems, line => line.StartsWith(problem, StringComparison.Ordinal) || line.Contains(problem, StringComparison.Ordinal));
}
