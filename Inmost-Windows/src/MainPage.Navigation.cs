/*
 * Builds the settings window's navigation rail and fills the page host, and also walks pages to
 * log what they draw. RailButton builds each rail button as an accent bar, a fixed-width icon
 * column and a label. RailEntries reads those parts back to measure how much width each label has
 * and how much it wants. BuildPage reads the shared _query, _section and _page fields to choose
 * what to draw: search results, a section page, or a subpage with a BACK button. OpenPage, Back
 * and the rail buttons change those fields and then rebuild. The walk methods drive Select and
 * BuildPage, then log what is drawn, and most of them end on the dictation section.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Navigation;
using Inmost.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Inmost_Windows;

public sealed partial class MainPage : Page
{
    // Reads the idle width of every rail entry's label and the width the
    // button leaves it.
    private List<Fit.Entry> RailEntries()
    {
        // Forces a layout pass first, so the ActualWidth and Margin values read below are current
        // rather than left over from an earlier layout.
        Shell.UpdateLayout();
        List<Fit.Entry> entries = new List<Fit.Entry>();
        Size infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        foreach (FrameworkElement child in Rail.Children.OfType<FrameworkElement>())
        {
            if (child is not Button button)
            {
                continue;
            }
            // The label is the last text block Texts yields for the button. A button with no text
            // at all is skipped and adds no entry.
            TextBlock? label = Texts(button).LastOrDefault();
            if (label is null)
            {
                continue;
            }
            // What the label gets is the button content width, less the
            // accent, the group margin and the icon.
            Grid? grid = button.Content as Grid;
            Rectangle? accent = grid?.Children.OfType<Rectangle>().FirstOrDefault();
            StackPanel? inner = grid?.Children.OfType<StackPanel>().FirstOrDefault();
            // The icon is recognised by the same font family that RailButton gives it, so an icon
            // drawn in another font would not be subtracted.
            TextBlock? icon = inner is null
                ? null
                : Texts(inner).FirstOrDefault(text => text.FontFamily?.Source == "Segoe MDL2 Assets");
            // Example: a 200 wide button with 6 padding on each side, a 1 wide idle accent, the 8
            // content margin and a 16 wide icon with 8 right margin leaves 200 - 12 - 1 - 8 - 24 =
            // 155 for the label.
            double width = button.ActualWidth
                           - button.Padding.Left - button.Padding.Right
                           - (accent?.ActualWidth ?? 0)
                           - (inner?.Margin.Left ?? 0)
                           - (icon is null ? 0 : icon.ActualWidth + icon.Margin.Right);
            string text = label.Text ?? string.Empty;
            // Measuring against infinite space gives the label's natural single-line width,
            // whatever room the button really leaves it.
            label.Measure(infinite);
            entries.Add(new Fit.Entry(text, text, label.DesiredSize.Width, width));
        }
        return entries;
    }

    private UIElement RailGroup(string title)
    {
        TextBlock heading = Kit.Uppercase(title, Neon.Label, Kit.Rank.Label, bold: true);
        heading.Margin = new Thickness(9, 14, 0, 4);
        return heading;
    }

    /// <summary>
    /// An entry is drawn active only when its id equals the current _section, and clicking it
    /// selects that section.
    /// </summary>
    private Button RailEntry(SettingsSection section)
        => RailButton(section.Label, section.Glyph, section.Id == _section,
            () => Select(section.Id));

    private Button RailButton(string text, string glyphText, bool active,
        Action clicked)
    {
        // An active entry gets a 2 wide accent at full wash, and an idle one gets 1 wide at the
        // idle wash. RailEntries subtracts whichever width is drawn.
        Rectangle accent = new Rectangle
        {
            Width = active ? 2 : 1,
            Fill = Neon.Brush(Neon.Cyan, active ? Kit.Wash.Full : Kit.Wash.Idle)
        };
        TextBlock label = Kit.Uppercase(text, active ? Neon.Cyan : Neon.Label,
            Kit.Rank.Label, bold: active);
        // Every rail button wears an icon in its own column, so labels line up.
        TextBlock icon = new TextBlock
        {
            Text = glyphText,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = Kit.GlyphSize,
            Foreground = Neon.Brush(Neon.Cyan, active ? Kit.Wash.Full : Kit.Wash.IdleGlyph),
            Width = 16,
            VerticalAlignment = VerticalAlignment.Center,
            IsTextSelectionEnabled = false,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // The glyph is hidden from the automation tree, so assistive tools hear only the name set
        // on the button below.
        AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
        // The icon sits in the Auto column and the label in the star column. Because every icon is
        // fixed at 16 wide, every label starts at the same x.
        Grid labelRow = new Grid();
        labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        labelRow.Children.Add(icon);
        Grid.SetColumn(label, 1);
        label.VerticalAlignment = VerticalAlignment.Center;
        labelRow.Children.Add(label);
        StackPanel content = new StackPanel { Spacing = 2 };
        content.Children.Add(labelRow);
        // The accent takes the Auto column and the content the rest, offset by an 8 left margin
        // that RailEntries reads back as inner.Margin.Left.
        Grid group = new Grid();
        group.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        group.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        group.Children.Add(accent);
        Grid.SetColumn(content, 1);
        content.Margin = new Thickness(8, 0, 0, 0);
        group.Children.Add(content);
        Button button = new Button
        {
            Content = group,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 6, 6, 6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        Kit.Press(button, quiet: true, active: active);
        button.Click += (_, _) => clicked();
        AutomationProperties.SetName(button, text);
        return button;
    }

    private void OpenPage(string page)
    {
        // Only the subpage changes. _section stays as it is, so the rebuilt heading shows the
        // section › page breadcrumb.
        _page = page;
        Log.Write($"window: page={page} inside section={_section}");
        BuildPage();
    }

    private void Back()
    {
        // At the section root there is nothing to go back to, so the page is not rebuilt.
        if (_page.Length == 0)
        {
            return;
        }
        _page = string.Empty;
        BuildPage();
    }

    private void BuildPage()
    {
        PaintSearchBox();
        // The host is cleared on every build. A query with at least one search word replaces the
        // whole section page with results.
        PageHost.Children.Clear();
        if (SettingsSearch.Words(_query).Length > 0)
        {
            BuildSearchResults();
            return;
        }
        Shell.Background = Neon.Brush(Neon.Ink);
        RailPane.BorderBrush = Neon.Brush(Neon.Dim, Kit.Wash.Divider);
        // A null section is treated as the feedback page, which is why "Feedback" stands in for
        // the label below.
        SettingsSection section = SettingsSection.Find(_section);
        StackPanel heading = new StackPanel { Spacing = 4 };
        heading.Margin = new Thickness(0, 0, 0, 4);
        if (_page.Length == 0)
        {
            heading.Children.Add(Kit.Heading(section?.Label ?? "Feedback"));
            if (section is null)
            {
                heading.Children.Add(Kit.Body(
                    "Goes to a queue a person reads.", null, Kit.Rank.Body));
            }
        }
        else
        {
            Grid titleRow = new Grid { ColumnSpacing = 10 };
            titleRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition
            { Width = GridLength.Auto });
            // The title takes the star column and BACK the Auto column, so the button stays at the
            // right edge.
            titleRow.Children.Add(Kit.Heading(
                (section?.Label ?? "Feedback") + "  ›  " + PageLabel()));
            Button back = SmallButton("BACK", Back);
            Grid.SetColumn(back, 1);
            titleRow.Children.Add(back);
            heading.Children.Add(titleRow);
        }
        PageHost.Children.Add(heading);
        try
        {
            // On a subpage, only "models" draws content. Any other page name leaves just the
            // heading.
            if (_page.Length > 0)
            {
                if (_page == "models")
                {
                    ModelsPage();
                }
                return;
            }
            if (section is null)
            {
                // SettingsIndex.Section is set to the page being drawn before its builder runs.
                SettingsIndex.Section = FeedbackSection;
                FeedbackPage();
                return;
            }
            SettingsIndex.Section = section.Id;
            // An id not listed here draws nothing below the heading.
            switch (section.Id)
            {
                case "dictation": DictationPage(); break;
                case "rewrite": RewritePage(); break;
                case "history": HistoryPage(); break;
                case "bubble": BubblePage(); break;
                case "shortcuts": ShortcutsPage(); break;
                case "account": AccountPage(); break;
                case "advanced": AdvancedPage(); break;
                case "permissions": PermissionsPage(); break;
                case "troubleshooting": TroubleshootingPage(); break;
            }
        }
        catch (Exception exception)
        {
            // Any exception from a page builder is logged with the section or page name
            // right-aligned in 8 characters. A panel naming the exception type, its message and
            // the log path is then drawn under the heading.
            Log.Write($"window: page {(_page.Length == 0 ? _section : _page),8} failed {exception.GetType().Name}: {exception.Message}");
            PageHost.Children.Add(Kit.Panel(
                "This page could not be drawn",
                exception.GetType().Name,
                Kit.Note(exception.Message),
                Kit.Note("The reason is in " + Log.FilePath + ".")));
        }
    }

    private void BuildSearchResults()
    {
        IReadOnlyList<SettingsEntry> hits = SettingsSearch.Find(SettingsIndex.All, _query);
        Log.Write($"window: search query=\"{_query}\" hits={hits.Count}");
        TextBlock heading = Kit.Heading("Search");
        heading.Margin = new Thickness(0, 0, 0, 4);
        PageHost.Children.Add(heading);
        // Example: zero hits gives Nothing matches "x"., one gives "1 result", and three give "3
        // results".
        PageHost.Children.Add(Kit.Body(
            hits.Count == 0 ? "Nothing matches \"" + _query + "\"."
            : hits.Count == 1 ? "1 result" : $"{hits.Count} results",
            null, Kit.Rank.Body));
        if (hits.Count == 0)
        {
            return;
        }
        List<UIElement> rows = new List<UIElement>();
        foreach (SettingsEntry hit in hits)
        {
            rows.Add(SearchResult(hit));
        }
        // Each result becomes a button inside a single Results panel, in the order
        // SettingsSearch.Find returns them.
        PageHost.Children.Add(Kit.Panel("Results", string.Empty, rows.ToArray()));
    }

    private Button SearchResult(SettingsEntry hit)
    {
        StackPanel text = new StackPanel { Spacing = 2 };
        // The title reads as a section › setting breadcrumb. The detail caption is added only when
        // the detail is not empty.
        text.Children.Add(Kit.Strong(hit.SectionLabel + "  ›  " + hit.Title));
        if (hit.Detail.Length > 0)
        {
            text.Children.Add(Kit.Caption(hit.Detail));
        }
        Button button = new Button
        {
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 7, 10, 8)
        };
        Kit.Press(button, false, false);
        button.Click += (_, _) => OpenResult(hit);
        return button;
    }

    /// <summary>
    /// Both helpers log through LogLookReading, one over the page host and one over the rail pane.
    /// </summary>
    private void LogLook(string section) => LogLookReading("section", section, PageHost);
    private void LogLookRail() => LogLookReading("rail", _section, RailPane);

    // Walks the page that owns the retention and clear controls.
    private void HistoryWalk()
    {
        Select("history");
        // The layout pass realises the freshly built controls, so the visual tree walks below find
        // them.
        PageScroll.UpdateLayout();
        ToggleSwitch[] switches = Visuals(PageHost).OfType<ToggleSwitch>().ToArray();
        // The first toggle switch found is taken as the store-history switch. When there is none,
        // it logs as "missing".
        ToggleSwitch? storeOn = switches.FirstOrDefault();
        ComboBox? retention = Visuals(PageHost).OfType<ComboBox>().FirstOrDefault();
        string[] retentionChoices = retention is null
            ? Array.Empty<string>()
            : retention.Items.OfType<object>().Select(item => item?.ToString() ?? string.Empty).ToArray();
        // A selected index of -1, or one past the item count, logs an empty retention string
        // instead of throwing.
        string retentionText = retention is null || retention.SelectedIndex < 0 || retention.SelectedIndex >= retentionChoices.Length
            ? string.Empty : retentionChoices[retention.SelectedIndex];
        bool clearPresent = Buttons(PageHost).Any(button => button.Content as string == "CLEAR HISTORY");
        // Example: "30 DAYS" or "FOREVER" matches. When neither form is drawn, summary stays null
        // and logs as "missing".
        string summary = Texts(PageHost)
            .Select(text => text.Text ?? string.Empty)
            .FirstOrDefault(text => text == "FOREVER" || text.EndsWith(" DAYS", StringComparison.Ordinal));
        Log.Write($"window: history store-on={storeOn?.IsOn.ToString() ?? "missing"} switches={switches.Length} " +
                  $"retention=\"{retentionText}\" choices={retentionChoices.Length} clear={clearPresent} summary=\"{summary ?? "missing"}\"");
        Select("dictation");
    }

    // Walks the page that owns every diagnostic row. Each row's value is the
    // text right after its label, so the value sits at the next index; a label
    // that is not drawn logs as "missing".
    private void DiagnosticsWalk()
    {
        Select("advanced");
        PageScroll.UpdateLayout();
        string[] texts = Texts(PageHost).Select(text => text.Text ?? string.Empty).ToArray();
        string Value(string label)
        {
            // The bound index + 1 < length means a label that is the very last text has no value
            // after it and logs as "missing".
            for (int index = 0; index + 1 < texts.Length; index++)
            {
                if (texts[index] == label)
                {
                    return texts[index + 1];
                }
            }
            return "missing";
        }
        // Example: "12 KEPT" matches, because it is longer than 5 and its prefix "12" is all
        // digits. " KEPT" alone fails the length test and "A KEPT" fails the digit test.
        string? summary = texts.FirstOrDefault(text =>
            text == "NOTHING KEPT YET"
            || (text.EndsWith(" KEPT", StringComparison.Ordinal) && text.Length > 5
                && text[..^" KEPT".Length].All(char.IsDigit)));
        Log.Write("window: diagnostics" +
                  $" recordings=\"{Value("Recordings")}\" kept=\"{Value("Kept transcripts")}\"" +
                  $" models=\"{Value("Models")}\" log=\"{Value("Log")}\"" +
                  $" last-take=\"{Value("Last take")}\" version=\"{Value("Version")}\"" +
                  $" build=\"{Value("Build")}\" summary=\"{summary ?? "missing"}\"");
        Select("dictation");
    }

    // Builds every settings section and then the feedback page, checking each.
    private void PanelsWalk()
    {
        foreach (SettingsSection section in SettingsSection.All)
        {
            Select(section.Id);
            // When Select leaves no subpage open, the page is rebuilt and constrained before its
            // panels are logged.
            if (_page.Length == 0)
            {
                BuildPage();
                ConstrainPage();
            }
            PageScroll.UpdateLayout();
            LogDrawnPanels(section.Id);
        }
        OpenFeedback();
        PageScroll.UpdateLayout();
        // After the feedback page is logged, Back clears any open subpage, and dictation is
        // selected again.
        LogDrawnPanels(FeedbackSection);
        Back();
        Select("dictation");
    }

    // Walks the Permissions page with a stub grant reader that counts its
    // reads: before any press, after a first CHECK and after a second,
    // logging the row each time and the read counts.
    private void PermissionsWalk()
    {
        GrantState reading = GrantState.Allowed;
        int reads = 0;
        // The stub returns whatever reading holds at call time and counts each call, so the walk
        // controls what CHECK sees.
        GrantReader = () => { reads++; return reading; };
        try
        {
            Select("permissions");
            BuildPage();
            PageScroll.UpdateLayout();
            string before = ShownGrantLabel();
            // Reads made while the page was first drawn are set aside, so press-reads counts only
            // reads caused by the two presses.
            int baseline = reads;
            reading = GrantState.Blocked;
            Button? first = FindButton(PageHost, "CHECK");
            // If no CHECK button is drawn, check stays false and no press is made.
            bool check = first is not null && Press(first);
            PageScroll.UpdateLayout();
            string after = ShownGrantLabel();
            // The second press sees the same Blocked state, so the third label shows whether a
            // repeated CHECK keeps the row unchanged.
            reading = GrantState.Blocked;
            Button? second = FindButton(PageHost, "CHECK");
            bool again = second is not null && Press(second);
            PageScroll.UpdateLayout();
            string third = ShownGrantLabel();
            Log.Write($"window: permissions before=\"{before}\" check=\"{check}\" after=\"{after}\" " +
                $"again=\"{again}\" third=\"{third}\" reads={reads} press-reads={reads - baseline}");
        }
        finally
        {
            // The stub is removed and the page is redrawn even when the walk throws, so later
            // drawing does not use the counting reader.
            GrantReader = null;
            Select("permissions");
            BuildPage();
            PageScroll.UpdateLayout();
        }
    }
}
