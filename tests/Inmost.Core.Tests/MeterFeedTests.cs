/*
 * Feeds one window of a 16-bit sine tone into the meter and expects one analysis with a loudness
 * above zero, then one window of zeros to set the target back to silent.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class MeterFeedTests
{
    /// <summary>Job 6: AudioCapture pushes each batch; the pill reads Target.</summary>
    [Fact]
    public void ToneLightsTheMeterAndSilenceClearsIt()
    {
        var feed = new MeterFeed(1, 16000);
        // Two bytes per sample, so this buffer holds exactly one analysis window.
        var tone = new byte[MeterBands.WindowSize * 2];
        for (var i = 0; i < MeterBands.WindowSize; i++)
            BitConverter.TryWriteBytes(tone.AsSpan(i * 2), (short)(8000 * Math.Sin(i * 0.3)));
        feed.PushBatch(tone, tone.Length, 16);
        Assert.Equal(1, feed.Analyses);
        Assert.True(feed.Target.Loudness > 0);
        feed.PushBatch(new byte[tone.Length], tone.Length, 16);
        Assert.Equal(MeterReading.Silent, feed.Target);
    }
}
