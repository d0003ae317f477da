using System.Runtime.InteropServices;
using Inmost.Core;

namespace Inmost_Windows.Host;

/// Reads the keyboard everywhere so the cancel key works without a click.
/// A low-level hook sees the key before any application does, so nothing has
/// to be claimed system-wide.
///
/// The cancel key is swallowed only while a take answers to it, and the test is
/// the pure Core EscapeKey rule, so no other app loses the key while Inmost is
/// here. The hook runs on the system's thread and must answer at once, and its
/// lifetime is bounded by its owner stopping it. It swallows an up only after it
/// has swallowed the matching down, so an up is never left over.
internal sealed class KeyboardWatch : IDisposable
{
    private readonly Func<DictationState> _state;
    private readonly Func<Chord> _cancel;
    private readonly Action<long> _pressed;
    private readonly NativeMethods.KeyboardProc _callback;
    private nint _hook = nint.Zero;
    private bool _swallowed;

    public KeyboardWatch(Func<DictationState> state, Func<Chord> cancel,
        Action<long> pressed)
    {
        _state = state;
        _cancel = cancel;
        _pressed = pressed;
        // The delegate is kept in a field because the native hook holds only a function pointer to
        // it. If the delegate were collected while the hook is installed, the hook would call code
        // that no longer exists.
        _callback = OnKey;
    }

    public int Swallowed { get; private set; }

    public bool Start()
    {
        // Calling Start again while the hook is installed does nothing, so only one hook is ever
        // installed.
        if (_hook != nint.Zero) return true;
        var instance = NativeMethods.GetModuleHandle(null);
        _hook = NativeMethods.SetWindowsHookEx(NativeMethods.WhKeyboardLl, _callback,
            instance, 0);
        if (_hook == nint.Zero)
        {
            Log.Write($"keyboard hook: not installed win32="
                + $"{Marshal.GetLastWin32Error()}");
            return false;
        }
        Log.Write($"keyboard hook: installed low level, swallowing "
            + $"{_cancel().Display} only while a take is open "
            + $"thread={NativeMethods.GetCurrentThreadId()}");
        return true;
    }

    public void Stop()
    {
        if (_hook == nint.Zero) return;
        var removed = NativeMethods.UnhookWindowsHookEx(_hook);
        Log.Write($"keyboard hook: removed={removed} swallowed={Swallowed}");
        _hook = nint.Zero;
        // Clearing the flag means a restarted hook never swallows an up for a down it did not see.
        _swallowed = false;
    }

    public void Dispose() => Stop();

    private nint OnKey(int code, nint wParam, nint lParam)
    {
        try
        {
            if (code >= 0)
            {
                // The message id sits in the low bits of wParam; the mask drops whatever the upper
                // bits hold.
                var message = (uint)(wParam.ToInt64() & 0xFFFF);
                var down = message is NativeMethods.WmKeyDown or NativeMethods.WmSysKeyDown;
                var up = message is NativeMethods.WmKeyUp or NativeMethods.WmSysKeyUp;
                var chord = _cancel();
                var pressed = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam).vkCode;
                // After a swallowed down only the key itself counts, since its modifier may be let
                // go first: its repeats and its up are matched by key alone.
                if ((down || up) && (_swallowed ? pressed == chord.VirtualKey : IsTheCancelKey(pressed, chord)))
                {
                    if (down)
                    {
                        var state = _state();
                        // Auto-repeat downs after a swallowed down are swallowed as well, while
                        // the state still watches. The counter and the callback fire once per
                        // press, not once per repeat.
                        if (_swallowed && EscapeKey.Watches(state)) return Swallow();
                        // Once the state stops watching, the next down is judged afresh.
                        _swallowed = false;
                        if (EscapeKey.Watches(state))
                        {
                            _swallowed = true;
                            Swallowed++;
                            Log.Write($"keyboard hook: swallowed {chord.Display} down "
                                + $"state={state}");
                            _pressed(Environment.TickCount64);
                            return Swallow();
                        }
                    }
                    else if (_swallowed)
                    {
                        // An up whose down went through is passed on too, so the target never sees
                        // an unmatched pair.
                        _swallowed = false;
                        Log.Write($"keyboard hook: swallowed {chord.Display} up");
                        return Swallow();
                    }
                }
            }
        }
        catch (Exception fault)
        {
            // No exception may cross back into the native caller, so a fault here lets the key
            // pass.
            Log.Write($"keyboard hook: {fault.GetType().Name}: {fault.Message}");
        }
        return NativeMethods.CallNextHookEx(_hook, code, wParam, lParam);
    }

    /// A low-level hook sees every key before the application does, including
    /// the modifier and the repeat that are part of neither binding. The
    /// binding needs all of its held modifiers at the moment the key goes
    /// down, and after that only its own key.
    private static bool IsTheCancelKey(uint pressed, Chord chord)
    {
        // Any other key is rejected before the four modifier reads.
        if (pressed != chord.VirtualKey) return false;
        var held = ChordModifiers.None;
        if (IsDown(NativeMethods.VkControl)) held |= ChordModifiers.Control;
        if (IsDown(NativeMethods.VkMenu)) held |= ChordModifiers.Alt;
        if (IsDown(NativeMethods.VkShift)) held |= ChordModifiers.Shift;
        if (IsDown(NativeMethods.VkLWin) || IsDown(NativeMethods.VkRWin))
            held |= ChordModifiers.Win;
        return EscapeKey.IsTheKey(pressed, chord, held);
    }

    /// <summary>
    /// This reads the physical state at this moment, not the state of the message queue.
    /// </summary>
    private static bool IsDown(int key) =>
        (NativeMethods.GetAsyncKeyState(key) & NativeMethods.KeyStateDownBit) != 0;

    /// <summary>
    /// A nonzero result stops the key from reaching the rest of the system.
    /// </summary>
    private static nint Swallow() => new(1);
}
