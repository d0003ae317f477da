#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Inmost.Core;

namespace Inmost_Windows;

public sealed partial class MainPage
{
    /// <summary>
    /// Diagnostics, the log, the app's folder and startup. Reset sits last,
    /// alone in its own panel.
    /// </summary>
    private void AdvancedPage()
    {
        // Read once and shared, so the log line and the panel show the same figures.
        var numbers = Diagnostics.Read(InmostPaths.Root,
            AppVersion.Of<App>(), App.BuildStamp,
            TakeTiming.Read(InmostPaths.TakeTimingFile));
        // The same figures, on the same ids, that the page shows below.
        Log.Write("diagnostics: " + string.Join(' ',
            Diagnostics.Rows(numbers).Select(row => $"{row.Id}=\"{row.Value}\"")) +
            $" summary=\"{Diagnostics.Summary(numbers)}\"");
        // ToDictionary throws on a duplicate id. Figure below throws on an id that Rows did not
        // return, so every id named in the panel must come back from Rows.
        var figures = Diagnostics.Rows(numbers).ToDictionary(row => row.Id);

        UIElement Figure(string id, string label) => Kit.Row(label, figures[id].Value);

        Add(Kit.Panel("Diagnostics", Diagnostics.Summary(numbers), new UIElement[]
        {
            Figure("recordings", "Recordings"),
            Figure("kept", "Kept transcripts"),
            Figure("models", "Models"),
            Figure("log", "Log"),
            Figure("last-take", "Last take"),
            Figure("version", "Version"),
            Figure("build", "Build"),
        }));
        Add(Kit.Panel("The log", "One file", new UIElement[]
        {
            Kit.Action("Write down what happens", "Show the log", ShowLog, Log.FilePath),
            Kit.Note("One timestamped line per dictation, chord, refusal and engine answer."),
        }));
        Add(Kit.Panel("The app", "One folder", new UIElement[]
        {
            Kit.Action("Where it writes", "Open the folder", OpenFolder,
                InmostPaths.Root),
            Kit.Note("Settings, models, the engine and the log are in this folder. Nothing goes "
                + "into Program Files, and there is no uninstaller."),
        }));
        // The login item is read twice, once for the headline and once for the toggle's starting
        // state.
        Add(Kit.Panel("Startup", Host.LoginItem.IsEnabled() ? "AT LOGIN" : "ON DEMAND", new UIElement[]
        {
            Kit.Toggle("Start Inmost at login", Host.LoginItem.IsEnabled(), on =>
            {
                // The toggle writes first and rebuilds afterwards, so the rebuilt page re-reads
                // the Run key and its headline and switch show the new state.
                LoginItemToggled(on);
                BuildPage();
            }, "Adds Inmost to the Run key. No admin prompt."),
        }));
        Add(Kit.Panel("Reset settings", string.Empty, new UIElement[]
        {
            Kit.Action("Put every setting back", "Reset", Reset, string.Empty),
        }));
    }

    /// <summary>
    /// The one grant: the microphone.
    /// </summary>
    private void PermissionsPage()
    {
        var state = MicGrantState();
        // Null answers are logged as "none" so an absent answer stays visible in the log.
        var answer = Host.MicPermission.Answer();
        Log.Write($"permission: state={MicGrant.Label(state)} " +
            $"windows=\"{answer ?? "none"}\" machine=\"{Host.MicPermission.MachineAnswer() ?? "none"}\" " +
            $"listed={Host.MicPermission.IsRegistered()}");
        Add(Kit.PanelAction("Microphone", MicGrant.Label(state), SmallButton("CHECK", Recheck),
            new UIElement[]
            {
                Kit.Row("This app",
                    Kit.Chevron("Open Windows settings", () => Host.MicPermission.OpenSettings()),
                    string.Empty),
                Kit.Note("Listed after Inmost captures audio."),
            }));
    }

    private void Recheck()
    {
        var state = MicGrantState();
        Log.Write($"permission: check state={MicGrant.Label(state)}");
        // Rebuilding the page re-reads the grant, so the panel shows the state just logged.
        BuildPage();
    }

    /// <summary>
    /// What the microphone grant reads now: the injected reader when one is
    /// set, otherwise Windows' answer resolved against the last take's timing.
    /// </summary>
    internal static GrantState MicGrantState() =>
        GrantReader?.Invoke() ?? MicGrant.Resolve(
            Host.MicPermission.Answer(),
            TakeTiming.Read(InmostPaths.TakeTimingFile));

