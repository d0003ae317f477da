using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Inmost.Core;

namespace Inmost_Windows;

public partial class App : Application
{
    internal static Host.TrayIconHost? Tray { get; private set; }
    internal static EngineClient? Engine { get; private set; }
    internal static Host.DictationController? Dictation { get; private set; }
    internal static Host.Updater? Updates { get; private set; }
    internal static TakeHistory History { get; } = new(InmostPaths.HistoryFile);
    internal static WordsStore Words { get; } = new(InmostPaths.WordsFile);
    internal static ModelDownloads Downloads { get; } = new();
    internal static FeedbackPipe? Feedback { get; private set; }
    public static Settings? Settings { get; private set; }
    internal static string InstallID { get; private set; } = string.Empty;
    internal static string BuildStamp { get; private set; } = "unknown";
    private static Mutex? _single;
    private string _selfHash = string.Empty;
    private DispatcherQueue? _ui;
    private MainWindow? _window;
    private CaptureWindow? _indicator;
    private int _shutdown;
    private bool _selftestPaste;

    /// <summary>True on probe launches, which never write <c>settings.json</c> back.</summary>
    private bool _probeOnly;

    public App()
    {
        InitializeComponent();
    }

    // APPLY CHANGES

    /// <summary>
    /// Validates a settings object, writes it to disk, and pushes it to the components that
    /// read settings at startup.
    ///
    /// <para>The chord is registered the moment it is accepted, because a user who just picked
    /// a working chord expects it to work.</para>
    ///
    /// <para>Model and language are read by the next dictation, so there is nothing to tell
    /// the engine.</para>
    /// </summary>
    public static bool Apply(Settings settings, out string error)
    {
        error = string.Empty;
        var current = Settings; // the copy the running build is working from

        var chordChanged = !settings.Chord.Equals(current.Chord, StringComparison.OrdinalIgnoreCase);
        var modelChanged = !settings.Model.Equals(current.Model, StringComparison.OrdinalIgnoreCase);
        var themeChanged = settings.ParsedTheme() != current.ParsedTheme();

        Chord chord = default;
        if (chordChanged || !Chord.TryParse(settings.Chord, out chord))
        {
            if (!Chord.TryParse(settings.Chord, out chord) || !chord.IsUsable)
            {
                error = "That is not a chord Inmost can register. Use a modifier and a key, like Ctrl+Alt+Space.";
                return false;
            }
        }
        else chord = current.ParsedChord();

        var feedbackChordChanged = !settings.FeedbackChord.Equals(current.FeedbackChord, StringComparison.OrdinalIgnoreCase);
        var feedbackChord = current.ParsedFeedbackChord();
        if (feedbackChordChanged
            && (!Chord.TryParse(settings.FeedbackChord, out feedbackChord) || !feedbackChord.IsUsable))
        {
            error = "That is not a chord Inmost can register. Use a modifier and a key, like Ctrl+Alt+F.";
            return false;
        }

        var pasteLastChordChanged = !settings.PasteLastChord.Equals(current.PasteLastChord, StringComparison.OrdinalIgnoreCase);
        var pasteLastChord = current.ParsedPasteLastChord();
        if (pasteLastChordChanged
            && (!Chord.TryParse(settings.PasteLastChord, out pasteLastChord) || !pasteLastChord.IsUsable))
        {
            error = "That is not a chord Inmost can register. Use a modifier and a key, like Win+Alt+V.";
            return false;
        }

        var cancelKeyChanged = !settings.CancelKey.Equals(current.CancelKey, StringComparison.OrdinalIgnoreCase);
        var cancelKey = current.ParsedCancelKey();
        if (cancelKeyChanged
            && !Chord.TryParseCancel(settings.CancelKey, out cancelKey))
        {
            error = "That is not a key Inmost can watch. Press one key, like Escape, or a chord like Ctrl+Escape.";
            return false;
        }

        // A newly chosen model has to be on disk, and the language has to be one the model
        // understands.
        if (modelChanged && !EngineCatalog.IsInstalled(settings.Model))
        {
            error = $"The {EngineCatalog.NameOf(settings.Model)} model is not downloaded. Pick one that is.";
            return false;
        }

        if (!EngineCatalog.CanDo(settings.Model, settings.Language))
        {
            var row = EngineCatalog.Find(settings.Model);
            error = row is null
                ? $"This build has no model called \"{settings.Model}\". Pick one from the list."
                : $"{EngineCatalog.NameOf(settings.Model)} is English only. Pick a model that speaks another language, or set the language back to English.";
            return false;
        }

        settings.Language = Settings.NormalizeLanguage(settings.Language);
        settings.WakeWordWord = WakeWords.Chosen(settings.WakeWordWord);

        // Written back in canonical form, so a hand-edited "ctrl+ALT+space" is corrected on
        // the next save.
        settings.Chord = chord.Display;
        settings.FeedbackChord = feedbackChord.Display;
        settings.PasteLastChord = pasteLastChord.Display;
        settings.CancelKey = cancelKey.Display;

        if (!settings.Save())
        {
            error = $"Could not write {InmostPaths.SettingsFile}.";
            return false;
        }

        Settings = settings;

        // The wake listener follows the saved switch.
        Dictation.ApplyWake();

        if (chordChanged) Tray?.SetChord(chord);
        if (feedbackChordChanged) Tray?.SetFeedbackChord(feedbackChord);
        if (pasteLastChordChanged) Tray?.SetPasteLastChord(pasteLastChord);
        if (cancelKeyChanged) Tray?.SetCancelKey(cancelKey);

        Neon.Theme = settings.ParsedTheme();
        if (themeChanged)
        {
            // Both surfaces cache their brushes and redraw only on their own paint, so a
            // theme switch repaints them here.
            (Application.Current as App)?.Reink();
            (Application.Current as App)?.RepaintChrome();
        }

        Log.Write(
            $"settings: saved chord={settings.Chord} feedbackChord={settings.FeedbackChord} " +
            $"pasteLastChord={settings.PasteLastChord} cancelKey={settings.CancelKey} model={settings.Model} " +
            $"language={(settings.Language.Length == 0 ? "automatic" : settings.Language)} bubble={settings.ShowBubble} meter={settings.ShowMeter} theme={Palettes.Id(settings.ParsedTheme())} " +
            $"wakeWord={settings.WakeWord}:{settings.WakeWordWord} " +
            $"placement={settings.Placement} bubbleOrigin={(settings.BubbleOrigin.Length == 0 ? "none" : settings.BubbleOrigin)} " +
            $"rules=dropFillers:{settings.DropFillers} " +
            $"spokenPunctuation:{settings.SpokenPunctuation} capitalize:{settings.Capitalise} " +
            $"endWithPeriod:{settings.EndWithPeriod}");
        return true;
    }

    /// <summary>True when the process started with <c>--contrast-cold</c>, which forces high
    /// contrast before the window opens.</summary>
    internal static bool ColdProbe { get; private set; }

    /// <summary>Repaints the chrome of the open window: controls are repainted, pressed looks
    /// are cleared, and the window is rebuilt.</summary>
    internal void RepaintChrome()
    {
        _ui?.TryEnqueue(() =>
        {
            Kit.PaintControls();
            var cleared = _window?.Content is { } content ? Kit.Unpress(content) : 0;
            _window?.Refresh();
            Log.Write($"kit: high contrast={Kit.HighContrast} cleared {cleared} press(es), window rebuilt");
        });
    }

    /// <summary>Pushes the current design's surface colours into the window and the bubble.</summary>
    internal void Reink()
    {
        _window?.Reink();
        _indicator?.Reink();
    }

    /// <summary>Remembers where the user dropped the bubble, as a free placement with its
    /// origin. Probe runs write nothing.</summary>
    private void RememberBubbleCorner(BubbleSpot spot)
    {
        if (_probeOnly)
        {
            Log.Write("settings: the dragged bubble corner was not written (probe run)");
            return;
        }

        var settings = Settings.Copy();
        settings.Placement = BubblePlacements.Id(BubblePlacement.Custom);
        settings.BubbleOrigin = BubbleOrigins.Format(spot);

        if (!Apply(settings, out var failure))
            Log.Write($"settings: refused the dragged bubble corner ({failure})");
    }

