using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Inmost.Core;

namespace Inmost_Windows.Host
{
    // One message window, one icon, the global hotkeys and the popup menu. Nothing else lives here.
    //
    // The window handle is created on the thread that runs the message loop. That is the thread
    // WM_HOTKEY and shell callbacks are delivered to, so the whole object stays on its own thread
    // and the rest of the program talks to it through queues and events.
    internal sealed class TrayIconHost : IDisposable
    {
        /// <summary>
        /// Ids are per window. RegisterChord and WM_HOTKEY treat every id other than the feedback
        /// and paste-last ids as the main toggle chord.
        /// </summary>
        private const int HotkeyId = 1;
        private const int FeedbackHotkeyId = 2;
        private const int PasteLastHotkeyId = 3;
        /// <summary>
        /// These private messages sit in the WM_APP range (0x8000 and up), so they cannot collide
        /// with system messages.
        /// </summary>
        private const uint TrayMessage = 0x8001;
        private const uint RefreshMessage = 0x8002;
        private const uint PostedHotkeyMessage = 0x8003;
        /// <summary>
        /// The shell identifies the icon by window handle and this id together. NewIconData always
        /// sends the pair, so modify and delete reach the icon that add created.
        /// </summary>
        public const uint IconId = 1;
        private const string WindowClass = "InmostTrayWindow";

        private const int MenuToggle = 100;
        private const int MenuSettings = 101;
        private const int MenuQuit = 102;
        private const int MenuPasteLast = 103;
        private const int MenuFeedback = 104;
        private const int MenuInstallUpdate = 105;

        private readonly record struct MenuRow(int Id, string Title, bool Enabled, bool Separator = false);

        private readonly ManualResetEventSlim _ready = new();
        private readonly ConcurrentQueue<(string Title, string Message, bool Warning)> _balloons = new();
        // Chord changes waiting to be registered. Drained on the host thread only.
        private readonly ConcurrentQueue<(int Id, Chord NewChord)> _pendingChords = new();
        private readonly ConcurrentQueue<long> _escapes = new();
        /// <summary>
        /// The cancel key is kept as one int so another thread always reads a modifier set and a
        /// key from the same SetCancelKey call.
        /// </summary>
        private int _cancelPacked = Pack(Chord.CancelDefault);
        private KeyboardWatch? _keyboard;
        public Chord Chord { get; private set; } = Chord.Default;
        public Chord FeedbackChord { get; private set; } = Chord.FeedbackDefault;
        public Chord PasteLastChord { get; private set; } = Chord.PasteLastDefault;
        /// <summary>
        /// These hooks are called each time the menu is built. The defaults mean an unset hook
        /// offers no update and no last text.
        /// </summary>
        public Func<UpdateOffer?> PendingUpdate { get; set; } = () => null;
        public Func<string> LastText { get; set; } = () => string.Empty;
        public Func<DictationState> EscapeState { get; set; } = () => DictationState.Idle;
        public bool HotkeyRegistered { get; private set; }
        public bool FeedbackHotkeyRegistered { get; private set; }
        public bool PasteLastHotkeyRegistered { get; private set; }
        public bool IconAdded { get; private set; }
        public event Action? ToggleRequested;
        public event Action? SettingsRequested;
        public event Action? FeedbackRequested;
        public event Action? PasteLastRequested;
        public event Action? UpdateRequested;
        public event Action<long>? EscapeRequested;
        public event Action? QuitRequested;
        private Thread? _thread;
        /// <summary>
        /// The delegate is held in a field because the function pointer handed to the window class
        /// does not keep the delegate alive. Without the field it could be collected while the
        /// window still calls it.
        /// </summary>
        private NativeMethods.WindowProc? _windowProc;
        private IntPtr _window;
        private IntPtr _icon;
        private uint _taskbarCreatedMessage;
        private volatile bool _recording;
        private volatile string _tooltip = "Inmost";
        private volatile bool _refreshWanted;
        public nint Window => _window;

        // Posts the message the hotkey window acts on, so the self test can fire the toggle
        // without pressing the chord.
        public void PostHotkeyForTest() { if (_window != IntPtr.Zero) NativeMethods.PostMessage(_window, PostedHotkeyMessage, IntPtr.Zero, IntPtr.Zero); }

