namespace Inmost.Core;

/// <summary>
/// The dictation session's state. The chord hook calls these from its own
/// thread, and a completion lands on the model's worker, so every move goes
/// through one lock here, which also raises Changed with the new state.
/// </summary>
public sealed class DictationFlow
{
    /// <summary>
    /// One gate guards every field below, so a state and its hold always change together.
    /// </summary>
    private readonly object _gate = new();
    private DictationState _state;
    private string? _held;
    private PauseHold _hold;
    /// <summary>
    /// Bumped on entry to Listening and by Idle, TryTakeHeld and TryDiscard. IdleUnlessProblem and
    /// ClearProblem leave it alone.
    /// </summary>
    private int _generation;

    public event Action<DictationState>? Changed;

    /// <summary>The listening session that state is about, bumped on each entry
    /// into Listening. A finished transcription checks this before touching the
    /// overlay: a completion from an older session still lands on clipboard and
    /// history, but it must not stomp a newer take's state.</summary>
    public int Generation { get { lock (_gate) { return _generation; } } }

    /// <summary>Read under the flow's own lock, for the same reason they are
    /// written there: the hook, the model's worker and the tray all touch them,
    /// and a reader can otherwise catch Current and Hold in different states.</summary>
    public DictationState Current { get { lock (_gate) { return _state; } } }

    /// <summary>Why a paused session is paused: Audio, Engine or Text.</summary>
    public PauseHold Hold { get { lock (_gate) { return _hold; } } }

    public bool TryStart()
    {
        lock (_gate)
        {
            if (_state != DictationState.Idle)
            {
                return false;
            }
            _state = DictationState.Listening;
            // From here on, any completion still carrying the previous number is stale.
            _generation++;
        }
        // Raised after the gate is released, so subscribers never run while holding it. Events
        // raised on two threads can therefore arrive in either order.
        Changed?.Invoke(DictationState.Listening);
        return true;
    }

    public bool TryStop()
    {
        lock (_gate)
        {
            if (_state != DictationState.Listening)
            {
                return false;
            }
            // The generation stays the same, so the transcription of this take still matches when
            // it lands.
            _state = DictationState.Working;
        }
        Changed?.Invoke(DictationState.Working);
        return true;
    }

    public bool TryResume()
    {
        lock (_gate)
        {
            // Only an audio hold resumes; an engine hold cannot be resumed at
            // all, because the only thing to record into is the one busy
            // transcribing, and a text hold is cleared by taking or discarding it.
            if (_state != DictationState.Paused || _hold != PauseHold.Audio)
            {
                return false;
            }
            // Resuming keeps the generation, so a resumed take is still the same take for
            // IsCurrent and Problem.
            _state = DictationState.Listening;
        }
        Changed?.Invoke(DictationState.Listening);
        return true;
    }

    /// <summary>Whether the take that asked is still the current one. A late
    /// click can land after the take has gone, so an action is gated on this.</summary>
    public bool IsCurrent(int take) { lock (_gate) { return take == _generation; } }

    public bool TryPause()
    {
        lock (_gate)
        {
            if (_state != DictationState.Listening)
            {
                return false;
            }
            _state = DictationState.Paused;
            _hold = PauseHold.Audio;
        }
        Changed?.Invoke(DictationState.Paused);
        return true;
    }

    /// <summary>
    /// Pause while the chord has ended and the audio is being transcribed. What
    /// was captured has not been discarded: the recording is going through the
    /// transcriber anyway, and its answer can be held with <see cref="TryHold"/>.
    /// </summary>
    public bool TryPauseDecoding()
    {
        lock (_gate)
        {
            if (_state != DictationState.Working)
            {
                return false;
            }
            _state = DictationState.Paused;
            // The engine hold is the only one TryHold accepts.
            _hold = PauseHold.Engine;
        }
        Changed?.Invoke(DictationState.Paused);
        return true;
    }

    /// <summary>
    /// The engine's answer, put into the pause instead of onto the clipboard.
    /// Only from an engine hold. Returns false when there is nothing for the
    /// transcript to belong to (the hold was cleared meanwhile).
    /// </summary>
    public bool TryHold(string text)
    {
        lock (_gate)
        {
            if (_state != DictationState.Paused || _hold != PauseHold.Engine)
            {
                return false;
            }
            // No Changed event follows, because the state stays Paused. Only the reason for the
            // pause moves from Engine to Text.
            _held = text;
            _hold = PauseHold.Text;
        }
        return true;
    }