    /// <summary>Puts the settings back to their defaults.</summary>
    public static bool ResetSettings(out string error)
    {
        Log.Write("settings: reset to defaults");
        return Apply(new Settings(), out error);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _ui = DispatcherQueue.GetForCurrentThread();

        // WINDOWS HOST

        InmostPaths.EnsureFolders();
        Log.Rotate();
        Settings = Settings.Load();
        Neon.Theme = Settings.ParsedTheme();

        var commandLine = Environment.GetCommandLineArgs().Skip(1).ToArray();
        _probeOnly = ProbeMode.IsProbeOnly(commandLine);

        // Settled before the window opens, so the first frame already uses it.
        if (commandLine.Contains("--contrast-cold"))
        {
            Kit.OverrideHighContrast = true;
            ColdProbe = true;
        }

        if (commandLine.Length >= 2 && commandLine[0] == "--insert-test")
        {
            var ok = Host.Insertion.Insert(commandLine[1]);
            var foreground = Host.Foreground.Current();
            Log.Write($"inserttest: result={ok} text=\"{commandLine[1]}\" foreground={foreground.Describe()}");
            Shutdown(ok ? 0 : 1);
            return;
        }

        _selftestPaste = commandLine.Contains("--paste");

        Log.Write($"shell: start version={AppVersion.Of<App>()} args=\"{string.Join(' ', commandLine)}\"");
        _selfHash = SelfHash();
        Log.Write($"shell: build configuration={ThisConfiguration} sha256={_selfHash}");

        // Eight hex digits are plenty to keep two builds apart on the same machine.
        BuildStamp = $"{ThisConfiguration} {_selfHash[..Math.Min(8, _selfHash.Length)]}";

        if (Host.NativeMethods.SessionIsLocked())
            Log.Write("session: locked, synthetic input and the clipboard are unavailable");

        // Artifact work never claims the single instance or touches the network.
        if (commandLine.Length >= 1
            && commandLine[0] is "--ramp-check" or "--manifest" or "--artifact-verify" or "--update-test")
        {
            RunArtifactCommand(commandLine);
            return;
        }

        _single = new Mutex(true, InmostPaths.SingleInstanceName, out var first);
        if (!first)
        {
            Log.Write($"shell: another Inmost is already running on {InmostPaths.Root}, leaving this one to it");
            Shutdown(0);
            return;
        }

        Tray = new Host.TrayIconHost();
        Tray.ToggleRequested += () => OnUi(() => Dictation?.Toggle());
        Tray.SettingsRequested += () => OnUi(ShowWindow);
        Tray.FeedbackRequested += () => OnUi(ShowFeedback);
        Tray.PasteLastRequested += () => OnUi(() => PasteLast());
        Tray.QuitRequested += () => OnUi(() => Shutdown(0));

        // Escape is offered to the running dictation, asked at the moment it is pressed.
        Tray.EscapeState = static () => Dictation!.EscapeState;
        Tray.EscapeRequested += heardAtMs => OnUi(() =>
            Dictation!.Escape(heardAtMs));

        // Harness launches leave the hotkeys unregistered.
        if (!ProbeMode.IsHarness(commandLine))
        {
            Tray.Start(Settings.ParsedChord(), Settings.ParsedFeedbackChord(), Settings.ParsedPasteLastChord());
        }

        Feedback = new FeedbackPipe(new FeedbackClient(), new FeedbackOutbox(InmostPaths.OutboxDir));
        InstallID = FeedbackInstallID.Read(InmostPaths.InstallIDFile);
        if (!_probeOnly)
            FlushOutbox();

        Engine = new EngineClient();
        Dictation = new Host.DictationController(Tray, Engine);
        Tray.LastText = () => Dictation.LastText;
        Updates = new Host.Updater(AppVersion.Of<App>())
        {
            Post = OnUi,
            Quit = () => Shutdown(0),
            Changed = () => Tray.LogMenu(),
        };
        Tray.PendingUpdate = () => Updates.Offer;
        Tray.UpdateRequested += () => OnUi(Updates.Install);
        Dictation.AutoStopMinutes = () => Settings.ParsedAutoStop();
        Tray.LogMenu();

        // AUTO UPDATE   Probe runs and installs under another root never check.
        Updates.Start(!_probeOnly && InmostPaths.IsDefaultRoot);

        Dictation.Rules = () => Settings.Rules();
        Dictation.Language = () => Settings.Language;
        Dictation.Model = () => Settings.Model;
        Dictation.Trial = () => TrialClock.Read(DateTimeOffset.Now);
        Dictation.FirstUse = () => TrialClock.Record(DateTimeOffset.Now);

        // WAKE WORD
        Dictation.WakeOn = () => Settings.WakeWord;
        Dictation.WakeWord = () => Settings.WakeWordWord;
        Dictation.WakeStart = WakeFromWord;
        Dictation.ApplyWake();

        // SIGNED IN    A dictation needs a live session with a plan.
        Dictation.Licensed = () =>
        {
            var held = Host.AccountSessionStore.Load();
            return held is { } pair && pair.Session.IsLive(DateTimeOffset.Now)
                && !string.IsNullOrWhiteSpace(pair.View?.Plan);
        };
        Dictation.AskForAccount = () => OnUi(ShowAccount);

        // SPELLING    The swaps are read per take, so a word added between takes is used
        // on the next one.
        Dictation.Spell = text => RewriteSpelling.Apply(Words.Current(), text);

        // TIDY WITH AI    A take goes through the local model when it is chosen, and every
        // way the model can fail to answer leaves the take exactly as dictation wrote it.
        Dictation.Rewrite = async text =>
        {
            if (Settings.ParsedRewriteEngine() != RewriteEngine.Local) return text;
            if (RewriteRow() is not { } model)
            {
                if (StartupState.FirstTime(RewriteCatalog.Unnamed(Settings.RewriteModel)))
                    Log.Write($"rewrite: {RewriteCatalog.Unnamed(Settings.RewriteModel)}; takes go out as dictated");
                return text;
            }

            // A chosen model whose file is missing is skipped quietly.
            if (!RewriteCatalog.IsInstalled(model.Id))
            {
                if (StartupState.FirstTime($"{model.Id} is not on this PC"))
                    Log.Write($"rewrite: {model.Id} is chosen and its file is not on this PC; takes go out as dictated");
                return text;
            }

            if (!await RewriteHost.EnsureAsync(model.Id, RewriteClient.Deadline))
            {
                if (RewriteHost.Starting)
                {
                    // Still loading: the take goes out untouched, and a note is left for
                    // the bubble.
                    Dictation.PendingNote = StartupState.TakeNote(RewriteHost.Starting);
                }
                else Log.Write($"rewrite: {RewriteHost.LastError}; the take went out as dictated");
                return text;
            }

            return await TakeRewriteAsync(text, RewriteContract.Port);
        };

        Dictation.Notice = sentence => OnUi(() => _indicator?.ShowNote(sentence));
        Dictation.Kept = (text, _) => History.Keep(Settings, text, id: Guid.NewGuid().ToString(), at: DateTimeOffset.Now);
        Dictation.StateChanged += state =>
        {
            Log.Write($"shell: state {state}");
            ShowIndicator(state);
        };

        if (commandLine.Contains("--selftest"))
        {
            RunSelfTest();
            return;
        }

        if (commandLine.Contains("--mic-probe"))
        {
            RunMicProbe();
            return;
        }

        if (commandLine.Contains("--capture-roll-test"))
        {
            RunCaptureRollProbe();
            return;
        }

        if (commandLine.Contains("--capture-restart-test"))
        {
            RunCaptureRestartProbe();
            return;
        }

        if (commandLine.Contains("--capture-keepalive-test"))
        {
            RunCaptureKeepaliveProbe();
            return;
        }

        if (commandLine.Contains("--tour"))
        {
            RunTour();
            return;
        }

        if (commandLine.Contains("--contrast-cold"))
        {
            RunColdContrastProbe();
            return;
        }

        if (commandLine.Contains("--contrast-test"))
        {
            RunContrastProbe();
            return;
        }

        if (commandLine.Contains("--history-test"))
        {
            RunHistoryCheck();
            return;
        }

        if (commandLine.Contains("--search-test"))
        {
            RunSearchCheck();
            return;
        }

        if (commandLine.Contains("--rewrite-models-test"))
        {
            RunRewriteModelsCheck();
            return;
        }

        if (commandLine.Contains("--rewrite-host-test"))
        {
            RunRewriteHostCheck();
            return;
        }

        if (commandLine.Contains("--setup-repeat-test"))
        {
            RunSetupRepeatCheck();
            return;
        }

        if (commandLine.Contains("--models-test"))
        {
            RunModelsCheck();
            return;
        }

        if (commandLine.Contains("--models-download-test"))
        {
            RunModelDownloadCheck();
            return;
        }

        if (commandLine.Contains("--meter-probe"))
        {
            RunMeterProbe();
            return;
        }

        if (commandLine.Contains("--escape-test"))
        {
            RunEscapeProbe();
            return;
        }

        if (commandLine.Any(a => a.StartsWith("--escape", StringComparison.Ordinal)))
        {
            Log.Write("usage: Inmost.exe --escape-test (unknown flag: " +
                      string.Join(' ', commandLine.Where(a => a.StartsWith("--escape", StringComparison.Ordinal))) + ")");
            Shutdown(2);
            return;
        }

        if (commandLine.Contains("--reset-probe"))
        {
            RunResetProbe();
            return;
        }

        if (commandLine.Contains("--pill-place-test"))
        {
            RunPlaceTest();
            return;
        }

        if (commandLine.Contains("--pill-drop-test"))
        {
            RunDropCheck();
            return;
        }

        if (commandLine.Length >= 3 && commandLine[0] == "--pill-drag-test"
            && int.TryParse(commandLine[1], out var dragDx) && int.TryParse(commandLine[2], out var dragDy))
        {
            RunDragTest(dragDx, dragDy);
            return;
        }

        if (commandLine.Contains("--pill-drag-test"))
        {
            Log.Write("usage: Inmost.exe --pill-drag-test <dx> <dy>, both whole numbers");
            Shutdown(2);
            return;
        }

        if (commandLine.Contains("--heard-nothing-test"))
        {
            RunHeardNothingTest();
            return;
        }

        if (commandLine.Contains("--pill-first-window-test"))
        {
            RunPillFirstWindowTest();
            return;
        }

        if (commandLine.Contains("--tray-double-click-test"))
        {
            RunTrayDoubleClickTest();
            return;
        }

        if (commandLine.Contains("--permissions-test"))
        {
            RunPermissionsCheck();
            return;
        }

        if (commandLine.Contains("--account-test"))
        {
            RunAccountCheck();
            return;
        }

        if (commandLine.Contains("--google-signin-test"))
        {
            RunGoogleSignInCheck();
            return;
        }

        if (commandLine.Contains("--bubble-test"))
        {
            RunBubbleCheck();
            return;
        }

        if (commandLine.Contains("--feedback-test"))
        {
            RunFeedbackCheck();
            return;
        }

        if (commandLine.Contains("--dictation-test"))
        {
            RunDictationCheck();
            return;
        }

        if (commandLine.Contains("--wake-test"))
        {
            RunWakeCheck();
            return;
        }

        if (commandLine.Contains("--rewrite-test"))
        {
            RunRewriteCheck();
            return;
        }

        if (commandLine.Length >= 2 && commandLine[0] == "--transcribe-file")
        {
            RunTranscribeFile(commandLine[1]);
            return;
        }

        if (commandLine.Contains("--background"))
        {
            Log.Write("shell: background start, tray only");
            StartEngineAndShow(show: false);
            return;
        }

        StartEngineAndShow();
    }

    /// <summary>
    /// Runs the escape probe against the live controller and exits with its result.
    /// </summary>
    private async void RunEscapeProbe()
    {
        _probeOnly = true;
        Log.Write($"escape probe: build sha256={SelfHash()} at {Environment.ProcessPath}");
        var failed = await Host.EscapeProbe.RunAsync(
            Dictation!, _ui!, Settings!.ParsedChord(), Tray!.HotkeyRegistered, ClosePill);
        Shutdown(failed);
    }

    /// <summary>Posts a close message to the pill's window.</summary>
    private bool ClosePill()
    {
        const uint WmClose = 0x0010;
        var pill = _indicator;
        if (pill is null) return false;
        var handle = WinRT.Interop.WindowNative.GetWindowHandle(pill);
        var posted = Host.NativeMethods.PostMessage(handle, WmClose, nint.Zero, nint.Zero);
        Log.Write($"escape probe: closing the pill hwnd=0x{handle:X} wmClose={posted}");
        return true;
    }

