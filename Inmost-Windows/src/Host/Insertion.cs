using System.Runtime.InteropServices;
using System.Text;
using Inmost.Core;

namespace Inmost_Windows.Host;

/// <summary>
/// Puts a transcript into the foreground window. The transcript goes on the
/// clipboard and is pasted with Ctrl+V, and then the old clipboard is put
/// back. When that fails, the text is typed as Unicode keystrokes.
/// </summary>
internal static class Insertion
{
    /// <summary>
    /// Told to the person when the foreground window runs at a higher
    /// integrity level than this process.
    /// </summary>
    public const string ElevatedSentence =
        "That window is running as administrator, so Inmost cannot type into it.";

    /// <summary>
    /// Pastes into whatever window has focus. Returns true when the text was
    /// pasted or typed, and false otherwise.
    /// </summary>
    public static bool Insert(string text)
    {
        // Null or empty text returns before the clipboard or any window is touched.
        if (string.IsNullOrEmpty(text)) { Log.Write("insert: skipped empty"); return false; }

        var foreground = Foreground.Current();
        var ourIntegrity = Foreground.OurIntegrity;
        if (foreground.Window == IntPtr.Zero)
        {
            Log.Write("insert: no foreground window");
            return false;
        }

        // Windows does not deliver synthesized input to a higher integrity level, so nothing is
        // tried. The RIDs step by 0x1000, so in the log 0x2000 >> 12 = 2.
        if (foreground.IntegrityRid > ourIntegrity)
        {
            Log.Write($"insert: refused elevated {foreground.Describe()} "
                + $"ourIntegrity={ourIntegrity >> 12}");
            return false;
        }

        // Puts the transcript on the clipboard, keeping what was there so it
        // can be put back after the paste.
        var armed = Clipboard.TryTake(out var previous, text);
        // The writer keeps the failing call's own error; the thread's last error is by now that of
        // later cleanup calls.
        var clipboardError = Clipboard.Writer.LastError;
        if (!armed)
        {
            Log.Write($"insert: clipboard refused chars={text.Length} "
                + $"win32={clipboardError} {foreground.Describe()}");
        }

        switch (ClipboardPaste.Run(previous, armed, PasteAndSettle,
                    () => SendUnicode(text), Clipboard.Put))
        {
            case InsertionExit.Pasted:
                Log.Write($"insert: paste ok via SendInput chars={text.Length} "
                    + foreground.Describe());
                return true;
            case InsertionExit.Typed:
                Log.Write($"insert: typed {text.Length} chars via SendInput unicode "
                    + foreground.Describe());
                return true;
            default:
                Log.Write($"insert: failed chars={text.Length} {foreground.Describe()}");
                return false;
        }
    }

    /// <summary>
    /// Checks Ctrl, Alt and Shift every 20 ms until the release rule decides
    /// whether the paste may be sent.
    /// </summary>
    private static PasteGate WaitForModifierRelease()
    {
        // Only the sleeps are counted, so waited is the number of 20 ms steps taken times 20.
        var waited = 0;
        while (true)
        {
            var gate = ModifierRelease.Decide(
                ModifierRelease.Released(
                    IsDown(NativeMethods.VK_CONTROL),
                    IsDown(NativeMethods.VK_MENU),
                    IsDown(NativeMethods.VK_SHIFT)),
                waited);
            if (gate != PasteGate.Wait) return gate;
            Thread.Sleep(20);
            waited += 20;
        }
    }

    private static bool IsDown(int key) =>
        (NativeMethods.GetAsyncKeyState(key) & NativeMethods.KeyStateDownBit) != 0;

    /// <summary>
    /// Sends the paste and waits for the target to read the clipboard.
    /// </summary>
    private static bool PasteAndSettle()
    {
        if (!SendPaste()) return false;
        // The target reads the clipboard on its own schedule. The transcript must still be there
        // when it does, so the restore cannot come earlier.
        Thread.Sleep(PasteSettleMs);
        return true;
    }

