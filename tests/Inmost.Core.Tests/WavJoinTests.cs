using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class WavJoinTests
{
    static readonly byte[] Front = WavFile.FromPcm16(new byte[] { 1, 0, 2, 0 }, 16000, 1);

    /// <summary>A paused take's two recordings become one, as DictationController.Combine joins them.</summary>
    [Fact]
    public void PausedHalvesJoinIntoOneRecording()
    {
        var joined = WavFile.Parse(WavJoin.Join(Front, WavFile.FromPcm16(new byte[] { 3, 0 }, 16000, 1)));
        Assert.True(joined.Ok);
        Assert.Equal(3, joined.Frames);
        Assert.Equal(3 / 32768f, joined.Samples[2]);
    }

    /// <summary>A data chunk whose size is near the largest int is cut to the bytes there are, as for a cut-off file.</summary>
    [Fact]
    public void OverlongChunkSizeReadsWhatIsThere()
    {
        var wav = WavFile.FromPcm16(new byte[] { 1, 0, 2, 0 }, 16000, 1);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), int.MaxValue - 4);
        Assert.Equal(2, WavFile.Parse(wav).Frames);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void HalvesThatDoNotJoinGiveOneOfThem(bool garbledBack)
    {
        var back = garbledBack ? new byte[] { 9, 9, 9 } : WavFile.FromPcm16(new byte[] { 3, 0 }, 8000, 1);
        Assert.Same(garbledBack ? Front : back, WavJoin.Join(Front, back));
    }
}
