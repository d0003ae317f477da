/*
 * Handles the settings page's own input and reads back what it drew. A typed feedback chord is
 * checked and stored when Enter is pressed, and the login-item switch is applied. A reset is
 * confirmed through a dialog. RowReadings walks the laid-out visual tree and turns each label
 * row's positions into text. SetupRepeatProbeAsync snapshots the settings file, the models folder
 * and the Run keys, then opens the troubleshooting section. It compares the drawn setup panel with
 * the _setupRepeat result and confirms that none of the snapshots changed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.System;
using Inmost.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace Inmost_Windows;

public sealed partial class MainPage : Page
{
    void FeedbackChordAccepted(TextBox feedbackBox)
    {
        Chord chord = default;
        string text = feedbackBox.Text.Trim();
        // Empty text, or the chord already saved in any letter case, returns without redrawing and
        // without clearing an earlier problem message; for example "ctrl+alt+f" against a stored
        // "Ctrl+Alt+F" does nothing.
        if (text.Length == 0 || text.Equals(App.Settings.FeedbackChord, StringComparison.OrdinalIgnoreCase))
            return;
        if (!Chord.TryParse(text, out chord) || !chord.IsUsable)
        {
            // A chord that did not take says so; the page is redrawn to show it.
            _feedbackChordProblem = "That is not a chord Inmost can register. Use a modifier and a key, like Ctrl+Alt+F.";
            BuildPage();
            return;
        }
        // Cleared before the update so a stale problem message is not kept once a usable chord is
        // stored.
        _feedbackChordProblem = string.Empty;
        Update(s =>
        {
            // Stores the parsed chord's Display form rather than the typed text, so spacing or
            // case typed by the user is not saved as-is.
            s.FeedbackChord = chord.Display;
        }, "feedbackChord=" + chord.Display);
    }

    void FeedbackChordKeyDown(TextBox feedbackBox, KeyRoutedEventArgs args)
    {
        if (args.Key != VirtualKey.Enter)
            return;
        // Only Enter is consumed, and it is marked handled so it does not travel further; every
        // other key passes through untouched.
        args.Handled = true;
        FeedbackChordAccepted(feedbackBox);
    }

    void LoginItemToggled(bool chosen)
    {
        // Set reports the state that actually resulted, so a mismatch with the requested state
        // means the change failed; Select runs in both cases.
        if (Host.LoginItem.Set(chosen) != chosen)
            App.Tray.Notify("Inmost could not change that", "Windows refused the Run key entry. The switch is back off.", true);
        Select("advanced");
    }

    string ShownGrantLabel()
    {
        // Every GrantState label is upper-cased, so only page text drawn in capitals can match the
        // ordinal comparison below, and "missing" comes back when none does.
        string[] labels = Enum.GetValues<GrantState>()
            .Select(state => MicGrant.Label(state).ToUpperInvariant())
            .ToArray();
        return Texts(PageHost)
            .Select(text => text.Text ?? string.Empty)
            .FirstOrDefault(text => labels.Contains(text, StringComparer.Ordinal)) ?? "missing";
    }

    async Task<bool> ConfirmResetAsync()
    {
        XamlRoot root = XamlRoot;
        // A ContentDialog needs a XamlRoot to show, so without one the reset counts as not
        // confirmed.
        if (root is null)
        {
            Log.Write("settings: reset could not ask, the page is not in a window");
            return false;
        }
        // DefaultButton is Close, so pressing Enter in the dialog cancels rather than resets.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Reset settings",
            Content = "Puts the chord, model, bubble and text rules back.",
            PrimaryButtonText = "Reset",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // The reference is held only while the dialog is open; finally clears it even when
        // ShowAsync throws.
        _resetDialog = dialog;
        try
        {
            ContentDialogResult answer = await dialog.ShowAsync();
            // Only the primary button maps to Reset; Cancel, Escape or any other close maps to
            // Cancel, and the returned bool is whatever SettingsReset.Writes decides.
            return SettingsReset.Writes(answer == ContentDialogResult.Primary
                ? SettingsReset.Answer.Reset
                : SettingsReset.Answer.Cancel);
        }
        finally
        {
            _resetDialog = null;
        }
    }

    IEnumerable<RowReading> RowReadings()
    {
        // Layout is forced first so ActualWidth and the positions read below are current.
        PageHost.UpdateLayout();
        foreach (FrameworkElement element in Visuals(PageHost))
        {
            // A row is a grid with exactly two row definitions whose first child is a non-empty
            // TextBlock in column 0; anything else is skipped.
            if (element is not Grid row || row.RowDefinitions.Count != 2 || row.Children.Count == 0)
                continue;
            if (row.Children[0] is not TextBlock labelBlock || Grid.GetColumn(labelBlock) != 0)
                continue;
            string label = labelBlock.Text ?? string.Empty;
            if (label.Length == 0)
                continue;
            (double labelX, double labelY) = Place(labelBlock, PageHost);
            double labelRight = labelX + labelBlock.ActualWidth;
            // "none" and -1 mark a missing value or control in the reading.
            string value = "none";
            double valueX = -1d;
            double valueY = -1d;
            string control = "none";
            double controlX = -1d;
            FrameworkElement? side = row.Children.Skip(1).OfType<FrameworkElement>().FirstOrDefault();
            if (side is not null)
            {
                // A grid whose first child is a TextBlock is a value cell, and its next element is
                // the control; any other side element, including a grid without a leading
                // TextBlock, is itself the control.
                if (side is Grid cell && cell.Children.Count > 0 && cell.Children[0] is TextBlock valueBlock)
                {
                    (valueX, valueY) = Place(valueBlock, PageHost);
                    value = valueBlock.Text ?? string.Empty;
                    FrameworkElement? cellControl = cell.Children.Skip(1).OfType<FrameworkElement>().FirstOrDefault();
                    if (cellControl is not null)
                    {
                        controlX = Place(cellControl, PageHost).X;
                        control = "control";
                    }
                }
                else
                {
                    controlX = Place(side, PageHost).X;
                    control = "control";
                }
            }
            // Coordinates are formatted with "0", so they are rounded to whole numbers, for
            // example 12.6 becomes 13.
            yield return new RowReading(label,
                $"row=\"{label}\" labelX={labelX:0} labelY={labelY:0} labelRight={labelRight:0} "
                + $"valueX={valueX:0} valueY={valueY:0} value=\"{value}\" "
                + $"controlX={controlX:0} control={control}");
        }
    }

    public async Task<bool> SetupRepeatProbeAsync()
    {
        string settingsPath = InmostPaths.SettingsFile;
        bool settingsExisted = File.Exists(settingsPath);
        // A missing file is recorded as empty bytes; settingsExisted decides later how the after
        // state is compared.
        byte[] settingsBefore = settingsExisted ? File.ReadAllBytes(settingsPath) : Array.Empty<byte>();
        string modelsDir = InmostPaths.ModelsDir;
        string[] modelsBefore = Listing(modelsDir);
        string runKeysBefore = RunKeySnapshot();
        Select("troubleshooting");
        PageScroll.UpdateLayout();
        // The short wait lets the newly selected section draw before the result and panels are
        // read.
        await Task.Delay(250);

        SetupRepeat.Result? result = _setupRepeat;
        List<DrawnPanel> panels = Panels(PageHost);
        DrawnPanel? setupPanel = panels.FirstOrDefault(IsSetupPanel);
        string firstGroup = Troubleshooting.Title(Troubleshooting.Groups[0]).ToUpperInvariant();
        int firstGroupAt = panels.FindIndex(panel => panel.Title == firstGroup);
        int setupAt = panels.FindIndex(IsSetupPanel);
        // True only when both panels are found and the setup panel comes before the first
        // troubleshooting group.
        bool first = setupAt >= 0 && firstGroupAt >= 0 && setupAt < firstGroupAt;
        string summary = setupPanel?.Summary ?? string.Empty;
        string headline = result?.Headline ?? string.Empty;
        string note = setupPanel?.Note ?? string.Empty;
        IReadOnlyList<SetupStep> steps = result?.Steps ?? Array.Empty<SetupStep>();
        IReadOnlyList<(string Label, string Value, bool IsButton)> rows = setupPanel?.Rows ?? Array.Empty<(string, string, bool)>();
        bool rowsPresent = rows.Count == steps.Count && rows.Zip(steps).All(SameTitle);
        bool detailsPresent = rows.Count == steps.Count && rows.Zip(steps).All(SameAction);
        // Zip stops at the shorter list, so this compares only the paired entries: a row must be a
        // button exactly when its step has a Fix.
        bool pressesPresent = rows.Zip(steps).All(it => it.First.IsButton == (it.Second.Fix is not null));
        // -1 stands for "no result" in the log for both counts.
        int missing = result?.Missing.Count ?? -1;
        int unknown = result is not null ? result.Steps.Count(it => it.State == SetupStepState.Unknown) : -1;
        bool uniqueIds = result is not null && result.Steps.Select(StepId).Distinct().Count() == SetupRepeat.StepIds.Length;

        byte[] settingsAfter = File.Exists(settingsPath) ? File.ReadAllBytes(settingsPath) : Array.Empty<byte>();
        // When there was no settings file before, it must still not exist afterwards.
        bool settingsSame = settingsExisted ? settingsAfter.AsSpan().SequenceEqual(settingsBefore) : !File.Exists(settingsPath);
        bool modelsSame = Listing(modelsDir).AsSpan().SequenceEqual(modelsBefore);
        bool runSame = string.Equals(RunKeySnapshot(), runKeysBefore, StringComparison.Ordinal);
        bool wroteNothing = settingsSame && modelsSame && runSame;

        Log.Write($"setup-repeat-test: steps={result?.Steps.Count ?? 0} unique={uniqueIds} panels={panels.Count} "
            + $"first={first} setupAt={setupAt} firstGroup=\"{firstGroup}\" firstGroupAt={firstGroupAt} "
            + $"rows={rows.Count} labels={rowsPresent} controls={detailsPresent} presses={pressesPresent} "
            + $"summary=\"{summary}\" headline=\"{headline}\" sentenceOk={note == (result?.Sentence ?? string.Empty)} "
            + $"missing={missing} unknown={unknown} "
            + $"settings={settingsSame} models={modelsSame} run={runSame} wrote={wroteNothing}");
        // The log line is written whatever the outcome; the probe passes only when every check
        // above holds together.
        return result is not null && result.Steps.Count == SetupRepeat.StepIds.Length
            && uniqueIds && setupPanel is not null && first && rowsPresent
            && detailsPresent && pressesPresent && summary == headline
            && note == (result?.Sentence ?? string.Empty) && wroteNothing;
    }
}