        /// <summary>
        /// This mimics a version 4 shell callback: the icon id goes in the high word and the click
        /// code in the low word. For example, code 0x0201 becomes 0x10201.
        /// </summary>
        public bool PostClickForTest(uint code)
        {
            if (_window == IntPtr.Zero) return false;
            var lp = (IntPtr)(0x10000ul | code);
            return NativeMethods.PostMessage(_window, TrayMessage, IntPtr.Zero, lp);
        }

        public void Start(Chord chord, Chord feedbackChord, Chord pasteLastChord)
        {
            Chord = chord;
            FeedbackChord = feedbackChord;
            PasteLastChord = pasteLastChord;
            // A background thread does not keep the process alive. The popup menu and shell calls
            // expect an STA thread.
            _thread = new Thread(Run) { IsBackground = true, Name = "inmost-tray" };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            // Start returns after at most 5 seconds even if Run has not finished. Callers learn
            // the outcome from IconAdded and the Registered flags, not from Start.
            _ready.Wait(TimeSpan.FromSeconds(5));
        }

        private void Run()
        {
            try
            {
                var instance = NativeMethods.GetModuleHandle(null);
                _windowProc = WindowProcedure;
                var wndClass = new NativeMethods.WNDCLASSEX
                {
                    cbSize = (uint)Marshal.SizeOf<NativeMethods.WNDCLASSEX>(),
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_windowProc),
                    hInstance = instance,
                    lpszClassName = WindowClass,
                };
                // Registration fails with 0 if the class already exists in this process, so a
                // second Start in the same process stops here.
                if (NativeMethods.RegisterClassEx(ref wndClass) == 0)
                {
                    Log.Write($"tray: RegisterClassEx failed win32={Marshal.GetLastWin32Error()}");
                    // Every exit path sets _ready, so Start is not held for the full timeout.
                    _ready.Set();
                    return;
                }
                // WS_POPUP
                _window = NativeMethods.CreateWindowEx(0, WindowClass, "Inmost", 0x80000000u,
                    0, 0, 0, 0, NativeMethods.HWND_MESSAGE, IntPtr.Zero, instance, IntPtr.Zero);
                if (_window == IntPtr.Zero)
                {
                    Log.Write($"tray: CreateWindowEx failed win32={Marshal.GetLastWin32Error()}");
                    _ready.Set();
                    return;
                }
                // This returns 0 on failure. That is why the check below also requires a nonzero
                // message.
                _taskbarCreatedMessage = NativeMethods.RegisterWindowMessage("TaskbarCreated");
                _icon = LoadAppIcon();
                AddIcon();
                RegisterChord(HotkeyId, Chord);
                RegisterChord(FeedbackHotkeyId, FeedbackChord);
                RegisterChord(PasteLastHotkeyId, PasteLastChord);

                // The callbacks are read on every key, so cancel key and state changes apply
                // without restarting the watch. A heard Escape is only queued here;
                // EscapeRequested is raised from DrainQueues on this thread.
                _keyboard = new KeyboardWatch(() => EscapeState(), () => CancelKey, heardAtMs =>
                {
                    _escapes.Enqueue(heardAtMs);
                    Refresh();
                });
                _keyboard.Start();

                // _ready is set only after the hotkeys are registered, so Start's caller sees the
                // final Registered flags.
                _ready.Set();

                // GetMessage returns 0 for WM_QUIT and -1 on error, and both end the loop.
                while (NativeMethods.GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
                {
                    NativeMethods.TranslateMessage(ref msg);
                    NativeMethods.DispatchMessage(ref msg);
                }
            }
            catch (Exception error)
            {
                Log.Write($"tray: thread failed {error.GetType().Name}: {error.Message}");
                _ready.Set();
            }
        }

