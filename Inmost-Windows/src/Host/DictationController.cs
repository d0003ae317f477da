using System;
using System.IO;
using Inmost.Core;


namespace Inmost_Windows.Host;

internal sealed class DictationController
{
    public Func<TextRules> Rules { get; set; } = () => TextRules.Default;
    public Func<string> Language { get; set; } = () => string.Empty;
    public Func<string> Model { get; set; } = () => string.Empty;
    public System.Func<TrialState> Trial { get; set; } = () => TrialState.Unknown;
    public System.Func<bool> Licensed { get; set; } = () => false;
    public string LastRefusal { get; private set; } = string.Empty;
    public string LastProblem { get; private set; } = string.Empty;
    public Func<int> AutoStopMinutes { get; set; } = () => 0;
    public string LastText { get; private set; } = string.Empty;
    double _lastEscapeMs = double.NegativeInfinity;
    public Func<bool> WakeOn { get; set; } = () => false;
    public Func<string> WakeWord { get; set; } = () => "Innie";
    public Action WakeStart { get; set; } = () => { };
    readonly object _wakeGate = new();

    readonly TrayIconHost _tray;
    readonly EngineClient _engine;
    volatile bool _testTake;
    int _takes;
    volatile TakeTrace? _trace;
    CancellationTokenSource? _autoStop;
    Task<CaptureResult>? _paused;

    readonly AudioCapture _capture = new();
    readonly DictationFlow _flow = new();

    public DictationController(TrayIconHost tray, EngineClient engine)
    {
        _tray = tray;
        _engine = engine;
        _capture.DeviceStopped += lost => _ = EndTakeAfterDeviceStoppedAsync(lost);
        _capture.FirstBuffer += () => _trace?.Mark("firstBuffer");
    }

    public event Action<DictationState> StateChanged
    {
        add => _flow.Changed += value;
        remove => _flow.Changed -= value;
    }
    public Func<string, Task<string>>? Rewrite { get; set; }
    public Func<string, string>? Spell { get; set; }
    public Action<string>? Notice { get; set; }
    public string? PendingNote { get; set; }
    public Action<string, string>? Kept { get; set; }
    public Action? AskForAccount { get; set; }
    public Action? FirstUse { get; set; }

    public DictationState State => _flow.Current;
    /// <summary>
    /// During the self test Escape sees Idle, so the pill does not offer pause or discard over it.
    /// </summary>
    public DictationState EscapeState => _testTake ? DictationState.Idle : _flow.Current;
    public (double Seconds, MeterReading Reading) Live() => _capture.Live();

    // The moment the hotkey turns: open the microphone ahead of the take so a short one is not cut off
    // with the silence it spent opening.
    public Task<long> WarmCaptureAsync() => _capture.WarmAsync();

    public int Takes => _takes;

    public void SeedLastTextForTest(string text)
    {
        LastText = text;
        Log.Write($"dictation: last text seeded for the test chars={text.Length}");
    }

