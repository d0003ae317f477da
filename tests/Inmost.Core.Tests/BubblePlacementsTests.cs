/*
 * Checks that every placement survives being stored as its Id and read back, and how TryParse
 * treats Custom and an unknown name.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class BubblePlacementsTests
{
    /// <summary>Job 14: the Bubble page stores BubblePlacements.Id and the pill reads ParsedPlacement.</summary>
    [Fact]
    public void ChosenPlacementIsTheOneUsed()
    {
        foreach (var placement in BubblePlacements.All)
            Assert.Equal(placement, new Settings { Placement = BubblePlacements.Id(placement) }.ParsedPlacement());
    }

    [Theory]
    [InlineData("Custom", true, BubblePlacement.Custom)]
    [InlineData("moon", false, BubblePlacement.AboveTaskbar)]
    public void CustomIsReadApartAndAnUnknownNameIsTheTaskbar(string name, bool known, BubblePlacement placement)
    {
        // "moon" returns false but still sets AboveTaskbar, so a caller gets the taskbar default
        // even when the parse fails.
        Assert.Equal(known, BubblePlacements.TryParse(name, out var read));
        Assert.Equal(placement, read);
    }
}
