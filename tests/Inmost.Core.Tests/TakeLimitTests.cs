/*
 * Checks that the take cap is worked out from the auto-stop choices and that Decide stops at
 * exactly that cap.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class TakeLimitTests
{
    /// <summary>Job 3: the cap DictationController and AudioCapture work out from the auto-stop choices.</summary>
    [Fact]
    public void TakeStopsAtThirtyTwoMinutes()
    {
        var cap = TimeSpan.FromSeconds(TakeLimit.Seconds(Settings.AutoStopChoices));
        Assert.Equal(TimeSpan.FromMinutes(32), cap);
        Assert.Equal(TakeEnd.Continue, TakeLimit.Decide(cap - TimeSpan.FromSeconds(1), cap));
        // One second short of the cap continues, and reaching the cap itself stops, so the bound
        // is inclusive.
        Assert.Equal(TakeEnd.Stop, TakeLimit.Decide(cap, cap));
    }

    [Fact]
    public void LongerChoiceRaisesTheCap() => Assert.Equal(62 * 60, TakeLimit.Seconds([0, 60]));
}
