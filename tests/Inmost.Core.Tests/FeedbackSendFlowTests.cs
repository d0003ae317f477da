using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class FeedbackSendFlowTests
{
    private static readonly FeedbackPayload.Source Machine =
        new("install-1", "1.2.0", "abc123", "10.0.19045", "X64", () => "log line", () => "last take");

    private static FeedbackPipe Pipe(string url, FeedbackOutbox outbox) =>
        new(new FeedbackClient(endpoint: new Uri(url), fallback: new Uri(url)), outbox, _ => { });

    /// <summary>
    /// Job 16 as the feedback page runs it: an empty message and a second press send nothing, a
    /// report with no answer is kept, and the retry sends the same id, so the outbox holds one file
    /// and clears it once the report is delivered. A late answer does not undo Sent.
    /// </summary>
    [Fact]
    public async Task OnePressSendsOnceAndTheRetryIsTheSameReport()
    {
        var outbox = new FeedbackOutbox(Scratch.Dir(), _ => { });
        var flow = new FeedbackSendFlow(new FeedbackDraft());
        var id = Guid.NewGuid().ToString();
        Assert.False(flow.Begin());
        flow.Draft.Message = "the pill froze";
        Assert.True(flow.Begin());
        Assert.False(flow.Begin());

        var first = await Pipe(LocalHttp.Closed(), outbox).SubmitAsync(FeedbackPayload.Compose(flow.Draft, Machine, id));
        flow.Failed(first.Tell());
        Assert.Equal((FeedbackSendFlow.State.Failed, first.Tell(), id),
            (flow.Current, flow.Failure, Assert.Single(outbox.Items()).Id));

        using var server = new LocalHttp(202);
        Assert.True(flow.Begin());
        var second = await Pipe(server.Url, outbox).SubmitAsync(FeedbackPayload.Compose(flow.Draft, Machine, id));
        Assert.True(second.Sent);
        flow.Succeeded();
        flow.Failed("late");
        Assert.Equal((FeedbackSendFlow.State.Sent, string.Empty, 0, false),
            (flow.Current, flow.Failure, outbox.Count(), flow.Begin()));
        Assert.Equal(id, FeedbackPayload.FromJson(Assert.Single(server.Bodies))!.Id);
    }
}
