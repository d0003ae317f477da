using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

[Collection(InmostRoot.Name)]
public class TrialTests
{
    private static readonly DateTimeOffset FirstTake = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>Job 24 as DictationController asks through TrialClock: the first take stamps the clock, later ones keep that stamp, and seven days on dictation is refused.</summary>
    [Fact]
    public void TrialRunsSevenDaysFromTheFirstTake()
    {
        using var root = new InmostRoot();
        Assert.True(TrialClock.Read(FirstTake).CanDictate);
        TrialClock.Record(FirstTake);
        Assert.Equal(FirstTake, TrialClock.Record(FirstTake.AddDays(3)));
        Assert.Equal("TRIAL · 6 DAYS LEFT", TrialClock.Read(FirstTake.AddDays(1)).Summary);
        var ended = TrialClock.Read(FirstTake.AddDays(7));
        Assert.Equal((false, "TRIAL ENDED"), (ended.CanDictate, ended.Summary));
    }

    /// <summary>Days left round up, the end moment itself has ended, and a clock set back before the first take still counts no more than seven days.</summary>
    [Theory]
    [InlineData(60, TrialPhase.Inside, 5)]
    [InlineData(167.99, TrialPhase.Inside, 1)]
    [InlineData(168, TrialPhase.Ended, 0)]
    [InlineData(-48, TrialPhase.Inside, 7)]
    public void DaysLeftFollowTheClock(double hours, TrialPhase phase, int days) =>
        Assert.Equal(new TrialState(phase, days), Trial.Read(FirstTake, FirstTake.AddHours(hours)));

    /// <summary>A stamp that does not parse counts as no first use, and the next take writes its own.</summary>
    [Fact]
    public void UnparseableStampIsReplaced()
    {
        using var root = new InmostRoot();
        File.WriteAllText(TrialClock.FilePath, "not a date");
        Assert.Null(TrialClock.Start());
        TrialClock.Record(FirstTake);
        Assert.Equal(FirstTake, TrialClock.Start());
    }
}
