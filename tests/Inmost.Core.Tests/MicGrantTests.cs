using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class MicGrantTests
{
    /// <summary>Job 20 as the Permissions page resolves Windows' answer against the last take read from disk.</summary>
    [Fact]
    public void RefusedCaptureReadsBlocked()
    {
        var path = Path.Combine(Scratch.Dir(), "last-take.json");
        new TakeTiming { Detail = "stage=capture reason=failed: E_ACCESSDENIED (0x80070005)" }.Save(path, _ => { });
        Assert.Equal("Blocked in Windows", MicGrant.Label(MicGrant.Resolve(null, TakeTiming.Read(path, _ => { }))));
    }

    /// <summary>Windows' Allow or Deny decides; otherwise a capture stage is consent, a take that stopped at capture for another reason or elsewhere proves nothing, and with no take an odd value is unknown.</summary>
    [Theory]
    [InlineData("deny", "capture", GrantState.Blocked)]
    [InlineData("Allow", null, GrantState.Allowed)]
    [InlineData(null, null, GrantState.NotUsed)]
    [InlineData("Prompt", null, GrantState.Unknown)]
    [InlineData(null, "capture", GrantState.Allowed)]
    [InlineData(null, "stage=capture reason=device busy", GrantState.NotUsed)]
    [InlineData(null, "stage=asr reason=access denied", GrantState.NotUsed)]
    public void GrantIsResolved(string? windows, string? take, GrantState state)
    {
        var last = take switch
        {
            null => null,
            "capture" => new TakeTiming { Stages = [new("capture", 14)] },
            _ => new TakeTiming { Detail = take },
        };
        Assert.Equal(state, MicGrant.Resolve(windows, last));
    }
}
