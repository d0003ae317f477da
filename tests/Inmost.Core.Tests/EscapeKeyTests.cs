/*
 * Checks EscapeKey.Decide's answer for each dictation state and press interval, and how it pairs
 * with DictationFlow's pause, resume and discard. It also checks that IsTheKey matches the cancel
 * key only with exactly its modifiers.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class EscapeKeyTests
{
    /// <summary>Job 2 as DictationController.Escape runs it: each press asks Decide about the
    /// flow's state, and the chord resumes a pause.</summary>
    [Fact]
    public void EscapePausesTheChordResumesEscapeTwiceDiscards()
    {
        var flow = new DictationFlow();
        flow.TryStart();
        var take = flow.Generation;
        // double.MaxValue as the time since the last press stands for a first press, far outside
        // any bounce.
        Assert.Equal(EscapeAction.Pause, EscapeKey.Decide(flow.Current, double.MaxValue));
        Assert.True(flow.TryPause());
        Assert.True(flow.TryResume());
        Assert.True(flow.IsCurrent(take));
        flow.TryPause();
        // A second press exactly BounceMs later already counts as a discard; one millisecond less
        // is ignored.
        Assert.Equal(EscapeAction.Discard, EscapeKey.Decide(flow.Current, EscapeKey.BounceMs));
        Assert.True(flow.TryDiscard());
        Assert.False(flow.IsCurrent(take));
        // The discard leaves the flow in a state Escape no longer watches.
        Assert.False(EscapeKey.Watches(flow.Current));
    }

    [Theory]
    [InlineData(DictationState.Idle, EscapeAction.Ignore, false)]
    [InlineData(DictationState.Listening, EscapeAction.Pause, true)]
    [InlineData(DictationState.Working, EscapeAction.Pause, true)]
    [InlineData(DictationState.Paused, EscapeAction.Discard, true)]
    public void EachStateHasItsAnswer(DictationState state, EscapeAction action, bool watched)
    {
        // 1000 ms is outside the bounce in every row, because Paused yields Discard at that
        // interval.
        Assert.Equal(action, EscapeKey.Decide(state, 1000));
        Assert.Equal(watched, EscapeKey.Watches(state));
    }

    [Fact]
    public void PressInsideTheBounceIsIgnored() =>
        Assert.Equal(EscapeAction.Ignore, EscapeKey.Decide(DictationState.Paused, EscapeKey.BounceMs - 1));

    [Theory]
    [InlineData(27u, ChordModifiers.None, true)]
    [InlineData(27u, ChordModifiers.Control, false)]
    [InlineData(32u, ChordModifiers.None, false)]
    public void OnlyTheKeyWithExactlyItsModifiersCounts(uint pressed, ChordModifiers held, bool expected) =>
        Assert.Equal(expected, EscapeKey.IsTheKey(pressed, new Settings().ParsedCancelKey(), held));
}
