using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class FeedbackPipeTests
{
    private static readonly FeedbackPayload.Source Machine =
        new("install-1", "1.2.0", "abc123", "10.0.19045", "X64", () => "log line", () => "last take");

    /// <summary>The pipe as App.OnLaunched builds it, over a client pointed at this machine.</summary>
    private static (FeedbackPipe, FeedbackOutbox) Pipe(string url)
    {
        var outbox = new FeedbackOutbox(Scratch.Dir(), _ => { });
        return (new FeedbackPipe(new FeedbackClient(endpoint: new Uri(url), fallback: new Uri(url)), outbox, _ => { }), outbox);
    }

    private static FeedbackPayload Report(int day = 0) =>
        FeedbackPayload.Compose(new FeedbackDraft { Message = "it broke" }, Machine, now: DateTimeOffset.UnixEpoch.AddDays(day));

    /// <summary>Job 16 as the feedback page composes the draft and App.SubmitFeedback sends it.</summary>
    [Fact]
    public async Task ReportIsComposedAndDelivered()
    {
        using var server = new LocalHttp(202);
        var (pipe, outbox) = Pipe(server.Url);
        var draft = new FeedbackDraft { Kind = FeedbackKind.Idea, Message = "  more themes  ", Email = "me@example.org" };
        Assert.True((await pipe.SubmitAsync(FeedbackPayload.Compose(draft, Machine))).Sent);
        Assert.Equal(0, outbox.Count());
        var sent = FeedbackPayload.FromJson(Assert.Single(server.Bodies))!;
        Assert.Equal(("idea", "more themes", null, "log line", null, "1.2.0"),
            (sent.Kind, sent.Message, sent.Email, sent.Logs, sent.Transcript, sent.AppVersion));
    }

    /// <summary>A busy server, a refusal and no answer at all each keep the report in the outbox.</summary>
    [Theory]
    [InlineData(503, FeedbackVerdict.Later)]
    [InlineData(400, FeedbackVerdict.Refused)]
    [InlineData(0, FeedbackVerdict.Later)]
    public async Task UndeliveredReportIsKept(int status, FeedbackVerdict verdict)
    {
        using var server = status == 0 ? null : new LocalHttp(status);
        var (pipe, outbox) = Pipe(server?.Url ?? LocalHttp.Closed());
        var report = Report();
        var result = await pipe.SubmitAsync(report);
        Assert.Equal((verdict, status), (result.Verdict, result.Status));
        Assert.Equal(report.Id, Assert.Single(outbox.Items()).Id);
    }

    /// <summary>The launch flush sends the oldest first, stops at the first answer that says later, and does not ask again about a report the server refused.</summary>
    [Theory]
    [InlineData(200, 2, 2, 0)]
    [InlineData(429, 1, 2, 2)]
    [InlineData(400, 2, 2, 2)]
    public async Task FlushSendsOldestFirst(int status, int afterFirst, int afterSecond, int left)
    {
        using var server = new LocalHttp(status);
        var (pipe, outbox) = Pipe(server.Url);
        var older = Report(1);
        outbox.Add(Report(2));
        outbox.Add(older);
        Assert.Equal(left, await pipe.FlushAsync());
        Assert.Equal(afterFirst, server.Bodies.Count);
        await pipe.FlushAsync();
        Assert.Equal(afterSecond, server.Bodies.Count);
        Assert.Equal(older.Id, FeedbackPayload.FromJson(server.Bodies.First())!.Id);
    }

    /// <summary>Compose trims and caps what was written, keeps the end of a long log, sends an address only when a reply was asked for, and leaves unticked fields out.</summary>
    [Fact]
    public void ComposeCapsAndLeavesOut()
    {
        var draft = new FeedbackDraft { Message = new string('m', 9000), Email = " me@example.org ", ReplyToMe = true, IncludeSystemInfo = false, IncludeTranscript = true };
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // A Buddhist calendar must not reach the stamp the relay reads.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        var payload = FeedbackPayload.Compose(draft, Machine with { LogTail = () => "start" + new string('x', 64_000) }, "id", new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.FromHours(2)));
        System.Globalization.CultureInfo.CurrentCulture = culture;
        Assert.Equal((8000, 64_000, false, "me@example.org", "last take", "2025-01-02T01:04:05Z"),
            (payload.MessageChars, payload.LogChars, payload.Logs!.StartsWith('s'), payload.Email, payload.Transcript, payload.CreatedAt));
        Assert.DoesNotContain("app_version", payload.ToJson());
    }

    /// <summary>The outbox queues only a report whose id is an id, and drops a queued file that holds no report.</summary>
    [Fact]
    public void OutboxRefusesNonIdsAndDropsJunk()
    {
        var outbox = new FeedbackOutbox(Scratch.Dir(), _ => { });
        Assert.False(outbox.Add(FeedbackPayload.Compose(new FeedbackDraft(), Machine, "../escape")));
        File.WriteAllText(Path.Combine(outbox.Directory, Guid.NewGuid() + ".json"), "{}");
        Assert.Empty(outbox.Items());
        Assert.Empty(Directory.GetFiles(outbox.Directory));
    }
}
