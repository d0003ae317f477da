/*
 * Builds the settings window in code: a rail of sections on the left and, on the right, a search
 * box above a scrolling host whose contents BuildRail and BuildPage redraw whenever the section,
 * search text, display scale or download list changes. The fields hold what a redraw reads from:
 * current section and subpage, search query, and per-field chord and rule problem messages.
 * ConstrainPage pins the host's width to the scroll viewport after builds and on resize. TourAsync
 * steps through every section and several checks, logging layout readings, and the walks it runs
 * restore the settings they changed in finally blocks before redrawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Inmost.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics;
namespace Inmost_Windows;
/// <summary>
/// The settings window's own sections, so every page runs on the kit
/// rather than stock WinUI controls dressed up.
/// </summary>
public sealed partial class MainPage : Page
{
    ContentDialog? _resetDialog;

    const string FeedbackGlyph = "\uE939";
    /// <summary>
    /// Section id the rail's feedback button selects, and compares against _section to draw itself
    /// as the chosen entry.
    /// </summary>
    const string FeedbackSection = "feedback";
    DateTimeOffset _feedbackWhen;
    Button? _feedbackSendButton;
    TextBlock? _feedbackCount;
    /// <summary>
    /// Cleared on every Refresh.
    /// </summary>
    bool _askedLanguages;

    const int ListedRules = 6;
    /// <summary>
    /// Sort key for the rewrite model list; _rewriteDescending below starts from this key's default
    /// direction.
    /// </summary>
    RewriteSortKey _rewriteOrder = RewriteSortKey.Score;

    // The rules-only caption, and the AutomationProperties ids the tour
    // finds its rewrite rows by.
    public const string RulesOnlyNote =
        "Nothing to install, and the words file and tidy-up switches below.";
    public const string RulesOnlyNoteId = "rewrite-rules-note";
    public const string StyleRowId = "rewrite-style-row";
    public const string TidyPanelId = "rewrite-tidy-panel";

    internal static Func<GrantState> GrantReader;

    SetupRepeat.Result? _setupRepeat;
    const string SetupPanelTitle = "SET UP AGAIN";

    /// <summary>
    /// Frame controls made once per page: InitializeComponent places them, and BuildRail and
    /// BuildPage fill Rail and PageHost.
    /// </summary>
    readonly Grid Shell = new();
    readonly Grid RailPane = new();
    readonly ScrollViewer PageScroll = new();
    readonly StackPanel PageHost = new();
    readonly TextBox SearchBox = new();
    readonly StackPanel Rail = new();

    /// <summary>
    /// An empty _page means no subpage is open; Select always clears it.
    /// </summary>
    string _section = "dictation";
    string _page = string.Empty;

    /// <summary>
    /// Select clears only the take and feedback chord problems, so the paste, cancel and rule
    /// messages survive a section change.
    /// </summary>
    string _chordProblem = string.Empty;
    string _feedbackChordProblem = string.Empty;
    string _pasteChordProblem = string.Empty;
    string _cancelChordProblem = string.Empty;
    string _ruleProblem = string.Empty;

    FeedbackSendFlow _feedback = new FeedbackSendFlow(new FeedbackDraft());
    string _feedbackId = string.Empty;
    bool _feedbackPreview = true;
    /// <summary>
    /// Set on every keystroke in the search box, which then redraws the page.
    /// </summary>
    string _query = string.Empty;
    string _scrolledTo = string.Empty;

    ModelOrder _modelOrder = ModelOrder.Default;
    string _modelDetails = string.Empty;

    bool _rewriteDescending = RewriteModels.DefaultDescending(RewriteSortKey.Score);

    public MainPage()
    {
        // Places the frame before the first BuildRail and BuildPage fill it.
        InitializeComponent();
        Kit.PaintControls();
        BuildRail();
        BuildPage();
        if (App.ColdProbe)
            Log.Write($"window: look cold built={Kit.DressedCount(this)} contrast={Kit.HighContrast}");
        SearchBox.TextChanged += (_, _) =>
        {
            _query = SearchBox.Text ?? string.Empty;
            BuildPage();
        };
        // Held in a local so Unloaded can remove the very delegate Loaded added; the redraw is
        // handed to Defer rather than run inside the event.
        Action downloadsChanged = () => Defer(BuildPage);
        Log.Write("window: settings page constructed");
        Loaded += (_, _) =>
        {
            Log.Write("window: settings page loaded");
            // The event is the app's and outlives a closed window, so the page holds it only while loaded.
            App.Downloads.Changed += downloadsChanged;
            Kit.PaintControls();
            // The viewport has a width only once laid out, so this call on Loaded is the first
            // that can pin the page.
            ConstrainPage();
            Refresh();
            LogRailFit();
        };
        Unloaded += (_, _) => App.Downloads.Changed -= downloadsChanged;
        // Each viewport resize re-pins the page width.
        PageScroll.SizeChanged += (_, _) => ConstrainPage();
    }

    // The page's frame: the rail on the left, the search box above the
    // scrolling page on the right.
    void InitializeComponent()
    {
        Shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(176) });
        Shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        RailPane.Padding = new Thickness(12, 16, 12, 16);
        RailPane.Children.Add(new ScrollViewer { Content = Rail });
        Shell.Children.Add(RailPane);

        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        SearchBox.PlaceholderText = "Search settings";
        SearchBox.Margin = new Thickness(24, 16, 24, 8);
        content.Children.Add(SearchBox);
        PageScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        PageScroll.Content = PageHost;
        Grid.SetRow(PageScroll, 1);
        content.Children.Add(PageScroll);
        Grid.SetColumn(content, 1);
        Shell.Children.Add(content);

        Content = Shell;
    }

    /// <summary>
    /// Returns early while the viewport is still 0 wide. Otherwise it assigns only when the width
    /// is unset (NaN) or off by more than half a pixel, so repeated SizeChanged events at one width
    /// neither reassign nor log; a viewport of 900.3 against a page of 900 is left alone.
    /// </summary>
    void ConstrainPage()
    {
        double viewport = PageScroll.ViewportWidth;
        if (viewport <= 0)
            return;
        double width = viewport;
        if (double.IsNaN(PageHost.Width) || Math.Abs(PageHost.Width - width) > 0.5)
        {
            PageHost.Width = width;
            Log.Write($"window: page width={width:0} viewport={viewport:0}");
        }
    }

    /// <summary>
    /// Clears _askedLanguages, then redraws rail and page and re-pins the width.
    /// </summary>
    public void Refresh()
    {
        _askedLanguages = false;
        BuildRail();
        BuildPage();
        ConstrainPage();
    }

    /// <summary>
    /// For the Rules engine and then Local, switches the stored engine id, redraws the rewrite page
    /// and logs whether the text with RulesOnlyNoteId was drawn, its text and a child count. The
    /// finally block puts the engine id back and redraws even if a step throws.
    /// </summary>
    void RewriteEngineWalk()
    {
        string engineBefore = App.Settings.RewriteEngineId;
        try
        {
            foreach (RewriteEngine engine in new[] { RewriteEngine.Rules, RewriteEngine.Local })
            {
                App.Settings.RewriteEngineId = RewriteEngines.ToId(engine);
                Select("rewrite");
                BuildPage();
                ConstrainPage();
                PageScroll.UpdateLayout();
                TextBlock? note = Texts(PageHost).FirstOrDefault(text =>
                    AutomationProperties.GetAutomationId(text) == RulesOnlyNoteId);
                Log.Write($"window: rewrite rules note engine={RewriteEngines.ToId(engine)} " +
                    $"drawn={note != null} text=\"{note?.Text ?? string.Empty}\" " +
                    $"panels={PageHost.Children.Count - 1}");
            }
        }
        finally
        {
            App.Settings.RewriteEngineId = engineBefore;
            Select("rewrite");
            BuildPage();
            ConstrainPage();
            PageHost.UpdateLayout();
        }
    }

    /// <summary>
    /// For each engine, finds the row tagged StyleRowId and its ComboBox, then logs the item labels
    /// and examples, the chosen index, whether the labels match RewriteStyle.All in order, and the
    /// row's and tidy panel's tops in PageHost coordinates. A top is NaN when its element is
    /// missing or has no XamlRoot.
    /// </summary>
    void RewriteStyleWalk()
    {
        string styleBefore = App.Settings.RewriteStyleId;
        string engineBefore = App.Settings.RewriteEngineId;
        try
        {
            foreach (RewriteEngine engine in new[] { RewriteEngine.Local, RewriteEngine.Rules })
            {
                App.Settings.RewriteEngineId = RewriteEngines.ToId(engine);
                Select("rewrite");
                BuildPage();
                ConstrainPage();
                PageScroll.UpdateLayout();
                FrameworkElement? row = Visuals(PageHost).FirstOrDefault(element =>
                    AutomationProperties.GetAutomationId(element) == StyleRowId);
                ComboBox? picker = row == null ? null : Visuals(row).OfType<ComboBox>().FirstOrDefault();
                List<object> items = picker == null ? new List<object>() : picker.Items.Cast<object>().ToList();
                string[] labels = items.Select(StyleItemLabel).ToArray();
                string[] examples = items.Select(StyleItemExample).ToArray();
                string[] catalog = RewriteStyle.All.Select(style => style.Label).ToArray();
                FrameworkElement? tidy = Visuals(PageHost).FirstOrDefault(element =>
                    AutomationProperties.GetAutomationId(element) == TidyPanelId);
                double rowTop = row?.XamlRoot != null
                    ? row.TransformToVisual(PageHost).TransformPoint(new Point(0, 0)).Y
                    : double.NaN;
                double rulesTop = tidy?.XamlRoot != null
                    ? tidy.TransformToVisual(PageHost).TransformPoint(new Point(0, 0)).Y
                    : double.NaN;
                Log.Write($"window: rewrite style engine={RewriteEngines.ToId(engine)} drawn={picker != null} " +
                    $"count={labels.Length} labels=\"{string.Join(",", labels)}\" " +
                    $"chosen={picker?.SelectedIndex ?? -1} " +
                    $"name=\"{StyleItemLabel(picker?.SelectedItem)}\" " +
                    $"examples=\"{string.Join("|", examples)}\" " +
                    $"rowTop={rowTop:0.0} rulesTop={rulesTop:0.0} " +
                    $"catalog={labels.SequenceEqual(catalog)}");
            }

            // Second half: under the Local engine, picks a style through the picker and reads
            // stored settings back to see if the pick was saved.
            App.Settings.RewriteEngineId = RewriteEngines.ToId(RewriteEngine.Local);
            Select("rewrite");
            BuildPage();
            ConstrainPage();
            PageScroll.UpdateLayout();
            FrameworkElement? styleRow = Visuals(PageHost).FirstOrDefault(element =>
                AutomationProperties.GetAutomationId(element) == StyleRowId);
            ComboBox? stylePicker = styleRow != null ? Visuals(styleRow).OfType<ComboBox>().FirstOrDefault() : null;
            // First throws if every style is the default or "plain". The index set on the picker
            // is the style's position in RewriteStyle.All, so this relies on the picker listing
            // styles in that order.
            RewriteStyle picked = RewriteStyle.All.First(style => !style.IsDefault && style.Id != "plain");
            int index = RewriteStyle.All.ToList().IndexOf(picked);
            if (stylePicker != null)
                stylePicker.SelectedIndex = index;
            PageScroll.UpdateLayout();
            // Read back from storage rather than App.Settings, so saved shows whether choosing an
            // item wrote through.
            Settings stored = Settings.Load(null);
            Log.Write($"window: rewrite style picked index={index} id={picked.Id} " +
                $"stored=\"{stored.RewriteStyleId}\" " +
                $"saved={stored.RewriteStyleId == picked.Id}");
        }
        finally
        {
            // Restores both ids and calls Save(null) before redrawing, in that order, so the
            // redraw reads the restored ids.
            App.Settings.RewriteEngineId = engineBefore;
            App.Settings.RewriteStyleId = styleBefore;
            App.Settings.Save(null);
            Select("rewrite");
            BuildPage();
            ConstrainPage();
            PageHost.UpdateLayout();
        }
    }

    /// <summary>
    /// A FrameworkElement item with a string Tag gives that Tag; any other item gives its ToString,
    /// and null gives an empty string. A Grid tagged "Formal" yields "Formal"; a bare string item
    /// yields itself.
    /// </summary>
    static string StyleItemLabel(object? item) =>
        (item as FrameworkElement)?.Tag as string ?? item?.ToString() ?? string.Empty;

    /// <summary>
    /// The example is the text of the second TextBlock directly inside a Grid item; a non-Grid
    /// item, or one with fewer than two TextBlocks, yields an empty string.
    /// </summary>
    static string StyleItemExample(object item)
    {
        if (item is not Grid grid)
            return string.Empty;
        return grid.Children.OfType<TextBlock>().Skip(1).FirstOrDefault()?.Text ?? string.Empty;
    }

    /// <summary>
    /// Lays out and logs every section in SettingsSection.All order, runs the walks, opens the
    /// models page under dictation, goes back, opens feedback, logs shortcut settings, returns to
    /// dictation and ends by measuring the page at three window widths.
    /// </summary>
    public async Task TourAsync(AppWindow appWindow)
    {
        foreach (SettingsSection section in SettingsSection.All)
        {
            Select(section.Id);
            PageScroll.UpdateLayout();
            Log.Write($"window: layout section={section.Id} page={PageHost.ActualWidth:0}x{PageHost.ActualHeight:0} " +
                $"panels={PageHost.Children.Count - 1} shell={Shell.ActualWidth:0}x{Shell.ActualHeight:0} " +
                $"viewport={PageScroll.ViewportWidth:0}");
            LogLook(section.Id);
            LogLookRail();
        }
        RewriteEngineWalk();
        RewriteStyleWalk();
        HistoryWalk();
        DiagnosticsWalk();
        PanelsWalk();
        PermissionsWalk();
        // The models page is opened with dictation as the current section, and Back follows the
        // models log line.
        Select("dictation");
        OpenPage("models");
        PageScroll.UpdateLayout();
        Log.Write($"window: layout page=models page={PageHost.ActualWidth:0}x{PageHost.ActualHeight:0} " +
            $"panels={PageHost.Children.Count - 1} shell={Shell.ActualWidth:0}x{Shell.ActualHeight:0} " +
            $"viewport={PageScroll.ViewportWidth:0}");
        Back();
        OpenFeedback();
        PageScroll.UpdateLayout();
        Log.Write($"window: layout section=feedback page={PageHost.ActualWidth:0}x{PageHost.ActualHeight:0} " +
            $"panels={PageHost.Children.Count - 1} shell={Shell.ActualWidth:0}x{Shell.ActualHeight:0} " +
            $"viewport={PageScroll.ViewportWidth:0}");
        Log.Write($"feedback: composer kinds={string.Join(',', FeedbackKinds.All.Select(kind => FeedbackKinds.Id(kind)))} " +
            $"chord={App.Settings.FeedbackChord} hotkey={App.Tray.FeedbackHotkeyRegistered} " +
            "endpoint=https://feedback.example/v1/feedback");
        Log.Write($"shortcuts: pasteLastChord={App.Settings.PasteLastChord} " +
            $"hotkey={App.Tray.PasteLastHotkeyRegistered} take={App.Settings.Chord} feedback={App.Settings.FeedbackChord} " +
            $"cancelKey={App.Settings.CancelKey}");
        Select("dictation");
        await MeasureWidths(appWindow);
    }

    /// <summary>
    /// Returns at once without a window. Each width is logical and is scaled to device pixels for
    /// Resize: 940 at scale 1.5 becomes 1410. After each resize it waits, redraws, and flags
    /// overflow when any descendant's right edge passes the viewport's right edge by more than one
    /// pixel. It then restores the opening size, settling at its logical width (1410 / 1.5 = 940).
    /// </summary>
    async Task MeasureWidths(AppWindow appWindow)
    {
        if (appWindow == null)
            return;
        SizeInt32 opening = appWindow.Size;
        double scale = XamlRoot?.RasterizationScale ?? 1;
        foreach (int width in new[] { 940, 1240, 780 })
        {
            appWindow.Resize(new SizeInt32((int)Math.Round(width * scale), opening.Height));
            await SettleAsync(width);
            Select("dictation");
            BuildPage();
            ConstrainPage();
            PageScroll.UpdateLayout();
            double page = PageHost.ActualWidth;
            double left = PageHost.TransformToVisual(PageScroll).TransformPoint(new Point(0, 0)).X;
            double rightmost = Rightmost(PageHost, PageScroll, left + page);
            double viewport = PageScroll.ViewportWidth;
            double edge = PageScroll.Padding.Left + viewport;
            Log.Write($"window: wide width={width} page={page:0} left={left:0} rightmost={rightmost:0} " +
                $"viewport={viewport:0} overflow={(rightmost > edge + 1 ? 1 : 0)}");
        }
        appWindow.Resize(opening);
        await SettleAsync((int)Math.Round(opening.Width / scale));
        Select("dictation");
        BuildPage();
        ConstrainPage();
        PageScroll.UpdateLayout();
    }

    /// <summary>
    /// Polls at most 40 times, 25 ms apart (about a second), until the shell is within 6 of width -
    /// 14; for width 940 the target is 926, so 930 passes. On timeout it lays out anyway without
    /// reporting.
    /// </summary>
    async Task SettleAsync(int width)
    {
        for (int attempt = 0; attempt < 40; attempt++)
        {
            if (Math.Abs(Shell.ActualWidth - (width - 14)) <= 6)
                break;
            await Task.Delay(25);
        }
        PageScroll.UpdateLayout();
    }

    /// <summary>
    /// Depth-first over the visual tree, keeping the largest right edge in origin's coordinates, so
    /// the result is never below the seed. Zero-width elements add no edge, but their children are
    /// still visited.
    /// </summary>
    static double Rightmost(DependencyObject parent, UIElement origin, double rightmost)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement element && element.ActualWidth > 0)
            {
                double right = element.TransformToVisual(origin).TransformPoint(new Point(element.ActualWidth, 0)).X;
                if (right > rightmost)
                    rightmost = right;
            }
            rightmost = Rightmost(child, origin, rightmost);
        }
        return rightmost;
    }

    /// <summary>
    /// Reselecting the open section without a subpage does nothing, except troubleshooting, which
    /// redraws to read its page again. Any other choice clears subpage and chord problems and
    /// redraws the rail too, so the highlight moves.
    /// </summary>
    void Select(string id)
    {
        if (_section == id && _page.Length == 0)
        {
            if (id == "troubleshooting")
            {
                Log.Write("window: reading the troubleshooting page again");
                BuildPage();
            }
            return;
        }
        _section = id;
        _page = string.Empty;
        _chordProblem = string.Empty;
        _feedbackChordProblem = string.Empty;
        Log.Write("window: section=" + id);
        BuildRail();
        BuildPage();
    }

    public void Rescale(double scale)
    {
        // Changes under 0.01 are ignored, so 1.25 against 1.255 causes no redraw.
        if (Math.Abs(scale - Kit.Scale) < 0.01)
            return;
        Kit.SetScale(scale);
        BuildRail();
        BuildPage();
    }

    /// <summary>
    /// Rebuilds the rail from empty on every call.
    /// </summary>
    void BuildRail()
    {
        Rail.Children.Clear();
        var brand = new Grid { Margin = new Thickness(6, 0, 6, 16), ColumnSpacing = 9 };
        brand.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        brand.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var logo = new Image
        {
            Source = new BitmapImage(new Uri("ms-appx:///Assets/Square150x150Logo.scale-200.png")),
            Width = 24,
            Height = 24,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Raw view keeps the logo out of the control and content views, leaving the wordmark
        // beside it as the name.
        AutomationProperties.SetAccessibilityView(logo, AccessibilityView.Raw);
        brand.Children.Add(logo);
        TextBlock wordmark = Kit.Wordmark();
        wordmark.CharacterSpacing = 140;
        wordmark.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(wordmark, 1);
        brand.Children.Add(wordmark);
        Rail.Children.Add(brand);

        string group = string.Empty;
        foreach (SettingsSection section in SettingsSection.All)
        {
            // A group header is added whenever the group differs by ordinal compare from the
            // previous section's, so a group split across non-adjacent sections gets a header each
            // time it reappears.
            if (!section.Group.Equals(group, StringComparison.Ordinal))
            {
                group = section.Group;
                Rail.Children.Add(RailGroup(group));
            }
            Rail.Children.Add(RailEntry(section));
        }
        Button feedback = RailButton("Send feedback", FeedbackGlyph, _section == FeedbackSection,
            () => Select(FeedbackSection));
        feedback.Margin = new Thickness(0, 8, 0, 0);
        Rail.Children.Add(feedback);
        GrowRail();
        Log.Write($"window: rail sections={SettingsSection.All.Length} " +
            $"ids={string.Join(',', SettingsSection.All.Select(section => section.Id))} " +
            $"groups={string.Join(',', SettingsSection.Groups)}");
        // GrowRail runs first, so this logs the fit after any widening.
        LogRailFit();
    }

    void LogRailFit()
    {
        List<Fit.Entry> entries = RailEntries();
        // Skipped until some entry reports a positive given width, which means the rail has been
        // measured.
        if (!entries.Any(entry => entry.Given > 0))
            return;
        var (fits, narrow, readings) = Fit.Judge(entries, 0.1);
        Log.Write($"window: rail fits={fits} narrow=\"{narrow}\" " +
            $"readings=\"{readings}\"");
    }

    void GrowRail()
    {
        // Does nothing until loaded, since before then the entries have no measured widths.
        if (!IsLoaded || Shell.ColumnDefinitions.Count == 0)
            return;
        ColumnDefinition column = Shell.ColumnDefinitions[0];
        // At most four passes: each widens the rail column by the measured shortfall, rounded
        // through ColumnWidth.OnDevicePixels at the current scale, then lays out and measures
        // again. A 176 column 9.4 short asks for 185.4 before rounding.
        for (int pass = 0; pass < 4; pass++)
        {
            double shortfall = Fit.Shortfall(RailEntries());
            if (shortfall <= 0)
                return;
            column.Width = new GridLength(ColumnWidth.OnDevicePixels(column.Width.Value + shortfall, Kit.Scale));
            Shell.UpdateLayout();
            Log.Write($"window: rail width={column.Width.Value:0.0} measured, the Mac's 176 was narrower " +
                $"than {shortfall:0.0} px of this type's word");
        }
    }
}
