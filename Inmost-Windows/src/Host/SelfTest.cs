using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Inmost.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace Inmost_Windows.Host;

/// <summary>
/// Self checks run against the shipping binary: tray icon, hotkey, tail trim, engine, a capture with
/// transcription, and a paste into a window this process owns.
/// </summary>
internal static class SelfTest
{
    /// <summary>The sentence the probe window must receive. Kept separate from last-text so the probe cannot pass on a stale paste.</summary>
    public const string ProbeText = "Inmost selftest: pasted by SendInput.";

    /// <summary>
    /// The last-used text <see cref="RunAsync"/> seeds when there is none, so the tray row has
    /// something to deliver.
    /// </summary>
    public const string SeedText = "Inmost selftest: the tray row pasted this.";

    /// <summary>A 220 Hz tone at 16 kHz for the speech part, then silence for the rest.</summary>
    private static byte[] SyntheticTake(double speechSeconds, double silenceSeconds)
    {
        const int rate = 16000;
        // 2.5 seconds at 16 kHz gives 40000 samples, the first 16000 of them tone.
        float[] mono = new float[(int)((speechSeconds + silenceSeconds) * rate)];
        int speech = (int)(speechSeconds * rate);
        for (int i = 0; i < mono.Length; i++)
        {
            mono[i] = i < speech ? (float)(0.25 * Math.Sin(2 * Math.PI * 220 * i / rate)) : 0f;
        }
        return WavFile.ToPcm16(mono, rate);
    }

