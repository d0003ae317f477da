/*
 * Drives DictationFlow through a take: Listening, Working and back to Idle. Calls carry the take's
 * Generation, so a pause while decoding holds the text, a discard refuses late results, and a
 * stale generation cannot touch a newer take. A problem blocks new starts until it is cleared. The
 * Working helper starts and stops once to reach the decoding state.
 */
using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class DictationFlowTests
{
    /// <summary>Job 1 as DictationController.Toggle and FinishAsync move the flow.</summary>
    [Fact]
    public void TakeRunsListeningWorkingIdle()
    {
        var flow = new DictationFlow();
        var seen = new List<DictationState>();
        flow.Changed += seen.Add;
        Assert.True(flow.TryStart());
        // The generation read while listening identifies this take; later calls pass it back so
        // that a replaced take is ignored.
        var take = flow.Generation;
        Assert.True(flow.TryStop());
        // A second start is refused while the take is still working.
        Assert.False(flow.TryStart());
        Assert.True(flow.IdleUnlessProblem(take));
        Assert.Equal([DictationState.Listening, DictationState.Working, DictationState.Idle], seen);
    }

    [Fact]
    public void PauseWhileDecodingHoldsTheTextForTheChord()
    {
        var flow = Working();
        Assert.True(flow.TryPauseDecoding());
        // A pause taken during decoding cannot resume to Working. The decoded text is held
        // instead, and taking it leaves the flow Idle.
        Assert.False(flow.TryResume());
        Assert.True(flow.TryHold("hello"));
        Assert.True(flow.TryTakeHeld(out var text));
        Assert.Equal("hello", text);
        Assert.Equal(DictationState.Idle, flow.Current);
    }

    [Fact]
    public void DiscardWhileDecodingRefusesTheLateAnswer()
    {
        var flow = Working();
        var take = flow.Generation;
        flow.TryPauseDecoding();
        Assert.True(flow.TryDiscard());
        // After a discard, the late decoded text is refused and the take's generation is no longer
        // current.
        Assert.False(flow.TryHold("late"));
        Assert.False(flow.IsCurrent(take));
    }

    [Fact]
    public void StaleTakeCannotTouchTheNewOne()
    {
        var flow = Working();
        var old = flow.Generation;
        flow.Idle();
        flow.TryStart();
        // After Idle and a fresh start, the old generation can neither raise a problem nor idle
        // the flow, which stays Listening.
        Assert.False(flow.Problem(old));
        Assert.False(flow.IdleUnlessProblem(old));
        Assert.Equal(DictationState.Listening, flow.Current);
    }

    [Fact]
    public void ProblemStaysUntilCleared()
    {
        var flow = Working();
        var take = flow.Generation;
        // A problem keeps the flow out of Idle and blocks TryStart until ClearProblem is called
        // with the same generation.
        Assert.True(flow.Problem(take));
        Assert.False(flow.IdleUnlessProblem(take));
        Assert.False(flow.TryStart());
        Assert.True(flow.ClearProblem(take));
        Assert.True(flow.TryStart());
    }

    static DictationFlow Working()
    {
        var flow = new DictationFlow();
        flow.TryStart();
        flow.TryStop();
        return flow;
    }
}