    /// <summary>
    /// The repeatable setup steps come first; then one panel per group, each
    /// row a fact joined to the action that fixes it, then the microphone.
    /// The health headline counts only failures: a group with nothing to
    /// check yet says NOT CHECKED rather than passing.
    /// </summary>
    private void TroubleshootingPage()
    {
        // The checks are read once per page build, so they go stale until the page is built again.
        var checks = Troubleshooting.Rows(
            new Troubleshooting.TroubleshootingInputs(
                Grant(Host.MicPermission.Read()), App.Tray.HotkeyRegistered, App.Tray.Chord,
                App.Tray.FeedbackHotkeyRegistered, App.Tray.FeedbackChord,
                App.Engine.Ready, EngineCatalog.IdOf(App.Engine.Model), App.Engine.LastError,
                EngineCatalog.Installed(), App.Settings.Model,
                TakeTiming.Read(InmostPaths.TakeTimingFile)));
        Log.Write($"troubleshooting: read rows={checks.Length} " +
            string.Join(' ', checks.Select(check =>
                $"{check.Id}={check.Outcome.Kind}:{check.Outcome.Detail}")));

        var setupRepeat = SetupRepeat.Run(SetupRepeatFacts());
        _setupRepeat = setupRepeat;
        Log.Write($"setup: repeat steps={setupRepeat.Steps.Count} " +
            string.Join(' ', setupRepeat.Steps.Select(step =>
                $"{step.Id}={step.State}:{step.Value}")) + " wrote=nothing");
        Add(Kit.Panel("Set up again", setupRepeat.Headline,
            setupRepeat.Steps.Select(TroubleshootingSetupRow).Cast<UIElement>()
                .Append(Kit.Note(setupRepeat.Sentence)).ToArray()));

        foreach (var group in Troubleshooting.Groups)
        {
            var rows = checks.Where(check => check.Group == group).ToArray();
            // Skipping a group with no rows is what keeps the headline honest: All() over an empty
            // set is true, so without this skip an empty group would read ALL PASS.
            if (rows.Length == 0) continue;
            // Any failure outranks everything else. For example, with one failing, one passing and
            // one unchecked row, the headline reads "1 FAILING". Only when every row passes does
            // it read ALL PASS; otherwise it reads NOT CHECKED.
            var failing = rows.Count(row => row.Outcome.IsFailure);
            var headline = failing > 0 ? $"{failing} FAILING"
                : rows.All(row => row.Outcome.IsPass) ? "ALL PASS" : "NOT CHECKED";
            var children = rows.Select(TroubleshootingRow).Cast<UIElement>().ToList();
            // The absent-grants row always comes after the permission checks in that panel.
            if (group == TroubleshootingGroup.Grants) children.Add(AbsentGrantsRow());
            Add(Kit.Panel(Troubleshooting.Title(group), headline, children.ToArray()));
        }

        Add(Kit.Panel("Microphone", string.Empty, new UIElement[]
        {
            Kit.Row("Recording from", Host.AudioCapture.DeviceName(),
                hint: "Change it in Windows Settings › System › Sound."),
        }));
    }

    /// <summary>
    /// The Mac's Screen Recording, Accessibility and Input Monitoring grants
    /// have no Windows analogue, so they carry neither an answer nor a button
    /// here.
    /// </summary>
    private static FrameworkElement AbsentGrantsRow() =>
        Kit.Row("The Mac's three grants",
            Kit.Uppercase("NOT ON WINDOWS", Neon.Value, Kit.Rank.Label),
            "Windows has no secure event input, accessibility or input monitoring grant, so "
            + "there are no rows for them here. One grant decides the microphone, and typing "
            + "into another app is a keystroke rather than a permission.");

    /// <summary>
    /// A null from Located() means no engine host was found.
    /// </summary>
    private static SetupRepeat.Facts SetupRepeatFacts() => new(
        EngineHost.Located() != null,
        App.Engine.Ready, EngineCatalog.IdOf(App.Engine.Model),
        ModelFolderReading.Read(InmostPaths.ModelsDir),
        App.Settings.Model,
        Grant(Host.MicPermission.Read()),
        Host.LoginItem.Read());

    /// <summary>
    /// One repeatable setup step: its fix as a button, or its value in the
    /// colour of its state.
    /// </summary>
    private FrameworkElement TroubleshootingSetupRow(SetupStep step)
    {
        // Any state other than Ok or Missing draws in the neutral value colour.
        var ink = step.State switch
        {
            SetupStepState.Ok => Neon.Cyan,
            SetupStepState.Missing => Neon.Signal,
            _ => Neon.Value,
        };
        // A step with a fix always shows the button, and its value and colour are then not drawn
        // at all.
        FrameworkElement control = step.Fix is { } fix
            ? SmallButton(FixTitle(fix), () => RunFix(fix))
            : Kit.Uppercase(step.Value, ink, Kit.Rank.Label);
        return Kit.Row(step.Title, control, hint: step.Help);
    }

