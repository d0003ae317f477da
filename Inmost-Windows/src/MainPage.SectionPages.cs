/*
 * Builds the rewrite, account, history, bubble and shortcut sections of the settings page out of
 * Kit panels handed to Add, each page method reading App.Settings once at the top. Toggles and
 * choices write back through Update, passing a setter on a draft and a short log tag, while the
 * account and history actions save or remove state and then call BuildPage so the whole page is
 * rebuilt from the new state. Error text for rules and chords lives in fields such as _ruleProblem
 * and _chordProblem, so a message set before a rebuild is shown again after it. The three sign-in
 * paths report progress and refusals into one shared TextBlock.
 */
using Inmost.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;

namespace Inmost_Windows;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Builds three panels, and a fourth only when the engine is Local: the model list with its
    /// notes, the four tidying toggles, the rules file with an add-a-rule line, and the local host
    /// status.
    /// </summary>
    private void RewritePage()
    {
        Settings settings = App.Settings;
        RewriteEngine chosen = settings.ParsedRewriteEngine();
        RewriteModel? model = RewriteCatalog.Resolve(settings.RewriteModel);
        // The rules-only flag goes to the words-file row and to every model row, and it also
        // decides whether the rules-only note is added.
        bool rulesOnly = chosen == RewriteEngine.Rules;

        // The whole form lives under one header. A "Rewrite model" heading and then
        // "Transcript cleanup" as a heading two pixels away still reads as one block
        // whose second half was never mentioned in the first.
        var rows = new List<UIElement> { RewriteHeads() };

        // The words file is not a rewrite model, and it alone works with the model off.
        rows.Add(RewriteRulesRow(rulesOnly));
        // Model rows follow RewriteCatalog.Order with the sort fields _rewriteOrder and
        // _rewriteDescending, which are kept on the page, so a chosen sort survives a rebuild.
        foreach (RewriteModel one in RewriteCatalog.Order(
            RewriteCatalog.All, _rewriteOrder, _rewriteDescending))
        {
            rows.Add(RewriteRow(one, model, rulesOnly));
        }
        // Covers a stored model name that is not blank but that Resolve could not match, and only
        // under the Local engine, so the saved name is still shown in a note instead of vanishing.
        if (!rulesOnly && chosen == RewriteEngine.Local
            && model == null && !string.IsNullOrWhiteSpace(settings.RewriteModel))
        {
            rows.Add(Kit.Note(RewriteCatalog.Unnamed(settings.RewriteModel)));
        }
        rows.Add(Kit.Note(RewriteCatalog.PanelNote));
        rows.Add(Kit.Note("A dash was never measured, and it is not a zero."));
        if (rulesOnly)
        {
            TextBlock rulesNote = Kit.Note(RulesOnlyNote);
            AutomationProperties.SetAutomationId(rulesNote, RulesOnlyNoteId);
            rows.Add(rulesNote);
        }
        // The style chooser exists only for the Local engine. IndexOf gives -1 when the stored
        // style is not in RewriteStyle.All.
        if (chosen == RewriteEngine.Local)
        {
            RewriteStyle style = settings.ParsedRewriteStyle();
            Grid styleRow = Kit.Choice(
                "Rewrite style",
                RewriteStyle.All.Select(one => one.Label).ToArray(),
                RewriteStyle.All.Select(one => one.Example).ToArray(),
                RewriteStyle.All.ToList().IndexOf(style),
                ChooseStyle,
                string.Empty,
                string.Empty);
            AutomationProperties.SetAutomationId(styleRow, StyleRowId);
            rows.Add(styleRow);
        }

        Add(Kit.Panel(
            "Rewrite model",
            string.Empty,
            rows.ToArray()));

        // Counts the tidying switches that are on. With DropFillers and Capitalise on and the
        // other two off, the caption reads "2 of 4". The 4 is written by hand and matches the four
        // toggles below.
        int tidyTotal =
            (settings.DropFillers ? 1 : 0) +
            (settings.SpokenPunctuation ? 1 : 0) +
            (settings.Capitalise ? 1 : 0) +
            (settings.EndWithPeriod ? 1 : 0);
        Border tidyPanel = Kit.Panel(
            "Tidying the transcript",
            $"{tidyTotal} of 4",
            Kit.Toggle(
                "Drop filler words", settings.DropFillers, on =>
                {
                    Update(s => s.DropFillers = on, $"fillers={on}");
                },
                "Drops um, uh, er, erm, ah and hmm, and nothing else. A stutter you meant stays."),
            Kit.Toggle(
                "Spoken punctuation", settings.SpokenPunctuation, on =>
                {
                    Update(
                        s => s.SpokenPunctuation = on,
                        $"spokenPunctuation={on}");
                },
                "Say “comma” and it prints a comma."),
            Kit.Toggle(
                "Capitalize sentences and a lone “i”",
                settings.Capitalise,
                on =>
                {
                    Update(
                        s => s.Capitalise = on, $"capitalise={on}");
                },
                "A lone i becomes I."),
            Kit.Toggle(
                "End with a period", settings.EndWithPeriod, on =>
                {
                    Update(
                        s => s.EndWithPeriod = on,
                        $"endWithPeriod={on}");
                },
                "Adds a period. Questions keep their mark."));
        AutomationProperties.SetAutomationId(tidyPanel, TidyPanelId);
        Add(tidyPanel);

        // One snapshot feeds both the findings and the panel caption, so the list and the caption
        // describe the same state of the file.
        WordsDocument snapshot = App.Words.Current();
        IReadOnlyList<string> findings = RewriteSpelling.Sentences(snapshot);
        List<UIElement> noteRows = [];
        // Only the first ListedRules findings get a row. If ListedRules were 5 and there were 8
        // findings, five rows would be listed followed by "and 3 more in the file."
        foreach (string finding in findings.Take(ListedRules))
        {
            noteRows.Add(Kit.Note(finding));
        }
        if (findings.Count > ListedRules)
        {
            noteRows.Add(Kit.Note($"and {findings.Count - ListedRules} more in the file."));
        }
        // Matches only a non-null, non-empty error, so an empty string adds no refusal note.
        if (App.Words.Error is { Length: > 0 } error)
        {
            noteRows.Add(Kit.Note("The file was refused (" + error +
                "), so no rule is running, and nothing has been written over it."));
        }

        TextBox heard = new()
        {
            PlaceholderText = "it hears",
            MinWidth = 170,
            FontSize = Kit.Pixels(Kit.Rank.Body),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        TextBox writes = new()
        {
            PlaceholderText = "write instead",
            MinWidth = 170,
            FontSize = Kit.Pixels(Kit.Rank.Body),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Shows the last rule problem kept in _ruleProblem and collapses when it is empty, so no
        // blank gap stays above the findings.
        TextBlock said = Kit.Body(_ruleProblem, Neon.Signal);
        said.Visibility = _ruleProblem.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Enter in either box and the ADD button all lead to the same AddRule call with both boxes
        // and the message line, so the pair is submitted from whichever field has focus.
        heard.KeyDown += (sender, args) => OnEnter(args, () => AddRule(heard, writes, said));
        writes.KeyDown += (sender, args) => OnEnter(args, () => AddRule(heard, writes, said));
        StackPanel line = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        line.Children.Add(heard);
        line.Children.Add(writes);
        line.Children.Add(SmallButton("ADD", () => AddRule(heard, writes, said)));
        // The findings were collected first, so inserting at 0 and 1 puts the input line and its
        // message above them.
        noteRows.Insert(0, Kit.Row("Add a rule", line));
        noteRows.Insert(1, said);

        Add(Kit.Panel(
            "The rules",
            RewriteSpelling.Caption(snapshot, App.Words.Error),
            [.. noteRows]));

        // The host status panel is only relevant to the Local engine. Every other engine ends the
        // page here.
        if (chosen != RewriteEngine.Local)
        {
            return;
        }

        // Local rewriting runs inside the app, not in a separate utility.
        Add(Kit.Panel(
            "On this PC",
            RewriteHost.Ready ? "Running" : "Stopped",
            Kit.Note(RewriteHost.Ready
                ? "Inmost started it. "
                    + "It stops on its own an hour after the last sentence, and when you quit."
                : "It starts with your first sentence once its weights are installed.")));
    }

    /// <summary>
    /// Load returns a nullable pair. With a value present, the page shows the signed-in panel and a
    /// sign-out chevron. Without one, it shows the email-code and Google sign-in form.
    /// </summary>
    private void AccountPage()
    {
        (AccountSession, AccountView?)? stored = Host.AccountSessionStore.Load();
        if (stored.HasValue)
        {
            (AccountSession session, AccountView? account) = stored.Value;
            // The stored AccountView can be null even with a session, so the address and the plan
            // fall back to "Signed in" and "No plan".
            Add(Kit.Panel(
                "Account",
                account?.Address ?? "Signed in",
                Kit.Row("Plan", Kit.Note(account?.PlanLabel ?? "No plan")),
                Kit.Row("This PC", Kit.Chevron("Sign out", () => SignOut(session)))));
            return;
        }
        TextBox email = new()
        {
            PlaceholderText = "you@example.com",
            MinWidth = 240,
            FontFamily = Kit.Mono,
            FontSize = Kit.Pixels(Kit.Rank.Body),
        };
        TextBox code = new()
        {
            PlaceholderText = "123456",
            MinWidth = 110,
            MaxLength = 6,
            FontFamily = Kit.Mono,
            FontSize = Kit.Pixels(Kit.Rank.Body),
        };
        // All three sign-in actions write their progress and refusals into this one line.
        var said = Kit.Body(string.Empty, Neon.Signal);
        Add(Kit.Panel(
            "Account",
            "Not signed in",
            Kit.Row("Email", Pair(email, SmallButton("SEND CODE", () => SendCode(email.Text, said)))),
            Kit.Row("Code", Pair(code, SmallButton("SIGN IN", () => SignIn(email.Text, code.Text, said)))),
            Kit.Row("Google", SmallButton(
                "SIGN IN WITH GOOGLE", () => SignInWithGoogle(said))),
            said));
    }

    /// <summary>
    /// Shows a waiting message and awaits the browser flow. With no session it shows the refusal,
    /// or a fallback when the refusal is null. On success it saves the session and view before
    /// BuildPage, so the rebuilt AccountPage finds them stored.
    /// </summary>
    private async void SignInWithGoogle(TextBlock said)
    {
        said.Text = "Waiting for the browser...";
        Host.GoogleSignIn.Result result = await Host.GoogleSignIn.RunAsync();
        if (result.Session == null)
        {
            said.Text = result.Refusal ?? "Sign-in did not finish.";
            return;
        }
        Host.AccountSessionStore.Save(result.Session, result.View);
        Log.Write("account: signed in with Google plan=" + (result.View?.Plan ?? "none") + " " + result.Session.Describe());
        BuildPage();
    }

    /// <summary>
    /// Lays a field and its button side by side with an 8-pixel gap.
    /// </summary>
    private static StackPanel Pair(FrameworkElement field, FrameworkElement press)
    {
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        row.Children.Add(field);
        row.Children.Add(press);
        return row;
    }

    /// <summary>
    /// A blank or all-space address is refused before any request, and the address is trimmed
    /// before sending. AccountRefusal.None means the code went out. Any other value is turned into
    /// a sentence by Accounts.Sentence.
    /// </summary>
    private async void SendCode(string address, TextBlock said)
    {
        if (address.Trim().Length == 0)
        {
            said.Text = "Type the address first.";
            return;
        }
        said.Text = "Sending...";
        AccountRefusal refusal = await Host.AccountClient.SendCodeAsync(address.Trim());
        said.Text = refusal == AccountRefusal.None
            ? "Code sent. Check the mail."
            : Accounts.Sentence(refusal);
    }

    /// <summary>
    /// Both inputs must be non-blank after trimming. A null session means refusal, and its sentence
    /// is shown. Otherwise the session is saved before BuildPage so the rebuilt page shows the
    /// signed-in panel.
    /// </summary>
    private async void SignIn(string address, string typed, TextBlock said)
    {
        if (address.Trim().Length == 0 || typed.Trim().Length == 0)
        {
            said.Text = "The address and the code, both.";
            return;
        }
        said.Text = "Signing in...";
        (AccountSession? session, AccountView? account, AccountRefusal refusal) =
            await Host.AccountClient.SignInAsync(address.Trim(), typed.Trim());
        if (session == null)
        {
            said.Text = Accounts.Sentence(refusal);
            return;
        }
        Host.AccountSessionStore.Save(session, account);
        Log.Write("account: signed in plan=" + (account?.Plan ?? "none") + " " + session.Describe());
        BuildPage();
    }

    /// <summary>
    /// Clears the local store and rebuilds first, so the page shows signed out at once.
    /// SignOutAsync is called afterwards and not awaited, so its outcome does not change what the
    /// page shows.
    /// </summary>
    private void SignOut(AccountSession session)
    {
        Host.AccountSessionStore.Clear();
        Log.Write("account: signed out on this PC");
        BuildPage();
        Host.AccountClient.SignOutAsync(session);
    }

    /// <summary>
    /// Parses the retention setting and hands it to Load, then builds one panel with the storage
    /// toggle, the retention chooser, the kept takes with copy buttons, a count note and the clear
    /// button.
    /// </summary>
    private void HistoryPage()
    {
        Settings settings = App.Settings;
        TakeHistory history = App.History;
        int retention = settings.ParsedHistoryRetention();
        IReadOnlyList<KeptTake> takes = history.Load(retention);

        List<UIElement> rows = [];
        // The toggle's caption is picked from the current setting, so it changes only after a
        // rebuild.
        rows.Add(Kit.Toggle(
            "Save transcripts on this PC",
            settings.StoreTranscripts,
            value => Update(
                draft => draft.StoreTranscripts = value,
                $"storeTranscripts={value}"),
            settings.StoreTranscripts
                ? "Only this PC has a copy: the list below, and nothing is uploaded."
                : "Nothing is written. The transcript is inserted and forgotten."));

        // Zero days means keep forever, so 0 is labelled "Forever" and 30 becomes "30 days".
        // IndexOf gives -1 if the stored value is not one of the choices.
        int[] retentions = Settings.HistoryRetentionChoices;
        rows.Add(Kit.Choice(
            "Keep for",
            retentions.Select(days => days == 0 ? "Forever" : $"{days} days").ToArray(),
            Array.IndexOf(retentions, retention),
            chosen => Update(
                draft => draft.HistoryRetentionDays = retentions[chosen],
                $"historyRetentionDays={retentions[chosen]}"),
            "Anything older than this is deleted from the list below.",
            retention == 0 ? "Forever" : $"{retention} days"));

        if (takes.Count == 0)
        {
            rows.Add(Kit.Note(
                "No dictations yet. The words of every dictation Inmost finishes are kept here."));
        }
        else
        {
            // Taken once, so every row's relative time is measured from the same instant.
            DateTimeOffset now = DateTimeOffset.Now;
            foreach (KeptTake take in takes)
            {
                // Each COPY lambda captures its own take, because the foreach variable is fresh on
                // each pass.
                rows.Add(Kit.Row(
                    take.When(now),
                    SmallButton("COPY", () => CopyTake(take.Text)),
                    take.Text));
            }
        }

        // With takes present, the count comes before the store's own sentence, as in "3 kept. "
        // followed by KeptSentence.
        rows.Add(Kit.Note(takes.Count == 0
            ? history.KeptSentence
            : $"{takes.Count} kept. {history.KeptSentence}"));
        // WinUI's Row has no line below the LABEL to carry the caption, so the sentence
        // moves into the caption slot rather than being lost or left as a second line.
        rows.Add(Kit.Row(
            "Clear history", string.Empty,
            SmallButton("CLEAR HISTORY", ClearHistory),
            "Deletes every kept take on this PC. Dictating again starts a new list."));

        // With saving off, the caption reads NOTHING STORED even if older takes are still listed.
        Add(Kit.Panel(
            "Stored transcripts",
            settings.StoreTranscripts ? RetentionLabel(retention) : "NOTHING STORED",
            [.. rows]));
    }

    /// <summary>
    /// Upper-case form of the retention label used in the panel caption: 0 gives "FOREVER" and 14
    /// gives "14 DAYS".
    /// </summary>
    private static string RetentionLabel(int days)
    {
        return days == 0 ? "FOREVER" : $"{days} DAYS";
    }

    /// <summary>
    /// Logs whether Remove reported a deletion, and rebuilds either way so the list reflects the
    /// store.
    /// </summary>
    private void ClearHistory()
    {
        bool cleared = App.History.Remove();
        Log.Write($"history: cleared kept={cleared}");
        BuildPage();
    }

    // Inmost only does this because the user asked it to: the default
    // path inserts and forgets.
    private static void CopyTake(string text)
    {
        // The log records only the length and the result, never the copied text.
        bool copied = Host.Insertion.Copy(text);
        Log.Write($"history: copy chars={text.Length} ok={copied}");
    }

    /// <summary>
    /// Builds three panels: bubble visibility, look (spectrum and color set), and placement.
    /// </summary>
    private void BubblePage()
    {
        Settings settings = App.Settings;
        BubblePlacement[] placements = BubblePlacements.All;
        // IndexOf gives -1 when the parsed placement is not in BubblePlacements.All.
        int chosen = Array.IndexOf(placements, settings.ParsedPlacement());

        Grid bubbleRow = Kit.Toggle(
            "Show the bubble while I dictate",
            settings.ShowBubble,
            on => Update(draft => draft.ShowBubble = on, $"bubble={on}"));
        ToolTipService.SetToolTip(
            bubbleRow,
            "Off, a take still runs from the chord: only the pill is hidden.");
        Add(Kit.Panel(
            "Show or hide",
            string.Empty,
            bubbleRow));

        Grid meterRow = Kit.Toggle(
            "Show the spectrum",
            settings.ShowMeter,
            on => Update(draft => draft.ShowMeter = on, $"meter={on}"));
        ToolTipService.SetToolTip(
            meterRow,
            "A row of bars across the pill that moves with your voice. Off, the pill shows the app's mark instead.");
        Add(Kit.Panel(
            "Look",
            string.Empty,
            meterRow,
            Kit.Choice(
                "The color set",
                Palettes.All.Select(Palettes.Label).ToArray(),
                Array.IndexOf(Palettes.All, settings.ParsedTheme()),
                chosen => SetTheme(Palettes.All[chosen]))));

        Add(Kit.Panel(
            "Position",
            string.Empty,
            Kit.Choice(
                "Where it appears",
                placements.Select(place => BubblePlacements.Label(place)).ToArray(),
                chosen,
                index => Update(
                    draft =>
                    {
                        // Picking a preset also empties BubbleOrigin, so any stored origin no
                        // longer applies alongside the preset.
                        draft.Placement = BubblePlacements.Id(placements[index]);
                        draft.BubbleOrigin = string.Empty;
                    },
                    $"placement={BubblePlacements.Id(placements[index])}"),
                string.Empty,
                BubblePlacements.Label(BubblePlacement.Custom)),
            Kit.Note("Drag the pill to move it.")));
    }

    /// <summary>
    /// Builds four panels, each with a mono text box for a key or chord, committed both on losing
    /// focus and on a key press. Each box shows its own stored problem text in the signal color
    /// below it when that text is not empty.
    /// </summary>
    private void ShortcutsPage()
    {
        Settings settings = App.Settings;

        TextBox chordBox = new()
        {
            Text = settings.Chord,
            MinWidth = 220,
            FontFamily = Kit.Mono,
            FontSize = Kit.Pixels(Kit.Rank.Body),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Both leaving the box and the key handler commit the chord, so a value is applied whether
        // the user tabs away or presses a key.
        chordBox.LostFocus += (sender, args) => ApplyChord(chordBox);
        chordBox.KeyDown += (sender, args) => OnEnter(args, () => ApplyChord(chordBox));

        List<UIElement> dictationRows =
        [
            Kit.Row(
                "The chord that starts and stops a dictation",
                chordBox,
                "At least one modifier, then a key."),
        ];
        if (_chordProblem.Length > 0)
        {
            dictationRows.Add(Kit.Body(_chordProblem, Neon.Signal));
        }
        Add(Kit.Panel("Dictation", settings.Chord, [.. dictationRows]));

        TextBox cancelBox = new()
        {
            Text = settings.CancelKey,
            MinWidth = 220,
            FontFamily = Kit.Mono,
            FontSize = Kit.Pixels(Kit.Rank.Body),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        cancelBox.LostFocus += (sender, args) => ApplyCancelKey(cancelBox);
        cancelBox.KeyDown += (sender, args) => OnEnter(args, () => ApplyCancelKey(cancelBox));

        List<UIElement> cancelRows =
        [
            Kit.Row(
                "The key that stops a dictation in progress",
                cancelBox,
                "Pressed once it pauses, twice it discards. Watched only while a dictation runs. Escape, F9 or Ctrl+Escape."),
        ];
        if (_cancelChordProblem.Length > 0)
        {
            cancelRows.Add(Kit.Body(_cancelChordProblem, Neon.Signal));
        }
        Add(Kit.Panel("Cancel a dictation", settings.CancelKey, [.. cancelRows]));

        TextBox pasteBox = new()
        {
            Text = settings.PasteLastChord,
            MinWidth = 220,
            FontFamily = Kit.Mono,
            FontSize = Kit.Pixels(Kit.Rank.Body),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        pasteBox.LostFocus += (sender, args) => ApplyPasteChord(pasteBox);
        pasteBox.KeyDown += (sender, args) => OnEnter(args, () => ApplyPasteChord(pasteBox));

        // The caption depends on whether the tray registered the paste hotkey. When it did not, it
        // names the stored chord and points to another chord or the tray icon.
        List<UIElement> pasteRows =
        [
            Kit.Row(
                "The chord that pastes the last dictation",
                pasteBox,
                App.Tray.PasteLastHotkeyRegistered
                    ? "Types the sentence from your last dictation where the cursor is."
                    : "Windows would not give Inmost " + settings.PasteLastChord +
                      ". Pick another chord, or use the tray icon."),
        ];
        if (_pasteChordProblem.Length > 0)
        {
            pasteRows.Add(Kit.Body(_pasteChordProblem, Neon.Signal));
        }
        Add(Kit.Panel("Paste the last dictation", settings.PasteLastChord, [.. pasteRows]));

        TextBox feedbackBox = new()
        {
            Text = settings.FeedbackChord,
            MinWidth = 220,
            FontFamily = Kit.Mono,
            FontSize = Kit.Pixels(Kit.Rank.Body),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        feedbackBox.LostFocus += (sender, args) => FeedbackChordAccepted(feedbackBox);
        // Feedback uses its own key handler, FeedbackChordKeyDown, rather than OnEnter, and
        // commits through FeedbackChordAccepted on losing focus.
        feedbackBox.KeyDown += (sender, args) => FeedbackChordKeyDown(feedbackBox, args);

        List<UIElement> feedbackRows =
        [
            Kit.Row(
                "The chord that opens feedback",
                feedbackBox,
                "At least one modifier, then a key."),
        ];
        if (_feedbackChordProblem.Length > 0)
        {
            feedbackRows.Add(Kit.Body(_feedbackChordProblem, Neon.Signal));
        }
        Add(Kit.Panel("Feedback", settings.FeedbackChord, [.. feedbackRows]));
    }
}