    /// <summary>
    /// The text the pause is holding, taking it and ending the session.
    /// Returns false when there is no text to take, matching TryResume and
    /// TryPause.
    /// </summary>
    public bool TryTakeHeld(out string text)
    {
        lock (_gate)
        {
            if (_state != DictationState.Paused || _hold != PauseHold.Text
                || _held is null)
            {
                text = string.Empty;
                return false;
            }
            text = _held;
            _held = null;
            // Audio is the resting value of the hold whenever the flow is not paused, and every
            // exit from a pause resets it to that.
            _hold = PauseHold.Audio;
            _state = DictationState.Idle;
            // The bump makes a late click or completion for the taken session fail IsCurrent.
            _generation++;
        }
        Changed?.Invoke(DictationState.Idle);
        return true;
    }

    /// <summary>
    /// End a pause, dropping any text it holds. A transcript left pending never
    /// reaches the clipboard, and the next Option opens a fresh take like any
    /// other. Anything but a pause is left alone and returns false, matching
    /// TryResume and TryPause.
    /// </summary>
    public bool TryDiscard()
    {
        lock (_gate)
        {
            if (_state != DictationState.Paused)
            {
                return false;
            }
            _held = null;
            _hold = PauseHold.Audio;
            _state = DictationState.Idle;
            _generation++;
        }
        Changed?.Invoke(DictationState.Idle);
        return true;
    }

    /// <summary>A problem sentence for the current take.</summary>
    public void Problem() => Problem(_generation);

    /// <summary>
    /// A problem sentence came back for a take. Returns false when the flow has
    /// already moved on to a newer session, so a late answer cannot reach up
    /// and rewrite somebody else's screen.
    /// </summary>
    public bool Problem(int take)
    {
        lock (_gate)
        {
            // A stale take is refused before anything changes, so any held text survives.
            if (take != _generation)
            {
                return false;
            }
            // A problem drops held text, so that text never reaches the clipboard.
            _held = null;
            _hold = PauseHold.Audio;
            _state = DictationState.Problem;
        }
        Changed?.Invoke(DictationState.Problem);
        return true;
    }

    /// <summary>
    /// Back to Idle after a transcript has been delivered (or there was nothing
    /// to deliver). A no-op when already Idle: a cancel that already ended the
    /// session must not be echoed as a second Idle.
    /// </summary>
    public void Idle()
    {
        lock (_gate)
        {
            _held = null;
            _hold = PauseHold.Audio;
            // The held text and the hold are cleared before the early return, so even a call made
            // while Idle leaves them reset.
            if (_state == DictationState.Idle)
            {
                return;
            }
            _state = DictationState.Idle;
            // Unlike IdleUnlessProblem, this bumps the generation, so any completion still in
            // flight becomes stale.
            _generation++;
        }
        Changed?.Invoke(DictationState.Idle);
    }

    /// <summary>
    /// Back to Idle for the current take, unless a problem is on the overlay
    /// or the flow is already Idle.
    /// </summary>
    /// <returns>Whether this call moved the flow to Idle.</returns>
    public bool IdleUnlessProblem() => IdleUnlessProblem(_generation);

    /// <summary>
    /// That, for the take that landed. Stale generations are ignored: an older
    /// take that finished late must not be allowed to rewrite the pill the
    /// current take now owns.
    /// </summary>
    public bool IdleUnlessProblem(int take)
    {
        lock (_gate)
        {
            if (take != _generation)
            {
                return false;
            }
            // A problem pill is left for ClearProblem, and an Idle flow has
            // nothing to end.
            if (_state == DictationState.Problem || _state == DictationState.Idle)
            {
                return false;
            }
            _held = null;
            _hold = PauseHold.Audio;
            // The generation is not bumped here, so the same take number still passes IsCurrent,
            // and a later Problem(take) for it still applies.
            _state = DictationState.Idle;
        }
        Changed?.Invoke(DictationState.Idle);
        return true;
    }

    /// <summary>
    /// Takes the problem back to Idle. Only from Problem, and an event only
    /// when there was one.
    /// </summary>
    public bool ClearProblem() => ClearProblem(_generation);

    /// <summary>
    /// That, for the take the chord is opening. Quietly refused when a newer
    /// generation has spoken since it was pressed.
    /// </summary>
    public bool ClearProblem(int take)
    {
        lock (_gate)
        {
            if (take != _generation)
            {
                return false;
            }
            if (_state != DictationState.Problem)
            {
                return false;
            }
            // No bump here either. Problem has already reset the held text and the hold, so only
            // the state moves.
            _state = DictationState.Idle;
        }
        Changed?.Invoke(DictationState.Idle);
        return true;
    }
}