    public static async Task<int> RunAsync(TrayIconHost tray, EngineClient engine,
        DictationController dictation, Settings settings, DispatcherQueue dispatcher, bool withPaste,
        Func<bool>? pasteLast = null)
    {
        var failures = new List<string>();

        // Cleared when the desktop does not accept synthetic input.
        bool injected = true;

        if (tray.IconAdded) Log.Write("selftest: tray icon=ok");
        else { Log.Write("selftest: tray icon=missing"); failures.Add("tray"); }

        if (tray.HotkeyRegistered) Log.Write($"selftest: hotkey=registered chord={tray.Chord.Display}");
        else { Log.Write($"selftest: hotkey=refused chord={tray.Chord.Display}"); failures.Add("hotkey"); }

        // Tail trim on a synthetic take: one second of tone followed by 1.5 seconds of silence.
        byte[] synthetic = SyntheticTake(1.0, 1.5);
        var (trimmed, trimmedSeconds, trailing) = TailTrim.Trim(synthetic, 0.004);
        var inWav = WavFile.Parse(synthetic);
        var outWav = WavFile.Parse(trimmed);
        // A 2.5 second take of 1.0 s tone and 1.5 s silence should trim to about 1.3 s, so 0.3 s
        // of silence is kept and about 1.2 s is reported as trailing. Each may be off by up to
        // 0.06 s.
        bool ok = outWav.Ok && Math.Abs(trimmedSeconds - 1.3) < 0.06 && Math.Abs(trailing - 1.2) < 0.06;
        Log.Write($"selftest: tail trim in={inWav.Seconds:0.00} out={outWav.Seconds:0.00} " +
            $"trimmed={trimmedSeconds:0.00} {(ok ? "ok" : "wrong")}");
        if (!ok) failures.Add("tail-trim");

        bool engineHealthy = await engine.EnsureAsync(settings.Model, TimeSpan.FromSeconds(90)).ConfigureAwait(false);
        Log.Write(engineHealthy
            ? $"selftest: engine=ok model={engine.Model}"
            : $"selftest: engine=failed reason=\"{engine.LastError}\"");
        if (!engineHealthy) failures.Add("engine");

        // Completion signalled from the state-change callback, so the proof fires at the real
        // transition rather than by sampling State in a poll loop.
        var listening = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // StateChanged callback.
        var idle = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<DictationState> onStateChanged = state =>
        {
            // TrySetResult ignores repeated states, so a second Listening or Idle does no harm.
            if (state == DictationState.Listening) listening.TrySetResult(true);
            if (state == DictationState.Idle) idle.TrySetResult(true);
        };
        dictation.StateChanged += onStateChanged;

        try
        {
            bool locked = NativeMethods.SessionIsLocked();
            if (locked) Log.Write("selftest: desktop=locked, so a synthetic chord cannot reach this app");

            // Press the chord when it is registered; otherwise, or when the desktop refuses synthetic
            // input, post the hotkey message to the tray window.
            bool registered = tray.HotkeyRegistered;
            if (!registered) Log.Write($"selftest: hotkey=not-pressed, {tray.Chord.Display} is held by another app, posting the message instead");

            // With the chord not registered, injected stays true without any input being sent,
            // since the posted message needs no synthetic input. Only a locked session or a
            // refused SendChord clears it, and that later skips the paste check.
            injected = !locked && (!registered || Insertion.SendChord(tray.Chord));
            // The chord is pressed only when it is registered and the desktop took the input;
            // every other case falls back to posting the hotkey message.
            bool pressChord = injected && registered;
            if (!pressChord)
            {
                if (registered) Log.Write("selftest: hotkey=synthetic-input-blocked, posting the message instead");
                tray.PostHotkeyForTest();
            }

            if (await WithTimeout(listening.Task, TimeSpan.FromSeconds(5)).ConfigureAwait(false))
            {
                Log.Write(pressChord ? "selftest: hotkey=pressed-and-started-a-dictation"
                    : "selftest: hotkey=posted-and-started-a-dictation");
                // Stay in Listening for 1.5 seconds so the take has audio before the stop.
                await Task.Delay(TimeSpan.FromSeconds(1.5)).ConfigureAwait(false);
                // Stop the dictation the same way it was started, so a pressed start is never
                // paired with a posted stop.
                if (pressChord) Insertion.SendChord(tray.Chord);
                else tray.PostHotkeyForTest();
                // 180 seconds covers the stop plus transcription of the take before the state
                // returns to Idle.
                if (!await WithTimeout(idle.Task, TimeSpan.FromSeconds(180)).ConfigureAwait(false))
                {
                    Log.Write("selftest: hotkey=stuck-listening");
                    failures.Add("hotkey-stop");
                }
            }
            else
            {
                Log.Write("selftest: hotkey=no-wm_hotkey");
                failures.Add("hotkey-wm");
            }
        }
        finally { dictation.StateChanged -= onStateChanged; }

        // A direct 2.5 second take through capture and the engine, reported whether or not text lands.
        var (result, transcriptText, transcription) = await dictation.TakeForTestAsync(seconds: 2.5).ConfigureAwait(false);
        // At least one second of the 2.5 second take must come back for the capture to count.
        if (result.Ok && result.Seconds > 1.0)
        {
            Log.Write($"selftest: capture=ok seconds={result.Seconds:0.00} voicedBatches={result.VoicedBatches} peak={result.Peak:0.000}");
            // An empty model name means no transcription result came back.
            if (transcription.Model.Length > 0)
                Log.Write($"selftest: transcribe=ok model={transcription.Model} chars={transcriptText.Length}");
            else if (engineHealthy)
            {
                // Capture worked and the engine answered health, so a silent transcribe step hid the
                // asr result. Count it as a failure rather than a printed nothing.
                Log.Write($"selftest: transcribe=failed (the engine answered health but not the file); check the asr lines above");
                failures.Add("transcribe");
            }
        }
        else
        {
            string capReason = SelftestReason.Capture(result.Error, result.Ok, result.Wav?.Length ?? 0, result.VoicedBatches, result.Peak, result.Seconds);
            Log.Write($"selftest: capture=failed reason=\"{capReason}\" seconds={result.Seconds:0.00}");
            failures.Add("capture");
        }

        // With paste on and nothing dictated yet, seed last-used text so the tray row has something to paste.
        bool pasted = false;
        // Seed only when last-text is empty or whitespace, so a real dictation is never
        // overwritten.
        if (withPaste && string.IsNullOrWhiteSpace(dictation.LastText))
        {
            dictation.SeedLastTextForTest(SeedText);
            tray.LogMenu();
        }

        // This desktop refused the synthetic chord above, so the paste path cannot be proven here.
        if (withPaste && !injected)
        {
            Log.Write("selftest: paste=skipped reason=\"the desktop is not accepting synthetic input (locked session?)\"");
        }
        else if (withPaste)
        {
            // Read after any seeding, so the row verdict checks the text the tray row will
            // actually paste.
            string expectedRow = dictation.LastText;
            pasted = await PasteProbeAsync(dispatcher, pasteLast, expectedRow).ConfigureAwait(false);
            if (!pasted) failures.Add("paste");
        }

        if (failures.Count == 0)
        {
            // Six checks with injection, five without, plus one when the paste passed. For
            // example, injected and pasted gives 7.
            Log.Write($"selftest: PASS checks={(injected ? 6 : 5) + (pasted ? 1 : 0)} chord={tray.Chord.Display} injected={injected} pasted={pasted}" +
                (injected ? string.Empty : " (synthetic input is blocked on this desktop; the chord and the paste still need a press by hand)"));
            return 0;
        }
        Log.Write("selftest: FAIL " + string.Join(' ', failures));
        return 1;
    }

