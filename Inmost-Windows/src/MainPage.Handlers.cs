/*
 * Holds the page's one-argument predicates and projections over laid-out rows, header buttons,
 * six-column grids and setup steps, together with the handlers that turn typed or toggled input
 * into settings changes. The predicates read only what was actually drawn, such as DrawnModel
 * rows, button content and brush alpha, so each can be handed to a LINQ call directly. The
 * handlers trim the input and ignore it when it is empty or unchanged. Otherwise they either send
 * the change through Update with a short key=value tag, or record a problem message and call
 * BuildPage so the page is redrawn showing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Inmost.Core;

namespace Inmost_Windows;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Text set in the Segoe MDL2 Assets icon font counts as a glyph rather than a word; a null
    /// FontFamily gives false.
    /// </summary>
    private static bool IsIconGlyph(TextBlock text) => text.FontFamily?.Source == "Segoe MDL2 Assets";
    /// <summary>
    /// Plain string content is read first, then the text of a TextBlock; any other content, or
    /// none, reads as an empty label.
    /// </summary>
    private static string ButtonLabel(Button button) => button.Content as string ?? (button.Content as TextBlock)?.Text ?? string.Empty;
    private static string ItemText(object item) => item?.ToString() ?? string.Empty;
    private static bool IsClearHistory(Button button) => button.Content as string == "CLEAR HISTORY";
    private static string TextOf(TextBlock text) => text.Text ?? string.Empty;
    /// <summary>
    /// The match is ordinal and case-sensitive: "30 DAYS" and "FOREVER" match, "30 days" does not.
    /// </summary>
    private static bool IsKeepLabel(string text) => text == "FOREVER" || text.EndsWith(" DAYS", StringComparison.Ordinal);
    private static bool HasText(TextBlock text) => !string.IsNullOrWhiteSpace(text.Text);
    private static bool IsWritten(string text) => !string.IsNullOrWhiteSpace(text);
    /// <summary>
    /// A brush that is not a SolidColorBrush makes the comparison null, which reads as not filled,
    /// as does a fully transparent colour.
    /// </summary>
    private static bool IsFilled(Button button) => (button.Background as SolidColorBrush)?.Color.A > 0;

    private static (string Word, CellVoice Voice) VoiceReading(string word) => (word, ModelDownload.VoiceOf(word));
    private static double MeasuredWidth((string Word, CellVoice Voice, double Width) pair) => pair.Width;
    /// <summary>
    /// An empty word is never plain, even though it is not a cell reading.
    /// </summary>
    private static bool IsPlainWord(string word) => word.Length > 0 && !ModelDownload.IsCellReading(word);
    private static string StatusOf(DrawnModel row) => row.Status;
    private static string ModelName(DrawnModel row) => row.Name;
    private static bool IsOneLine(DrawnModel row) => row.Lines == 1;
    private static bool HasNoNote(DrawnModel row) => row.Note.Length == 0;
    /// <summary>
    /// A row counts as misdrawn when it wraps past one line or when its note is empty.
    /// </summary>
    private static bool IsMisdrawn(DrawnModel row) => row.Lines != 1 || row.Note.Length == 0;
    private static string DescribeLayout(DrawnModel row) => $"{row.Name}:lines={row.Lines}:note={row.Note.Length}";
    /// <summary>
    /// Finds the catalog entry whose Name matches the row's name exactly (ordinal), then checks
    /// whether the file at that entry's path exists.
    /// </summary>
    private static bool IsModelMissing(DrawnModel row) => !File.Exists(EngineCatalog.PathOf(EngineCatalog.All.FirstOrDefault(model => model.Name.Equals(row.Name, StringComparison.Ordinal))!.Id));
    private static bool OffersDownload(DrawnModel row) => row.Status.Contains("DOWNLOAD", StringComparison.Ordinal);
    private static string DescribeStatus(DrawnModel row) => row.Name + "=" + row.Status;
    private static bool LacksPercent(DrawnModel row) => !row.Accuracy.EndsWith("%", StringComparison.Ordinal);
    private static string DescribeAccuracy(DrawnModel row) => row.Name + "=" + row.Accuracy;
    private static bool IsAccuracyHead(Button button) => ButtonLabel(button).StartsWith("ACCURACY", StringComparison.Ordinal);
    private static bool IsModelHead(Button button) => IsModelLabel(ButtonLabel(button));
    private static bool IsModelLabel(string label) => label.StartsWith("BEST MIX", StringComparison.Ordinal) || label.StartsWith("MODEL", StringComparison.Ordinal);
    private static bool IsSpeedHead(Button button) => ButtonLabel(button).StartsWith("SPEED", StringComparison.Ordinal);
    private static (string Name, string Speed) SpeedReading(DrawnModel row) => (row.Name, row.Speed);
    /// <summary>
    /// The em-dash placeholder counts as shown; any other value must parse to a speed above zero,
    /// so unparseable text (null) fails.
    /// </summary>
    private static bool IsSpeedShown((string Name, string Speed) row) => row.Speed == "—" || ParseSpeed(row.Speed) > 0d;
    /// <summary>
    /// Unreadable speeds count as 0 so they still have a sort value.
    /// </summary>
    private static double SpeedValue((string Name, string Speed) row) => ParseSpeed(row.Speed) ?? 0d;
    private static bool IsSpeedUnread((string Name, string Speed) row) => ParseSpeed(row.Speed) is null;
    private static string DescribeSpeed((string Name, string Speed) row) => row.Name + "=" + row.Speed;
    /// <summary>
    /// Model table rows are told apart from other grids by having exactly six columns; the head row
    /// is excluded here and picked out on the next line.
    /// </summary>
    private static bool IsModelRow(Grid grid) => grid.ColumnDefinitions.Count == 6 && !Kit.IsHeadRow(grid);
    private static bool IsModelHeadRow(Grid grid) => grid.ColumnDefinitions.Count == 6 && Kit.IsHeadRow(grid);
    private static bool InColumn(FrameworkElement child, int column) => Grid.GetColumn(child) == column;

    /// How far the right edges of one column wander across the drawn rows and, when all five are known, the heads.
    private static double RightEdgeSpread(List<DrawnModel> drawn, double[] heads, int column)
    {
        // column is 1-based, so column 1 reads Rights[0].
        List<double> rights = drawn.Select(row => row.Rights[column - 1]).ToList();
        // Head edges join only when all five are known, so a partial set cannot skew the spread.
        if (heads.Length == 5) rights.Add(heads[column - 1]);
        // Example: rights 100, 102 and 99 give 102 − 99 = 3; with no rights at all it returns 0
        // instead of calling Max on an empty list.
        return rights.Count == 0 ? 0d : rights.Max() - rights.Min();
    }

    private static (string Word, CellVoice Voice, double Width) MeasureWord((string Word, CellVoice Voice) pair, TextBlock? pressText)
    {
        // Non-press words get a cyan word label. A press word reuses pressText when one is given
        // and otherwise gets a new press label, so its width is measured in press styling.
        TextBlock label = pair.Voice != CellVoice.Press ? Kit.WordLabel(pair.Word, Neon.Cyan, pair.Voice) : pressText ?? Kit.PressLabel(pair.Word);
        return (pair.Word, pair.Voice, LaidOutWidth(label, pair.Word));
    }

    private static bool IsSetupPanel(DrawnPanel panel) => panel.Title == SetupPanelTitle;
    private static bool SameTitle(((string Title, string Action, bool) Drawn, SetupStep Step) pair) => pair.Drawn.Title == pair.Step.Title;
    /// <summary>
    /// The expected action is the fix's title when the step carries a TroubleshootingFix, and the
    /// step's Value otherwise.
    /// </summary>
    private static bool SameAction(((string Title, string Action, bool) Drawn, SetupStep Step) pair) => pair.Drawn.Action == (pair.Step.Fix is TroubleshootingFix fix ? FixTitle(fix) : pair.Step.Value);
    private static bool IsFailed(SetupStep step) => step.State == SetupStepState.Missing;
    private static string StepId(SetupStep step) => step.Id;

    private void ChooseStyle(int chosen)
    {
        // chosen must be a valid index into RewriteStyle.All; the id is read before Update so the
        // lambda sets that id.
        string id = RewriteStyle.All[chosen].Id;
        Update(draft => draft.RewriteStyleId = id, "style=" + id);
    }

    /// <summary>
    /// The bool is interpolated, so the tag reads "fillers=True" or "fillers=False".
    /// </summary>
    private void SetDropFillers(bool value) => Update(draft => draft.DropFillers = value, $"fillers={value}");
    private void SetSpokenPunctuation(bool value) => Update(draft => draft.SpokenPunctuation = value, $"punctuation={value}");
    private void SetCapitalise(bool value) => Update(draft => draft.Capitalise = value, $"capitalise={value}");
    private void SetEndWithPeriod(bool value) => Update(draft => draft.EndWithPeriod = value, $"period={value}");

    private void AddRule(TextBox heard, TextBox writes, TextBlock said)
    {
        // Success clears the problem and both boxes, and BuildPage redraws the page.
        if (App.Words.AddRule(heard.Text, writes.Text, out string refusal))
        {
            _ruleProblem = string.Empty;
            heard.Text = string.Empty;
            writes.Text = string.Empty;
            BuildPage();
            return;
        }
        // On refusal the boxes keep their text so it can be corrected, and the message is shown in
        // place without a rebuild.
        _ruleProblem = RewriteSpelling.Refusal(refusal);
        said.Text = _ruleProblem;
        said.Visibility = Visibility.Visible;
    }

    private static void OnEnter(KeyRoutedEventArgs args, Action commit)
    {
        if (args.Key != Windows.System.VirtualKey.Enter) return;
        // Marked handled before commit runs, so Enter is not processed further by other handlers.
        args.Handled = true;
        commit();
    }

    private void ApplyChord(TextBox box)
    {
        string wanted = box.Text.Trim();
        // Comparison ignores case, so "ctrl+space" against a stored "Ctrl+Space" changes nothing.
        if (wanted.Length == 0 || wanted.Equals(App.Settings.Chord, StringComparison.OrdinalIgnoreCase)) return;
        // The earlier chord problem is cleared only when Update reports success; this chord is not
        // parsed here.
        if (Update(draft => draft.Chord = wanted, "chord=" + wanted)) _chordProblem = string.Empty;
    }

    private void ApplyCancelKey(TextBox cancelBox)
    {
        string typed = cancelBox.Text.Trim();
        if (typed.Length == 0 || typed.Equals(App.Settings.CancelKey, StringComparison.OrdinalIgnoreCase)) return;
        // TryParseCancel also accepts a lone key such as Escape, which the paste chord check below
        // would reject.
        if (!Chord.TryParseCancel(typed, out Chord key))
        {
            _cancelChordProblem = "That is not a key Inmost can watch. Press one key, like Escape, or a chord like Ctrl+Escape.";
            BuildPage();
            return;
        }
        _cancelChordProblem = string.Empty;
        // The parsed key's Display form is stored, not the raw typed text.
        Update(draft => draft.CancelKey = key.Display, "cancelKey=" + key.Display);
    }

    private void ApplyPasteChord(TextBox pasteBox)
    {
        string typed = pasteBox.Text.Trim();
        if (typed.Length == 0 || typed.Equals(App.Settings.PasteLastChord, StringComparison.OrdinalIgnoreCase)) return;
        // A chord must both parse and be usable. The message asks for a modifier plus a key.
        if (!Chord.TryParse(typed, out Chord chord) || !chord.IsUsable)
        {
            _pasteChordProblem = "That is not a chord Inmost can register. Use a modifier and a key, like Win+Alt+V.";
            BuildPage();
            return;
        }
        _pasteChordProblem = string.Empty;
        Update(draft => draft.PasteLastChord = chord.Display, "pasteLastChord=" + chord.Display);
    }
}
