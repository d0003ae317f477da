/*
 * Tracks the send button through Idle, Sending, Sent and Failed: Begin starts a send, and
 * Succeeded or Failed end it, each ignored unless a send is under way, so a stray answer cannot
 * change the state.
 */
namespace Inmost.Core;

/// <summary>
/// The one place the send button's state lives.
/// </summary>
public sealed class FeedbackSendFlow
{
    public enum State { Idle, Sending, Sent, Failed }

    public FeedbackSendFlow(FeedbackDraft draft) => Draft = draft;

    public FeedbackDraft Draft { get; }
    public State Current { get; private set; } = State.Idle;
    public string Failure { get; private set; } = string.Empty;

    public bool IsSending => Current == State.Sending;
    public bool IsSent => Current == State.Sent;
    /// <summary>
    /// Reads as the state test, then HasMessage: a Sent or Sending flow never allows another send.
    /// </summary>
    public bool CanSend => Current is State.Idle or State.Failed && Draft.HasMessage;

    public bool Begin()
    {
        if (!CanSend)
        {
            return false;
        }
        Current = State.Sending;
        Failure = string.Empty;
        return true;
    }

    public void Succeeded()
    {
        if (Current == State.Sending)
        {
            Current = State.Sent;
        }
    }

    public void Failed(string reason)
    {
        if (Current != State.Sending)
        {
            return;
        }
        Current = State.Failed;
        Failure = reason;
    }
}
