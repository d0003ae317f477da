using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.ViewManagement;
using Inmost.Core;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.Graphics;
using Inmost_Windows.Host;

namespace Inmost_Windows
{
    /// <summary>
    /// The recording window: a borderless pill with a level meter and a line
    /// of text saying what the window is doing. The window never takes focus.
    /// </summary>
    public sealed partial class CaptureWindow : Window
    {
        // 20 Hz meter refresh.
        private const double FrameMs = 50;
        /// <summary>
        /// The drag is polled at about 66 Hz, faster than the meter, so the pill keeps pace with
        /// the cursor.
        /// </summary>
        private const int DragWatchMs = 15;

        // Topmost has to be fought for in a burst, right after the pill comes
        // up, because the window that held it a moment ago is often still
        // deactivating. The pill still works without it, so it is asked for
        // more than once and then read back.
        private const int BandReaskMs = 30;
        /// <summary>
        /// With a 30 ms interval, the last of three re-asks comes roughly 90 ms after the pill is
        /// shown. After that the result is only logged.
        /// </summary>
        private const int BandReaskLimit = 3;

        // One pill: the glyph, the meter and the words, padded on both sides
        // and inside a ring.
        private const double SidePadding = 12;
        private const double Gap = 9;
        private const double RingWidth = 1.5;
        private const double GlyphSlotWidth = 16;
        private const double GlyphSlotHeight = 16;

        private readonly Func<(double Level, MeterReading Reading)> _live;
        private readonly Func<string> _chord;
        private readonly Func<Settings> _settings;
        private readonly Action<BubbleSpot>? _moved;
        /// <summary>
        /// When this returns false, the pill stays up after a close request. A null callback or
        /// true lets it hide.
        /// </summary>
        private readonly Func<bool>? _onClosed;
        private bool _grabbing;
        private bool _dragged;
        private (int X, int Y)? _grabPointer;
        private PointInt32 _grabOrigin;
        private readonly DispatcherTimer _frame;
        private readonly DispatcherTimer _dragWatch;
        private DispatcherTimer? _band;
        private IntPtr _bandWindow;
        private int _bandAttempt;
        private readonly Color _working;
        private Storyboard? _pulse;
        private int _frames;
        #region what the window is doing
        /// <summary>
        /// There is no separate face for a note; ShowNote uses Working.
        /// </summary>
        private enum PillFace
        { Listening, Working, Paused, Problem }

        private PillFace _face;
        #endregion

        /// <summary>
        /// The threshold follows the rasteriser scale, so the same physical hand movement counts on
        /// a scaled display.
        /// </summary>
        internal int ThresholdPixels => BubbleGeometry.DragThresholdPixels(Scale);
        internal int DragMoves { get; private set; }
        internal BubbleSpot LastDrag { get; private set; }
        internal BubbleSpot? LastDrop { get; private set; }
        internal bool LastDropStored { get; private set; }
        internal PillMeter TheMeter => Meter;

