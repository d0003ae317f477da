namespace Inmost.Core;

/// <summary>Everything the feedback form holds before it is sent.</summary>
public sealed class FeedbackDraft
{
    /// <summary>
    /// Starts as Bug, the enum's default.
    /// </summary>
    public FeedbackKind Kind { get; set; }

    public string Message { get; set; } = string.Empty;

    /// <summary>Where to write back, if anywhere.</summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>Ticked by default: logs are what separates a report from a wish.</summary>
    public bool IncludeLogs { get; set; } = true;

    public bool IncludeSystemInfo { get; set; } = true;

    /// <summary>
    /// Off by default, unlike the two include options above.
    /// </summary>
    public bool ReplyToMe { get; set; }

    /// <summary>Whether what was just dictated goes with the report.</summary>
    /// <remarks>
    /// Off by default: what was just said is sometimes work dictated out loud.
    /// </remarks>
    public bool IncludeTranscript { get; set; }

    /// <summary>Whether there is anything worth sending at all.</summary>
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

    /// <summary>
    /// A shallow copy. Every member is a string, bool or enum, so the copy shares nothing that can
    /// change.
    /// </summary>
    public FeedbackDraft Copy() => (FeedbackDraft)MemberwiseClone();
}