        private IntPtr WindowProcedure(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam)
        {
            if (message == TrayMessage)
            {
                switch (TrayClick.Decide(TrayClick.Code(lParam.ToInt64())))
                {
                    case TrayAction.Open:
                        Log.Write($"tray: {TrayClick.Describe(TrayClick.Code(lParam.ToInt64()))}");
                        SettingsRequested?.Invoke();
                        return IntPtr.Zero;
                    case TrayAction.Menu:
                        ShowMenu();
                        return IntPtr.Zero;
                }
                return IntPtr.Zero;
            }
            if (message == PostedHotkeyMessage)
            {
                Log.Write($"hotkey: WM_HOTKEY chord={Chord.Display} (posted by --selftest, not pressed as keys)");
                ToggleRequested?.Invoke();
                return IntPtr.Zero;
            }
            // wParam carries the id passed to RegisterHotKey.
            if (message == 0x0312) // WM_HOTKEY
            {
                var id = (int)(wParam.ToInt64() & 0xFFFF);
                if (id == FeedbackHotkeyId)
                {
                    Log.Write($"hotkey: WM_HOTKEY chord={FeedbackChord.Display} feedback=true");
                    FeedbackRequested?.Invoke();
                    return IntPtr.Zero;
                }
                if (id == PasteLastHotkeyId)
                {
                    Log.Write($"hotkey: WM_HOTKEY chord={PasteLastChord.Display} pasteLast=true");
                    PasteLastRequested?.Invoke();
                    return IntPtr.Zero;
                }
                Log.Write($"hotkey: WM_HOTKEY chord={Chord.Display}");
                ToggleRequested?.Invoke();
                return IntPtr.Zero;
            }
            // TPM_RETURNCMD returns menu picks directly instead of posting them. This branch
            // handles ids that arrive as WM_COMMAND from elsewhere.
            if (message == 0x0111) // WM_COMMAND
            {
                HandleCommand((int)(wParam.ToInt64() & 0xFFFF));
                return IntPtr.Zero;
            }
            if (message == RefreshMessage)
            {
                DrainQueues();
                return IntPtr.Zero;
            }
            // Message 0 is WM_NULL, which ShowMenu posts. If registration failed, the nonzero test
            // keeps every WM_NULL from adding the icon again.
            if (message == _taskbarCreatedMessage && message != 0)
            {
                // Explorer restarting takes every icon with it, so a running copy has to put its own
                // back or the app runs with no way in except Task Manager.
                Log.Write($"tray: explorer restarted, icon added again");
                AddIcon();
                return IntPtr.Zero;
            }
            if (message == 0x0002) // WM_DESTROY
            {
                // WM_QUIT makes GetMessage return 0, so Run returns.
                NativeMethods.PostThreadMessage(NativeMethods.GetCurrentThreadId(), 0x0012u /* WM_QUIT */, IntPtr.Zero, IntPtr.Zero);
                return IntPtr.Zero;
            }
            return NativeMethods.DefWindowProc(hwnd, message, wParam, lParam);
        }

        /// <summary>
        /// Ids not listed here, including 0, are ignored.
        /// </summary>
        private void HandleCommand(int id)
        {
            switch (id)
            {
                case MenuToggle: ToggleRequested?.Invoke(); break;
                case MenuSettings: SettingsRequested?.Invoke(); break;
                case MenuPasteLast: PasteLastRequested?.Invoke(); break;
                case MenuFeedback: FeedbackRequested?.Invoke(); break;
                case MenuInstallUpdate: UpdateRequested?.Invoke(); break;
                case MenuQuit: QuitRequested?.Invoke(); break;
            }
        }

        /// <summary>
        /// The menu is rebuilt on every show, so its rows follow the current recording state, last
        /// text and update offer.
        /// </summary>
        private void ShowMenu()
        {
            var popup = NativeMethods.CreatePopupMenu();
            if (popup == IntPtr.Zero) return;
            try
            {
                foreach (var row in ComposeMenu())
                {
                    if (row.Separator)
                    {
                        NativeMethods.AppendMenuW(popup, 0x0800u /* MF_SEPARATOR */, IntPtr.Zero, string.Empty);
                        continue;
                    }
                    // MF_STRING, greyed with MF_GRAYED when the row is off.
                    var flags = 0x0000u | (row.Enabled ? 0u : 0x0001u);
                    NativeMethods.AppendMenuW(popup, flags, new IntPtr(row.Id), row.Title);
                }
                NativeMethods.GetCursorPos(out var point);
                // Without foreground the popup would stay open when the user clicks elsewhere. The
                // WM_NULL posted afterwards lets the next popup open normally.
                NativeMethods.SetForegroundWindow(_window);
                var chosen = NativeMethods.TrackPopupMenuEx(popup,
                    0x0100u | 0x0002u /* TPM_RETURNCMD | TPM_RIGHTBUTTON */,
                    point.X, point.Y, _window, IntPtr.Zero);
                NativeMethods.PostMessage(_window, 0u /* WM_NULL */, IntPtr.Zero, IntPtr.Zero);
                // A dismissed menu returns 0. Real ids start at 100.
                if (chosen > 0) HandleCommand(chosen);
            }
            finally
            {
                NativeMethods.DestroyMenu(popup);
            }
        }