    /// <summary>
    /// Runs Windows UI work on the single UI thread, whatever thread the work came from.
    ///
    /// <para>Chord events arrive on the listener thread. Before the dispatcher exists, which
    /// is only true during startup, the work has to run where it landed.</para>
    /// </summary>
    private void OnUi(Action action)
    {
        if (_ui is null)
        {
            action();
            return;
        }

        _ui.TryEnqueue(() => action());
    }

    // MENU ACTIONS

    /// <summary>
    /// Pastes the last taken text into the app in front, through the same insertion every
    /// dictation uses.
    /// </summary>
    public bool PasteLast()
    {
        var text = Dictation?.LastText ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            Log.Write("menu: paste last skipped reason=\"nothing dictated yet this session\"");
            return false;
        }

        var inserted = Host.Insertion.Insert(text);
        Log.Write($"menu: paste last chars={text.Length} ok={inserted}");
        Tray!.LogMenu();
        return inserted;
    }

    private MainWindow? TheWindow() => _window;

    /// <summary>
    /// Opens the window on the account tab.
    /// </summary>
    private void ShowAccount()
    {
        Log.Write("trial: the page opens at the account tab");
        ShowWindow();
        _window?.OpenAccount();
    }

    private void ShowWindow()
    {
        if (_window is null)
        {
            _window = new MainWindow();
            _window.Closed += (_, _) =>
            {
                Log.Write("shell: window closed, still in the tray");
                _window = null;
            };
        }

        _window.Activate();
        _window.EnsureNotAlwaysOnTop();
    }

    private void ShowFeedback()
    {
        Log.Write("feedback: composer requested");
        ShowWindow();
        _window?.OpenFeedback();
    }

    // FEEDBACK

    /// <summary>The constants that travel with every report and are not anything the user
    /// wrote: the anonymous id, this build, Windows, and the two log reads. Each read is
    /// deferred, so nothing blocks opening the window.</summary>
    internal static FeedbackPayload.Source FeedbackSource() => new(
        InstallID,
        AppVersion.Of<App>(),
        BuildStamp,
        Environment.OSVersion.Version.ToString(),
        RuntimeInformation.OSArchitecture.ToString(),
        () => Log.Tail(FeedbackLimits.MaxLogs),
        () => Dictation?.LastText ?? string.Empty);

    /// <summary>Sends one report through the process's pipe.</summary>
    internal static Task<FeedbackSendResult> SubmitFeedback(FeedbackPayload payload)
        => Feedback!.SubmitAsync(payload);

    /// <summary>Sends whatever an earlier failed send left on disk. Off the UI thread, because
    /// a slow or dead link must never hold up the tray.</summary>
    private void FlushOutbox()
    {
        _ = Task.Run(async () =>
        {
            var left = await Feedback!.FlushAsync();
            Log.Write($"feedback: launch flush left={left}");
        });
    }

    /// <summary>
    /// Warms the capture stream and then makes sure the engine is up with its model loaded.
    ///
    /// <para>The capture warm-up runs on its own, so a slow model load cannot hold it up.</para>
    /// </summary>
    private async void StartEngineAndShow(bool show = true)
    {
        if (show) ShowWindow();

        _ = Task.Run(async () =>
        {
            var ms = await Dictation!.WarmCaptureAsync();
            Log.Write(ms < 0 ? "capture: warm-up did not run" : $"capture: warmed in {ms}ms at launch");
        });

        // The rewrite model is started at launch so the first take does not pay for a model
        // load. Nothing blocks on it and a failure is only logged.
        _ = Task.Run(async () =>
        {
            if (Settings.ParsedRewriteEngine() != RewriteEngine.Local) return;
            if (RewriteRow() is not { } model)
            {
                Log.Write($"rewrite: {RewriteCatalog.Unnamed(Settings.RewriteModel)}");
                return;
            }
            if (!RewriteCatalog.IsInstalled(model.Id))
            {
                Log.Write($"rewrite: no weights for {model.Id}; the take stays on the rules");
                return;
            }
            if (!await RewriteHost.EnsureAsync(model.Id, RewriteContract.ReadinessDeadline))
            {
                Log.Write($"rewrite: model not ready ({RewriteHost.LastError})");
                return;
            }

            var (answered, note) = await RewriteClient.ProbeAsync(
                RewriteContract.Port, EngineToken.Ensure(),
                RewriteContract.ReadinessDeadline);
            Log.Write(answered
                ? $"rewrite: model ready {model.Id} port={RewriteContract.Port} " +
                   $"first sentence {note}"
                : $"rewrite: model loaded but did not answer ({note})");
        });

        var ready = await Task.Run(() => Engine!.EnsureAsync(Settings!.Model, TimeSpan.FromSeconds(60)));
        Log.Write(ready ? $"shell: engine ready model={Engine!.Model}" : $"shell: engine not ready ({Engine!.LastError})");
        Tray!.SetTooltip(ready ? $"Inmost — {Settings!.Chord}" : $"Inmost — engine not ready: {Engine!.LastError}");
        OnUi(() => TheWindow()?.Refresh());
    }

    private RewriteModel? RewriteRow() => RewriteCatalog.Resolve(Settings!.RewriteModel);

    // INDICATOR

    private void ShowIndicator(DictationState state)
    {
        OnUi(() =>
        {
            try
            {
                if (state == DictationState.Idle)
                {
                    // HideUnlessNoted keeps the bubble open while a note is still showing.
                    _indicator?.HideUnlessNoted();
                    return;
                }

                if (!Settings!.ShowBubble)
                {
                    Log.Write($"indicator: hidden by settings (state {state})");
                    _indicator?.HideForNow();
                    return;
                }

                _indicator ??= new CaptureWindow(
                    () => Dictation!.Live(),
                    () => Settings!.Chord,
                    () => Settings!,
                    RememberBubbleCorner,
                    () => Dictation!.Abandon());

                if (state == DictationState.Listening) _indicator.ShowListening();
                else if (state == DictationState.Paused) _indicator.ShowPaused();
                else if (state == DictationState.Problem) _indicator.ShowProblem(Dictation!.LastProblem);
                else _indicator.ShowWorking();
            }
            catch (Exception e)
            {
                Log.Write($"indicator: failed {e.GetType().Name}: {e.Message}");
            }
        });
    }

    // PROBES

    /// <summary>
    /// Exercises the take history: the cap and order, a repeated take, headings, copy, a
    /// corrupt file, the store switch and retention. Everything but the first read runs
    /// against scratch files beside the live one.
    /// </summary>
    private void RunHistoryCheck()
    {
        var store = History;
        var before = store.Load().Count;

        Log.Write($"history-test: start n={before} file={Path.GetFileName(store.Path)}");

        var probeFile = store.Path + ".probe";
        var probe = new TakeHistory(probeFile, store.Cap);
        var start = DateTimeOffset.Now;
        for (var i = 1; i <= store.Cap + 1; i++)
            probe.Keep($"probe take {i}", id: $"probe-{i}", at: start.AddSeconds(i), log: _ => { });
        var cap = probe.Load();
        var newestFirst = true;
        for (var i = 1; i < cap.Count; i++) if (cap[i].At >= cap[i - 1].At) newestFirst = false;
        Log.Write($"history-test: cap n={cap.Count} newest=\"{cap[0].Text}\" oldest=\"{cap[^1].Text}\" newest-first={newestFirst}");

        // REPEAT: the same take said again is one take, put at the top again.
        probe.Keep("probe take 7 again", id: "probe-7", at: start, log: _ => { });
        var again = probe.Load();
        Log.Write($"history-test: repeat n={again.Count} head=\"{again[0].Text}\"");

        // HEADING: the heading the tab draws, checked against the shared rule directly.
        Log.Write($"history-test: title=\"{TakeHistory.Title(again)}\" " +
                  $"empty=\"{TakeHistory.Title(Array.Empty<KeptTake>())}\"");

        // COPY: the same path the tab's copy button takes.
        var copied = Host.Insertion.Copy(again[0].Text);
        Log.Write($"history-test: copy chars={again[0].Text.Length} ok={copied} locked={Host.NativeMethods.SessionIsLocked()}");

        // CORRUPT: a file that is not a list of takes is refused and left as it was.
        var broken = store.Path + ".broken";
        File.WriteAllText(broken, "{ this is not a list of takes");
        var saved = File.ReadAllText(broken);
        var refused = !new TakeHistory(broken).Keep(
            "a take that must not land", id: "probe-broken", at: start, log: _ => { });
        var intact = File.ReadAllText(broken) == saved;
        Log.Write($"history-test: corrupt refused={refused} intact={intact}");

        // The store switch decides what is written at all, so it is exercised through the
        // same call the take path makes.
        var forSwitch = new TakeHistory(store.Path + ".switch");
        forSwitch.Keep("kept while on", id: "probe-on", at: start, log: _ => { });
        var beforeOff = File.Exists(forSwitch.Path) ? File.ReadAllBytes(forSwitch.Path) : Array.Empty<byte>();
        var keptWhenOff = !forSwitch.Keep(new Settings { StoreTranscripts = false },
            "said while off", id: "probe-off", at: start, log: _ => { });
        var afterOff = File.Exists(forSwitch.Path) ? File.ReadAllBytes(forSwitch.Path) : Array.Empty<byte>();
        var keptWhenOn = forSwitch.Keep(new Settings { StoreTranscripts = true },
            "said while on", id: "probe-second", at: start.AddMinutes(1), log: _ => { });
        Log.Write($"history-test: store off kept={keptWhenOff} unchanged={beforeOff.SequenceEqual(afterOff)} " +
                  $"on={keptWhenOn} n={forSwitch.Load().Count}");

        // RETENTION: three takes seeded at known times, read back through the same call the
        // tab makes.
        var forDays = new TakeHistory(store.Path + ".window");
        forDays.Keep("kept today", id: "window-1", at: start, log: _ => { });
        forDays.Keep("eight days ago", id: "window-2", at: start.AddDays(-8), log: _ => { });
        forDays.Keep("forty days ago", id: "window-3", at: start.AddDays(-40), log: _ => { });
        var beforePrune = forDays.Load(retentionDays: 0, now: null).Count;
        var kept7 = forDays.Load(retentionDays: 7, now: start, log: _ => { });
        var fileAfter = forDays.Load(retentionDays: 0, now: null).Count;
        var forever = forDays.Load(retentionDays: 0, now: start, log: _ => { });
        Log.Write($"history-test: retention days=7 before={beforePrune} kept={kept7.Count} " +
                  $"file-held={fileAfter} forever={forever.Count}");

        foreach (var path in new[] { probe.Path, broken, forSwitch.Path, forDays.Path })
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { } // left for the next run
        }
        Log.Write("history-test: done");
        Shutdown(0);
    }

    /// <summary>Opens the window and asks it to check its model list.</summary>
    private void RunModelsCheck()
    {
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("models-test: no dispatcher");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += async (_, _) =>
        {
            var ok = false;
            try
            {
                var window = TheWindow();
                if (window is not null) ok = await window.ModelsProbeAsync();
            }
            catch (Exception e)
            {
                Log.Write($"models-test: failed {e.GetType().Name}: {e.Message}");
            }
            Log.Write($"models-test: done ok={ok}");
            Shutdown(ok ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>
    /// Downloads the smallest engine model end to end and checks that it arrived whole: the
    /// catalogue's size, the file's magic, and no partial file left behind.
    /// </summary>
    private void RunModelDownloadCheck()
    {
        var model = EngineCatalog.All.OrderBy(row => row.DiskBytes).First();
        Log.Write($"download-test: model={model.Id} url={ModelDownload.UrlFor(model.FileName)} " +
                  $"destination={ModelFetcher.DestinationOf(model.Id)}");
        var part = ModelFetcher.DestinationOf(model.Id) + ".part";
        Downloads.Start(model.Id, model);

        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("download-test: no dispatcher");
            Shutdown(1);
            return;
        }

        var started = DateTime.UtcNow;
        var sawFraction = false;
        var lastReport = string.Empty;
        timer.Interval = TimeSpan.FromMilliseconds(500);
        timer.IsRepeating = true;
        timer.Tick += (_, _) =>
        {
            var state = Downloads.StateOf(model.Id);
            if (state.Fraction is { } fraction)
            {
                sawFraction = true;
                var report = $"{fraction:0.00}";
                if (report != lastReport)
                {
                    lastReport = report;
                    Log.Write("download-test: progress " + report);
                }
            }

            if (state.Phase == DownloadPhase.Downloading && DateTime.UtcNow - started < TimeSpan.FromMinutes(10))
                return;

            timer.Stop();
            var destination = ModelFetcher.DestinationOf(model.Id);
            var exists = File.Exists(destination);
            var bytes = exists ? new FileInfo(destination).Length : 0L;
            var magic = exists ? ReadMagic(destination) : string.Empty;
            var partLeft = File.Exists(part);
            var catalog = model.DiskBytes;
            var whole = exists && bytes == catalog && magic == "lmgg" && !partLeft;
            Log.Write($"download-test: done phase={state.Phase} exists={exists} bytes={bytes} " +
                      $"catalog={catalog} magic=\"{magic}\" partLeft={partLeft} sawFraction={sawFraction} " +
                      $"in={(DateTime.UtcNow - started).TotalSeconds:0}s failure=\"{state.Failure}\"");
            Log.Write(whole
                ? $"download-test: verdict=pass {model.Id} arrived whole at {destination}"
                : $"download-test: verdict=fail {model.Id} is not a whole model file at {destination}");
            Shutdown(whole ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>The first four bytes of a file as ASCII, or empty when it cannot be read.</summary>
    private static string ReadMagic(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var magic = new byte[4];
            return stream.Read(magic, 0, 4) == 4 ? Encoding.ASCII.GetString(magic) : string.Empty;
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Starts the rewrite host on the chosen model (or the first installed one), asks it one
    /// question, stops it, starts it again, swaps to another installed model when there is
    /// one, and stops it for good. Without any model on this PC the check is skipped.
    /// </summary>
    private void RunRewriteHostCheck()
    {
        // The check runs off the UI thread, which stays free, and Shutdown is posted back to it.
        _ = Task.Run(async () =>
        {
            var code = 0;
            try
            {
                var chosen = RewriteRow();
                var usable = chosen is { } picked && RewriteCatalog.IsInstalled(picked.Id)
                    ? chosen
                    : RewriteCatalog.All.Where(row => RewriteCatalog.IsInstalled(row.Id))
                        .Select(row => (RewriteModel?)row).FirstOrDefault();

                Log.Write($"rewrite-host-test: rows={RewriteCatalog.All.Length} " +
                          $"chosen={chosen?.Id ?? "unnamed"} " +
                          $"recommended={RewriteCatalog.Recommended.Id} " +
                          $"installed={(usable is null ? "no" : "yes")} " +
                          $"exe={(RewriteHost.Executable() is null ? "missing" : "found")}");

                if (usable is not { } model)
                {
                    Log.Write("rewrite-host-test: verdict=skip no weights on this PC");
                    return;
                }
                var ready = await RewriteHost.EnsureAsync(model.Id, RewriteContract.ReadinessDeadline);
                var health = ready ? await RewriteHost.HealthAsync() : null;
                Log.Write($"rewrite-host-test: ready={(ready ? "yes" : "no")} " +
                          $"health={(health is { Ready: true } ? "ready" : "not-ready")} " +
                          $"idle={(int)RewriteContract.IdleTimeout.TotalMinutes}min " +
                          $"port={RewriteContract.Port} " +
                          $"error=\"{RewriteHost.LastError}\"");

                // THE WIRE: one question through the same client a take uses.
                var (answered, note) = ready
                    ? await RewriteClient.ProbeAsync(
                        RewriteContract.Port, EngineToken.Ensure(),
                        TimeSpan.FromSeconds(60))
                    : (false, "not asked: the host is not ready");
                Log.Write($"rewrite-host-test: answered={(answered ? "yes" : "no")} note=\"{note}\"");

                // STOP, THEN RELAUNCH: a stopped host answers no health check, and the same
                // model starts again.
                RewriteHost.Stop();
                var afterStop = await RewriteHost.HealthAsync();
                Log.Write($"rewrite-host-test: stopped={(afterStop is null ? "yes" : "no")}");

                var again = await RewriteHost.EnsureAsync(
                    model.Id, RewriteContract.ReadinessDeadline);
                var againHealth = again ? await RewriteHost.HealthAsync() : null;
                Log.Write($"rewrite-host-test: relaunched=" +
                          $"{(again && againHealth is { Ready: true } ? "yes" : "no")} " +
                          $"error=\"{RewriteHost.LastError}\"");

                // THE OTHER ROW: the health answer names the loaded file, so a swap is read
                // there. Without a second installed model the swap is skipped.
                var swapped = "skipped";
                if (RewriteCatalog.All.Where(row => !row.Id.Equals(model.Id,
                        StringComparison.OrdinalIgnoreCase)).Where(row => RewriteCatalog.IsInstalled(row.Id))
                        .Select(row => (RewriteModel?)row).FirstOrDefault()
                    is { } other)
                {
                    swapped = "no";
                    var swapReady = await RewriteHost.EnsureAsync(
                        other.Id, RewriteContract.ReadinessDeadline);
                    var swapHealth = swapReady ? await RewriteHost.HealthAsync() : null;
                    if (swapReady && swapHealth is { Ready: true } swapHeld &&
                        Path.GetFileName(swapHeld.Model)
                            .Equals(other.FileName, StringComparison.OrdinalIgnoreCase))
                        swapped = "yes";
                    await RewriteHost.EnsureAsync(model.Id, RewriteContract.ReadinessDeadline);
                }
                Log.Write($"rewrite-host-test: swapped={swapped}");

                RewriteHost.Stop();
                var gone = await RewriteHost.HealthAsync();
                code = ready && health is { Ready: true } && answered &&
                       afterStop is null && again && againHealth is { Ready: true } &&
                       swapped != "no" && gone is null ? 0 : 1;
                Log.Write($"rewrite-host-test: verdict={(code == 0 ? "pass" : "fail")}");
            }
            catch (Exception e)
            {
                Log.Write($"rewrite-host-test: failed {e.GetType().Name}: {e.Message}");
                code = 1;
            }
            finally
            {
                OnUi(() => Shutdown(code));
            }
        });
    }

    /// <summary>Opens the window and asks it to check its rewrite model list.</summary>
    private void RunRewriteModelsCheck()
    {
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("rewrite-models-test: no dispatcher");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += async (_, _) =>
        {
            var ok = false;
            try
            {
                var window = TheWindow();
                if (window is not null) ok = await window.RewriteModelsProbeAsync();
            }
            catch (Exception e)
            {
                Log.Write($"rewrite-models-test: failed {e.GetType().Name}: {e.Message}");
            }
            Log.Write($"rewrite-models-test: done ok={ok}");
            Shutdown(ok ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>Opens the window and asks it to run its first-use setup twice.</summary>
    private void RunSetupRepeatCheck()
    {
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("setup-repeat-test: no dispatcher");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += async (_, _) =>
        {
            var ok = false;
            try
            {
                var window = TheWindow();
                if (window is not null) ok = await window.SetupRepeatProbeAsync();
            }
            catch (Exception e)
            {
                Log.Write($"setup-repeat-test: failed {e.GetType().Name}: {e.Message}");
            }
            Log.Write($"setup-repeat-test: done ok={ok}");
            Shutdown(ok ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>Opens the window and asks it to check its search field.</summary>
    private void RunSearchCheck()
    {
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("search-test: no dispatcher");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += async (_, _) =>
        {
            var ok = false;
            try
            {
                var window = TheWindow();
                if (window is not null) ok = await window.SearchProbeAsync();
            }
            catch (Exception e)
            {
                Log.Write($"search-test: failed {e.GetType().Name}: {e.Message}");
            }
            Log.Write($"search-test: done ok={ok}");
            Shutdown(ok ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>
    /// The motion tour: the window drives its own transitions, then the settings and login
    /// item self-checks run.
    /// </summary>
    private void RunTour()
    {
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("window: no dispatcher for the tour");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += async (_, _) =>
        {
            try
            {
                var window = TheWindow();
                Log.Write($"window: tour client={window?.AppWindow.Size.Width}x{window?.AppWindow.Size.Height}");
                if (window is not null) await window.TourAsync();
                window?.ProbeFloor();
                SettingsSelfCheck();
                Host.LoginItem.SelfCheck();
            }
            catch (Exception e)
            {
                Log.Write($"window: tour failed {e.GetType().Name}: {e.Message}");
            }
            Shutdown(0);
        };
        timer.Start();
    }

    /// <summary>
    /// Counts the dressed look before high contrast, under it, after clearing pressed looks,
    /// and again after high contrast is switched back off. Passes when the look disappears
    /// under contrast and comes back to its first count.
    /// </summary>
    private void RunContrastProbe()
    {
        Log.Write("window: contrast probe starting");
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("window: no dispatcher for the contrast probe");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            var window = TheWindow();

            var warmed = window?.DressedLookCount() ?? 0;

            // Under contrast the dressed look has to go; switching contrast off has to bring
            // it back.
            Kit.OverrideHighContrast = true;
            RepaintChrome();
            _ui?.TryEnqueue(() =>
            {
                var dressed = window?.DressedLookCount() ?? 0;
                var cleared = window?.UnpressLookCount() ?? 0;
                var contrast = Kit.HighContrast;

                Kit.OverrideHighContrast = false;
                RepaintChrome();
                _ui?.TryEnqueue(() =>
                {
                    var restored = window?.DressedLookCount() ?? 0;
                    Log.Write($"window: look contrast dressedBefore={warmed} dressedAfter={dressed} " +
                              $"dressedAfterWalk={cleared} dressedBack={restored} contrast={contrast} " +
                              $"restored={!Kit.HighContrast}");
                    Shutdown(warmed > 0 && dressed == 0 && restored == warmed ? 0 : 1);
                });
            });
        };
        timer.Start();
    }

    /// <summary>
    /// The cold launch under high contrast: the override is set before the window opens, so
    /// the first frame must already carry no dressed look.
    /// </summary>
    private void RunColdContrastProbe()
    {
        Log.Write("window: contrast probe starting cold");
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("window: no dispatcher for the cold contrast probe");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            var before = TheWindow()?.DressedLookCount() ?? 0;
            Log.Write($"window: look cold dressedCold={before} contrast={Kit.HighContrast}");
            Shutdown(before == 0 && Kit.HighContrast ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>
    /// Changes two switches, reads the file back, and puts both values back.
    /// </summary>
    private static void SettingsSelfCheck()
    {
        var before = Settings!.Copy();
        var change = Settings.Copy();
        change.ShowMeter = !before.ShowMeter;
        change.DropFillers = !before.DropFillers;

        if (!Apply(change, out var failure))
        {
            Log.Write($"window: settings selfcheck failed to write ({failure})");
            return;
        }

        var back = Settings.Load();
        var held = back.ShowMeter == change.ShowMeter && back.DropFillers == change.DropFillers;

        if (!Apply(before, out failure))
        {
            Log.Write($"window: settings selfcheck failed to restore ({failure})");
            return;
        }
        var restored = Settings.Load();
        var putBack = restored.ShowMeter == before.ShowMeter && restored.DropFillers == before.DropFillers;

        Log.Write(held && putBack
            ? "window: settings selfcheck ok: two switches written, read back off disk, restored"
            : $"window: settings selfcheck FAILED: wrote={held} restored={putBack}");
    }

    /// <summary>Runs the shared self-test, then the window lifecycle probe, and exits with
    /// the self-test's code.</summary>
    private void RunSelfTest()
    {
        ShowWindow();
        _ = Task.Run(async () =>
        {
            var code = await Host.SelfTest.RunAsync(Tray!, Engine!, Dictation!, Settings!, _ui!, _selftestPaste, PasteLast);
            await WindowLifecycleProbeAsync();
            Log.Write($"selftest: exit code={code}");
            OnUi(() => Shutdown(code));
        });
    }

    /// <summary>Opens the window, hides it and opens it again, logging whether it is visible
    /// at each step. Waits at most twenty seconds for the UI thread.</summary>
    private async Task WindowLifecycleProbeAsync()
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_ui is null || !_ui.TryEnqueue(() =>
            {
                try
                {
                    ShowWindow();
                    var window = TheWindow();
                    if (window is null)
                    {
                        Log.Write("window: could not be opened");
                        return;
                    }
                    Log.Write($"window: opened visible={window.AppWindow.IsVisible}");
                    window.AppWindow.Hide();
                    Log.Write($"window: hidden visible={window.AppWindow.IsVisible}");
                    ShowWindow();
                    Log.Write($"window: reopened visible={window.AppWindow.IsVisible}");
                }
                catch (Exception e)
                {
                    Log.Write($"window: probe failed {e.GetType().Name}: {e.Message}");
                }
                finally
                {
                    done.TrySetResult(true);
                }
            }))
        {
            Log.Write("window: no dispatcher for the probe");
            return;
        }

        await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(20)));
    }

    /// <summary>Transcribes one audio file through the engine and exits with the result.</summary>
    private void RunTranscribeFile(string path)
    {
        _ = Task.Run(async () =>
        {
            var code = await Host.SelfTest.TranscribeFileAsync(Engine!, Settings!, path);
            OnUi(() => Shutdown(code));
        });
    }

    /// <summary>
    /// Presses the real mouse button on the capture pill and walks it by the given distance,
    /// then checks where the pill ended up and what was stored. Refuses to run on the live
    /// settings file or on a locked session.
    /// </summary>
    private void RunDragTest(int dx, int dy)
    {
        if (InmostPaths.IsDefaultRoot)
        {
            Log.Write($"drag test: refusing to write {InmostPaths.SettingsFile} - run with INMOST_ROOT set to a scratch directory");
            Shutdown(3);
            return;
        }

        if (Host.NativeMethods.SessionIsLocked())
        {
            Log.Write("drag test: input=locked the session is locked, so a synthetic press is swallowed");
            Shutdown(3);
            return;
        }

        Log.Write($"drag test: root={InmostPaths.Root} delta={dx},{dy} before={Settings!.Placement}");
        var pill = new CaptureWindow(() => (0.4, MeterReading.Silent), () => Settings!.Chord,
            () => Settings!, RememberBubbleCorner, null);
        pill.ShowListening();

        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("drag test: no dispatcher for the pill");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromMilliseconds(700);
        timer.IsRepeating = false;
        timer.Tick += async (_, _) =>
        {
            var before = pill.Rect;
            var walk = await Task.Run(() => WalkPointer(before, dx, dy));
            await Task.Delay(400);

            var after = pill.Rect;
            var dragged = pill.LastDrag;
            var clamped = pill.LastDrop ?? new BubbleSpot(after.X, after.Y);
            var travelX = walk.End.Item1 - walk.Start.Item1;
            var travelY = walk.End.Item2 - walk.Start.Item2;
            Log.Write($"drag test: pointer start={walk.Start.Item1},{walk.Start.Item2} end={walk.End.Item1},{walk.End.Item2} " +
                      $"travel={travelX},{travelY} steps={walk.Steps} " +
                      $"pressed={walk.Pressed} released={walk.Released}");
            Log.Write($"drag test: before={before.X},{before.Y} size={before.Width}x{before.Height} dragged={dragged.X},{dragged.Y} " +
                      $"after={after.X},{after.Y} clamped={clamped.X},{clamped.Y} " +
                      $"travel={after.X - before.X},{after.Y - before.Y} moves={pill.DragMoves}");

            var stored = Settings.Load();
            Log.Write($"drag test: stored placement={stored.Placement} " +
                      $"origin={(stored.ParsedOrigin() is { } origin ? BubbleOrigins.Format(origin) : "none")} " +
                      $"file={InmostPaths.SettingsFile}");

            var draggedOk = dragged.X == before.X + travelX && dragged.Y == before.Y + travelY;
            var clampedOk = after.X == clamped.X && after.Y == clamped.Y;
            var storedOk = stored.ParsedPlacement() == BubblePlacement.Custom && stored.ParsedOrigin() == clamped;
            var followed = pill.DragMoves >= 2;
            var jitter = Math.Abs(travelX) + Math.Abs(travelY) < pill.ThresholdPixels;
            var click = travelX == 0 && travelY == 0;
            var clickKept = !pill.LastDropStored && after == before
                && pill.LastDrop == new BubbleSpot(before.X, before.Y);
            var dragHeld = followed & draggedOk & clampedOk & storedOk;
            var ok = walk.Pressed && walk.Released && (click | jitter ? clickKept : dragHeld);

            Log.Write($"drag test: dragged={draggedOk} clamped={clampedOk} stored={storedOk} " +
                      $"followed={followed} " +
                      $"pulledBack={travelX - (after.X - before.X)},{travelY - (after.Y - before.Y)}");
            Log.Write($"drag test: click={click} jitter={jitter} clickKept={clickKept} dragHeld={dragHeld} ok={ok}");
            pill.HideForNow();
            Shutdown(ok ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>Opens the window and asks it to run its reset check.</summary>
    private async void RunResetProbe()
    {
        _probeOnly = true;
        Log.Write($"reset probe: build sha256={SelfHash()} at {Environment.ProcessPath}");
        ShowWindow();
        await Task.Delay(TimeSpan.FromMilliseconds(1000));
        var ok = false;
        try
        {
            ok = await (TheWindow()?.ResetProbeAsync() ?? Task.FromResult(false));
        }
        catch (Exception e)
        {
            Log.Write($"reset probe: failed {e.GetType().Name}: {e.Message}");
        }
        Shutdown(ok ? 0 : 1);
    }

    /// <summary>Shows the pill and logs where it was placed and how large it is.</summary>
    private void RunPlaceTest()
    {
        _probeOnly = true;
        var pill = new CaptureWindow(() => (0.4, MeterReading.Silent), () => Settings!.Chord,
            () => Settings!, null, null);
        pill.ShowListening();

        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("place test: no dispatcher for the pill");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromMilliseconds(700);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            var rect = pill.Rect;
            Log.Write($"place test: placed={rect.X},{rect.Y} size={rect.Width}x{rect.Height}");
            pill.HideForNow();
            Shutdown(0);
        };
        timer.Start();
    }

    /// <summary>Clamps a few bubble drops on two made-up screens and logs the arithmetic.</summary>
    private void RunDropCheck()
    {
        var primary = new BubbleScreen(new BubbleArea(0, 0, 1920, 1040), 1.25);
        var second = new BubbleScreen(new BubbleArea(1920, 0, 1920, 1080), 1.0);
        var screens = new[] { primary, second };
        Log.Write($"drop-test: screens={screens.Length} primary=0,0 1920x1040 scale=1.25 " +
                  "second=1920,0 1920x1080 scale=1");

        foreach (var (screen, x, y) in new[] { (second, 3832, 1024), (primary, 0, 0), (second, 1921, 10), (second, 5000, 10) })
        {
            var clamped = screen.Clamp(new BubbleSpot(x, y), 300, 60);
            Log.Write($"drop-test: drop at {x},{y} clamped={clamped.X},{clamped.Y} " +
                      $"screen={screen.WorkArea.X},{screen.WorkArea.Y} {screen.WorkArea.Width}x{screen.WorkArea.Height} " +
                      $"scale={screen.Scale:0.##} inset={screen.Inset}");
        }

        var windowScale = BubbleGeometry.Clamp(new BubbleSpot(3832, 1024), second.WorkArea, 300, 60, primary.Scale);
        Log.Write($"drop-test: window-scale drop at 3832,1024 clamped={windowScale.X},{windowScale.Y} inset={primary.Inset}");
        Log.Write("drop-test: done");
        Shutdown(0);
    }

    /// <summary>Presses the left button at the centre of a rectangle, moves the cursor by the
    /// given distance in four steps, and releases.</summary>
    private static PointerWalk WalkPointer((int, int, int, int) before, int dx, int dy)
    {
        var centre = (before.Item1 + before.Item3 / 2, before.Item2 + before.Item4 / 2);
        Host.NativeMethods.SetCursorPos(centre.Item1, centre.Item2);
        var start = Host.NativeMethods.CursorPosition() ?? centre;
        var pressed = Host.NativeMethods.SendLeftButton(true);
        Thread.Sleep(80);

        for (var step = 1; step <= 4; step++)
        {
            Host.NativeMethods.SetCursorPos(centre.Item1 + dx * step / 4, centre.Item2 + dy * step / 4);
            Thread.Sleep(50);
        }

        Thread.Sleep(80);
        var end = Host.NativeMethods.CursorPosition() ?? centre;
        var released = Host.NativeMethods.SendLeftButton(false);
        Thread.Sleep(50);
        return new PointerWalk(start, end, 4, pressed, released);
    }

    private readonly record struct PointerWalk((int, int) Start, (int, int) End, int Steps, bool Pressed, bool Released);

    /// <summary>
    /// Shows the capture pill before any other window has opened and logs whether it became
    /// visible, then opens the main window.
    /// </summary>
    private void RunPillFirstWindowTest()
    {
        _probeOnly = true;
        Log.Write($"pill band: build sha256={SelfHash()} at {Environment.ProcessPath}");
        OnUi(async () =>
        {
            var made = new CaptureWindow(() => (0.4, MeterReading.Silent), () => Settings!.Chord,
                () => Settings!, null, null);
            made.ShowListening();
            await Task.Delay(1000);
            bool wasVisible;
            try { wasVisible = made.AppWindow.IsVisible; } catch { wasVisible = false; }
            made.HideForNow();

            await Task.Delay(300);
            Log.Write($"pill band test: first-window=True visible={wasVisible}");

            ShowWindow();
            await Task.Delay(600);

            Log.Write("pill band test: done");
            Shutdown(0);
        });
    }

    /// <summary>
    /// Raises the "nothing heard" outcome through the controller, then logs what the pill
    /// shows and whether the sentence also raises a notification.
    /// </summary>
    private void RunHeardNothingTest()
    {
        _probeOnly = true;
        Settings!.ShowBubble = true;
        Log.Write($"heard nothing: build sha256={SelfHash()} at {Environment.ProcessPath}");

        OnUi(async () =>
        {
            Dictation!.HeardNothingForTest();
            await Task.Delay(600);
            Log.Write($"heard nothing test: sentence=\"No speech heard. Try again.\" " +
                      $"pill=\"{_indicator?.HintText}\" " +
                      $"balloon={DictationProblems.AlsoNotifies("No speech heard. Try again.")}");
            Shutdown(0);
        });
    }

    private void RunAccountCheck()
    {
        _probeOnly = true;
        Log.Write($"account test: build sha256={SelfHash()} at {Environment.ProcessPath}");
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("account-test: no dispatcher for the page");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            var passed = false;
            try
            {
                var reading = TheWindow()?.AccountTest() ?? "no window";
                Log.Write($"account-test: reading=\"{reading}\"");
                passed = reading.StartsWith("account page", StringComparison.Ordinal);
            }
            catch (Exception e)
            {
                Log.Write($"account-test: failed {e.GetType().Name}: {e.Message}");
            }
            Log.Write($"account-test: done passed={passed}");
            Shutdown(passed ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>Asks the window to check its Google sign-in handshake and passes when the
    /// reading says the answers were read.</summary>
    private void RunGoogleSignInCheck()
    {
        _probeOnly = true;
        Log.Write($"google-signin test: build sha256={SelfHash()} at {Environment.ProcessPath}");
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("google-signin-test: no dispatcher for the page");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            var passed = false;
            try
            {
                var reading = TheWindow()?.GoogleSignInTest() ?? "no window";
                Log.Write($"google-signin-test: reading=\"{reading}\"");
                passed = reading.Contains("answers=read", StringComparison.Ordinal);
            }
            catch (Exception e)
            {
                Log.Write($"google-signin-test: failed {e.GetType().Name}: {e.Message}");
            }
            Log.Write($"google-signin-test: done passed={passed}");
            Shutdown(passed ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>
    /// Runs the wake word through the same controller the hotkey uses: off, on, the wrong
    /// word, a changed word, and the listener closing and opening with the switch. The
    /// settings and the trial hooks are put back afterwards.
    /// </summary>
    private async void RunWakeCheck()
    {
        _probeOnly = true;
        Log.Write($"wake test: build sha256={SelfHash()} at {Environment.ProcessPath}");

        // The trial is taken out of the way for the run and restored afterwards.
        var trialWas = Dictation!.Trial;
        var firstUseWas = Dictation.FirstUse;
        var wasOn = Settings!.WakeWord;
        var word = Settings.WakeWordWord;
        var passed = false;

        Dictation.Trial = () => TrialState.Unknown;
        Dictation.FirstUse = () => { };
        try
        {
            Settings.WakeWord = false;
            var off = await Dictation.WakeAnswerAsync("hey Innie");

            Settings.WakeWord = true;
            Settings.WakeWordWord = "Innie";
            var on = await Dictation.WakeAnswerAsync("hey Innie");

            await EndProbeTakeAsync();

            var other = await Dictation.WakeAnswerAsync("hey Inmost");

            Settings.WakeWordWord = "Inmost";
            var second = await Dictation.WakeAnswerAsync("hey Inmost");

            await EndProbeTakeAsync();

            Settings.WakeWordWord = "Innie";
            Settings.WakeWord = false;
            Dictation.ApplyWake();
            await Task.Delay(400);
            var closed = Dictation.WakeListening;

            Settings.WakeWord = true;
            Dictation.ApplyWake();
            for (var i = 0; i < 60 && !Dictation.WakeListening; i++) await Task.Delay(50);
            var open = Dictation.WakeListening;

            Log.Write($"wake-test: word=\"{Settings.WakeWordWord}\" off=\"hey Innie\"={off} " +
                      $"on=\"hey Innie\"={on} other=\"hey Inmost\"={other} second=\"hey Inmost\"={second} " +
                      $"off-open={closed} on-open={open}");

            passed = off == "off" && on == "Listening" && other == "unheard"
                && second == "Listening" && !closed && open;
        }
        catch (Exception e)
        {
            Log.Write($"wake-test: failed {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            // Back to how the file had it, listener included.
            Settings.WakeWord = false;
            Dictation.ApplyWake();
            await Task.Delay(300);
            Settings.WakeWord = wasOn;
            Settings.WakeWordWord = word;
            Dictation.Trial = trialWas;
            Dictation.FirstUse = firstUseWas;
            Dictation.ApplyWake();
            await EndProbeTakeAsync();
        }

        Log.Write($"wake-test: done passed={passed}");
        Shutdown(passed ? 0 : 1);
    }

    /// <summary>Ends whatever take the controller is holding, waiting up to six seconds for
    /// it to reach Ready. A no-op once the take has ended on its own.</summary>
    private async Task EndProbeTakeAsync()
    {
        if (Dictation!.State == DictationState.Idle) return;
        Dictation.Toggle();
        for (var i = 0; i < 120 && Dictation.State != DictationState.Idle; i++) await Task.Delay(50);
        if (Dictation.State != DictationState.Idle)
            Log.Write("wake-test: the take the probe started did not end");
    }

    /// <summary>
    /// Starts a take the way the spoken word starts one.
    ///
    /// <para>The listener delivers on its own thread, so the toggle runs on the dispatcher the
    /// way the chord does. Without a dispatcher it runs where it landed.</para>
    /// </summary>
    internal void WakeFromWord()
    {
        var ui = _ui;
        if (ui is not null && ui.TryEnqueue(() => Dictation!.Toggle())) return;
        Dictation!.Toggle();
    }

    private void RunDictationCheck()
    {
        _probeOnly = true;
        Log.Write($"dictation test: build sha256={SelfHash()} at {Environment.ProcessPath}");
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("dictation-test: no dispatcher for the page");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            var passed = false;
            try
            {
                var reading = TheWindow()?.DictationTest() ?? "no window";
                Log.Write($"dictation-test: reading=\"{reading}\"");
                passed = reading.StartsWith("dictation page", StringComparison.Ordinal);
            }
            catch (Exception e)
            {
                Log.Write($"dictation-test: failed {e.GetType().Name}: {e.Message}");
            }
            Log.Write($"dictation-test: done passed={passed}");
            Shutdown(passed ? 0 : 1);
        };
        timer.Start();
    }

    private void RunBubbleCheck()
    {
        _probeOnly = true;
        Log.Write($"bubble test: build sha256={SelfHash()} at {Environment.ProcessPath}");
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("bubble-test: no dispatcher for the page");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            var passed = false;
            try
            {
                var reading = TheWindow()?.BubbleTest() ?? "no window";
                Log.Write($"bubble-test: reading=\"{reading}\"");
                passed = reading.StartsWith("bubble places", StringComparison.Ordinal);
            }
            catch (Exception e)
            {
                Log.Write($"bubble-test: failed {e.GetType().Name}: {e.Message}");
            }
            Log.Write($"bubble-test: done passed={passed}");
            Shutdown(passed ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>Asks the window to check its feedback send path.</summary>
    private void RunFeedbackCheck()
    {
        _probeOnly = true;
        Log.Write($"feedback test: build sha256={SelfHash()} at {Environment.ProcessPath}");
        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("feedback-test: no dispatcher for the page");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            var passed = false;
            try
            {
                var reading = TheWindow()?.FeedbackProbe() ?? "no window";
                Log.Write($"feedback-test: reading=\"{reading}\"");
                passed = reading.StartsWith("one send press", StringComparison.Ordinal);
            }
            catch (Exception e)
            {
                Log.Write($"feedback-test: failed {e.GetType().Name}: {e.Message}");
            }
            Log.Write($"feedback-test: done passed={passed}");
            Shutdown(passed ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>
    /// Asks the window to compare the permission switches against what its panel drew.
    /// </summary>
    private void RunPermissionsCheck()
    {
        _probeOnly = true;
        Log.Write($"permissions test: build sha256={SelfHash()} at {Environment.ProcessPath}");

        ShowWindow();
        var timer = _ui?.CreateTimer();
        if (timer is null)
        {
            Log.Write("permissions-test: no dispatcher for the page");
            Shutdown(1);
            return;
        }
        timer.Interval = TimeSpan.FromSeconds(1.5);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            var passed = false;
            try
            {
                var reading = TheWindow()?.PermissionsProbe() ?? "no window";
                Log.Write($"permissions-test: reading=\"{reading}\"");
                passed = reading.StartsWith("one panel", StringComparison.Ordinal);
            }
            catch (Exception e)
            {
                Log.Write($"permissions-test: failed {e.GetType().Name}: {e.Message}");
            }
            Log.Write($"permissions-test: done passed={passed}");
            Shutdown(passed ? 0 : 1);
        };
        timer.Start();
    }

    /// <summary>
    /// Posts a select and then a double click to the tray icon, and passes when the window
    /// is open and visible afterwards.
    /// </summary>
    private void RunTrayDoubleClickTest()
    {
        const uint NinSelect = 0x0400;
        const uint WmLButtonDblClk = 0x0203;

        _probeOnly = true;
        Log.Write($"tray double click: build sha256={SelfHash()} at {Environment.ProcessPath}");

        OnUi(async () =>
        {
            var before = _window is null ? "absent" : "present";

            var first = Tray!.PostClickForTest(NinSelect);
            await Task.Delay(400);
            var second = Tray.PostClickForTest(WmLButtonDblClk);
            await Task.Delay(1200);

            var visible = false;
            try { visible = _window is not null && _window.AppWindow.IsVisible; }
            catch { visible = false; }
            var after = _window is null ? "absent" : "present";

            Log.Write($"tray double click: before={before} posted={first},{second} after={after} visible={visible}");
            Shutdown(first && second && after == "present" && visible ? 0 : 1);
        });
    }

    /// <summary>
    /// Reads one HTTP request off the accepted stream: the headers up to the blank line, then
    /// exactly Content-Length body bytes and no more than that. Reports whether the whole
    /// body arrived.
    /// </summary>
    private static async Task<(string Body, bool Whole)> ReadRequestAsync(NetworkStream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && head.Length < 8 * 1024)
        {
            if (await stream.ReadAsync(one.AsMemory(0, 1)) == 0) break;
            head.Append((char)one[0]);
        }

        var length = -1;
        foreach (var line in head.ToString().Split("\r\n"))
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(line[15..].Trim(), out var parsed))
                length = parsed;

        if (length < 0 || length > 64 * 1024) return (string.Empty, false);

        var body = new byte[length];
        var got = 0;
        while (got < length)
        {
            var step = await stream.ReadAsync(body.AsMemory(got, length - got));
            if (step == 0) break;
            got += step;
        }
        return (Encoding.UTF8.GetString(body, 0, got), got == length);
    }

    /// <summary>Answers one request with a 200 of fixed length and closes the connection.</summary>
    private static async Task WriteReplyAsync(NetworkStream stream, string body)
    {
        var utf8 = new UTF8Encoding(false);
        var bytes = utf8.GetBytes(body);
        var head =
            "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n" +
            $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(bytes);
        await stream.FlushAsync();
    }

    /// <summary>Sends a take through the rewrite client with the chosen style and logs the
    /// client's note.</summary>
    private async Task<string> TakeRewriteAsync(string text, int port)
    {
        var answer = await RewriteClient.CleanAsync(text, port, string.Empty, EngineToken.Ensure(),
            Settings!.ParsedRewriteStyle());
        Log.Write($"rewrite: {RewriteClient.LastNote}");
        return answer;
    }

    /// <summary>
    /// Feeds the meter generated batches of tone, silence and mixed sizes without touching
    /// audio hardware, and logs the cadence, the bar heights and colours, a theme repaint,
    /// and where the meter sits on screen.
    /// </summary>
    private void RunMeterProbe()
    {
        _probeOnly = true;
        Log.Write($"meter: build sha256={SelfHash()} at {Environment.ProcessPath}");
        var probeSettings = Settings!.Copy();
        probeSettings.ShowMeter = true;
        probeSettings.ShowBubble = true;
        probeSettings.Placement = "taskbar";
        probeSettings.Theme = "cyberpunk";

        Neon.Theme = Palettes.Parse("cyberpunk");

        ShowWindow();
        OnUi(async () =>
        {
            var feed = new MeterFeed(Host.MeterProbe.Channels, Host.MeterProbe.Rate);
            var probe = new Host.MeterProbe();

            var pill = new CaptureWindow(() => (0.5, feed.Target), () => probeSettings.Chord,
                () => probeSettings, null, null);
            var stopwatch = Stopwatch.StartNew();
            pill.ShowListening();

            var tone = await PushAsync(feed, probe.Tone, Host.MeterProbe.ToneBatches);
            var toneGaps = ProbeText.List(feed.RecentGapsMs);
            var opening = ProbeText.List(feed.AnalysisTimesMs);
            var settling = await PushAsync(feed, probe.Silence, Host.MeterProbe.SettleBatches);
            var silence = await PushAsync(feed, probe.Silence, Host.MeterProbe.SilenceBatches);
            var resume = await PushAsync(feed, probe.Tone, Host.MeterProbe.ResumeBatches);
            var mixed = await PushAsync(feed, probe.ToneOfMixedSize, Host.MeterProbe.MixedBatches);
            var gaps = ProbeText.List(feed.RecentGapsMs);
            Log.Write($"meter probe: cadence batches={Host.MeterProbe.Batches} batchMs={Host.MeterProbe.BatchMs} rate={Host.MeterProbe.Rate} " +
                      $"toneAnalyses={tone} settleAnalyses={settling} silenceAnalyses={silence} " +
                      $"resumeAnalyses={resume} silentBatches={feed.SilentBatches} analyses={feed.Analyses} " +
                      $"firstAnalysisMs={ProbeText.One(feed.FirstAnalysisMs)} openingMs={opening} " +
                      $"toneGapsMs={toneGaps} elapsed={ProbeText.Two(stopwatch.Elapsed.TotalSeconds)} s");
            Log.Write($"meter probe: mixed batches={Host.MeterProbe.MixedBatches} " +
                      $"sizes={string.Join('/', Host.MeterProbe.MixedBatchMs)} " +
                      $"analyses={mixed} minGapMs={ProbeText.One(feed.MinGapMs)} gapsMs={gaps}");

            var meter = pill.TheMeter;
            Log.Write($"meter probe: clock frames={meter.Frames} dtMin={ProbeText.One(meter.MinStep * 1000)} ms " +
                      $"dtMax={ProbeText.One(meter.MaxStep * 1000)} ms dtLast={ProbeText.One(meter.LastStep * 1000)} ms " +
                      $"distinct={meter.DistinctSteps}");

            var heights = new List<string>(meter.Levels.Count);
            var bright = 0;
            foreach (var level in meter.Levels)
            {
                heights.Add(ProbeText.One(level));
                if (level >= 0.3) bright += 1;
            }
            Log.Write($"meter probe: bands={heights.Count} above30={bright} heights={string.Join(' ', heights)}");

            // Every one of the 28 slots has its own bar and its own height.
            var slots = new List<string>(Host.MeterProbe.Slots);
            for (var i = 0; i < Host.MeterProbe.Slots; i++) slots.Add(ProbeText.One(meter.SlotLevel(i)));
            Log.Write($"meter probe: slots={slots.Count} heights={string.Join(' ', slots)}");

            // The colour ramp across the slots.
            var distinct = meter.DistinctBarColors;
            var first = new List<string>(Host.MeterProbe.Slots);
            for (var i = 0; i < Host.MeterProbe.Slots; i++) first.Add(meter.BarColor(i));
            Log.Write($"meter probe: ramp slots={Host.MeterProbe.Slots} distinct={distinct} first={meter.BarColor(0)} " +
                      $"mid={meter.BarColor(14)} last={meter.BarColor(27)} " +
                      $"slotColors={ProbeText.Colors(first)}");

            // STYLE COLOURS   A theme switch has to reach the bar colours: the probe starts on
            // cyberpunk, so it switches to another.
            var before = meter.BarColor(0);
            Neon.Theme = Palette.Midnight;
            pill.Reink();
            RepaintChrome();
            await Task.Delay(250);
            var second = new List<string>(Host.MeterProbe.Slots);
            for (var i = 0; i < Host.MeterProbe.Slots; i++) second.Add(meter.BarColor(i));
            Log.Write($"meter probe: repaint from={before} to={meter.BarColor(0)} distinct={meter.DistinctBarColors} " +
                      $"slotColors={ProbeText.Colors(second)}");

            // GEOMETRY   The meter strip in screen pixels.
            var scale = meter.XamlRoot?.RasterizationScale ?? 1d;
            var stripRect = meter
                .TransformToVisual(null)
                .TransformBounds(new Windows.Foundation.Rect(0, 0, meter.ActualWidth, meter.ActualHeight));
            var pillAt = pill.AppWindow.Position;
            var stripLeftPx = (int)Math.Round(pillAt.X + stripRect.X * scale);
            var stripTopPx = (int)Math.Round(pillAt.Y + stripRect.Y * scale);
            var stripWidthPx = (int)Math.Round(stripRect.Width * scale);
            var stripHeightPx = (int)Math.Round(stripRect.Height * scale);
            Log.Write($"meter probe: strip x={stripLeftPx} y={stripTopPx} " +
                      $"w={stripWidthPx} h={stripHeightPx} scale={ProbeText.One(scale)}");

            await PushAsync(feed, probe.Tone, Host.MeterProbe.HoldBatches);
            Log.Write($"meter probe: hold frames={meter.Frames} " +
                      $"heights={string.Join(' ', meter.Levels.Select(ProbeText.One))}");
            Shutdown(0);
        });
    }

    /// <summary>Pushes <paramref name="count"/> generated batches and returns how many
    /// analyses they produced. The short sleep gives the worker thread its turn.</summary>
    private static async Task<int> PushAsync(MeterFeed feed, Func<byte[]> batch, int count)
    {
        var before = feed.Analyses;
        for (var i = 0; i < count; i++)
        {
            var bytes = batch();
            feed.PushBatch(bytes, bytes.Length, Host.MeterProbe.Format.BitsPerSample);
            await Task.Delay(10);
        }
        return feed.Analyses - before;
    }

    /// <summary>SHA of the running image. A rebuild replaces the file, so the hash changes;
    /// the logged value is what separates two builds that share a process name.</summary>
    private static string SelfHash()
    {
        try
        {
            using var stream = File.OpenRead(InmostPaths.Executable);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception e)
        {
            return $"unavailable-{e.GetType().Name}";
        }
    }

    /// <summary>Whether the running binary is a Debug or Release build, fixed when it is
    /// compiled.</summary>
    private static string ThisConfiguration
#if DEBUG
        => "Debug";
#else
        => "Release";
#endif

    /// <summary>Opens the default microphone for two and a half seconds and logs whether it
    /// delivered audio.</summary>
    private async void RunMicProbe()
    {
        _probeOnly = true;
        var work = Task.Run(() =>
        {
            try
            {
                var probe = Host.AudioCapture.Probe(2.5);
                Log.Write(probe.Error.Length <= 0
                    ? $"mic probe: device=\"{probe.Device}\" format={probe.Format} callbacks={probe.Callbacks} " +
                      $"bytes={probe.Bytes} -> {(probe.Bytes > 0 ? "delivering" : "silent")}"
                    : $"mic probe: device=\"{probe.Device}\" format={probe.Format} failed {probe.Error}");
            }
            catch (Exception e)
            {
                Log.Write($"mic probe: failed {e.GetType().Name}: {e.Message}");
            }
        });

        try { await work.WaitAsync(TimeSpan.FromSeconds(20)); }
        catch (TimeoutException) { Log.Write("mic probe: the device did not answer in 20 s"); }
        Shutdown(work.IsCompletedSuccessfully ? 0 : 1);
    }

    /// <summary>
    /// Two takes back to back, a double start, and then cold opens after growing gaps, logging
    /// how long each open took and whether the stream was warm.
    /// </summary>
    private async void RunCaptureRollProbe()
    {
        _probeOnly = true;
        var capture = new Host.AudioCapture();
        var work = Task.Run(async () =>
        {
            try
            {
                var first = await capture.StartAsync() ? capture.LastStart : default;
                await Task.Delay(600);
                await capture.StopAsync();
                var second = await capture.StartAsync() ? capture.LastStart : default;
                await Task.Delay(600);
                var result = await capture.StopAsync();
                Log.Write($"capture roll: first warm={first.Warm.ToString().ToLowerInvariant()} open={first.OpenMs}ms " +
                    $"preroll={first.PrerollMs}ms, second warm={second.Warm.ToString().ToLowerInvariant()} " +
                    $"open={second.OpenMs}ms preroll={second.PrerollMs}ms, second take " +
                    $"{result.Seconds:0.00}s ok={result.Ok}");

                // A second start while one take is already open must be refused without
                // closing it.
                var opened = await capture.StartAsync();
                var again = await capture.StartAsync();
                await Task.Delay(600);
                var take = await capture.StopAsync();
                Log.Write($"capture double: opened={opened} refused={!again} take={take.Seconds:0.00}s ok={take.Ok}");

                // No hold between presses, so each open after a gap shows how cold it is.
                capture.HoldSeconds = 0;
                await Task.Delay(500);
                var gaps = new[] { 0, 500, 5000, 180000 };
                for (var press = 1; press <= gaps.Length; press++)
                {
                    await Task.Delay(gaps[press - 1]);
                    var cold = await capture.StartAsync() ? capture.LastStart : default;
                    await Task.Delay(400);
                    await capture.StopAsync();
                    Log.Write($"capture open: press={press} gap={gaps[press - 1]}ms" +
                        $" warm={cold.Warm.ToString().ToLowerInvariant()} open={cold.OpenMs}ms" +
                        $" activate={cold.ActivateMs}ms preroll={cold.PrerollMs}ms");
                }
            }
            catch (Exception e)
            {
                Log.Write($"capture roll: failed {e.GetType().Name}: {e.Message}");
            }
        });

        try { await work.WaitAsync(TimeSpan.FromSeconds(300)); }
        catch (TimeoutException) { Log.Write("capture roll: the takes did not finish in 300 s"); }
        Shutdown(work.IsCompletedSuccessfully ? 0 : 1);
    }

    /// <summary>
    /// Runs the capture restart probe and logs its result.
    /// </summary>
    private async void RunCaptureRestartProbe()
    {
        _probeOnly = true;
        var work = Task.Run(() =>
        {
            try
            {
                Log.Write("capture restart: " + Host.AudioCapture.ProbeRestart(idleSeconds: 180, rounds: 3));
            }
            catch (Exception e)
            {
                Log.Write($"capture restart: failed {e.GetType().Name}: {e.Message}");
            }
        });

        try { await work.WaitAsync(TimeSpan.FromSeconds(600)); }
        catch (TimeoutException) { Log.Write("capture restart: did not finish in 600 s"); }
        Shutdown(work.IsCompletedSuccessfully ? 0 : 1);
    }

    /// <summary>
    /// Runs the capture keepalive probe and logs its result.
    /// </summary>
    private async void RunCaptureKeepaliveProbe()
    {
        _probeOnly = true;
        var work = Task.Run(() =>
        {
            try
            {
                Log.Write("capture keepalive: " + Host.AudioCapture.ProbeKeepalive(idleSeconds: 180));
            }
            catch (Exception e)
            {
                Log.Write($"capture keepalive: failed {e.GetType().Name}: {e.Message}");
            }
        });

        try { await work.WaitAsync(TimeSpan.FromSeconds(600)); }
        catch (TimeoutException) { Log.Write("capture keepalive: did not finish in 600 s"); }
        Shutdown(work.IsCompletedSuccessfully ? 0 : 1);
    }

    /// <summary>
    /// Offline artifact work for release automation. Every mode leaves a line the workflow
    /// reads back, and failure never passes for success.
    /// </summary>
    private void RunArtifactCommand(string[] args)
    {
        _probeOnly = true;
        var status = 1;
        try
        {
            switch (args[0])
            {
                case "--ramp-check" when args.Length >= 2:
                    {
                        var sample = MeterRampCheck.MeterSample.Read(File.ReadAllText(args[1]));
                        var outcome = MeterRampCheck.Evaluate(sample, MeterRampCheck.Tolerance,
                            MeterRampCheck.MinimumMatches, MeterRampCheck.MinimumColors, MeterRampCheck.TallHeight,
                            MeterRampCheck.EdgeTolerance, true, MeterRampCheck.MinimumSpreadShare, MeterRampCheck.QuietHeight);
                        var verdict = outcome.Problems.Count == 0
                            ? $"ok matched={outcome.Matched}/{sample.Sampled.Count} tall={outcome.Tall} " +
                              $"spanned={outcome.Spanned} colors={outcome.Colors} spread={outcome.SpreadShare:0.00}"
                            : "failed " + string.Join("; ", outcome.Problems);
                        File.WriteAllText(Path.ChangeExtension(args[1], ".result.txt"), verdict,
                            new UTF8Encoding(false));
                        Log.Write($"ramp check: {verdict}");
                        status = outcome.Problems.Count == 0 ? 0 : 1;
                        break;
                    }
                case "--manifest" when args.Length >= 3:
                    {
                        var written = ArtifactManifest.Write(args[1], args[2]);
                        var text = File.ReadAllText(written);
                        var files = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
                        Log.Write($"manifest: wrote files={files} digest={ArtifactManifest.Digest(text)} path=\"{written}\"");
                        status = 0;
                        break;
                    }
                case "--artifact-verify" when args.Length >= 3:
                    {
                        // A size or digest that disagrees with the manifest fails the check.
                        var text = File.ReadAllText(args[1]);
                        var files = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
                        var mismatched = ArtifactManifest.Verify(args[2], text);
                        if (mismatched.Count > 0)
                        {
                            Log.Write($"artifact: verify failed {mismatched.Count} of {files} files: " +
                                      string.Join("; ", mismatched.Take(6)));
                        }
                        else
                        {
                            Log.Write($"artifact: verify ok files={files} digest={ArtifactManifest.Digest(text)} dir=\"{args[2]}\"");
                            status = 0;
                        }
                        break;
                    }
                case "--update-test":
                    {
                        // Reads the cached update check only and logs what it would offer.
                        var today = DateOnly.FromDateTime(DateTime.Now);
                        var cached = UpdateCheck.Read(InmostPaths.UpdateFile);
                        var current = AppVersion.Of<App>();
                        var offer = UpdateManifest.Offer(cached?.Manifest, current);
                        Log.Write($"update: current={current} published={cached?.Manifest?.LatestVersion ?? "none"} " +
                                  $"checked={cached?.Checked ?? "never"} " +
                                  $"fresh={(UpdateCheck.IsFresh(cached, today) ? "true" : "false")} " +
                                  $"offer={offer?.Version ?? "none"} row=\"{offer?.MenuTitle ?? "none"}\"");
                        status = 0;
                        break;
                    }
                default:
                    Log.Write($"shell: {args[0]} needs more arguments");
                    break;
            }
        }
        catch (Exception e) { Log.Write($"shell: {args[0]} failed {e.GetType().Name}: {e.Message}"); }
        Shutdown(status);
    }

    /// <summary>
    /// Quits the process, at most once, with the code passed in.
    /// </summary>
    private void Shutdown(int code)
    {
        if (Interlocked.Exchange(ref _shutdown, 1) == 1) return;
        Log.Write($"shell: quit code={code}");

        try { Tray?.Dispose(); } catch { }
        try { RewriteHost.Stop(); } catch { }
        try { Engine?.Dispose(); } catch { }
        if (_probeOnly) Log.Write("settings: not written (probe run)");
        else { try { Settings?.Save(); } catch { } }
        try { _single?.ReleaseMutex(); } catch { }

        // If Exit does not end the process, it is ended after three seconds.
        Environment.ExitCode = code;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            Environment.Exit(code);
        });
        Exit();
    }
}