    /// <summary>
    /// Sends Ctrl+V. Modifiers the person still holds after the wait are
    /// released first so that they do not change the paste.
    /// </summary>
    public static bool SendPaste()
    {
        // A held Shift or Alt would turn Ctrl+V into some other chord, so any still down are
        // released first.
        if (WaitForModifierRelease() == PasteGate.ReleaseFirst)
        {
            var releases = new List<NativeMethods.INPUT>(3);
            if (IsDown(NativeMethods.VK_CONTROL)) releases.Add(Key(NativeMethods.VK_CONTROL, down: false));
            if (IsDown(NativeMethods.VK_MENU)) releases.Add(Key(NativeMethods.VK_MENU, down: false));
            if (IsDown(NativeMethods.VK_SHIFT)) releases.Add(Key(NativeMethods.VK_SHIFT, down: false));
            if (releases.Count > 0)
            {
                NativeMethods.SendInput((uint)releases.Count, releases.ToArray(),
                    Marshal.SizeOf<NativeMethods.INPUT>());
                Log.Write($"insert: modifiers still held after "
                    + $"{MaxModifierWaitMs} ms, so they were released "
                    + $"before the paste keys={releases.Count}");
            }
        }

        // One SendInput call puts the four events in as a block, so the person's own keystrokes
        // cannot land between them.
        var inputs = new[]
        {
            Key(NativeMethods.VK_CONTROL, down: true),
            Key(NativeMethods.VK_V, down: true),
            Key(NativeMethods.VK_V, down: false),
            Key(NativeMethods.VK_CONTROL, down: false),
        };
        var sent = NativeMethods.SendInput((uint)inputs.Length, inputs,
            Marshal.SizeOf<NativeMethods.INPUT>());
        // SendInput returns how many events it inserted. Fewer than four means the paste was
        // blocked.
        if (sent != (uint)inputs.Length)
        {
            Log.Write($"insert: paste rejected {sent}/{inputs.Length} "
                + $"win32={Marshal.GetLastWin32Error()} "
                + Foreground.Current().Describe());
            return false;
        }
        return true;
    }

    /// <summary>
    /// At most 64 units means 128 events per call. 150 chars go as 64, 64 and 22 units, which is
    /// 128, 128 and 44 events.
    /// </summary>
    private const int MaxUnits = 64;
    private const int MaxModifierWaitMs = 500;
    private const int PasteSettleMs = 140;

