namespace Inmost.Core;

/// <summary>
/// Send-or-keep, in one place, for both callers: a delivery that is not a 2xx is kept
/// in the outbox, and the outbox is flushed later. One 429 must not orphan a report,
/// since the user already typed it.
/// </summary>
public sealed class FeedbackPipe
{
    private readonly FeedbackClient _client;
    private readonly FeedbackOutbox _outbox;
    private readonly Action<string> _log;

    /// <summary>
    /// Ids the relay has already refused. The success path removes an item, but the
    /// refused path adds it back, so without this every flush spends another request
    /// on a report the relay has said it will never accept.
    /// </summary>
    private readonly HashSet<string> _refused = new(StringComparer.Ordinal);

    public FeedbackPipe(FeedbackClient client, FeedbackOutbox outbox, Action<string>? log = null)
    {
        _client = client;
        _outbox = outbox;
        _log = log ?? Log.Write;
    }

    public async Task<FeedbackSendResult> SubmitAsync(FeedbackPayload payload,
                                                      CancellationToken cancel = default)
    {
        _log(Describe("send", payload));
        var result = await _client.SendAsync(payload, cancel).ConfigureAwait(false);
        Record("send", payload, result);
        return result;
    }

    /// <summary>
    /// Returns what is left. Stops at the first answer that says to wait, because the
    /// queue is the cap's recovery, not a second way around it.
    /// </summary>
    public async Task<int> FlushAsync(CancellationToken cancel = default)
    {
        var queued = _outbox.Items();
        if (queued.Count == 0)
        {
            return 0;
        }
        _log($"feedback: outbox {queued.Count} report(s) waiting");
        foreach (var payload in queued)
        {
            // _refused lives only as long as this pipe, so a refused report is tried once more
            // after a restart.
            if (_refused.Contains(payload.Id))
            {
                continue;
            }
            var result = await _client.SendAsync(payload, cancel).ConfigureAwait(false);
            Record("outbox", payload, result);
            // A refusal does not stop the loop; only Later does, leaving later reports queued
            // untouched.
            if (result.Verdict == FeedbackVerdict.Later)
            {
                break;
            }
        }
        // Re-reads the directory, so skipped refused reports and any failed removal are counted as
        // left.
        var left = _outbox.Items().Count;
        _log($"feedback: outbox {left} left");
        return left;
    }

    private void Record(string what, FeedbackPayload payload, FeedbackSendResult result)
    {
        if (result.Verdict == FeedbackVerdict.Sent)
        {
            _outbox.Remove(payload.Id);
            _log($"feedback: {what} delivered id={payload.Id} status={result.Status}");
            return;
        }
        // Add overwrites the file for the same id, so a report that fails again is not duplicated.
        _outbox.Add(payload);
        if (result.Verdict == FeedbackVerdict.Refused)
        {
            _refused.Add(payload.Id);
        }
        _log($"feedback: {what} kept id={payload.Id} status={result.Status} why=\"{result.Detail}\"");
    }

    /// <summary>
    /// Every count and the id, and none of the words that were written.
    /// </summary>
    private static string Describe(string what, FeedbackPayload payload) =>
        $"feedback: {what} kind={payload.Kind} message_chars={payload.MessageChars} " +
        $"email={(payload.Email is null ? "no" : "yes")} logs_chars={payload.LogChars} " +
        $"transcript_chars={payload.TranscriptChars} " +
        $"systeminfo={(payload.AppVersion is null ? "no" : "yes")} id={payload.Id}";
}