        // TrayMenu.Rows decides the rows. This only turns actions into the ids the shell hands
        // back, and rows without an action into separators.
        private List<MenuRow> ComposeMenu() => TrayMenu.Rows(
                _recording,
                !string.IsNullOrWhiteSpace(LastText()),
                PendingUpdate())
            .Select(row => row.Action is { } action
                ? new MenuRow(IdOf(action), row.Title, row.Enabled)
                : new MenuRow(0, string.Empty, false, Separator: true))
            .ToList();

        /// <summary>
        /// Each new TrayMenuAction needs an id here and a case in HandleCommand, or showing the
        /// menu throws.
        /// </summary>
        private static int IdOf(TrayMenuAction action) => action switch
        {
            TrayMenuAction.Toggle => MenuToggle,
            TrayMenuAction.PasteLast => MenuPasteLast,
            TrayMenuAction.Settings => MenuSettings,
            TrayMenuAction.Feedback => MenuFeedback,
            TrayMenuAction.InstallUpdate => MenuInstallUpdate,
            TrayMenuAction.Quit => MenuQuit,
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, "every menu action has an id"),
        };

        // Greyed-out rows are written as "Title (off)".
        public void LogMenu() => Log.Write("tray: menu " + DescribeMenu());

        /// <summary>
        /// This calls the same LastText and PendingUpdate hooks as the menu does, on whatever
        /// thread calls LogMenu.
        /// </summary>
        private string DescribeMenu() => string.Join(" | ", ComposeMenu()
            .Where(row => !row.Separator)
            .Select(row => row.Enabled ? row.Title : row.Title + " (off)"));

        /// <summary>
        /// This runs only on the host thread, from Run and DrainQueues, which is why the Set*Chord
        /// methods queue instead of calling it.
        /// </summary>
        private void RegisterChord(int id, Chord chord)
        {
            var registered = id == FeedbackHotkeyId ? FeedbackHotkeyRegistered
                : id == PasteLastHotkeyId ? PasteLastHotkeyRegistered : HotkeyRegistered;
            if (registered)
            {
                // The same id cannot be registered twice, so the old chord is released first. If
                // the new chord is refused, the action has no hotkey, its Registered flag is
                // false, and the chord property keeps the old value.
                NativeMethods.UnregisterHotKey(_window, id);
            }
            // With MOD_NOREPEAT, holding the chord sends one WM_HOTKEY rather than a stream of
            // toggles.
            var ok = NativeMethods.RegisterHotKey(_window, id, (uint)chord.Modifiers | 0x4000u /* MOD_NOREPEAT */, chord.VirtualKey);
            if (id == FeedbackHotkeyId)
            {
                FeedbackHotkeyRegistered = ok;
                if (ok) { FeedbackChord = chord; Log.Write($"hotkey: registered chord={chord.Display} feedback=true"); }
                else Log.Write($"hotkey: feedback chord is taken chord={chord.Display} win32={Marshal.GetLastWin32Error()}");
                return;
            }
            if (id == PasteLastHotkeyId)
            {
                PasteLastHotkeyRegistered = ok;
                if (ok) { PasteLastChord = chord; Log.Write($"hotkey: registered chord={chord.Display} pasteLast=true"); }
                else Log.Write($"hotkey: paste-last chord is taken chord={chord.Display} win32={Marshal.GetLastWin32Error()}");
                return;
            }
            // Only the main chord updates the tooltip and shows a balloon. The other two only log.
            HotkeyRegistered = ok;
            if (ok)
            {
                Chord = chord;
                Log.Write($"hotkey: registered chord={chord.Display}");
                SetTooltip("Inmost — " + chord.Display);
                return;
            }
            var error = Marshal.GetLastWin32Error();
            Log.Write($"hotkey: chord is taken chord={chord.Display} win32={error}");
            SetTooltip("Inmost — " + chord.Display + " is taken by another app");
            Notify("Inmost cannot use that chord",
                chord.Display + " is already taken by another app. Pick another chord in Settings.", warning: true);
        }