    void ScheduleAutoStop()
    {
        var minutes = AutoStopMinutes();
        // Never past the take cap: when no auto stop is chosen, or the chosen one is longer, the cap ends
        // the take.
        var capAfter = TimeSpan.FromSeconds(TakeLimit.Seconds(Settings.AutoStopChoices));
        var asked = minutes > 0 ? TimeSpan.FromMinutes(minutes) : TimeSpan.Zero;
        // Worked example: with a cap of 30 min, asking 0 or 45 gives 30 min and asking 20 gives 20
        // min.
        var capped = asked == TimeSpan.Zero || capAfter < asked;
        var delay = capped ? capAfter : asked;
        // Cancelling the old timer first keeps a resume that reschedules from leaving two timers
        // alive for one take.
        _autoStop?.Cancel();
        var own = new CancellationTokenSource();
        _autoStop = own;
        var token = own.Token;
        Log.Write(capped ? $"dictation: the take cap ends it in {delay.TotalMinutes:0} min" : $"dictation: auto stop in {minutes} min");
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            Log.Write(capped ? $"dictation: the take cap ended the take after {delay.TotalMinutes:0} min" : $"dictation: auto stop after {minutes} min");
            // The take may already have ended by the chord, Escape or the device; then TryStop
            // fails and the timer does nothing.
            if (!_flow.TryStop())
            {
                return;
            }

            await FinishAsync(insert: true).ConfigureAwait(false);
        });
    }

    public void Toggle()
    {
        // The self test owns the flow while it runs, so the chord must not stop or restart it.
        if (_testTake)
        {
            Log.Write("dictation: the self test's dictation is running, ignoring the chord");
            return;
        }

        if (_flow.Current == DictationState.Paused)
        {
            // The chord ends a pause the same way it ended the take: with the held text delivered.
            if (_flow.TryTakeHeld(out var held))
            {
                if (held.Length == 0)
                {
                    Log.Write("dictation: the chord ended a pause the engine answered with nothing");
                    return;
                }

                Log.Write($"dictation: the chord delivered the text the pause was holding chars={held.Length}");
                Deliver(held, _flow.Generation);
                return;
            }

            // The engine is still finishing the take the Escape paused. Resuming underneath would re-open
            // the microphone and splice the audio in behind the text the pill is about to insert, so the
            // chord waits out that one moment and lands in that state.
            if (_flow.Hold == PauseHold.Engine)
            {
                Log.Write("dictation: the engine is still finishing the paused take, so the chord waits for it");
                return;
            }

            Resume();
            return;
        }

        if (_flow.TryStop())
        {
            _ = FinishAsync(insert: true);
            return;
        }

        // Starting a dictation needs an account on a trial past its week, since dictating then costs
        // money.  Stopping never does, so a person whose trial ended mid-take can still finish it.
        if (!MayDictate())
        {
            return;
        }

        // Fails while the previous take is still being finished.
        if (!_flow.TryStart())
        {
            Log.Write("dictation: still working on the last dictation, ignoring the chord");
            return;
        }

        // Created after TryStart, so the trace carries the new take's generation.
        _trace = TakeTrace.Start(_flow.Generation);
        _trace.Mark("press");
        _ = StartListeningAsync(_trace);
    }

    bool MayDictate()
    {
        var state = Trial();
        // A trial that has not ended, or a signed-in account, clears any earlier refusal sentence.
        if (!state.Ended || Licensed())
        {
            LastRefusal = string.Empty;
            return true;
        }

        LastRefusal = state.Refusal;
        Log.Write("trial: the free week has ended and no account is signed in; the chord was refused");
        Notice?.Invoke(state.Refusal);
        AskForAccount?.Invoke();
        return false;
    }

    public bool WakeListening { get { lock (_wakeGate) { return _wakeOpen; } } }

    // Starts a take when the words heard hold the wake word. Answers with what became of the words,
    // named for the log: "off" when the setting is off, "unheard" when no word of the wake set was among
    // them, and otherwise the state the new take reached.
    public async Task<string> WakeAnswerAsync(string transcript)
    {
        if (!WakeOn())
        {
            return "off";
        }

        if (!WakeWords.Heard(transcript, WakeWord()))
        {
            return "unheard";
        }

        StartTake();
        // Waits at most 80 × 25 ms = 2 s for the take to leave Idle. If it never does, the answer
        // is the name of the idle state.
        for (var tries = 0; tries < 80 && _flow.Current == DictationState.Idle; tries++)
        {
            await Task.Delay(25).ConfigureAwait(true);
        }

        return _flow.Current.ToString();
    }

    void StartTake()
    {
        // A failing start is logged and swallowed, so it never ends the wake loop or the wake
        // answer.
        try { WakeStart(); }
        catch (Exception ex) { Log.Write("wake: the take the word asked for did not start (" + ex.Message + ")"); }
    }

    public void ApplyWake()
    {
        if (WakeOn()) { StartWake(); }
        else { StopWake(); }
    }

    void StartWake()
    {
        lock (_wakeGate)
        {
            // Only one wake loop runs at a time; a second call does nothing.
            if (_wake != null) { return; }
            var own = new CancellationTokenSource();
            _wake = own;
            _ = Task.Run(() => WakeLoopAsync(own));
        }
    }

    void StopWake()
    {
        CancellationTokenSource? own;
        // The source is taken out under the lock and cancelled outside it. The loop's own finally
        // then disposes it.
        lock (_wakeGate) { own = _wake; _wake = null; }
        own?.Cancel();
    }

    async Task WakeLoopAsync(CancellationTokenSource? own)
    {
        if (own == null)
        {
            return;
        }

        var token = own.Token;
        Log.Write("wake: listening for \"" + WakeWords.Chosen(WakeWord()) + "\"");
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Nothing listens while a dictation is in flight. The poll is a gate check, so the
                // listening starts again the moment it ends.
                if (!WakeOn() || _testTake)
                {
                    // Delay with the token throws on cancellation, and that ends the loop through
                    // the catch below.
                    await Task.Delay(400, token).ConfigureAwait(false);
                    continue;
                }

                if (_flow.Current != DictationState.Idle)
                {
                    await Task.Delay(400, token).ConfigureAwait(false);
                    continue;
                }

                if (!await _capture.StartAsync().ConfigureAwait(false))
                {
                    Log.Write("wake: the microphone did not open, trying again in a moment");
                    await Task.Delay(3000, token).ConfigureAwait(false);
                    continue;
                }

                lock (_wakeGate) { _wakeOpen = true; }
                var heard = false;
                try
                {
                    // The inner loop also ends once a take leaves Idle, and the finally then stops
                    // the listening stream.
                    while (!token.IsCancellationRequested && _flow.Current == DictationState.Idle)
                    {
                        // A 2.0 s window every 1.2 s means each window overlaps the one before by
                        // 0.8 s, so a word cut by one window's edge can still fall whole inside
                        // the next.
                        await Task.Delay(WakeStrideMs, token).ConfigureAwait(false);
                        var window = _capture.Tail(WakeWindowSeconds);
                        // A null tail is skipped, and the next stride asks again.
                        if (window == null)
                        {
                            continue;
                        }

                        Transcription transcription;
                        try
                        {
                            transcription = await _engine.TranscribeAsync(window, Language(), Model()).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("wake: the engine did not answer a window (" + ex.Message + ")");
                            // An engine failure leaves this inner loop. The finally closes the
                            // microphone, and the outer loop opens it again on its next pass.
                            break;
                        }

                        if (WakeWords.Heard(transcription.Text, WakeWord()))
                        {
                            Log.Write("wake: heard \"" + WakeWords.Chosen(WakeWord()) + "\" (" + transcription.Text.Trim().Length + " chars)");
                            heard = true;
                            break;
                        }
                    }
                }
                finally
                {
                    lock (_wakeGate) { _wakeOpen = false; }
                    await _capture.StopAsync().ConfigureAwait(false);
                }

                // Only once the listening stream is stopped, so the take does not open the microphone
                // on top of it.
                if (heard) { StartTake(); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Write("wake: the listening stopped (" + ex.Message + ")");
        }
        finally
        {
            lock (_wakeGate)
            {
                // Only the loop that still owns the slot clears it. A StopWake followed by a
                // StartWake may already have put a new source there, and that new loop must
                // survive this one ending.
                if (ReferenceEquals(_wake, own)) { _wake = null; }
                _wakeOpen = false;
            }
            own.Dispose();
        }
    }

    CancellationTokenSource? _wake;
    bool _wakeOpen;
    const double WakeWindowSeconds = 2.0;
    const int WakeStrideMs = 1200;

    async Task StartListeningAsync(TakeTrace trace)
    {
        if (!await _capture.StartAsync().ConfigureAwait(true))
        {
            _tray.SetRecording(recording: false);
            Log.Write("dictation: the microphone did not open for the take");
            return;
        }

        // The icon turns red only once the microphone is rolling, and the first-use notice comes after
        // it, so turning the microphone on is the most visible act and says what it is about to hear.
        _tray.SetRecording(recording: true);
        Log.Write("dictation: listening");
        trace?.Mark("capture");
        FirstUse?.Invoke();
        ScheduleAutoStop();
    }

    public void Escape(double? heardAtMs = null)
    {
        if (_testTake)
        {
            return;
        }

        // heardAtMs marks when the low-level hook saw the key itself. The WinUI handler observes it on
        // the UI turn, and dispatch time varies with whatever else that turn is carrying, so measuring
        // the gap here made the second press of a double land outside the window on a cheap handler
        // and inside it on an expensive one.
        var now = heardAtMs ?? Environment.TickCount64;
        // Before any Escape the gap counts as double.MaxValue, so the very first press can never
        // be read as the second half of a double press.
        var since = _lastEscapeMs == double.NegativeInfinity ? double.MaxValue : now - _lastEscapeMs;
        var action = EscapeKey.Decide(_flow.Current, since);

        Log.Write($"dictation: escape state={_flow.Current} sinceMs={since:0} action={action}");
        if (action == EscapeAction.Ignore)
        {
            return;
        }

        // Only a press that acted moves the timestamp, so an ignored press does not open a
        // double-press window.
        _lastEscapeMs = now;
        switch (action)
        {
            case EscapeAction.Pause:
                Pause();
                break;
            case EscapeAction.Discard:
                Discard();
                break;
        }
    }

    void Pause()
    {
        // While the engine is still finishing the take the pill is in no state to pause, so this only
        // marks the text the engine already produced as held.
        if (_flow.Current == DictationState.Working)
        {
            if (!_flow.TryPauseDecoding())
            {
                return;
            }

            Log.Write("dictation: paused while the engine was decoding, the text will be held");
            return;
        }

        if (!_flow.TryPause())
        {
            return;
        }

        _autoStop?.Cancel();
        _autoStop = null;
        _tray.SetRecording(recording: false);
        // Closes the microphone, but the audio it held is kept: the resume reopens the stream and the
        // two recordings are one take.
        _paused = HoldAsync(_paused, _capture.StopAsync());
        Log.Write("dictation: paused, the microphone is stopped and the audio is held");
    }

    void Resume()
    {
        if (!_flow.TryResume())
        {
            return;
        }

        _ = ResumeAfterPauseAsync();
    }

    async Task ResumeAfterPauseAsync()
    {
        // Snapshot of the held audio, since a resume that fails clears the field below.
        var held = _paused;

        // The pause's own StopAsync ought to be finished already, but it is awaited so the new start can
        // never overlap the stream the pause is still shutting down.
        if (held != null)
        {
            // A failure in the held stop is ignored here; the take's audio is joined later in
            // FinishAsync.
            try { await held.ConfigureAwait(true); } catch { /* a broken front still lets the resume proceed */ }
        }

        if (await _capture.StartAsync().ConfigureAwait(true))
        {
            _tray.SetRecording(recording: true);
            Log.Write("dictation: continued, the microphone is open again and the audio the pause held is the front of the take");
            ScheduleAutoStop();
            return;
        }

        // The pill says why the take ended here. A take that is no longer paused, because the hotkey has
        // already started a new one, is left alone.
        if (!ResumeRefusal.Refuse(opened: false, _flow.Current))
        {
            return;
        }

        const string sentence = "The microphone did not open again, so the take ended here. Press the chord to start a new one.";
        // Dropped so the audio held by this ended take cannot be joined into a later one.
        _paused = null;
        _tray.SetRecording(recording: false);
        Log.Write($"dictation: the microphone did not open on the resume, sentence=\"{sentence}\"");
        Fail(sentence, _flow.Generation);
    }

    // The pill's close button: only a take whose audio is stopped at the wall can be closed, since
    // discarding one the engine is still reading would hide its own answer and leave the microphone
    // open with nothing on screen to stop it.
    public bool Abandon()
    {
        // Any other verdict reports the pill as free to close without touching the take.
        switch (PillClose.Decide(_flow.Current, _testTake))
        {
            case PillClose.Action.EndTake:
                var from = _flow.Current;
                _autoStop?.Cancel();
                _autoStop = null;
                _paused = null;
                _ = _capture.StopAsync();
                _tray.SetRecording(recording: false);
                _flow.Idle();
                Log.Write($"dictation: abandoned on the pill's close from {from}, nothing inserted");
                return true;
            case PillClose.Action.KeepPill:
                Log.Write($"dictation: the pill's close was refused, the engine owns the take ({_flow.Current}), so the pill stays");
                return false;
            default:
                return true;
        }
    }

    void Discard()
    {
        if (!_flow.TryDiscard())
        {
            return;
        }

        _autoStop?.Cancel();
        _autoStop = null;
        // The held audio is dropped so a later take does not join it.
        _paused = null;
        _tray.SetRecording(recording: false);
        Log.Write("dictation: discarded by Escape, nothing inserted");
    }

    /// <summary>Record seconds of audio and return the words heard, without pasting them.
    /// This is the check that the microphone, the noise gate and the engine work together on
    /// this machine, and it is the same path a dictation takes.</summary>
    public async Task<(CaptureResult Capture, string Text, Transcription Transcription)> TakeForTestAsync(double seconds)
    {
        // The self test goes through the same start gate as the chord, so it is refused while a
        // take is running.
        if (!_flow.TryStart())
        {
            return (CaptureResult.Failed("busy"), string.Empty, default);
        }

        // From here on the chord and Escape are ignored until the finally below.
        _testTake = true;
        _tray.SetRecording(recording: true);
        try
        {
            if (!await _capture.StartAsync().ConfigureAwait(false))
            {
                return (CaptureResult.Failed("busy"), string.Empty, default);
            }

            await Task.Delay(TimeSpan.FromSeconds(seconds));
            var capture = await _capture.StopAsync();
            return await UnderstandAsync(capture, _flow.Generation);
        }
        finally
        {
            _testTake = false;
            _tray.SetRecording(recording: false);
            // Runs on every exit, including a failed start, so the flow never stays started after
            // the test.
            _flow.Idle();
        }
    }

    async Task FinishAsync(bool insert)
    {
        // Every state this method owes to the pill is owed only while it still owns it: a take the
        // Escape discarded while the engine was finishing must not paste its text afterwards.
        var take = _flow.Generation;
        var trace = TraceFor(take);
        _autoStop?.Cancel();
        _autoStop = null;
        // The icon goes off before the stop is awaited, so it answers the press at once.
        _tray.SetRecording(recording: false);
        trace?.Mark("release");
        try
        {
            var capture = await _capture.StopAsync();
            trace?.Mark("stop");

            // A paused take joins the audio the pause held onto the audio kept after the resume, so the
            // one take is one recording and reads as a whole sentence rather than two halves.
            var held = _paused;
            _paused = null;
            // When nothing was held, HoldAsync hands back this capture unchanged. Otherwise the
            // held front and this back are joined into one capture.
            try { capture = await HoldAsync(held, Task.FromResult(capture)).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // A held take the device then refused still has its own audio in front of it, so the
                // failure to join is named rather than swallowed and the take is transcribed from what
                // the microphone produced.
                Log.Write("dictation: the held audio could not be joined (" + ex.GetType().Name + "), keeping what the microphone has");
            }

            var (_, text, _) = await UnderstandAsync(capture, take);
            if (!insert || text.Length == 0)
            {
                // A pause left open over a take the engine heard nothing on is answered with the
                // nothing it produced, which ends it.
                if (_flow.TryHold(string.Empty))
                {
                    Log.Write("dictation: the engine answered with nothing, so the pause holds nothing and the chord ends it");
                }

                if (take != _flow.Generation)
                {
                    return;
                }

                Record(trace, trace?.FailedAt(LastStage(trace), text.Length == 0 ? "the engine heard nothing" : "not inserted"));
                return;
            }

            if (take != _flow.Generation)
            {
                Log.Write($"dictation: the take ended while the engine was decoding, dropping {text.Length} chars");
                Record(trace, trace?.FailedAt(LastStage(trace), "the take ended while the engine was decoding"));
                return;
            }

            // A take paused by the Escape holds its text instead of pasting it: the next chord delivers
            // this same text, so the pill did not throw the words away for sitting still a moment.
            if (_flow.TryHold(text))
            {
                Log.Write($"dictation: held {text.Length} chars, the pause is open and nothing is pasted");
                Record(trace, trace?.FailedAt(LastStage(trace), "the pause is holding the text"));
                return;
            }

            Deliver(text, take);
        }
        catch (Exception ex)
        {
            Log.Write("dictation: the dictation failed " + ex.GetType().Name + ": " + ex.Message);
            Fail("See the log for the reason.", take);
        }
        finally
        {
            // A paused flow stays paused so its held text survives for the next chord. Otherwise
            // it returns to Idle unless this take has a problem on display.
            if (_flow.Current != DictationState.Paused)
            {
                _flow.IdleUnlessProblem(take);
            }
        }
    }

    /// <summary>Type what the take heard, or copy it when typing is not possible.</summary>
    void Deliver(string text, int take)
    {
        var trace = TraceFor(take);
        trace?.Mark("insert");
        // When typing fails, the sentence depends on whether the foreground window runs at a
        // higher integrity level than this process.
        if (Insertion.Insert(text))
        {
            trace?.Mark("paste");
            Record(trace, trace?.Inserted(text.Length));
            // A failure to keep history is only logged, so it never turns an inserted take into a
            // failed one.
            try { Kept?.Invoke(text, Foreground.Current().Process); }
            catch (Exception ex) { Log.Write("history: not kept (" + ex.GetType().Name + ")"); }
            return;
        }

        var foreground = Foreground.Current();
        Fail(foreground.IntegrityRid > Foreground.OurIntegrity
            ? Insertion.ElevatedSentence
            : "The text is on the clipboard. Paste it with Ctrl+V.", take);
    }

    async Task EndTakeAfterDeviceStoppedAsync(CaptureResult lost)
    {
        // The stop runs first, so the device is released even when no take is recording, as during
        // wake listening.
        await _capture.StopAsync().ConfigureAwait(false);

        // TryStop fails when no take is recording. Then the stop above is all that happens.
        if (!_flow.TryStop())
        {
            return;
        }

        _autoStop?.Cancel();
        _autoStop = null;
        _tray.SetRecording(recording: false);

        const string sentence = "The microphone stopped. Check the input device, then try again.";
        Log.Write($"dictation: the device ended the take ({lost.Error}), sentence=\"{sentence}\"");
        Fail(sentence, _flow.Generation);
    }

    /// <summary>Shows a note on the take, only while the take is still the current one. A note
    /// that arrives after the person ended the take is only logged.</summary>
    void Note(string sentence, int take)
    {
        // A note for a take that is no longer current is logged but never shown.
        if (!_flow.IsCurrent(take))
        {
            Log.Write("dictation: the note \"" + sentence + "\" belongs to a take the person already ended");
            return;
        }

        Log.Write("dictation: note \"" + sentence + "\"");
        // Off the transcription task being awaited right here, so showing the notice does not hold up
        // the rest of the take.
        _ = Task.Run(() => Notice?.Invoke(sentence));
    }

    /// <summary>Shows why the take failed. New takes and pill activity clear it.</summary>
    void Fail(string sentence, int take)
    {
        // Problem refuses a take that is no longer current, so its sentence stays off the pill.
        if (!_flow.Problem(take))
        {
            // The failure reached the finishing take after the Escape had already ended it, so the pill
            // belongs to whatever came after and this take must not put its sentence there.
            Log.Write($"dictation: the pill was left alone, \"{sentence}\" belongs to a take the person already ended");
            return;
        }
        LastProblem = sentence;
        if (DictationProblems.AlsoNotifies(sentence))
        {
            _tray.Notify("Inmost could not type there", sentence, warning: true);
        }

        var trace = TraceFor(take);
        Record(trace, trace?.FailedAt(LastStage(trace), sentence));
        _ = Task.Run(async () =>
        {
            // After 5 s the problem for this take is cleared.
            await Task.Delay(TimeSpan.FromSeconds(5));
            _flow.ClearProblem(take);
        });
    }

    /// <summary>Says quietly that no speech was heard on this take.</summary>
    void HeardNothing(int take)
    {
        const string sentence = "No speech heard. Try again.";
        Log.Write($"dictation: heard nothing, on the pill sentence=\"{sentence}\" balloon={DictationProblems.AlsoNotifies(sentence)}");
        Fail(sentence, take);
    }

    // Exposes the "the take heard nothing" branch to the check.
    internal void HeardNothingForTest() => HeardNothing(_flow.Generation);

    async Task<(CaptureResult Capture, string Text, Transcription Transcription)> UnderstandAsync(CaptureResult capture, int take)
    {
        var trace = TraceFor(take);
        // "busy" never puts a sentence on the pill. Every other capture error maps to one of the
        // three sentences below.
        if (!capture.Ok || capture.Wav == null)
        {
            Log.Write("dictation: no audio (" + capture.Error + ")");
            if (capture.Error == "nothing is recording")
            {
                Fail("No audio was captured. Try the chord again.", take);
            }
            else if (capture.Error != "busy" && CaptureVerdict.DeviceStopped(capture.Error))
            {
                Fail("The microphone stopped. Check the input device, then try again.", take);
            }
            else if (capture.Error != "busy")
            {
                Fail("The microphone did not open.", take);
            }

            return (capture, string.Empty, default);
        }

        // A take is only worth sending once it holds real speech: empty audio and very short takes both
        // come back as nothing.
        // The trailing quiet is trimmed before the audio is kept and sent to the engine.
        var (trimmed, removed, keptSeconds) = TailTrim.Trim(capture.Wav, 0.004);
        if (removed > 0)
        {
            Log.Write($"dictation: trailing silence trimmed {removed:0.00} s, sent {keptSeconds:0.00} s of {capture.Seconds:0.00} s");
        }

        // The trimmed audio is kept even when the take is then refused as too short.
        Save(trimmed);

        // Judged on the untrimmed length. A non-null answer is the sentence shown on the pill.
        var tooShort = CaptureVerdict.TooShort(capture.Seconds);
        if (tooShort != null)
        {
            Log.Write($"dictation: too short ({capture.Seconds:0.00} s), nothing sent");
            Fail(tooShort, take);
            return (capture, string.Empty, default);
        }

        // Counts only takes that reach the engine.
        _takes++;
        trace?.Mark("asr");
        var transcription = await _engine.TranscribeAsync(trimmed, Language(), Model()).ConfigureAwait(false);
        trace?.Note($"audio={keptSeconds:0.00}s");
        trace?.Note("model=" + transcription.Model);
        trace?.Note($"rtf={transcription.Rtf:0.00}");
        if (_engine.LastStart.Note is { Length: > 0 } engineNote)
        {
            trace?.Note("engine=" + engineNote);
        }

        // The Escape or the close button may have ended this take while the engine was reading the audio,
        // so the answer of a take nobody is listening to is dropped here rather than pushed on.
        if (take != _flow.Generation)
        {
            Log.Write($"dictation: the take ended while the engine was decoding, dropping its answer ({transcription.Text.Length} chars)");
            return (capture, string.Empty, transcription);
        }

        var text = TextPipeline.Spoken(transcription.Text, Rules());
        trace?.Mark("text");
        // The default spellings map a clean word through, so the term controls do not have to change
        // how the rest of the words are written.
        if (text.Length > 0 && Spell is { } spell)
        {
            var respelled = spell(text);
            // Compared ordinally, so only a real change of characters is logged and replaces the
            // text.
            if (!respelled.Equals(text, StringComparison.Ordinal))
            {
                Log.Write($"dictation: rules respelled {text.Length} chars into {respelled.Length}");
                text = respelled;
            }
        }

        // The rewrite is asked only when the policy says the sentence needs one, and a non-empty answer
        // from it replaces the wording that came out of the rules.
        if (text.Length > 0 && Rewrite is { } rewrite && RewritePolicy.ShouldAsk(text))
        {
            trace?.Mark("rewriteStart");
            var rewritten = await rewrite(text).ConfigureAwait(false);
            trace?.Mark("rewriteAnswer");
            // A note the chord raised is due once its take has finished understanding, which is now.
            var note = PendingNote;
            PendingNote = null;
            if (note != null)
            {
                Note(note, take);
            }

            // Late the same way the pill is: the answer of an ended take must not come back as the text
            // the next take inserts with, rewritten again a second time.
            if (take != _flow.Generation)
            {
                Log.Write($"dictation: the take ended while the rewrite was running, dropping its answer ({rewritten.Length} chars)");
                return (capture, string.Empty, transcription);
            }

            var rewroteIt = rewritten.Length > 0 && !rewritten.Equals(text, StringComparison.Ordinal);
            // An empty rewrite answer keeps the rules wording. rewroteIt only decides which log
            // line is written.
            if (rewritten.Length > 0)
            {
                text = rewritten;
            }

            Log.Write(rewroteIt
                ? $"dictation: rewrite changed {rewritten.Length} chars of the sentence"
                : $"dictation: rewrite kept the rules wording ({rewritten.Length} chars)");
        }

        // Set even when empty, so LastText always reflects the latest take that reached the
        // engine.
        LastText = text;
        if (text.Length == 0)
        {
            // A transcription with no model behind it means the engine did not answer, so it is not
            // reported as silence.
            if (transcription.Model.Length == 0)
            {
                Log.Write("dictation: the engine did not answer (" + _engine.LastError + ")");
                Fail("The engine did not answer. See the log.", take);
            }
            else
            {
                Log.Write($"dictation: nothing to insert (recognized chars={transcription.Text.Length})");
                HeardNothing(take);
            }

            return (capture, string.Empty, transcription);
        }

        Log.Write($"dictation: ready chars={text.Length}");
        return (capture, text, transcription);
    }

    static string LastStage(TakeTrace? trace)
    {
        if (trace?.Stages is { Count: > 0 } stages)
        {
            // The newest stage names where the take stopped; "press" is used when none was marked.
            return stages[^1].Name;
        }

        return "press";
    }

    TakeTrace? TraceFor(int take)
    {
        var trace = _trace;
        // A trace is handed out only to the take it was started for, so a late finishing take
        // cannot mark or record the next take's trace.
        return trace?.Take == take ? trace : null;
    }

    void Record(TakeTrace? trace, TakeTiming? timing)
    {
        // The trace is detached whether or not there is a verdict, so it is never reused by a
        // later take.
        if (ReferenceEquals(_trace, trace))
        {
            _trace = null;
        }

        if (timing == null)
        {
            return;
        }

        // Only the first verdict on a take reaches the log: the trace is claimed under its own lock, so
        // a take being finished and the pill closing it cannot both write.
        if (trace != null && !trace.ClaimRecord())
        {
            return;
        }

        Log.Write(timing.Line());
        Log.Write($"dictation: take {timing.Outcome} {timing.Detail} stages={timing.Describe()}");
        timing.Save(InmostPaths.TakeTimingFile);
    }

    static Task<CaptureResult> HoldAsync(Task<CaptureResult>? held, Task<CaptureResult> stopped)
    {
        if (held == null)
        {
            return stopped;
        }

        // The front is awaited before the back. A failure in either reaches whoever awaits the
        // joined task.
        return Task.Run(async () =>
        {
            var front = await held.ConfigureAwait(false);
            var back = await stopped.ConfigureAwait(false);
            return Combine(front, back);
        });
    }

    // When either half has no audio the other half is the take; otherwise the two recordings are
    // joined into one.
    static CaptureResult Combine(CaptureResult front, CaptureResult back)
    {
        // A half that failed or has no audio is dropped, so one good half is the whole take.
        if (!front.Ok || front.Wav == null)
        {
            return back;
        }

        if (!back.Ok || back.Wav == null)
        {
            return front;
        }

        var joined = WavJoin.Join(front.Wav, back.Wav);
        var info = WavFile.Parse(joined);
        // Duration comes from the joined file when it parses; otherwise the halves are summed,
        // e.g. 3.2 s + 1.5 s = 4.7 s. The peak is the louder half's.
        return new CaptureResult(true, string.Empty, joined,
            info.Ok ? info.Seconds : front.Seconds + back.Seconds,
            front.VoicedBatches + back.VoicedBatches,
            Math.Max(front.Peak, back.Peak));
    }

    /// <summary>
    /// Each take is kept as its own take-*.wav in logs, where Diagnostics counts the recordings.
    /// A write failure is only logged and never fails the take.
    /// </summary>
    static void Save(byte[] wav)
    {
        try
        {
            var file = InmostPaths.TakeFile(DateTime.UtcNow);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, wav);
        }
        catch (Exception ex)
        {
            Log.Write("dictation: could not keep the dictation (" + ex.GetType().Name + ")");
        }
    }
}
