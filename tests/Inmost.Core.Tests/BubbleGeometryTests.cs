/*
 * Checks where BubbleGeometry places the pill from default settings, and how BubbleScreen.Clamp
 * pulls a dropped spot back inside a screen.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class BubbleGeometryTests
{
    /// <summary>Job 6 as CaptureWindow.Center places the pill from the settings.</summary>
    [Fact]
    public void PillSitsCentredAboveTheTaskbar()
    {
        var settings = new Settings();
        var spot = BubbleGeometry.For(settings.ParsedPlacement(), new BubbleArea(0, 0, 1920, 1040), 200, 60, settings.ParsedOrigin(), 1);
        // x = (1920 − 200) / 2 = 860, and y is the area bottom 1040 less the height 60 and
        // EdgeGap.
        Assert.Equal(new BubbleSpot(860, 1040 - 60 - BubbleGeometry.EdgeGap), spot);
    }

    [Fact]
    public void DropIsClampedInsideThatScreensInset()
    {
        var screen = new BubbleScreen(new BubbleArea(1920, 0, 1920, 1080), 1.25);
        // x 5000 is clamped to 1920 + 1920 − 300 − 10 = 3530, and y −40 to 10, which is an inset
        // of 10 on each edge.
        Assert.Equal(new BubbleSpot(1920 + 1920 - 300 - 10, 10), screen.Clamp(new BubbleSpot(5000, -40), 300, 60));
        // When the screen is smaller than the pill, it lands at the left and top insets, 1930 and
        // 10.
        Assert.Equal(new BubbleSpot(1930, 10), new BubbleScreen(new BubbleArea(1920, 0, 100, 30), 1.25).Clamp(new BubbleSpot(5000, 500), 300, 60));
    }
}