    /// <summary>
    /// One repairable fact: its fix as a button, or its detail in the colour
    /// of its outcome.
    /// </summary>
    private FrameworkElement TroubleshootingRow(TroubleshootingCheck check)
    {
        // Any outcome other than Pass or Fail draws in the neutral value colour.
        var ink = check.Outcome.Kind switch
        {
            TroubleshootingKind.Pass => Neon.Cyan,
            TroubleshootingKind.Fail => Neon.Signal,
            _ => Neon.Value,
        };
        // As with setup steps, an action hides the outcome detail and its colour.
        FrameworkElement control = check.Action is { } fix
            ? SmallButton(FixTitle(fix), () => RunFix(fix))
            : Kit.Uppercase(check.Outcome.Detail, ink, Kit.Rank.Label);
        return Kit.Row(check.Title, control, hint: check.Help);
    }

    /// <summary>
    /// Any fix not named here falls to OPEN THE LOG. RunFix sends the same default to the advanced
    /// page, where the log panel sits, so keep both switches in step when adding a fix.
    /// </summary>
    private static string FixTitle(TroubleshootingFix fix) => fix switch
    {
        TroubleshootingFix.MicrophoneSettings => "OPEN PRIVACY SETTINGS",
        TroubleshootingFix.ModelsPage => "OPEN MODELS",
        TroubleshootingFix.ShortcutsPage => "OPEN SHORTCUTS",
        _ => "OPEN THE LOG",
    };

    /// <summary>
    /// Each fix opens the place where that fact is normally changed.
    /// </summary>
    private void RunFix(TroubleshootingFix fix)
    {
        Log.Write($"troubleshooting: press={fix}");
        switch (fix)
        {
            case TroubleshootingFix.MicrophoneSettings:
                Host.MicPermission.OpenSettings();
                break;
            case TroubleshootingFix.ModelsPage:
                OpenPage("models");
                break;
            case TroubleshootingFix.ShortcutsPage:
                Select("shortcuts");
                break;
            // The advanced page holds the log panel, so this is where the default label OPEN THE
            // LOG leads.
            default:
                Select("advanced");
                break;
        }
    }

    /// <summary>
    /// Any consent reading not listed here maps to Unknown.
    /// </summary>
    private static GrantReading Grant(Host.MicConsent consent) => consent switch
    {
        Host.MicConsent.Granted => GrantReading.Granted,
        Host.MicConsent.Denied => GrantReading.Denied,
        Host.MicConsent.NotAsked => GrantReading.NotAsked,
        _ => GrantReading.Unknown,
    };