    /// <summary>
    /// Types text without the clipboard at all, one UTF-16 unit at a time.
    /// BMP characters go through as KEYEVENTF_UNICODE; astral ones as their
    /// surrogate pair, which is how an editor receives any character outside
    /// the BMP with this mechanism.
    /// </summary>
    public static bool SendUnicode(string text)
    {
        for (var start = 0; start < text.Length; start += MaxUnits)
        {
            var count = Math.Min(MaxUnits, text.Length - start);
            // A chunk edge can fall inside a surrogate pair. Both halves are still sent in order,
            // in consecutive calls.
            var chunk = text.Substring(start, count);
            var events = new NativeMethods.INPUT[chunk.Length * 2];
            for (var index = 0; index < chunk.Length; index++)
            {
                events[index * 2] = Unicode(chunk[index], down: true);
                events[index * 2 + 1] = Unicode(chunk[index], down: false);
            }
            var sent = NativeMethods.SendInput((uint)events.Length, events,
                Marshal.SizeOf<NativeMethods.INPUT>());
            // Chunks already sent stay typed, so a failure can leave part of the text in the
            // window.
            if (sent != (uint)events.Length)
            {
                Log.Write($"insert: unicode rejected {sent}/{events.Length} "
                    + $"win32={Marshal.GetLastWin32Error()}");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Sends a key chord as real keyboard input.
    /// </summary>
    public static bool SendChord(Chord chord)
    {
        var modifiers = new List<int>(4);
        if (chord.Modifiers.HasFlag(ChordModifiers.Control)) modifiers.Add(NativeMethods.VK_CONTROL);
        if (chord.Modifiers.HasFlag(ChordModifiers.Alt)) modifiers.Add(NativeMethods.VK_MENU);
        if (chord.Modifiers.HasFlag(ChordModifiers.Shift)) modifiers.Add(NativeMethods.VK_SHIFT);
        // Command is sent as the left Windows key.
        if (chord.Modifiers.HasFlag(ChordModifiers.Win)) modifiers.Add(NativeMethods.VK_LWIN);

        var inputs = new List<NativeMethods.INPUT>();
        foreach (var modifier in modifiers) inputs.Add(Key(modifier, down: true));
        inputs.Add(Key((int)chord.VirtualKey, down: true));
        inputs.Add(Key((int)chord.VirtualKey, down: false));
        // Modifiers are released in the reverse of the order they were pressed.
        for (var index = modifiers.Count - 1; index >= 0; index--)
            inputs.Add(Key(modifiers[index], down: false));

        var events = inputs.ToArray();
        var sent = NativeMethods.SendInput((uint)events.Length, events, Marshal.SizeOf<NativeMethods.INPUT>());
        if (sent != (uint)events.Length)
        {
            Log.Write($"input: chord send rejected {sent}/{events.Length} "
                + $"win32={Marshal.GetLastWin32Error()} foreground={Foreground.Current().Describe()}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sends one key down and up without modifiers.
    /// </summary>
    public static bool SendKey(int virtualKey)
    {
        var events = new[]
        {
            Key(virtualKey, down: true),
            Key(virtualKey, down: false),
        };
        var sent = NativeMethods.SendInput((uint)events.Length, events, Marshal.SizeOf<NativeMethods.INPUT>());
        if (sent != (uint)events.Length)
        {
            Log.Write($"input: key send rejected {sent}/{events.Length} vk={virtualKey} "
                + $"win32={Marshal.GetLastWin32Error()} foreground={Foreground.Current().Describe()}");
            return false;
        }
        return true;
    }

    private static NativeMethods.INPUT Key(int virtualKey, bool down) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        keyboard = new()
        {
            wVk = (ushort)virtualKey,
            dwFlags = down ? 0u : NativeMethods.KEYEVENTF_KEYUP,
        },
    };

    /// <summary>
    /// With KEYEVENTF_UNICODE, wVk must be 0 and wScan carries the UTF-16 unit.
    /// </summary>
    private static NativeMethods.INPUT Unicode(char character, bool down) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        keyboard = new()
        {
            wVk = 0,
            wScan = character,
            dwFlags = NativeMethods.KEYEVENTF_UNICODE | (down ? 0u : NativeMethods.KEYEVENTF_KEYUP),
        },
    };

    /// <summary>
    /// Puts text on the clipboard and leaves it there, with nothing pasted.
    /// </summary>
    public static bool Copy(string text) => Clipboard.Copy(text);

    internal static class Clipboard
    {
        /// <summary>
        /// Another program may be holding the clipboard. Six tries 20 ms apart give it roughly 120
        /// ms.
        /// </summary>
        private const int Retries = 6;

        /// <summary>
        /// Puts text on the clipboard and says what was there before it.
        /// </summary>
        public static bool TryTake(out ClipboardSnapshot? previous, string text)
        {
            // The snapshot is taken before anything is written. It is null when the clipboard
            // would not open.
            previous = Read();
            var transcript = new ClipboardSnapshot();
            transcript.Take(NativeMethods.CF_UNICODETEXT,
                Encoding.Unicode.GetBytes(text + '\0'));
            var restored = ClipboardRestore.Put(transcript, Writer);
            // The take succeeds only if the clipboard opened and exactly the one format went on.
            return restored.Opened && restored.Put == 1;
        }

        public static bool Copy(string text) => TryTake(out _, text);

        public static void Put(ClipboardSnapshot previous)
        {
            var outcome = ClipboardRestore.Put(previous, Writer);
            var report = $"clipboard: restore took={previous.Count} "
                + $"kept={previous.Kept.Count} dropped={previous.Dropped.Count} put={outcome.Put}";
            Log.Write(outcome.Opened ? report : report + " opened=False");
        }

        internal static readonly IClipboardWriter Writer = new NativeClipboard();

        /// <summary>
        /// Reads every format on the clipboard. Null when the clipboard could
        /// not be opened at all. Formats that cannot be kept are logged and
        /// skipped.
        /// </summary>
        public static ClipboardSnapshot? Read()
        {
            if (!OpenClipboard(out _)) return null;
            // Closing in finally keeps the clipboard from staying locked against every other
            // program if a read throws.
            try { return ReadWhileOpen(); }
            finally { NativeMethods.CloseClipboard(); }
        }

        private static ClipboardSnapshot? ReadWhileOpen()
        {
            var previous = new ClipboardSnapshot();
            var format = 0u;
            // Starting from 0 begins the enumeration, and 0 comes back at the end or on error.
            while ((format = NativeMethods.EnumClipboardFormats(format)) != 0)
            {
                // Formats ClipboardFormats does not copy are still offered to Take, with no bytes.
                if (!(ClipboardFormats.IsCopied(format)
                        ? previous.Take(format, Copy(format))
                        : previous.Take(format, null)))
                {
                    Log.Write($"clipboard: dropped format={format}");
                }
            }
            return previous;
        }

        private static bool OpenClipboard(out int error)
        {
            error = 0;
            for (var attempt = 0; attempt < Retries; attempt++)
            {
                if (NativeMethods.OpenClipboard(IntPtr.Zero)) return true;
                error = Marshal.GetLastWin32Error();
                Thread.Sleep(20);
            }
            return false;
        }

        private static byte[]? Copy(uint format)
        {
            var handle = NativeMethods.GetClipboardData(format);
            if (handle == IntPtr.Zero) return null;
            // Marshal.Copy below takes an Int32 length, so a larger block is
            // not kept.
            var size = NativeMethods.GlobalSize(handle);
            // A block of 0 bytes, or one past int.MaxValue, is treated as unreadable.
            if (size == 0 || size > int.MaxValue) return null;
            var locked = NativeMethods.GlobalLock(handle);
            if (locked == IntPtr.Zero) return null;
            try
            {
                var bytes = new byte[(int)size];
                Marshal.Copy(locked, bytes, 0, bytes.Length);
                return bytes;
            }
            finally { NativeMethods.GlobalUnlock(handle); }
        }

        private static bool PutFormat(uint format, byte[] bytes)
        {
            // SetClipboardData needs movable global memory, which has to be locked before it can
            // be written.
            var handle = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE,
                (UIntPtr)bytes.Length);
            if (handle == IntPtr.Zero) return false;

            var locked = NativeMethods.GlobalLock(handle);
            if (locked == IntPtr.Zero)
            {
                NativeMethods.GlobalFree(handle);
                return false;
            }
            try { Marshal.Copy(bytes, 0, locked, bytes.Length); }
            finally { NativeMethods.GlobalUnlock(handle); }

            if (NativeMethods.SetClipboardData(format, handle) != IntPtr.Zero) return true;

            // On success the clipboard owns the handle and it must not be
            // freed; on failure it does not, so free it. Never both.
            NativeMethods.GlobalFree(handle);
            return false;
        }

        /// <summary>
        /// The real Win32 clipboard, behind the writer the restore logic uses.
        /// </summary>
        private sealed class NativeClipboard : IClipboardWriter
        {
            /// <summary>
            /// The error is kept here because later calls overwrite the thread's last Win32 error
            /// before the caller can report it.
            /// </summary>
            public int LastError { get; private set; }

            public bool Open()
            {
                if (OpenClipboard(out var error)) return true;
                LastError = error;
                return false;
            }

            public void Close() => NativeMethods.CloseClipboard();

            public bool Empty()
            {
                if (NativeMethods.EmptyClipboard()) return true;
                LastError = Marshal.GetLastWin32Error();
                return false;
            }

            public bool Set(uint format, byte[] bytes)
            {
                if (PutFormat(format, bytes)) return true;
                LastError = Marshal.GetLastWin32Error();
                Log.Write($"clipboard: refused format={format} win32={LastError}");
                return false;
            }
        }
    }
}
