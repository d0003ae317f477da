/*
 * Holds fixed size caps for the feedback fields and the three verdicts a feedback send can get.
 */
namespace Inmost.Core;

public static class FeedbackLimits
{
    public const int MaxMessage = 8_000;
    public const int MaxLogs = 64_000;
    public const int MaxTranscript = 8_000;
    public const int MaxEmail = 200;
}

public enum FeedbackVerdict { Sent, Later, Refused }
