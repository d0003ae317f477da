using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Inmost.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Inmost_Windows;

/// <summary>
/// The rewrite page's model table: the words file and each catalog file as one row, with its
/// score, latency, size and the one status word or button it offers, and the probe that reads it
/// back.
/// </summary>
public sealed partial class MainPage : Page
{
    // One grid for the heads and every row, so the columns line up: the name takes what is left
    // and the other four open at the widths RewriteColumn measured.
    private static Grid RewriteGrid(double? height = null)
    {
        Grid grid = new() { ColumnSpacing = 12, Padding = new Thickness(6, 4, 6, 4) };
        if (height is not null)
            grid.Height = height.Value;
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (double width in new[] { RewriteColumn.Score, RewriteColumn.Latency, RewriteColumn.Size, RewriteColumn.Status })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        return grid;
    }

    /// <summary>
    /// The table's heads. TAKES TIDIED, LATENCY and SIZE order the rows; the arrow marks the
    /// column the rows follow and its direction.
    /// </summary>
    private UIElement RewriteHeads()
    {
        Grid heads = RewriteGrid(Kit.HeadRowHeight);
        Place(heads, Kit.Uppercase("Model", Neon.Label, Kit.Rank.Label, true), 0, HorizontalAlignment.Left);
        Place(heads, RewriteHeading("TAKES TIDIED", RewriteSortKey.Score), 1, HorizontalAlignment.Right);
        Place(heads, RewriteHeading("LATENCY", RewriteSortKey.Latency), 2, HorizontalAlignment.Right);
        Place(heads, RewriteHeading("SIZE", RewriteSortKey.Size), 3, HorizontalAlignment.Right);
        Place(heads, Kit.Uppercase("Status", Neon.Label, Kit.Rank.Label, true), 4, HorizontalAlignment.Right);
        return heads;
    }

    private Button RewriteHeading(string title, RewriteSortKey key)
    {
        bool active = _rewriteOrder == key;
        // The caption is the button's own text, which is how Headings reads it back; the face is
        // the one RewriteColumn measured the heading and its arrow in.
        Button button = new()
        {
            Content = title + (active ? _rewriteDescending ? " ↓" : " ↑" : string.Empty),
            FontFamily = Kit.Mono, FontSize = Kit.Pixels(Kit.Rank.Label), FontWeight = FontWeights.Bold, CharacterSpacing = 60,
            Foreground = Neon.Brush(active ? Neon.Cyan : Neon.Label),
            BorderThickness = new Thickness(0), Padding = new Thickness(0, 1, 0, 2), MinWidth = 0,
        };
        Kit.Press(button, quiet: true);
        button.Click += (_, _) =>
        {
            // Pressing the column in force turns it round; another column starts in its own
            // direction, biggest score first.
            _rewriteDescending = active ? !_rewriteDescending : RewriteModels.DefaultDescending(key);
            _rewriteOrder = key;
            Log.Write($"window: rewrite models sorted {key} {(_rewriteDescending ? "descending" : "ascending")}");
            BuildPage();
        };
        return button;
    }

    /// <summary>
    /// The words file's row: nothing to download, and choosing it turns the model off.
    /// </summary>
    private UIElement RewriteRulesRow(bool rulesOnly)
    {
        RewriteMetrics.Row rules = RewriteModels.ById(RewriteModels.RulesId)!;
        return RewriteLine(rules.Name, rules.Note, rulesOnly,
            RewriteModels.ScoreCell(rules), RewriteModels.LatencyCell(rules), RewriteModels.SizeCell(rules),
            rulesOnly ? RewriteModels.StatusWord(RewriteStatus.InUse) : "USE",
            () => Update(draft => draft.RewriteEngineId = RewriteEngines.ToId(RewriteEngine.Rules), "rewriteEngine=rules"));
    }

    /// <summary>
    /// One catalog file. On disk it is in use or can be chosen; missing, it offers its download,
    /// its progress, or another try.
    /// </summary>
    private UIElement RewriteRow(RewriteModel row, RewriteModel? chosen, bool rulesOnly)
    {
        bool inUse = !rulesOnly && chosen?.Id == row.Id;
        DownloadRow download = App.Downloads.StateOf(row.Id);
        bool onDisk = RewriteCatalog.IsInstalled(row.Id);
        string word = onDisk
            ? inUse ? RewriteModels.StatusWord(RewriteStatus.InUse) : "USE"
            : ModelDownload.ButtonTitle(download.Phase, download.Fraction, onDisk: false);
        Action pressed = onDisk
            ? () => Update(draft =>
            {
                draft.RewriteEngineId = RewriteEngines.ToId(RewriteEngine.Local);
                draft.RewriteModel = row.Id;
            }, $"rewriteEngine=local rewriteModel={row.Id}")
            : () => App.Downloads.StartRewrite(row);
        string note = string.Join(" ", new[] { row.Note, RewriteCatalog.StateNote(row), download.Failure }.Where(IsWritten));
        return RewriteLine(row.Name, note, inUse,
            RewriteCatalog.ScoreText(row), RewriteCatalog.LatencyText(row), row.Disk, word, pressed);
    }