    /// <summary>
    /// Reads back every drawn panel under root: its title, headline, note
    /// and rows.
    /// </summary>
    private static List<DrawnPanel> Panels(DependencyObject root)
    {
        var result = new List<DrawnPanel>();
        // Every Border anywhere in the tree is tried, not just those directly on the page. Only
        // those shaped like a panel count: a StackPanel whose first child is a Grid head.
        foreach (var panel in Descendants(root).OfType<Border>())
        {
            if (panel.Child is not StackPanel stack ||
                stack.Children.FirstOrDefault() is not Grid head) continue;
            var title = head.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? string.Empty;
            // A head with no title text is not treated as a panel.
            if (title.Length == 0) continue;
            var value = head.Children.OfType<StackPanel>().FirstOrDefault()
                ?.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? string.Empty;
            var rows = new List<(string Label, string Line, bool IsButton)>();
            // Rows are the Grids after the head. A Grid with nothing in column 1 adds no row.
            foreach (var box in stack.Children.Skip(1).OfType<Grid>())
            {
                var label = box.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? string.Empty;
                if (box.Children.OfType<FrameworkElement>()
                        .FirstOrDefault(child => Grid.GetColumn(child) == 1)
                    is { } end)
                {
                    // A button whose content is not a string reads as an empty line but still
                    // counts as a button.
                    var line = end is TextBlock text ? text.Text ?? string.Empty
                        : end is Button button ? button.Content as string ?? string.Empty
                        : string.Empty;
                    rows.Add((label, line, end is Button));
                }
            }
            // A Note is the panel's own trailing text block.
            var note = stack.Children.OfType<TextBlock>().LastOrDefault()?.Text ?? string.Empty;
            result.Add(new DrawnPanel(title, value, note, rows));
        }
        return result;
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        // Depth-first, parent before its children, yielded lazily. Recursion goes as deep as the
        // visual tree.
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, index);
            yield return child;
            foreach (var item in Descendants(child)) yield return item;
        }
    }

    /// <summary>
    /// One row of a visible window: the label a user reads, and the line
    /// beside it.
    /// </summary>
    private readonly partial record struct RowReading(string Label, string Line);

    /// <summary>
    /// Every entry directly in a folder, one line per entry: name, size and
    /// last write, in ordinal order so two readings of an unchanged folder
    /// are equal.
    /// </summary>
    private static string[] Listing(string folder)
    {
        // Only I/O and access errors are caught; any other exception reaches the caller.
        try
        {
            // A missing folder lists as empty. An unreadable one lists as "<unreadable>", so the
            // two never look alike.
            if (!Directory.Exists(folder)) return Array.Empty<string>();
            return Directory.GetFileSystemEntries(folder)
                .Select(entry =>
                {
                    var info = new FileInfo(entry);
                    // A subfolder is not a file, so FileInfo reports it as absent and its line
                    // ends in -1|0. A folder named models reads "models|-1|0", which still lets a
                    // new or removed subfolder change the listing.
                    var size = info.Exists ? info.Length : -1L;
                    var stamp = info.Exists ? info.LastWriteTimeUtc.Ticks : 0L;
                    return $"{Path.GetFileName(entry)}|{size}|{stamp}";
                })
                .Order(StringComparer.Ordinal).ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new[]
            {
                // A folder Inmost cannot read is reported as such, never as empty.
                "<unreadable>",
            };
        }
    }

    /// <summary>
    /// The current user's Run key, read directly: every value in ordinal
    /// name order, so a stray second entry shows.
    /// </summary>
    private static string RunKeySnapshot()
    {
        try
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            // A missing key reads "<no key>", while a key with no values joins to an empty string,
            // so the two states stay apart.
            if (run == null) return "<no key>";
            // A value that is not a string prints as nothing after the "=", so only its name
            // shows.
            return string.Join("|", run.GetValueNames().Order(StringComparer.Ordinal)
                .Select(name => $"{name}={run.GetValue(name) as string}"));
        }
        catch (Exception error) when (error is System.Security.SecurityException
            or UnauthorizedAccessException)
        {
            return "<unreadable>";
        }
    }

    /// <summary>
    /// Logs every panel the page draws, in order: its title, the headline and
    /// action in its head, and how many rows follow. Read from the tree, so a
    /// missing or swapped control changes the line.
    /// </summary>
    private void LogDrawnPanels(string section)
    {
        // Unlike Panels, this looks only at Borders placed directly on the page host.
        foreach (var panel in PageHost.Children.OfType<Border>())
        {
            if (panel.Child is not StackPanel stack) continue;
            var title = Texts(stack).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text.Text))
                ?.Text ?? string.Empty;
            var value = string.Empty;
            var action = string.Empty;
            // Every child after the head is a row.
            var rows = Math.Max(0, stack.Children.Count - 1);
            // The value and action are read from the head's second child. A head with one child
            // logs both as empty.
            if (stack.Children.FirstOrDefault() is Grid first && first.Children.Count > 1)
            {
                value = Texts(first.Children[1]).Select(text => text.Text ?? string.Empty)
                    .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) ?? string.Empty;
                action = Buttons(first.Children[1]).Select(button => button.Content as string ?? string.Empty)
                    .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) ?? string.Empty;
            }
            Log.Write($"window: panel section={section} title=\"{title}\" value=\"{value}\" " +
                $"action=\"{action}\" rows={rows}");
        }
    }

    /// <summary>
    /// A solid brush's alpha over 255, to two decimals; 0 for any other brush.
    /// </summary>
    internal static double Alpha(Microsoft.UI.Xaml.Media.Brush? brush) =>
        brush is Microsoft.UI.Xaml.Media.SolidColorBrush solid
            ? Math.Round(solid.Color.A / 255d, 2) : 0d;

    /// <summary>
    /// The number in a cell that ends in ×, or null when the cell isn't one.
    /// </summary>
    internal static double? ParseSpeed(string cell) =>
        cell.EndsWith("×", StringComparison.Ordinal)
            && double.TryParse(cell.TrimEnd('×'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var speed)
                ? speed : null;
}