    /// <summary>
    /// True only when the task finishes before the delay. Neither the task nor the delay is
    /// cancelled, and the task's result is not read here.
    /// </summary>
    private static async Task<bool> WithTimeout(Task task, TimeSpan timeout)
        => await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) == task;

    /// <summary>
    /// Deliver into a window this process owns and read the result back from it. The window is shown,
    /// given focus, and the insertion lands on its foreground, so the paste is a real SendInput into a
    /// real window rather than a call into library code. The task resolves to whether the probe
    /// sentence reached the box and whether the tray row paste did too.
    /// </summary>
    private static async Task<bool> PasteProbeAsync(DispatcherQueue? dispatcher, Func<bool>? pasteLast, string rowSentence)
    {
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The window must be built on the UI thread. A null dispatcher or a refused enqueue fails
        // the paste at once.
        if (dispatcher is null || !dispatcher.TryEnqueue(() =>
        {
            var window = new Window { Title = "Inmost selftest" };
            var box = new TextBox { AcceptsReturn = true, Width = 420, Height = 120, PlaceholderText = "this box is the paste target" };
            window.Content = new StackPanel { Spacing = 8, Padding = new Thickness(16), Children =
            {
                new TextBlock { Text = "Paste target for --selftest" },
                box,
            }};
            window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(120, 120, 520, 260));
            window.Activate();
            box.Focus(FocusState.Programmatic);

            // The delays run off the UI thread so the window can show and take focus meanwhile.
            // Every touch of the box goes back through the dispatcher.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Give the window time to show before making it foreground.
                    await Task.Delay(700).ConfigureAwait(true);
                    NativeMethods.SetForegroundWindow(WindowNative.GetWindowHandle(window));
                    _ = dispatcher.TryEnqueue(() => box.Focus(FocusState.Programmatic));
                    await Task.Delay(400).ConfigureAwait(true);

                    bool sent = Insertion.Insert(ProbeText);
                    await Task.Delay(700).ConfigureAwait(true);

                    // The tray row's path: paste-last over whatever last-text holds.
                    bool pastedLast = false;
                    if (pasteLast is not null)
                    {
                        pastedLast = pasteLast();
                        Log.Write($"selftest: pasteLast={(pastedLast ? "pasted" : "nothing-to-paste")}");
                        await Task.Delay(600).ConfigureAwait(true);
                    }

                    // TextBox.Text is read on the UI thread. A refused enqueue yields an empty
                    // string, which fails landed.
                    string content = await ReadTextAsync(dispatcher, box).ConfigureAwait(false);
                    bool landed = content.Contains(ProbeText);
                    bool lastRow = TrayRowVerdict.Ok(pastedLast, content, ProbeText, rowSentence);
                    Log.Write($"selftest: paste sent={sent} landed={landed} lastRow={lastRow} boxChars={content.Length}");
                    // Both the probe sentence and the tray row must pass.
                    completion.TrySetResult(landed && lastRow);
                }
                catch (Exception ex)
                {
                    Log.Write($"selftest: paste failed {ex.GetType().Name}: {ex.Message}");
                    completion.TrySetResult(false);
                }
                finally
                {
                    // Close the window on every path, including a failure.
                    _ = dispatcher?.TryEnqueue(() => window.Close());
                }
            });
        }))
        {
            Log.Write("selftest: paste=no-dispatcher");
            return false;
        }

        // 25 seconds leaves room beyond the 2.4 seconds of fixed delays. A timeout returns false
        // without waiting for the result.
        return await WithTimeout(completion.Task, TimeSpan.FromSeconds(25)).ConfigureAwait(false) && await completion.Task.ConfigureAwait(false);
    }

    private static Task<string> ReadTextAsync(DispatcherQueue dispatcher, TextBox box)
    {
        var result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!dispatcher.TryEnqueue(() => result.TrySetResult(box.Text))) result.TrySetResult(string.Empty);
        return result.Task;
    }

    /// <summary>The engine path alone, against a recording that already exists.</summary>
    public static async Task<int> TranscribeFileAsync(EngineClient engine, Settings settings, string path)
    {
        // Exit codes: 2 when the file is missing, 1 when the engine fails or returns no model, 0
        // otherwise.
        if (!File.Exists(path)) { Log.Write($"selftest: file missing \"{path}\""); return 2; }
        byte[] wav = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        var info = WavFile.Parse(wav);
        Log.Write($"selftest: file bytes={wav.Length} {info.Describe()}");
        if (!await engine.EnsureAsync(settings.Model, TimeSpan.FromSeconds(90)).ConfigureAwait(false))
        {
            Log.Write($"selftest: engine=failed reason=\"{engine.LastError}\"");
            return 1;
        }
        var transcription = await engine.TranscribeAsync(wav, settings.Language, settings.Model, CancellationToken.None).ConfigureAwait(false);
        Log.Write($"selftest: file transcribe file={Path.GetFileName(path)} model={transcription.Model} seconds={transcription.Seconds:0.00} rtf={transcription.Rtf:0.00} chars={transcription.Text.Length} text=\"{transcription.Text}\"");
        return transcription.Model.Length > 0 ? 0 : 1;
    }
}
