/*
 * Runs a self-test of how Escape is routed: a small window whose text box counts the Escape
 * key-downs and key-ups it receives is brought to the foreground, then synthetic Escapes and
 * chords are sent while dictation moves through listening, paused, discarded and closed states.
 * The test passes only if an Escape reaches the box when no take is open, and is held back from it
 * while a take is listening or paused. RunAsync does all the work, and WaitForAsync polls the
 * dictation state between steps. Every result is written to the log as a PASS, FAIL or SKIP line.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Inmost.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace Inmost_Windows.Host;

internal static class EscapeProbe
{
    /// <summary>
    /// Pause between key presses so each key's events and the state change it causes settle before
    /// the counters are read.
    /// </summary>
    private const int BetweenPressesMs = 400;

    /// <summary>
    /// Returns 0 on pass, 1 when a phase fails, 2 when the window cannot hold foreground and focus,
    /// and 3 when the run is skipped.
    /// </summary>
    public static async Task<int> RunAsync(
        DictationController dictation,
        Microsoft.UI.Dispatching.DispatcherQueue? dispatcher,
        Chord chord,
        bool chordIsOurs,
        Func<bool> closePill)
    {
        // Running totals of Escape downs and ups seen by the box; each phase snapshots them, so
        // the expected counts add up across phases.
        int downs = 0, ups = 0;
        IntPtr hwnd = IntPtr.Zero;
        TextBox? box = null;
        TaskCompletionSource<bool>? paused = null;

        var window = new Window { Title = "Inmost escape probe" };
        box = new TextBox
        {
            AcceptsReturn = true,
            Width = 420,
            Height = 120,
            PlaceholderText = "this box is the pass-through target",
        };

        // Only Escape counts; any other key reaching the box leaves both counters unchanged.
        box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape) downs++; };
        box.KeyUp += (_, e) => { if (e.Key == VirtualKey.Escape) ups++; };

        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(16) };
        stack.Children.Add(new TextBlock { Text = "Escape target for --escape-test" });
        stack.Children.Add(box);
        window.Content = stack;
        window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(120, 120, 520, 260));
        window.Activate();
        // Give the control keyboard focus. Foreground is a separate fact, and
        // reaching a control must not depend on holding it.
        box.Focus(FocusState.Programmatic);

        hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
        // Each attempt succeeds at once if this window already has the foreground; otherwise it
        // asks for the foreground, waits, and checks again.
        var (took, attempts) = await ForegroundClaim.TryTakeAsync(
            async n =>
            {
                if (NativeMethods.GetForegroundWindow() == hwnd) return true;
                NativeMethods.TakeForeground(hwnd);
                await Task.Delay(ForegroundClaim.PauseMs);
                return NativeMethods.GetForegroundWindow() == hwnd;
            },
            ForegroundClaim.MaxAttempts);

        // Focus is requested again through the dispatcher after the foreground settles; with a
        // null dispatcher this second request is skipped.
        await Task.Delay(200);
        dispatcher?.TryEnqueue(() => box.Focus(FocusState.Programmatic));
        await Task.Delay(200);
        bool owner = NativeMethods.GetForegroundWindow() == hwnd;

        Log.Write($"escape probe: target window took={took} owner={owner} attempts={attempts} focus={box.FocusState} " +
                  $"behind=\"{Foreground.Current().Describe()}\" state={dictation.State}");

        // Checked before anything is sent, so a skipped run is visibly a skip and
        // never mistaken for a key path that failed.
        if (NativeMethods.SessionIsLocked())
        {
            Log.Write("escape probe: SKIP the session is locked, so a synthetic key cannot reach this app");
            window.Close();
            return 3;
        }

        // A chord registered by another app would never reach dictation, so every take phase below
        // would fail for a reason outside this test.
        if (!chordIsOurs)
        {
            Log.Write($"escape probe: SKIP {chord.Display} is held by another app, so the chord " +
                      "cannot open a take here");
            window.Close();
            return 3;
        }

        // Without both the foreground and focus, the control Escape could not land in the box, and
        // its expected count of 1 would be meaningless.
        if (!owner || box.FocusState == FocusState.Unfocused)
        {
            Log.Write($"escape probe: FAIL the probe could not take the foreground after {attempts} of " +
                      $"{ForegroundClaim.MaxAttempts} attempts (owner={owner} focus={box.FocusState}), " +
                      "so a control Escape would land in another app");
            window.Close();
            return 2;
        }

        var phases = new List<string>();

        // The control phase: with no take open, the Escape should pass through, so downs and ups
        // should both become 1.
        bool sent = Insertion.SendKey(27);
        await Task.Delay(BetweenPressesMs);
        int controlDown = downs, controlUp = ups;
        phases.Add($"control keys={controlDown}/{controlUp} sent={sent}");
        Log.Write($"escape probe: phase=control state={dictation.State} keys={controlDown} ups={controlUp} sent={sent}");

        // Continuations are kept off the thread that raises StateChanged when the pause is
        // recorded.
        paused = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Records that a Paused transition happened, even if the state has already moved on when
        // the next poll looks.
        void OnChanged(DictationState state) { if (state == DictationState.Paused) paused.TrySetResult(true); }
        dictation.StateChanged += OnChanged;
        try
        {
            bool chordSent = Insertion.SendChord(chord);
            bool listening = await WaitForAsync(() => dictation.State == DictationState.Listening, TimeSpan.FromSeconds(5));
            Log.Write($"escape probe: phase=take-open listening={listening} chord={chord.Display} sent={chordSent} state={dictation.State}");

            sent = Insertion.SendKey(27);
            bool pausedOk = await WaitForAsync(() => paused.Task.IsCompleted, TimeSpan.FromSeconds(5));
            // While a take is open, Escape pauses it instead of reaching the box, so downs should
            // still be 1.
            int afterPause = downs;
            phases.Add($"pause state={dictation.State} keys={afterPause} sent={sent}");
            Log.Write($"escape probe: phase=pause state={dictation.State} keys={afterPause} ups={ups} sent={sent}");

            await Task.Delay(BetweenPressesMs);
            Insertion.SendChord(chord);
            bool resumed = await WaitForAsync(() => dictation.State == DictationState.Listening, TimeSpan.FromSeconds(5));
            int afterResume = downs;
            phases.Add($"continue state={dictation.State} keys={afterResume} resumed={resumed}");
            Log.Write($"escape probe: phase=continue state={dictation.State} keys={afterResume} resumed={resumed}");

            await Task.Delay(BetweenPressesMs);
            sent = Insertion.SendKey(27);
            bool pausedAgain = await WaitForAsync(() => dictation.State == DictationState.Paused, TimeSpan.FromSeconds(5));
            int afterPauseAgain = downs;
            phases.Add($"pause-again state={dictation.State} keys={afterPauseAgain} sent={sent}");
            Log.Write($"escape probe: phase=pause-again state={dictation.State} keys={afterPauseAgain} ups={ups} sent={sent} pausedAgain={pausedAgain}");

            await Task.Delay(BetweenPressesMs);
            // The take count is read before and after the discard Escape; equal counts show that
            // the discarded take was not saved.
            int takesBefore = dictation.Takes;
            sent = Insertion.SendKey(27);
            // A longer timeout than the other waits is given for the return to Idle.
            bool discarded = await WaitForAsync(() => dictation.State == DictationState.Idle, TimeSpan.FromSeconds(15));
            int takesAfter = dictation.Takes;
            int afterDiscard = downs;
            phases.Add($"discard state={dictation.State} keys={afterDiscard} sent={sent} takes={takesBefore}->{takesAfter}");
            Log.Write($"escape probe: phase=discard state={dictation.State} keys={afterDiscard} ups={ups} sent={sent} " +
                      $"discarded={discarded} takes={takesBefore}->{takesAfter}");

            await Task.Delay(BetweenPressesMs);
            // Dictation is idle now, so this Escape should pass through again, raising downs and
            // ups from 1 to 2.
            sent = Insertion.SendKey(27);
            await Task.Delay(BetweenPressesMs);
            int afterReleaseDown = downs, afterReleaseUp = ups;
            phases.Add($"release state={dictation.State} keys={afterReleaseDown}/{afterReleaseUp} sent={sent}");
            Log.Write($"escape probe: phase=release state={dictation.State} keys={afterReleaseDown} ups={afterReleaseUp} sent={sent}");

            // The close phase opens and pauses a fresh take so that closing the pill, not an
            // Escape, ends it.
            Insertion.SendChord(chord);
            bool reopened = await WaitForAsync(() => dictation.State == DictationState.Listening, TimeSpan.FromSeconds(5));
            await Task.Delay(BetweenPressesMs);
            Insertion.SendKey(27);
            bool pausedForClose = await WaitForAsync(() => dictation.State == DictationState.Paused, TimeSpan.FromSeconds(5));
            await Task.Delay(BetweenPressesMs);

            // After the pill is closed and dictation reaches Idle, a further Escape should reach
            // the box, raising downs and ups to 3.
            bool pillClosed = closePill();
            bool closed = pillClosed && await WaitForAsync(() => dictation.State == DictationState.Idle, TimeSpan.FromSeconds(5));
            await Task.Delay(BetweenPressesMs);
            sent = Insertion.SendKey(27);
            await Task.Delay(BetweenPressesMs);
            int closedDown = downs, closedUp = ups;
            phases.Add($"close state={dictation.State} keys={closedDown}/{closedUp} sent={sent} closed={closed}");
            Log.Write($"escape probe: phase=close reopened={reopened} paused={pausedForClose} pillClosed={pillClosed} closed={closed} " +
                      $"state={dictation.State} keys={closedDown} ups={closedUp} sent={sent}");

            // When closePill returns false, the close phase is judged only on reopening and
            // pausing, and the key counts are not checked.
            bool closeHeld = reopened && pausedForClose &&
                             (!pillClosed || (closed && closedDown == 3 && closedUp == 3));

            string summary =
                $"control={controlDown} controlUp={controlUp} pauseKeys={afterPause} pauseAgainKeys={afterPauseAgain} " +
                $"discardKeys={afterDiscard} releaseKeys={afterReleaseDown} releaseUp={afterReleaseUp} " +
                $"pillClosed={pillClosed} closed={closed} closedKeys={closedDown} closedUp={closedUp} " +
                $"closeReopened={reopened} closePaused={pausedForClose} " +
                $"listening={listening} " +
                $"resumed={resumed} paused={pausedOk} pausedAgain={pausedAgain} discarded={discarded} " +
                $"takesBefore={takesBefore} takesAfter={takesAfter} state={dictation.State}";

            // Expected running totals: 1 after the control, pause, pause-again and discard phases,
            // then 2/2 after release.
            bool ok = controlDown == 1 && controlUp == 1 && afterPause == 1 && afterPauseAgain == 1 && afterDiscard == 1 &&
                      afterReleaseDown == 2 && afterReleaseUp == 2 && closeHeld &&
                      listening && resumed && pausedOk && pausedAgain && discarded && takesAfter == takesBefore;

            Log.Write(ok ? $"escape probe: PASS {summary} ({string.Join("; ", phases)})"
                         : $"escape probe: FAIL {summary} ({string.Join("; ", phases)})");
            return ok ? 0 : 1;
        }
        finally
        {
            // Runs on every exit path, including a thrown exception. Any open take is ended with
            // Escape so the test does not leave dictation listening or paused.
            dictation.StateChanged -= OnChanged;
            if (dictation.State != DictationState.Idle) dictation.Escape();
            window.Close();
        }
    }

    /// <summary>
    /// Polls the condition every 50 ms until the deadline. For example, a 5-second timeout allows
    /// about 100 checks.
    /// </summary>
    private static async Task<bool> WaitForAsync(Func<bool> condition, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (condition()) return true;
            await Task.Delay(50);
        }
        // One last check after the deadline, so a condition that turned true during the final
        // delay still counts.
        return condition();
    }
}
