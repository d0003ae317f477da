/*
 * Builds the models page: a table of every catalog model with sortable headings, a language
 * chooser and explanatory notes, and reads text back out of grids already drawn. ModelsPage
 * gathers the measured speed factors, the serving model, the picked model and whether a dictation
 * is open, then orders the catalog by _modelOrder and draws each row through TableGrid so every
 * row shares the same columns. Heading presses change _modelOrder, and row taps change
 * _modelDetails; both then call BuildPage, so the page is always redrawn from those fields.
 * Language and model choices go through EngineSwitch so the saved model and language stay
 * compatible, and are then written with Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Inmost.Core;
using WinRT;

namespace Inmost_Windows;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Walks every five-column grid under PageHost that is not a head row and yields one
    /// DrawnRewrite per grid, lazily. For each column it takes the first non-empty text of the
    /// children placed there. The six-column model table drawn below never matches this filter.
    /// </summary>
    private IEnumerable<DrawnRewrite> DrawnRewrites()
    {
        foreach (Grid row in GridRows(PageHost).Where(grid => grid.ColumnDefinitions.Count == 5 && !Kit.IsHeadRow(grid)))
        {
            List<string> cells = [];
            for (int column = 0; column < 5; column++)
            {
                // A per-iteration copy of the column index for the Where lambda; ToList runs the
                // query before the loop moves on.
                int at = column;
                List<string> stack = row.Children
                    .OfType<FrameworkElement>()
                    .Where(child => Grid.GetColumn(child) == at)
                    .SelectMany(CellTexts)
                    .Where(text => text.Length > 0)
                    .ToList();
                // Only the first text in a column counts, and an empty column gives an empty
                // string rather than shifting the later cells.
                cells.Add(stack.Count > 0 ? stack[0] : string.Empty);
            }
            yield return new DrawnRewrite(cells[0], cells[1], cells[2], cells[3], cells[4]);
        }
    }

    /// <summary>
    /// Accepts "N of M" with both numbers integers, such as "12 of 40", or "tidied none of M", with
    /// words compared ignoring case. "12 of" has two words and "a of 3" fails the parse, so both
    /// are false.
    /// </summary>
    private static bool CountCell(string cell)
    {
        static bool Is(string word, string wanted) => word.Equals(wanted, StringComparison.OrdinalIgnoreCase);
        string[] words = cell.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length switch
        {
            3 => Is(words[1], "of") && int.TryParse(words[0], out _) && int.TryParse(words[2], out _),
            4 => Is(words[0], "tidied") && Is(words[1], "none") && Is(words[2], "of") && int.TryParse(words[3], out _),
            _ => false,
        };
    }

    /// <summary>
    /// Depth-first and pre-order: a TextBox is yielded before its own descendants, and the search
    /// still descends into it.
    /// </summary>
    private static IEnumerable<TextBox> Fields(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBox field)
                yield return field;
            foreach (TextBox f in Fields(child))
                yield return f;
        }
    }

    /// <summary>
    /// Buttons whose label starts with one of these uppercase prefixes, compared ordinally, so case
    /// must match exactly.
    /// </summary>
    private IEnumerable<Button> Headings() => Buttons(PageHost)
        .Where(button =>
        {
            string label = ButtonLabel(button);
            return label.StartsWith("TAKES TIDIED", StringComparison.Ordinal)
                || label.StartsWith("LATENCY", StringComparison.Ordinal)
                || label.StartsWith("SIZE", StringComparison.Ordinal);
        });

    /// <summary>
    /// The engine is asked for its languages at most once, and only when a multilingual model is on
    /// disk and none are known yet. The answer arrives off the UI thread, and the page is rebuilt
    /// through Defer.
    /// </summary>
    private Grid LanguageRow(Settings settings)
    {
        EngineModel? multilingual = EngineCatalog.MultilingualOnDisk();
        if (multilingual is not null && App.Engine.Languages.Count == 0 && !_askedLanguages)
        {
            // Set before the task starts so a rebuild during the wait does not ask again.
            _askedLanguages = true;
            Log.Write("window: asking the engine for its languages");
            Task.Run(async () => { await App.Engine.AskLanguagesAsync().ConfigureAwait(false); Defer(BuildPage); });
        }
        // Parallel lists: the chooser's index selects a code. "Automatic" is the empty code and
        // English is always offered.
        List<string> names = ["Automatic", EngineLanguage.NameOf("en")];
        List<string> codes = [string.Empty, "en"];
        // Languages from the engine are listed only with a multilingual model, and English is
        // skipped because it is already at index 1.
        if (multilingual is not null)
            foreach (EngineLanguage language in App.Engine.Languages)
                if (language.Code != "en")
                {
                    names.Add(language.Name);
                    codes.Add(language.Code);
                }
        // A saved language the list does not offer is appended so the chooser still shows it as
        // chosen. With codes ["", "en"] and a saved "de", it goes in at index 2.
        int chosen = codes.IndexOf(settings.Language);
        if (chosen < 0)
        {
            names.Add(EngineLanguage.NameOf(settings.Language));
            codes.Add(settings.Language);
            chosen = codes.Count - 1;
        }
        // No caption without a multilingual model. While the list is empty, the engine's problem
        // is shown only once it has been asked. Otherwise the caption explains automatic detection
        // or names the decoded language.
        string caption = multilingual is null ? string.Empty
            : App.Engine.Languages.Count == 0 ? _askedLanguages ? $"The engine has not listed its languages: {App.Engine.LanguagesProblem}." : string.Empty
            : settings.Language.Length == 0 ? "A multilingual model works the language out from the audio." : $"Decoded as {EngineLanguage.NameOf(settings.Language)}.";
        return Kit.Choice("Language", names, chosen, value => ChooseLanguage(codes[value]), caption);
    }

    /// <summary>
    /// Does nothing when the normalized code equals the saved one. EngineSwitch decides whether the
    /// current model can keep serving this language, or which model must replace it.
    /// </summary>
    private void ChooseLanguage(string code)
    {
        string chosen = Settings.NormalizeLanguage(code);
        if (chosen == App.Settings.Language)
            return;
        SettingsEdit pick = EngineSwitch.AfterLanguage(App.Settings.Model, App.Settings.Language, chosen, EngineCatalog.MultilingualOnDisk());
        if (pick.Refused)
        {
            Log.Write($"settings: refused language={(chosen.Length == 0 ? "automatic" : chosen)} (no model here speaks it)");
            // Redraws so the chooser snaps back to the saved language instead of showing the
            // refused one.
            Rebuild();
            return;
        }
        if (!pick.Model.Equals(App.Settings.Model, StringComparison.Ordinal))
            Log.Write($"settings: {EngineLanguage.NameOf(chosen)} needs a model that speaks it, so model={pick.Model}");
        // Model and language are written in one edit so the saved pair never holds a model that
        // cannot speak the language.
        Update(draft => { draft.Model = pick.Model; draft.Language = pick.Language; },
            pick.Model.Equals(App.Settings.Model, StringComparison.Ordinal) ? $"language={(chosen.Length == 0 ? "automatic" : chosen)}" : $"language={chosen} model={pick.Model}");
    }

    private void ModelsPage()
    {
        // Measured factors are read once and shared by the sort and by every row, so the order and
        // the Speed column agree.
        Dictionary<string, double> measured = LastRealtimeFactors();
        Func<string, ModelFacts> facts = Facts(measured);
        // Empty while the engine is not ready, so no row draws as active.
        string serving = App.Engine.Ready ? EngineCatalog.IdOf(App.Engine.Model) : string.Empty;
        string picked = App.Settings.Model;
        // Any state but Idle counts as an open take, and it is passed to each row's status.
        bool takeOpen = App.Dictation.State != DictationState.Idle;
        List<UIElement> rows = [TableHeads()];
        foreach (EngineModel model in ModelTable.Order(EngineCatalog.All, _modelOrder, facts))
        {
            rows.Add(ModelRow(model, serving, picked, takeOpen, measured));
            // A model's details panel is inserted directly under its row. Only the one id stored
            // in _modelDetails gets one.
            if (model.Id.Equals(_modelDetails, StringComparison.OrdinalIgnoreCase))
                rows.Add(ModelDetails(model));
        }
        int installedCount = EngineCatalog.Installed().Count;
        // For example, 3 installed out of 12 gives "3 of 12 on this PC". The caption changes only
        // when all of them are installed.
        Add(Kit.Panel("Models", installedCount == EngineCatalog.All.Length ? "All on this PC" : $"{installedCount} of {EngineCatalog.All.Length} on this PC", [.. rows]));
        Add(Kit.Panel("Language", string.Empty, [LanguageRow(App.Settings)]));
        Add(Kit.Panel("Sorting", _modelOrder.Caption, [Kit.Note("BEST MIX puts accuracy above speed. A model is scored on the figures it has.")]));
        Add(Kit.Panel("About these numbers", string.Empty, [
            Kit.Note("A dash was never measured, and it is not a zero."),
            Kit.Note("ACTIVE answers now. NEXT DICTATION is the one you picked."),
            Kit.Note("The share of words each model got right on LibriSpeech test-clean, from the shared benchmark file. A row with a published figure says so."),
            Kit.Note("How many times faster than real time this PC decoded with that file, from the engine's log. A model this PC has not used has a dash."),
            Kit.Note("SIZE is the file on disk, read when this page was drawn. LANGS is 99 for a model that speaks every language and 1 for an English-only one."),
            Kit.Note($"The model files live in {InmostPaths.ModelsDir}. A row without its file fetches it from ggerganov/whisper.cpp."),
        ]));
    }

    /// <summary>
    /// A word whose voice is anything but Press is drawn as a plain label. Otherwise it becomes a
    /// small button, with a no-op action when none is given.
    /// </summary>
    private static FrameworkElement StatusCell(string word, Color color, Action? pressed)
        => ModelDownload.VoiceOf(word) is var voice && voice != CellVoice.Press ? Kit.WordLabel(word, color, voice) : SmallButton(word, pressed ?? new Action(() => { }));

    // One table for the headings and every model, so the columns line up.
    private static Grid TableGrid(double? height = null)
    {
        Grid grid = new()
        {
            ColumnSpacing = 12, Padding = new Thickness(6, 4, 6, 4),
        };
        if (height is not null)
            grid.Height = height.Value;
        // The name column takes the remaining width, and the five figure and status columns use
        // fixed widths from Column.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Column.Accuracy) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Column.Speed) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Column.Size) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Column.Languages) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Column.Status) });
        return grid;
    }

    // The table's heads, and the way its order is changed.
    private Grid TableHeads()
    {
        Grid heads = TableGrid(height: Kit.HeadRowHeight);
        Place(heads, HeadingButton("Model", ModelSortKey.BestMix, HorizontalAlignment.Left), 0, HorizontalAlignment.Left);
        Place(heads, HeadingButton("Accuracy", ModelSortKey.Accuracy), 1, HorizontalAlignment.Right);
        Place(heads, HeadingButton("Speed", ModelSortKey.Speed), 2, HorizontalAlignment.Right);
        Place(heads, HeadingButton("Size", ModelSortKey.Size), 3, HorizontalAlignment.Right);
        Place(heads, HeadingButton("Langs", ModelSortKey.Languages), 4, HorizontalAlignment.Right);
        // Status is a plain label with no sort key, so it cannot be pressed.
        Place(heads, Kit.Uppercase("Status", Neon.Label, Kit.Rank.Label, true), 5, HorizontalAlignment.Right);
        return heads;
    }

    // Each model's measured decoding factor, keyed by its identifier. The log is
    // the engine's, so a model this PC has not used has no entry and its row
    // sorts as unmeasured rather than as fast.
    private static Func<string, ModelFacts> Facts(IReadOnlyDictionary<string, double> measured)
        => id => new ModelFacts(
            EngineCatalog.WordErrorRateOf(id),
            measured.TryGetValue(id, out double ratio) ? ratio : null);

    // A heading, pressed to order the table by that figure. The arrow shows the
    // direction of the order.
    private Button HeadingButton(string text, ModelSortKey key, HorizontalAlignment align = HorizontalAlignment.Right)
    {
        // Only the active heading is cyan. Model reads BEST MIX when active and MODEL otherwise,
        // and other keys get an arrow, such as "Speed ↓" when sorting by speed descending.
        bool active = _modelOrder.Key == key;
        string caption = key == ModelSortKey.BestMix
            ? active ? "BEST MIX" : "MODEL"
            : TitleFor(key) + (active ? _modelOrder.Descending ? " ↓" : " ↑" : string.Empty);
        Button button = new()
        {
            Content = Kit.Uppercase(caption, active ? Neon.Cyan : Neon.Label, Kit.Rank.Label, true),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 1, 0, 2),
            HorizontalAlignment = align,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 0,
        };
        Kit.Press(button, quiet: true);
        ToolTipService.SetToolTip(button, key == ModelSortKey.BestMix ? "Best first: accuracy counts most, speed next" : $"Sort by {TitleFor(key).ToLowerInvariant()}");
        button.Click += (_, _) =>
        {
            // Pressing Model always resets to its default direction. Other headings go through
            // Pressed, which works from the current order and the pressed key.
            _modelOrder = key == ModelSortKey.BestMix ? new ModelOrder(ModelSortKey.BestMix, ModelOrder.DefaultDescending(ModelSortKey.BestMix)) : _modelOrder.Pressed(key);
            Log.Write($"window: models sorted {_modelOrder.Caption}");
            // The whole page is rebuilt so that the rows reorder and the headings redraw with the
            // new arrow.
            BuildPage();
        };
        return button;
    }

    /// <summary>
    /// BestMix and any unlisted key fall through to "Model".
    /// </summary>
    private static string TitleFor(ModelSortKey key) => key switch
    {
        ModelSortKey.Accuracy => "Accuracy",
        ModelSortKey.Speed => "Speed",
        ModelSortKey.Size => "Size",
        ModelSortKey.Languages => "Langs",
        _ => "Model",
    };

    /// <summary>
    /// Every cell is centred vertically in row 0, so a table row is always one grid row.
    /// </summary>
    private static void Place(Grid grid, FrameworkElement element, int column, HorizontalAlignment align)
    {
        element.HorizontalAlignment = align;
        element.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private UIElement ModelRow(EngineModel model, string serving, string picked, bool takeOpen, IReadOnlyDictionary<string, double> measured)
    {
        // Read here for the status reading. The size cell uses model.Disk, not this check.
        bool onDisk = EngineCatalog.IsInstalled(model.Id);

        Grid grid = TableGrid();

        // A ring, cyan with a dot inside for the model that answers now.
        Grid dotSlot = new() { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
        // The ring is cyan only for the serving model, matched without regard to case. Other rows
        // get a faint violet ring.
        dotSlot.Children.Add(new Ellipse { Width = 10, Height = 10, StrokeThickness = 1, Stroke = model.Id.Equals(serving, StringComparison.OrdinalIgnoreCase) ? Neon.Brush(Neon.Cyan) : Neon.Brush(Neon.Violet, Kit.Wash.Ring) });
        if (model.Id.Equals(serving, StringComparison.OrdinalIgnoreCase))
            dotSlot.Children.Add(new Ellipse { Width = 4.5, Height = 4.5, Fill = Neon.Brush(Neon.Cyan) });
        TextBlock nameLabel = new()
        {
            Text = model.Name, FontFamily = Kit.Display, FontSize = Kit.Pixels(Kit.Rank.Body), FontWeight = FontWeights.SemiBold,
            Foreground = model.Id.Equals(serving, StringComparison.OrdinalIgnoreCase) ? Neon.Brush(Neon.Cyan) : Neon.Brush(Neon.Value),
            VerticalAlignment = VerticalAlignment.Center,
        };
        StackPanel nameCell = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(nameCell, model.Note.Length > 0 ? model.Note : model.Name);
        nameCell.Children.Add(dotSlot);
        nameCell.Children.Add(nameLabel);
        Place(grid, nameCell, 0, HorizontalAlignment.Left);
        Place(grid, Kit.Figure(ModelTable.AccuracyCell(EngineCatalog.WordErrorRateOf(model.Id))), 1, HorizontalAlignment.Right);
        // A model with no entry in the log passes null, so its Speed cell shows as unmeasured.
        Place(grid, Kit.Figure(ModelTable.SpeedCell(measured.TryGetValue(model.Id, out double measuredRatio) ? measuredRatio : null)), 2, HorizontalAlignment.Right);
        Place(grid, Kit.Figure(model.Disk), 3, HorizontalAlignment.Right);
        Place(grid, Kit.Figure(model.Languages.ToString()), 4, HorizontalAlignment.Right);

        DownloadRow downloading = App.Downloads.StateOf(model.Id);
        // The status is derived from install state, download progress, which model serves, which
        // is picked and whether a take is open.
        ModelStatus.Reading reading = ModelStatus.Of(model.Id, onDisk, downloading.Phase, downloading.Fraction, serving, picked, takeOpen);
        // Download starts a fetch, Active and Waiting have no action, and every other kind picks
        // the model.
        FrameworkElement statusCell = reading.Kind switch
        {
            ModelStatus.Kind.Download => StatusCell(reading.Word, Neon.Cyan, pressed: () => StartDownload(model)),
            ModelStatus.Kind.Active => StatusCell(reading.Word, Neon.Cyan, null),
            ModelStatus.Kind.Waiting => StatusCell(reading.Word, Neon.Violet, null),
            _ => StatusCell(reading.Word, Neon.Cyan, pressed: () => Pick(model)),
        };
        // A fixed-width holder keeps the status right-aligned within its column. A button is
        // stretched to the full width with its text centred, so buttons line up across rows.
        Grid placed = new() { Width = Column.Status, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        statusCell.HorizontalAlignment = HorizontalAlignment.Right;
        statusCell.VerticalAlignment = VerticalAlignment.Center;
        if (statusCell is Button buttonCell)
        {
            buttonCell.Width = Column.Status;
            buttonCell.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        placed.Children.Add(statusCell);
        Place(grid, placed, 5, HorizontalAlignment.Right);

        // Captured when the row is built. It stays correct because every tap rebuilds the page.
        bool open = model.Id.Equals(_modelDetails, StringComparison.OrdinalIgnoreCase);
        grid.Background = Neon.Brush(Neon.Cyan, open ? Kit.Wash.RowHover : Kit.Wash.None);
        grid.PointerEntered += (_, _) => grid.Background = Neon.Brush(Neon.Cyan, Kit.Wash.RowHover);
        // Leaving the row restores the highlight only if this row's details are open.
        grid.PointerExited += (_, _) => grid.Background = Neon.Brush(Neon.Cyan, open ? Kit.Wash.RowHover : Kit.Wash.None);
        grid.Tapped += (_, _) =>
        {
            // Tapping the open row closes it. Tapping another replaces the stored id, which closes
            // the previous panel.
            _modelDetails = open ? string.Empty : model.Id;
            Log.Write($"window: model details {(_modelDetails.Length == 0 ? "closed" : _modelDetails)}");
            BuildPage();
        };
        return grid;
    }

    private UIElement ModelDetails(EngineModel model)
    {
        string path = EngineCatalog.PathOf(model.Id);
        bool onDisk = EngineCatalog.IsInstalled(model.Id);
        DownloadRow state = App.Downloads.StateOf(model.Id);
        double? error = EngineCatalog.WordErrorRateOf(model.Id);
        // The plural is chosen from the count: 1 gives "language", 99 gives "languages".
        List<UIElement> content =
        [
            Kit.Note(onDisk ? $"On this PC: {path}" : $"Not on this PC yet. It would be downloaded from ggerganov/whisper.cpp and written to {path}."),
            Kit.Note($"{model.Note} {model.Languages} language{(model.Languages == 1 ? string.Empty : "s")} and {model.Disk} on disk."),
            Kit.Note(error is double e ? $"ACCURACY {e:0.0}% is the share of words this model got right on LibriSpeech test-clean, from the shared benchmark file." : "ACCURACY is a dash because this file has no row in the shared benchmark table."),
        ];
        // A failure note is shown only for a failed download that carries a message.
        if (state.Phase == DownloadPhase.Failed && state.Failure.Length > 0)
            content.Add(Kit.Note(state.Failure));
        return Kit.Panel(model.Name, onDisk ? "On disk" : "Not on disk", [.. content]);
    }

    private void StartDownload(EngineModel model)
        => App.Downloads.Start(model.Id, model);

    /// <summary>
    /// EngineSwitch may change the language too. A changed language is logged as the English-only
    /// case, and both fields are saved together.
    /// </summary>
    private void Pick(EngineModel model)
    {
        SettingsEdit pick = EngineSwitch.AfterModel(model.Id, App.Settings.Language);
        if (!pick.Language.Equals(App.Settings.Language, StringComparison.Ordinal))
            Log.Write($"settings: {model.Name} is English only, so language=automatic");
        Update(draft =>
        {
            draft.Model = pick.Model;
            draft.Language = pick.Language;
        }, $"model={pick.Model}");
        // The choice is already saved, but loading waits while a dictation is open. Otherwise
        // activation starts at once without being awaited.
        if (App.Dictation.State != DictationState.Idle)
        {
            Log.Write($"engine: {pick.Model} loads after this dictation");
            return;
        }
        ActivateAsync(pick.Model);
    }
}