    private static Grid RewriteLine(string name, string note, bool inUse, string score, string latency, string size, string word, Action pressed)
    {
        Grid grid = RewriteGrid();
        TextBlock label = new()
        {
            Text = name, FontFamily = Kit.Display, FontSize = Kit.Pixels(Kit.Rank.Body), FontWeight = FontWeights.SemiBold,
            Foreground = Neon.Brush(inUse ? Neon.Cyan : Neon.Value), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        ToolTipService.SetToolTip(label, note);
        Place(grid, label, 0, HorizontalAlignment.Left);
        // The figures are drawn in the plain label face RewriteColumn measured them in.
        Place(grid, Kit.Uppercase(score, Neon.Value), 1, HorizontalAlignment.Right);
        Place(grid, Kit.Uppercase(latency, Neon.Value), 2, HorizontalAlignment.Right);
        Place(grid, Kit.Uppercase(size, Neon.Value), 3, HorizontalAlignment.Right);

        // A chip for a word that only reports, a button for one that acts, in a slot of the
        // column's width so every row ends on the same edge.
        FrameworkElement status = RewriteModels.VoiceOf(word) is var voice && voice != CellVoice.Press
            ? Kit.WordLabel(word, Neon.Cyan, voice)
            : SmallButton(word, pressed);
        status.HorizontalAlignment = HorizontalAlignment.Right;
        status.VerticalAlignment = VerticalAlignment.Center;
        if (status is Button button)
        {
            button.Width = RewriteColumn.Status;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        Grid slot = new() { Width = RewriteColumn.Status };
        slot.Children.Add(status);
        Place(grid, slot, 4, HorizontalAlignment.Right);
        return grid;
    }

    /// <summary>
    /// Opens the rewrite page and reads its table back: the words file and every catalog file as
    /// rows, each score a count or a dash, each status a word the table may print, one row in
    /// use, a download on every file not on disk, and the three heads ordering the rows as the
    /// catalog does. The last press puts the opening order back.
    /// </summary>
    public async Task<bool> RewriteModelsProbeAsync()
    {
        Select("rewrite");
        PageScroll.UpdateLayout();
        await Task.Delay(250);
        List<DrawnRewrite> drawn = DrawnRewrites().ToList();
        foreach (DrawnRewrite row in drawn)
            Log.Write($"rewrite-models-test: row name=\"{row.Name}\" score=\"{row.Score}\" latency=\"{row.Latency}\" size=\"{row.Size}\" status=\"{row.Status}\"");

        bool scores = drawn.All(row => row.Score == "—" || CountCell(row.Score));
        bool listed = drawn.All(row => Printable(row.Status));
        // The figure cells are upper-cased as drawn, so words are matched without regard to case.
        int inUse = drawn.Count(row => row.Status.Equals(RewriteModels.StatusWord(RewriteStatus.InUse), StringComparison.OrdinalIgnoreCase));
        bool rules = App.Settings!.ParsedRewriteEngine() == RewriteEngine.Rules;
        int inUseWanted = rules || RewriteCatalog.Resolve(App.Settings.RewriteModel) is { } chosen && RewriteCatalog.IsInstalled(chosen.Id) ? 1 : 0;
        List<DrawnRewrite> missing = drawn
            .Where(row => RewriteCatalog.All.Any(model => model.Name == row.Name && !RewriteCatalog.IsInstalled(model.Id)))
            .ToList();
        bool offered = missing.All(row => row.Status.StartsWith("DOWNLOAD", StringComparison.OrdinalIgnoreCase)
            || row.Status.Equals("TRY AGAIN", StringComparison.OrdinalIgnoreCase));
        int heads = Headings().Count();
        Log.Write($"rewrite-models-test: rows={drawn.Count} catalog={RewriteCatalog.All.Length} scores={scores} listed={listed} " +
            $"inUse={inUse}/{inUseWanted} missing={missing.Count} offered={offered} heads={heads}");

        // Latency twice turns it round; Size, then Score, which is where the page opens.
        bool sorted = true;
        foreach ((string head, RewriteSortKey key, bool descending) in new[]
        {
            ("LATENCY", RewriteSortKey.Latency, RewriteModels.DefaultDescending(RewriteSortKey.Latency)),
            ("LATENCY", RewriteSortKey.Latency, !RewriteModels.DefaultDescending(RewriteSortKey.Latency)),
            ("SIZE", RewriteSortKey.Size, RewriteModels.DefaultDescending(RewriteSortKey.Size)),
            ("TAKES TIDIED", RewriteSortKey.Score, RewriteModels.DefaultDescending(RewriteSortKey.Score)),
        })
        {
            Button? button = Headings().FirstOrDefault(one => ButtonLabel(one).StartsWith(head, StringComparison.Ordinal));
            bool pressed = button is not null && Press(button);
            await Task.Delay(250);
            string[] order = DrawnRewrites().Select(row => row.Name)
                .Where(name => RewriteCatalog.All.Any(model => model.Name == name)).ToArray();
            bool same = pressed && order.SequenceEqual(RewriteCatalog.Order(RewriteCatalog.All, key, descending).Select(model => model.Name));
            sorted &= same;
            Log.Write($"rewrite-models-test: press {head} pressed={pressed} order=\"{string.Join(",", order)}\" as catalog={same}");
        }

        return drawn.Count == RewriteCatalog.All.Length + 1 && scores && listed && inUse == inUseWanted
            && offered && heads == 3 && sorted;

        // A download's percentage is not in the list of readings, so it is matched as one.
        static bool Printable(string word) =>
            RewriteModels.CellReadings().Any(reading => reading.Word.Equals(word, StringComparison.OrdinalIgnoreCase))
            || word.StartsWith("DOWNLOADING ", StringComparison.Ordinal) && ModelDownload.IsCellReading(word);
    }
}