        public CaptureWindow(
            Func<(double Level, MeterReading Reading)> live,
            Func<string> chord,
            Func<Settings> settings,
            Action<BubbleSpot>? moved = null,
            Func<bool>? onClosed = null)
        {
            _live = live;
            _chord = chord;
            _settings = settings;
            _moved = moved;
            _onClosed = onClosed;
            InitializeComponent();
            Meter.Palette = Neon.Theme;
            _working = Accent();

            Title = "Inmost";
            // The pill is always dark, whatever the system theme.
            if (Content is FrameworkElement content)
                content.RequestedTheme = ElementTheme.Dark;

            // Borderless, always on top, and fixed in size.
            if (AppWindow.Presenter is OverlappedPresenter p)
            {
                p.SetBorderAndTitleBar(false, false);
                p.IsAlwaysOnTop = true;
                p.IsResizable = false;
                p.IsMaximizable = false;
                p.IsMinimizable = false;
            }

            // Never activated and kept out of the window switchers by style
            // alone, so hiding needs no AppWindow surgery.
            var raw = new IntPtr((long)AppWindow.Id.Value);
            // These bits are ORed into the existing extended style, so every other bit is kept.
            const int WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x80, GWL_EXSTYLE = -20;
            long styles = NativeMethods.GetWindowLongPtr(raw, GWL_EXSTYLE).ToInt64();
            NativeMethods.SetWindowLongPtr(
                raw, GWL_EXSTYLE, new IntPtr(styles | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));

            // Any press that lands on the plate is the user's to grab.
            Plate.PointerPressed += OnGrab;

            // Logged so that a lost capture can be told apart from a drag that
            // never started.
            Plate.PointerCaptureLost += (_, _) => Log.Write(
                "indicator: the pointer capture was released, so the drag follows the cursor instead");

            NativeMethods.RoundWindowCorners(raw);

            // Before anything can show the window, so the first frame is
            // already dark.
            NativeMethods.DarkWindowFrame(raw);

            AppWindow.Closing += (_, e) =>
            {
                // The close is cancelled before the owner is asked, so no answer can destroy the
                // window. With no callback, null is not equal to false, so the pill hides.
                e.Cancel = true;

                // Closing never destroys the pill; it hides it, unless the
                // owner declines.
                if (_onClosed?.Invoke() == false)
                    return;

                HideForNow();
            };

            _frame = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(FrameMs) };
            _frame.Tick += (_, _) => Frame();
            _dragWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DragWatchMs) };
            _dragWatch.Tick += WatchDrag;
        }

        // ── modes ───────────────────────────────────────────────────────────

        public void ShowListening()
        {
            // Bumping the generation and clearing the deadline stops a pending dwell from an
            // earlier note from hiding the pill while it listens.
            _noteGeneration++;
            _noteUntil = default;

            // If the chord reads "Ctrl+Space", this shows "CTRL+SPACE TO STOP".
            Hint.Text = $"{_chord()} to stop".ToUpperInvariant();
            Hint.TextWrapping = TextWrapping.NoWrap;
            Hint.CharacterSpacing = 40;
            // SetState resets wrapping and MaxWidth for Listening, so it has to run after the hint
            // settings above.
            SetState(PillFace.Listening);
            Hint.Visibility = Visibility.Visible;
            Meter.Clear();
            _frames = 0;
            // This calls ShowPill, not EnsureShown, so the pill is resized, placed again and
            // pushed for topmost each time listening starts, even when it is already visible.
            ShowPill();
            // The meter timer starts only after the pill is up and the frame count is reset, so
            // "steady" counts frames drawn in this take.
            _frame.Start();
            _pulse = Pulse(Glyph);
        }

        public void ShowPaused()
        {
            // As in ShowListening: an earlier note's pending dwell must not hide this face.
            _noteGeneration++;
            _noteUntil = default;
            SetState(PillFace.Paused);
            // Two upper-cased lines: "PAUSED", then the label.
            Hint.Text = $"{"Paused".ToUpperInvariant()}\n{PausePrompt.Label(_settings().CancelKey, _chord()).ToUpperInvariant()}";
            Hint.CharacterSpacing = 0;
            Hint.TextWrapping = TextWrapping.Wrap;
            Hint.MaxWidth = 320;
            Hint.Visibility = Visibility.Visible;
            EnsureShown();
            _frame.Stop();
            Report("paused");
        }

        // The generation keeps a dwell still counting down for one text from
        // blanking the next. A note is a *minimum* on screen, not a fixed
        // length, so the clock has to start when the words do.
        public const int NoteDwellMilliseconds = 2600;

        private DateTimeOffset _noteUntil;
        private int _noteGeneration;

        public void ShowNote(string message)
        {
            SetState(PillFace.Working);
            Hint.Text = message;
            Hint.CharacterSpacing = 0;
            Hint.TextWrapping = TextWrapping.Wrap;
            Hint.MaxWidth = 320;
            Hint.Visibility = Visibility.Visible;
            // The deadline is set when the words appear. A later HideUnlessNoted measures the time
            // left from here.
            _noteUntil = DateTimeOffset.UtcNow.AddMilliseconds(NoteDwellMilliseconds);
            Log.Write($"indicator: note \"{message}\"");
            EnsureShown();
            DwellThenHide();
        }

        /// <summary>
        /// Hides the pill now, or once the note still on it has had its dwell.
        /// </summary>
        public void HideUnlessNoted()
        {
            // With no note, _noteUntil is default, which is far in the past. The result is
            // negative and the pill hides at once.
            TimeSpan remaining = _noteUntil - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                HideForNow();
                return;
            }

            Log.Write($"indicator: note stays {remaining.TotalMilliseconds:0} ms past the take");
            DwellThenHide();
        }

        private void DwellThenHide()
        {
            // Each call claims a new generation. Any earlier dwell, and any hide that
            // a face or HideForNow made stale, then finds a mismatch and does nothing.
            int generation = ++_noteGeneration;
            // The wait is always the full dwell, not just the time left, so the hide comes at or
            // after _noteUntil. The continuation runs on the thread pool and returns to the UI
            // thread before it touches the window.
            _ = Task.Delay(NoteDwellMilliseconds).ContinueWith(_ =>
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (generation != _noteGeneration) return;
                    // The deadline is checked too, so the pill stays up until the note has had its
                    // full time on screen.
                    if (DateTimeOffset.UtcNow < _noteUntil) return;
                    HideForNow();
                }),
                TaskScheduler.Default);
        }

        public void ShowWorking()
        {
            // As in ShowListening: an earlier note's pending dwell must not hide this face.
            _noteGeneration++;
            _noteUntil = default;
            SetState(PillFace.Working);
            Hint.Text = "Transcribing…";
            Hint.CharacterSpacing = 0;
            Hint.Visibility = Visibility.Visible;
            EnsureShown();
            _frame.Stop();
            Report("working");
        }

        public void ShowProblem(string message)
        {
            // As in ShowListening: an earlier note's pending dwell must not hide the problem.
            _noteGeneration++;
            _noteUntil = default;
            SetState(PillFace.Problem);
            Hint.Text = message;
            Hint.CharacterSpacing = 0;
            Hint.TextWrapping = TextWrapping.Wrap;
            Hint.MaxWidth = 320;
            Hint.Visibility = Visibility.Visible;
            Log.Write($"indicator: problem \"{message}\"");
            EnsureShown();
            _frame.Stop();
        }

        /// <summary>
        /// What the pill is showing right now.
        /// </summary>
        public string? HintText => Hint.Text;

        public void HideForNow()
        {
            // A note's dwell is not this window's to keep once it is down: a
            // dwell still counting reads as a note showing, and is the clock
            // HideUnlessNoted waits on.
            _noteGeneration++;
            _noteUntil = default;
            _frame.Stop();

            // Topmost is given up before hiding, and read back afterwards.
            var raw = new IntPtr((long)AppWindow.Id.Value);
            if (AppWindow.Presenter is OverlappedPresenter p)
                p.IsAlwaysOnTop = false;
            NativeMethods.DropAlwaysOnTop(raw);
            // Hide can throw for a window that is already gone. The exception is swallowed so the
            // read-back below still gets logged.
            try { AppWindow.Hide(); }
            catch { /* already gone */ }
            Log.Write($"indicator: down alwaysOnTop={NativeMethods.IsAlwaysOnTop(raw)}");
        }

        // ── the pill ────────────────────────────────────────────────────────

        private void SetState(PillFace face)
        {
            _face = face;
            // The fifth element is the ShowMeter setting. It is read only for Listening; every
            // other face has the meter off.
            var (tint, glyph, meter, ring, showMeter) = face switch
            {
                PillFace.Working => (_working, "\uE8BD", false, false, false),
                PillFace.Paused => (Neon.Cyan, "\uE769", false, true, false),
                PillFace.Problem => (Neon.Signal, "\uE7BA", false, true, false),
                _ => (Neon.Cyan, "\uE720", true, true, _settings().ShowMeter),
            };

            // Every face starts from a still, fully opaque glyph. Only Listening pulses, and its
            // callers restart the pulse after this call.
            _pulse?.Stop();
            _pulse = null;
            Glyph.Opacity = 1;
            Glyph.Glyph = glyph;
            Glyph.Foreground = new SolidColorBrush(tint);
            Glyph.FontSize = Kit.GlyphSize;
            Root.BorderBrush = ring
                ? new SolidColorBrush(WithAlpha(tint, 0.9))
                : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            // The meter shows only while listening and only when the settings ask for it.
            Meter.Visibility = meter && showMeter ? Visibility.Visible : Visibility.Collapsed;

            if (!meter)
                Meter.Clear();

            // The meter speaks; the words arrange themselves around it rather
            // than the pill arranging itself around the words.
            Hint.TextWrapping = meter ? TextWrapping.NoWrap : TextWrapping.Wrap;
            // The 320 limit here is what makes ShowWorking's text wrap, because ShowWorking sets
            // no width of its own.
            Hint.MaxWidth = meter ? double.PositiveInfinity : 320;
        }

        /// <summary>The palette is read once at start, so changing the tint in
        /// the settings has to reach windows that are already open.</summary>
        internal void Reink()
        {
            Meter.Palette = Neon.Theme;
            SetState(_face);
            // SetState has just stopped the pulse, so a listening pill has to get it back here.
            if (_face == PillFace.Listening)
            {
                _pulse = Pulse(Glyph);
            }
        }

        private void ShowPill()
        {
            // Shown without activating, so the app the user dictates into keeps the focus.
            AppWindow.Show(false);

            // The frame is set up again each time the pill is shown, and each
            // step is logged.
            IntPtr hwnd = new((long)AppWindow.Id.Value);
            bool rounded = NativeMethods.RoundWindowCorners(hwnd);
            bool dark = NativeMethods.DarkWindowFrame(hwnd);

            // The frame is stripped, with the client size read on both sides.
            (int, int) outer = NativeMethods.ClientSize(hwnd);
            bool stripped = NativeMethods.StripFrame(hwnd);
            (int, int) inner = NativeMethods.ClientSize(hwnd);

            // No system backdrop behind the pill.
            bool noBackdrop = NativeMethods.NoSystemBackdrop(hwnd);

            bool shown = NativeMethods.ShowWithoutActivating(hwnd);

            // Click-through is read back from the window's style as it is now.
            long ex = NativeMethods.GetWindowLongPtr(hwnd, -20).ToInt64();
            // Bit 0x20 of the extended style (-20 is GWL_EXSTYLE) is the click-through bit that
            // gets logged.
            bool clickThrough = (ex & 0x20) != 0;
            Log.Write(
                $"indicator: frame round={rounded} dark-noborder={dark} stripped={stripped} " +
                $"nobackdrop={noBackdrop} shown={shown} clickThrough={clickThrough} " +
                $"client {outer.Item1}x{outer.Item2} -> {inner.Item1}x{inner.Item2}");

            // Sized to the content, then placed.
            FitToContent();
            Center();

            // Topmost is asked for again on a timer until it holds.
            if (NativeMethods.IsAlwaysOnTop(hwnd))
            {
                LogUp(true, 0);
                return;
            }

            // Attempts are numbered from 1, so a log reporting reasks=0 means topmost held on the
            // first read.
            ReaskBand(hwnd, 1);
        }

        private void ReaskBand(IntPtr hwnd, int attempt)
        {
            _bandWindow = hwnd;
            _bandAttempt = attempt;
            if (_band is null)
            {
                _band = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(BandReaskMs),
                };
                _band.Tick += (_, _) => BandTick();
            }
            // The timer is created once and reused. Stop followed by Start restarts the full
            // interval for the new attempt.
            _band.Stop();
            _band.Start();
        }

        private void BandTick()
        {
            // Each tick is a one-shot. The timer is stopped before deciding, so it cannot fire
            // again in the middle of an attempt.
            _band?.Stop();

            // The pill may have been hidden while the timer ran; asking for
            // topmost then would be for a window nobody sees.
            if (!AppWindow.IsVisible)
            {
                Log.Write($"indicator: band re-ask {_bandAttempt} skipped, the pill was hidden");
                return;
            }

            // The pill has no activation to re-assert topmost on, so it asks
            // again, on its own clock.
            if (AppWindow.Presenter is OverlappedPresenter p)
            {
                // Turned off and then on, so each attempt changes the flag instead of setting the
                // value it already holds.
                p.IsAlwaysOnTop = false;
                p.IsAlwaysOnTop = true;
            }

            bool topmost = NativeMethods.IsAlwaysOnTop(_bandWindow);
            Log.Write($"indicator: band re-ask {_bandAttempt} alwaysOnTop={topmost}");
            // Either topmost holds, or the limit is reached and the pill stays up without it.
            if (topmost || _bandAttempt >= BandReaskLimit)
            {
                LogUp(topmost, _bandAttempt);
                return;
            }

            ReaskBand(_bandWindow, _bandAttempt + 1);
        }

        private static void LogUp(bool topmost, int reasks)
        {
            Log.Write($"indicator: up alwaysOnTop={topmost} reasks={reasks}");
        }

        /// <summary>
        /// Where the window is, as Windows has it.
        /// </summary>
        internal (int X, int Y, int Width, int Height) Rect => (
            AppWindow.Position.X,
            AppWindow.Position.Y,
            AppWindow.Size.Width,
            AppWindow.Size.Height);

        private void Report(string what)
        {
            Log.Write(
                $"indicator: {what} pos={AppWindow.Position.X},{AppWindow.Position.Y} " +
                $"area={WorkArea().X},{WorkArea().Y} {WorkArea().Width}x{WorkArea().Height} " +
                $"size={AppWindow.Size.Width}x{AppWindow.Size.Height} " +
                $"content={Root.ActualWidth:0}x{Root.ActualHeight:0} " +
                $"hint={Hint.DesiredSize.Width:0}x{Hint.DesiredSize.Height:0} " +
                $"meter={Meter.ActualWidth:0}x{Meter.ActualHeight:0} " +
                $"scale={Content.XamlRoot?.RasterizationScale:0.##} " +
                $"client={NativeMethods.ClientSize(new IntPtr((long)AppWindow.Id.Value)).Item1}x{NativeMethods.ClientSize(new IntPtr((long)AppWindow.Id.Value)).Item2}");
        }

        private void EnsureShown()
        {
            // A pill that is already visible is only resized. It is not moved and gets no topmost
            // burst.
            if (AppWindow.IsVisible)
            {
                FitToContent();
                return;
            }

            ShowPill();
        }

        /// <summary>
        /// Sized to the content in device pixels, never in logical.
        ///
        /// The width is what the parts actually ask for, not a fixed span — so
        /// a paused verdict's second line is allowed to push the pill out.
        /// </summary>
        private void FitToContent()
        {
            // The scale comes from the window's own display. It falls back to the rasteriser
            // scale, then to 1.
            double scale = NativeMethods.DpiScale(new IntPtr((long)AppWindow.Id.Value))
                ?? Content.XamlRoot?.RasterizationScale ?? 1;

            // What the hint asks for at its widest.
            Hint.Measure(new Size(Hint.MaxWidth, double.PositiveInfinity));
            Size text = Hint.DesiredSize;

            // The meter takes room only while it is shown.
            bool metering = Meter.Visibility == Visibility.Visible;
            double meterWidth = metering ? Meter.Width : 0;
            double meterHeight = metering ? Meter.Height : 0;

            // Example: meter 60 wide, text 100 wide: 16+9+69+100+24+3 = 221, which lies inside
            // 220..520. Without the meter, the same text gives 152, which is raised to 220.
            // Math.Max keeps an empty hint 1 wide.
            double contentWidth = GlyphSlotWidth + Gap
                + (meterWidth > 0 ? meterWidth + Gap : 0)
                + Math.Max(1, text.Width) + SidePadding * 2 + RingWidth * 2;
            double width = Math.Clamp(contentWidth, 220, 520);
            // Example: text 20 high gives max(16, meter, 20) + 24 + 3 = 47. At scale 1.5 the
            // client becomes ceil(221×1.5) by ceil(47×1.5), that is 332 by 71 device pixels.
            double height = Math.Max(Math.Max(GlyphSlotHeight, meterHeight), text.Height)
                + 24 + RingWidth * 2;

            AppWindow.ResizeClient(new SizeInt32(
                (int)Math.Ceiling(width * scale),
                (int)Math.Ceiling(height * scale)));

            Report($"fitted want={width:0}x{height:0}");
        }

        // ── placement ───────────────────────────────────────────────────────

        /// <summary>
        /// The work area of the display the window is on, or of the primary
        /// display when there is none.
        /// </summary>
        private RectInt32 WorkArea() =>
            DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;

        private static RectInt32 WorkAreaAt(BubbleSpot spot) =>
            DisplayArea.GetFromPoint(new PointInt32(spot.X, spot.Y), DisplayAreaFallback.Nearest).WorkArea;

        /// <summary>
        /// The screen at a point, at that display's own rasteriser scale.
        /// Area and scale travel together, or the clamp is arithmetic about
        /// two different screens.
        /// </summary>
        private BubbleScreen ScreenAt(int x, int y)
        {
            RectInt32 area = WorkAreaAt(new BubbleSpot(x, y));
            var workArea = new BubbleArea(area.X, area.Y, area.Width, area.Height);
            double? scale = NativeMethods.ScaleAt(x, y);
            return new BubbleScreen(workArea, scale ?? Scale);
        }

        /// <summary>
        /// Before the content has a XamlRoot, the scale is 1.
        /// </summary>
        private double Scale => Content.XamlRoot?.RasterizationScale ?? 1;

        /// <summary>
        /// Where the window belongs: where the user last left it, or the
        /// placement the settings name when nothing has been dragged.
        /// </summary>
        private void Center()
        {
            BubblePlacement at = _settings().ParsedPlacement();
            BubbleSpot? saved = _settings().ParsedOrigin();
            // When a drag was saved, both the area and the scale come from the saved spot's
            // display. A pill left on another screen is placed by that screen's numbers.
            RectInt32 area = saved is { } s ? WorkAreaAt(s) : WorkArea();
            double scale = saved is { } p
                ? NativeMethods.ScaleAt(p.X, p.Y) ?? Scale
                : Scale;

            BubbleSpot spot = BubbleGeometry.For(
                at, new BubbleArea(area.X, area.Y, area.Width, area.Height),
                AppWindow.Size.Width, AppWindow.Size.Height, saved, scale);

            AppWindow.Move(new PointInt32(spot.X, spot.Y));
            Log.Write(
                $"indicator: placed {spot.X},{spot.Y} placement={BubblePlacements.Id(at)} dragged={saved is { }} " +
                $"area={area.X},{area.Y} {area.Width}x{area.Height} scale={scale:0.##}");
        }

        // ── drag-to-move ────────────────────────────────────────────────────

        /// <summary>
        /// Any press on the plate may grab the pill.
        /// </summary>
        private void OnGrab(object sender, PointerRoutedEventArgs e)
        {
            // The press is taken by the window, so nothing underneath — and no
            // other window behind it — decides what the gesture was.
            Plate.CapturePointer(e.Pointer);

            // The release in finally also runs when the log or the cursor read throws.
            try
            {
                (int X, int Y)? at = NativeMethods.CursorPosition();
                Log.Write($"indicator: press on the plate at {(at is { } p ? $"{p.X},{p.Y}" : "unknown")}");

                if (at is { } cursor)
                    BeginDrag(cursor.X, cursor.Y);
                else
                    Log.Write("indicator: the pointer position could not be read, so the pill cannot be dragged");
            }
            finally
            {
                // A press that never began a drag releases now, so the next
                // one is resolved afresh rather than against a capture that
                // would hold this one open across it.
                if (!_grabbing)
                    Plate.ReleasePointerCaptures();
            }
        }

        internal bool BeginDrag(int pointerX, int pointerY)
        {
            _grabPointer = (pointerX, pointerY);
            _grabOrigin = AppWindow.Position;
            _grabbing = true;
            _dragged = false;

            DragMoves = 0;
            LastDrag = new BubbleSpot(_grabOrigin.X, _grabOrigin.Y);

            // The move follows the cursor, polled on a timer, not pointer
            // events from the window that is itself moving under it.
            _dragWatch.Start();
            Log.Write($"indicator: grabbed at {pointerX},{pointerY} from {_grabOrigin.X},{_grabOrigin.Y}");
            return true;
        }

        internal void DragTo(int pointerX, int pointerY)
        {
            if (!_grabbing || _grabPointer is not { } grabbed)
                return;

            // The offset is measured from the grab point and applied to the window's position at
            // grab time, so the pill keeps the same offset from the cursor.
            int dx = pointerX - grabbed.X;
            int dy = pointerY - grabbed.Y;

            // Only a gesture that travels past the threshold moves the pill; a
            // click in place stays here.
            if (!_dragged && Math.Abs(dx) + Math.Abs(dy) < ThresholdPixels)
                return;

            var at = new BubbleSpot(_grabOrigin.X + dx, _grabOrigin.Y + dy);
            // A cursor that has not moved the pill is not counted in DragMoves.
            if (at.X == AppWindow.Position.X && at.Y == AppWindow.Position.Y)
                return;

            _dragged = true;
            DragMoves++;
            LastDrag = at;
            AppWindow.Move(new PointInt32(at.X, at.Y));
        }

        /// <summary>
        /// Where this gesture leaves the bubble, and whether it is stored. A
        /// press that never travelled past the threshold and was not clamped
        /// comes back without storing.
        /// </summary>
        internal BubbleSpot EndDrag()
        {
            // The drop is read from the window's position, which DragTo has kept in step with the
            // cursor.
            PointInt32 pointer = AppWindow.Position;
            BubbleSpot at;
            bool store;

            try
            {
                // Without a grab, the current spot is returned unclamped and unstored. LetGo still
                // runs.
                if (!_grabbing)
                    return new BubbleSpot(pointer.X, pointer.Y);

                // Clamped to the work area of wherever it was dropped, on that
                // screen's own scale.
                BubbleScreen screen = ScreenAt(pointer.X, pointer.Y);
                at = screen.Clamp(
                    new BubbleSpot(pointer.X, pointer.Y),
                    AppWindow.Size.Width,
                    AppWindow.Size.Height);
                AppWindow.Move(new PointInt32(at.X, at.Y));

                var origin = new BubbleSpot(_grabOrigin.X, _grabOrigin.Y);
                int travel = Math.Abs(pointer.X - origin.X) + Math.Abs(pointer.Y - origin.Y);
                // A press that never passed the threshold is still stored when the clamp moved the
                // pill away from where it was grabbed.
                string reason = _dragged ? "drag" : at != origin ? "clamped" : "click";
                store = reason != "click";

                LastDrop = at;
                LastDropStored = store;
                Log.Write(
                    $"indicator: moved to {at.X},{at.Y} (dropped at {pointer.X},{pointer.Y}) travel={travel} " +
                    $"moves={DragMoves} reason={reason} stored={store && _moved is { }} " +
                    $"screen={screen.WorkArea.X},{screen.WorkArea.Y} {screen.WorkArea.Width}x{screen.WorkArea.Height} " +
                    $"scale={screen.Scale:0.##} inset={screen.Inset}");
            }
            finally
            {
                // The poll timer stops and the capture is released even when clamping or moving
                // throws.
                LetGo();
            }

            // The owner is told only after the drag has been let go, so its handler runs with no
            // grab held.
            if (store)
            {
                _moved?.Invoke(at);
            }
            return at;
        }

        private void LetGo()
        {
            _grabbing = false;
            _grabPointer = null;
            _dragWatch.Stop();

            // A window captures its own pointer in WinUI, so it must be let go,
            // or the capture holds on until the next press.
            Plate.ReleasePointerCaptures();
        }

        private void WatchDrag(object? sender, object? e)
        {
            // The timer can tick once more after EndDrag, and that extra tick only stops it.
            if (!_grabbing)
            {
                _dragWatch.Stop();
                return;
            }

            // The last cursor move is applied before the button check, so the drop includes it.
            if (NativeMethods.CursorPosition() is { } p)
                DragTo(p.X, p.Y);
            if (!NativeMethods.LeftButtonIsDown())
                EndDrag();
        }

        private void Frame()
        {
            (double level, MeterReading reading) = _live();
            // A silent reading is skipped: the meter keeps its last drawing, and the frame is not
            // counted.
            if (level <= 0)
                return;

            Meter.Show(reading);

            // Where the window is once the first frames have drawn, so the log
            // says whether the geometry settled late.
            if (++_frames == 6)
                Report("steady");
        }

        private static Storyboard Pulse(UIElement target)
        {
            var anim = new DoubleAnimation
            {
                From = 1,
                To = 0.55,
                Duration = TimeSpan.FromSeconds(0.9),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EnableDependentAnimation = true,
            };
            Storyboard.SetTarget(anim, target);
            Storyboard.SetTargetProperty(anim, nameof(UIElement.Opacity));
            var sb = new Storyboard();
            sb.Children.Add(anim);
            sb.Begin();
            return sb;
        }

        /// <summary>
        /// Example: an opacity of 0.9 gives Math.Round(229.5), which is 230.
        /// </summary>
        private static Color WithAlpha(Color color, double opacity) =>
            Color.FromArgb(
                (byte)Math.Round(opacity * 255),
                color.R,
                color.G,
                color.B);

        /// <summary>
        /// The system accent colour, which the working state borrows. Blue
        /// stands in where the platform will not say.
        /// </summary>
        private static Color Accent()
        {
            // Constructing UISettings or reading the accent colour may throw. Any failure falls
            // through to the fixed, fully opaque blue.
            try
            {
                return new UISettings().GetColorValue(UIColorType.Accent);
            }
            catch
            {
                return Color.FromArgb(255, 0x0A, 0x84, 0xFF);
            }
        }
    }
}