        /// <summary>
        /// These may be called from any thread. Before the window exists, nothing is posted and the
        /// chord waits in the queue until a later Refresh.
        /// </summary>
        public void SetChord(Chord chord)
        {
            _pendingChords.Enqueue((HotkeyId, chord));
            Refresh();
        }

        public void SetFeedbackChord(Chord chord)
        {
            _pendingChords.Enqueue((FeedbackHotkeyId, chord));
            Refresh();
        }

        public void SetPasteLastChord(Chord chord)
        {
            _pendingChords.Enqueue((PasteLastHotkeyId, chord));
            Refresh();
        }

        /// <summary>
        /// Nothing is registered for the cancel key; the keyboard watch reads the new value on its
        /// next key.
        /// </summary>
        public void SetCancelKey(Chord chord)
        {
            Volatile.Write(ref _cancelPacked, Pack(chord));
            Refresh();
        }

        // Escape does not come from RegisterHotKey. The keyboard watch reads the cancel key from here.
        private Chord CancelKey
        {
            get
            {
                var packed = Volatile.Read(ref _cancelPacked);
                return new Chord((ChordModifiers)(packed >> 8), (uint)(packed & 0xFF));
            }
        }

        /// <summary>
        /// Modifiers go above the low 8 bits and the virtual key in them. For example, modifiers 2
        /// with key 27 gives (2 &lt;&lt; 8) | 27 = 539. The unpack masks the key with 0xFF.
        /// </summary>
        private static int Pack(Chord chord) => ((int)chord.Modifiers << 8) | (int)chord.VirtualKey;

        public void SetRecording(bool recording)
        {
            _recording = recording;
            SetTooltip(recording ? "Inmost — listening" : "Inmost — " + Chord.Display);
        }

        public void SetTooltip(string text)
        {
            _tooltip = text;
            Refresh();
        }

        public void Notify(string title, string message, bool warning = false)
        {
            Log.Write($"tray: notify warning={warning} title=\"{title}\" message=\"{message}\"");
            _balloons.Enqueue((title, message, warning));
            Refresh();
        }

        /// <summary>
        /// The flag is set before posting so the drain sees it. Extra posts find empty queues and a
        /// cleared flag, and do nothing.
        /// </summary>
        private void Refresh()
        {
            _refreshWanted = true;
            if (_window != IntPtr.Zero) NativeMethods.PostMessage(_window, RefreshMessage, IntPtr.Zero, IntPtr.Zero);
        }

        private void DrainQueues()
        {
            // Chords are registered before the flag check, so the tooltip and balloon
            // RegisterChord asks for go out in this same pass.
            while (_pendingChords.TryDequeue(out var pending))
            {
                RegisterChord(pending.Id, pending.NewChord);
            }
            while (_escapes.TryDequeue(out var heardAtMs))
            {
                EscapeRequested?.Invoke(heardAtMs);
            }
            if (!_refreshWanted) return;
            _refreshWanted = false;
            // With version 4 the tooltip shows only if NIF_SHOWTIP is set. The tooltip goes first,
            // then each queued balloon as its own modify.
            ModifyIcon(0x84u /* NIF_TIP | NIF_SHOWTIP */, string.Empty, string.Empty, 0);
            while (_balloons.TryDequeue(out var balloon))
            {
                ModifyIcon(0x10u /* NIF_INFO */, balloon.Title, balloon.Message,
                    balloon.Warning ? 2u /* NIIF_WARNING */ : 1u /* NIIF_INFO */);
            }
        }

        private void AddIcon()
        {
            var data = NewIconData();
            data.uFlags = 0x87u; // NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP
            data.uCallbackMessage = TrayMessage;
            data.hIcon = _icon;
            // The shell fields are fixed buffers that include the terminating null: tip 128, info
            // title 64, info 256. Hence 127, 63 and 255.
            data.szTip = Trim(_tooltip, 127);
            // This fails if Explorer is not up. IconAdded then stays false until a TaskbarCreated
            // re-add succeeds.
            if (!NativeMethods.Shell_NotifyIconW(0u /* NIM_ADD */, ref data))
            {
                Log.Write($"tray: icon add failed win32={Marshal.GetLastWin32Error()}");
                return;
            }
            // Version 4 is what makes the shell send tidy click codes instead of raw mouse messages.
            var versioned = NewIconData();
            versioned.uVersionOrTimeout = 4u;
            if (!NativeMethods.Shell_NotifyIconW(4u /* NIM_SETVERSION */, ref versioned))
            {
                Log.Write($"tray: version 4 refused win32={Marshal.GetLastWin32Error()}");
            }
            IconAdded = true;
            Log.Write("tray: icon added");
            ModifyIcon(0x84u /* NIF_TIP | NIF_SHOWTIP */, string.Empty, string.Empty, 0);
        }

        private void ModifyIcon(uint flags, string title, string message, uint info)
        {
            if (_window == IntPtr.Zero) return;
            var data = NewIconData();
            data.uFlags = flags;
            // The shell reads only the fields named in flags, so the others stay empty.
            if ((flags & 0x02u) != 0) data.hIcon = _icon;
            if ((flags & 0x04u) != 0) data.szTip = Trim(_tooltip, 127);
            if ((flags & 0x10u) != 0)
            {
                data.szInfoTitle = Trim(title, 63);
                data.szInfo = Trim(message, 255);
                data.dwInfoFlags = info;
            }
            if (!NativeMethods.Shell_NotifyIconW(1u /* NIM_MODIFY */, ref data))
            {
                Log.Write($"tray: icon modify failed win32={Marshal.GetLastWin32Error()}");
            }
        }

        private NativeMethods.NOTIFYICONDATA NewIconData() => new()
        {
            cbSize = (uint)Marshal.SizeOf<NativeMethods.NOTIFYICONDATA>(),
            hWnd = _window,
            uID = IconId,
            szTip = string.Empty,
            szInfo = string.Empty,
            szInfoTitle = string.Empty,
        };

        /// <summary>
        /// A 300-character message keeps its first 255 characters; shorter text is returned as is.
        /// </summary>
        private static string Trim(string value, int max) => value.Length <= max ? value : value[..max];

        private static IntPtr LoadAppIcon()
        {
            // The small icon embedded in the executable, or the stock application icon.
            try
            {
                var path = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(path))
                {
                    // ExtractIconEx returns both sizes. The large handle is destroyed because only
                    // the small one is used.
                    if (NativeMethods.ExtractIconExW(path, 0, out var large, out var small, 1) > 0)
                    {
                        if (large != IntPtr.Zero) NativeMethods.DestroyIcon(large);
                        if (small != IntPtr.Zero) return small;
                    }
                }
            }
            catch { }
            // With no module, LoadIcon returns a shared system icon.
            return NativeMethods.LoadIconW(IntPtr.Zero, new IntPtr(32512)); // IDI_APPLICATION
        }

        public void Dispose()
        {
            try
            {
                // The keyboard watch is stopped first so no more Escapes are queued.
                _keyboard?.Dispose();
                _keyboard = null;
                if (_window != IntPtr.Zero)
                {
                    if (HotkeyRegistered) NativeMethods.UnregisterHotKey(_window, HotkeyId);
                    if (FeedbackHotkeyRegistered) NativeMethods.UnregisterHotKey(_window, FeedbackHotkeyId);
                    if (PasteLastHotkeyRegistered) NativeMethods.UnregisterHotKey(_window, PasteLastHotkeyId);
                    var data = NewIconData();
                    // NIM_DELETE removes the icon now instead of leaving it until the pointer
                    // passes over it.
                    NativeMethods.Shell_NotifyIconW(2u /* NIM_DELETE */, ref data);
                    IconAdded = false;
                    // WM_DESTROY posts WM_QUIT, which ends Run's loop.
                    NativeMethods.DestroyWindow(_window);
                    _window = IntPtr.Zero;
                }
            }
            catch { }
            _ready.Dispose();
        }
    }
}
