/*
 * Drives the models page of the running window and checks what it draws, logging each reading
 * under "models-test:" and returning whether every check held. DrawnModels reads the table back
 * from the visual tree as one text per column plus each cell's right edge. The fit helpers measure
 * heads, figures, the status word and the whole table against the widths their columns were laid
 * out with. The probe then presses the ACCURACY, MODEL and SPEED heads in turn and rereads the
 * rows after each press, so every step depends on the page having been opened and laid out first;
 * opening and closing a model's details rebuilds the page through the shared _modelDetails field.
 */
using Inmost.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Inmost_Windows;

public sealed partial class MainPage
{
    /// <summary>
    /// Returns true only when all of these hold: the row count matches EngineCatalog.All; the
    /// columns line up with their heads; every heading, figure and status word fits, and so does
    /// the table; every status is a known reading; every row has accuracy, speed and size; each
    /// missing model offers a download; the details show words; and the three head presses reorder
    /// and relabel as expected. The one-line and note counts are only logged. Each 250 ms wait
    /// gives the page time to redraw before it is read again.
    /// </summary>
    public async Task<bool> ModelsProbeAsync()
    {
        Select("dictation");
        OpenPage("models");
        PageScroll.UpdateLayout();
        await Task.Delay(250);
        var drawn = DrawnModels().ToList();
        Log.Write($"models-test: rows={drawn.Count}");
        var heads = HeadRights();
        // For each of columns 1 to 5 this takes the worst distance between a row's right edge and
        // its head's; a column beyond the heads found counts as 0. Example: a head ending at 300
        // with rows ending at 300.4 and 299.2 gives 0.8 for that column.
        double spread = Enumerable.Range(1, 5)
            .Select(column => column > heads.Length
                ? 0d
                : drawn.Select(row => Math.Abs(row.Rights[column - 1] - heads[column - 1])).DefaultIfEmpty(0d).Max())
            .DefaultIfEmpty(0d)
            .Max();
        // Fewer than five heads fails alignment even though their missing columns added nothing to
        // the spread.
        bool aligned = heads.Length == 5 && spread < 1d;
        Log.Write($"models-test: columns aligned={aligned} spread={spread:0.0} heads={heads.Length}");

        // Width of the status cell in the first model row only, or 0 when no row is drawn, which
        // fails pressFits.
        double statusWidth = DrawnModelStatusCellWidth();
        Button statusPress = DrawnModelStatusPress();
        var pressText = CellBlock(statusPress);
        // Every word the status cell can show is measured in the press's own text block and sorted
        // widest first, so only the widest one is compared with the cell.
        var words = ModelDownload.CellReadings()
            .Select(word => (Word: word, Voice: ModelDownload.VoiceOf(word)))
            .Select(reading => (reading.Word, reading.Voice, Width: LaidOutWidth(pressText, reading.Word)))
            .OrderByDescending(reading => reading.Width)
            .ToList();
        // With no readings this is the default tuple: a null word and zero width.
        var widest = words.Count > 0 ? words[0] : default;
        // Press padding is added only when the widest reading's Voice is Press.
        double pressPadding = widest.Voice != CellVoice.Press ? 0d : statusPress.Padding.Left + statusPress.Padding.Right;
        // Half a pixel of slack covers whole-pixel layout. Example: a 70-wide Press word with 12
        // of padding on each side needs 94 and still fits a 93.6 cell.
        bool pressFits = statusWidth > 0d && words.Count > 0 && widest.Width + pressPadding <= statusWidth + 0.5;
        Log.Write($"models-test: status word=\"{widest.Word}\" width={widest.Width:0.0} "
            + $"cell={statusWidth:0.0} words={words.Count} fits={pressFits} press={pressPadding:0.0}");

        // A status drawn in a row but absent from CellReadings was never measured above, so it
        // fails the probe.
        var unlisted = drawn
            .Select(model => model.Status)
            .Where(status => !ModelDownload.CellReadings().Contains(status))
            .Distinct()
            .ToList();
        bool allStatusListed = unlisted.Count == 0;
        Log.Write($"models-test: status listed={allStatusListed} " + $"unlisted=\"{string.Join(",", unlisted)}\"");

        var headingFits = HeadingsFit();
        Log.Write($"models-test: headings fit={headingFits.Item1} narrow=\"{headingFits.Item2}\" " + $"readings=\"{headingFits.Item3}\"");
        var figureFit = FiguresFit();
        Log.Write($"models-test: figures fit={figureFit.Item1} narrow=\"{figureFit.Item2}\" " + $"readings=\"{figureFit.Item3}\"");

        // Usable page width inside the scroller's padding, handed to DrawnTableFit.
        double page = PageScroll.ActualWidth - PageScroll.Padding.Left - PageScroll.Padding.Right;
        var table = DrawnTableFit(page);
        bool tableFits = table.Item1;
        Log.Write($"models-test: table required={table.Item2:0.0} page={page:0.0} " + $"name={table.Item3:0.0}/{table.Item4:0.0} fits={tableFits}");

        var opening = drawn.Select(model => model.Name).ToList();
        Log.Write($"models-test: opening order=\"{string.Join(",", opening)}\" " + $"first=\"{(opening.Count > 0 ? opening[0] : string.Empty)}\"");
        foreach (var row in drawn)
        {
            Log.Write($"models-test: row name=\"{row.Name}\" accuracy=\"{row.Accuracy}\" speed=\"{row.Speed}\" "
                + $"size=\"{row.Size}\" langs=\"{row.Langs}\" status=\"{row.Status}\"");
        }

        var oneLine = drawn.Where(model => model.Lines == 1).ToList();
        var noNote = drawn.Where(model => model.Note.Length == 0).ToList();
        Log.Write($"models-test: one-line rows={oneLine.Count}/{drawn.Count} no-note={noNote.Count}"
            + (noNote.Count > 0 || oneLine.Count != drawn.Count
                ? " (" + string.Join(", ", drawn.Where(model => model.Lines != 1 || model.Note.Length == 0).Select(model => model.Name)) + ")"
                : string.Empty));

        // Every model shown as missing must offer a download; the two counts are compared in the
        // final result.
        var missing = drawn.Where(IsModelMissing).ToList();
        var offering = missing.Where(OffersDownload).ToList();
        Log.Write($"models-test: downloads={offering.Count} missing={missing.Count}"
            + (missing.Count > 0 ? " (" + string.Join(", ", missing.Select(model => model.Name)) + ")" : string.Empty));
        foreach (var row in missing)
        {
            Log.Write($"models-test: download row name=\"{row.Name}\" status=\"{row.Status}\"");
        }

        var first = drawn.FirstOrDefault();
        // Reads the first row's details without closing them; an empty result fails the probe.
        string details = first == null ? string.Empty : OpenModelDetails(first.Name, false);
        Log.Write($"models-test: details name=\"{first?.Name}\" words=\"{details}\"");
        if (first != null)
        {
            // Closes the details again so the later head presses act on the plain table.
            OpenModelDetails(first.Name, true);
        }

        var withoutFigure = drawn
            .Where(model => model.Accuracy.Length == 0 || model.Speed.Length == 0 || model.Size.Length == 0)
            .ToList();
        Log.Write($"models-test: no-figure={withoutFigure.Count}"
            + (withoutFigure.Count > 0 ? " (" + string.Join(", ", withoutFigure.Select(model => model.Name)) + ")" : string.Empty));

        // Heads are matched by the start of their label, so a head whose label carries more text
        // after the name is still found.
        Button accuracyHeading = Buttons(PageHost).FirstOrDefault(button => ButtonLabel(button).StartsWith("ACCURACY", StringComparison.Ordinal));
        bool pressed = accuracyHeading != null && Press(accuracyHeading);
        await Task.Delay(250);
        var byAccuracy = DrawnModels().Select(model => model.Name).ToList();
        Log.Write($"models-test: press accuracy heading={accuracyHeading != null} pressed={pressed} "
            + $"order=\"{string.Join(",", byAccuracy)}\" reversed={!opening.SequenceEqual(byAccuracy)}");

        // The head is looked up again rather than reusing accuracyHeading, so the press reaches
        // the button the page draws after the first press. This second press must change the order
        // once more.
        Button accuracyAgain = Buttons(PageHost).FirstOrDefault(button => ButtonLabel(button).StartsWith("ACCURACY", StringComparison.Ordinal));
        bool pressedAgain = accuracyAgain != null && Press(accuracyAgain);
        await Task.Delay(250);
        var flipped = DrawnModels().Select(model => model.Name).ToList();
        Log.Write($"models-test: press again pressed={pressedAgain} order=\"{string.Join(",", flipped)}\" "
            + $"reversed={!byAccuracy.SequenceEqual(flipped)}");

        Button modelHeading = Buttons(PageHost).FirstOrDefault(button => ButtonLabel(button).StartsWith("MODEL", StringComparison.Ordinal));
        string wordBefore = modelHeading == null ? string.Empty : ButtonLabel(modelHeading);
        // Only the row count and the head's label before and after the press are checked here, not
        // the resulting order.
        bool bestMixPressed = modelHeading != null && Press(modelHeading);
        await Task.Delay(250);
        var bestMix = DrawnModels().Select(model => model.Name).ToList();
        string wordAfter = Buttons(PageHost).Select(ButtonLabel).FirstOrDefault(word => word.StartsWith("BEST MIX", StringComparison.Ordinal)) ?? string.Empty;
        Log.Write($"models-test: press best mix pressed={bestMixPressed} order=\"{string.Join(",", bestMix)}\" "
            + $"word before=\"{wordBefore}\" after=\"{wordAfter}\"");

        var speeds = DrawnModels().Select(model => (model.Name, model.Speed)).ToList();
        // A speed cell is well formed when it is the dash or starts with a number; this check runs
        // on the order before the press.
        bool shaped = speeds.All(row => IsDash(row.Speed) || !double.IsNaN(Figure(row.Speed)));
        var measured = speeds.Where(row => !IsDash(row.Speed)).ToList();
        int dashes = speeds.Count - measured.Count;
        Button speedHeading = Buttons(PageHost).FirstOrDefault(button => ButtonLabel(button).StartsWith("SPEED", StringComparison.Ordinal));
        bool speedPressed = speedHeading != null && Press(speedHeading);
        await Task.Delay(250);
        var bySpeed = DrawnModels().Select(model => (model.Name, model.Speed)).ToList();
        var largest = measured.OrderByDescending(row => Figure(row.Speed)).FirstOrDefault();
        // After pressing SPEED, the fastest measured model must come first and every row past the
        // measured count must be a dash. Example: speeds 3x, —, 10x and 5x give three measured
        // rows, so the 10x model must lead and the fourth row must be the dash. With no measured
        // rows the order is not checked.
        bool sorted = measured.Count == 0
            || bySpeed.Count > 0 && bySpeed[0].Name == largest.Name && bySpeed.Skip(measured.Count).All(row => IsDash(row.Speed));
        bool speedOk = shaped & sorted;
        Log.Write("models-test: speed pressed=" + speedPressed + " shaped=" + shaped + " sorted=" + sorted
            + " rows=" + bySpeed.Count + " measured=" + measured.Count + " dashes=" + dashes
            + " first=\"" + (bySpeed.Count > 0 ? bySpeed[0].Name : string.Empty) + "\" cell=\""
            + (bySpeed.Count > 0 ? bySpeed[0].Speed : string.Empty) + "\" largest=\"" + largest.Speed
            + "\" cells=\"" + string.Join(",", bySpeed.Select(row => row.Speed)) + "\"");

        // Every check must hold. Whether the speed head was pressed, and the one-line and note
        // counts, are not part of the result.
        bool ok = (drawn.Count == EngineCatalog.All.Length & pressFits & speedOk & allStatusListed && headingFits.Item1 && figureFit.Item1)
            & tableFits & aligned
            && withoutFigure.Count == 0
            && missing.Count == offering.Count
            && details.Length > 0
            && opening.Count == drawn.Count
            && !opening.SequenceEqual(byAccuracy)
            && byAccuracy.Count == drawn.Count
            && !byAccuracy.SequenceEqual(flipped)
            && bestMix.Count == drawn.Count
            && wordBefore.StartsWith("MODEL", StringComparison.Ordinal)
            && wordAfter.StartsWith("BEST MIX", StringComparison.Ordinal);
        Log.Write($"models-test: done ok={ok}");
        return ok;

        static bool IsDash(string cell) => cell == "—";

        // Parses only the leading digits and dots, in invariant culture: "12.5x" gives 12.5, while
        // "x" or "1.2.3" gives NaN.
        static double Figure(string cell) =>
            double.TryParse(new string((cell ?? string.Empty).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? value
                : double.NaN;
    }

    /// <summary>
    /// Lazily reads the model rows from the current visual tree, so each call after a press sees
    /// the new order. A model row is a six-column grid that is not the head row.
    /// </summary>
    private IEnumerable<DrawnModel> DrawnModels()
    {
        foreach (Grid row in GridRows(PageHost).Where(grid => grid.ColumnDefinitions.Count == 6 && !Kit.IsHeadRow(grid)))
        {
            var cells = new List<string>();
            // Each column's cell is the first non-empty text of any child placed in that column,
            // or empty when none is drawn.
            for (int column = 0; column < 6; column++)
            {
                int at = column;
                var texts = row.Children.OfType<FrameworkElement>()
                    .Where(child => Grid.GetColumn(child) == at)
                    .SelectMany(CellTexts)
                    .Where(text => text.Length > 0)
                    .ToList();
                cells.Add(texts.Count > 0 ? texts[0] : string.Empty);
            }
            var nameCell = row.Children.OfType<FrameworkElement>()
                .Where(child => Grid.GetColumn(child) == 0)
                .ToList();
            // Lines counts every non-empty text in the name column, and the note is the first
            // non-empty string tooltip found there.
            int lines = nameCell.SelectMany(CellTexts).Count(text => text.Length > 0);
            string note = nameCell
                .Select(child => ToolTipService.GetToolTip(child) as string ?? string.Empty)
                .FirstOrDefault(words => words.Length > 0) ?? string.Empty;
            yield return new DrawnModel(string.IsNullOrEmpty(cells[0]) ? string.Empty : cells[0],
                cells[1], cells[2], cells[3], cells[4], cells[5], lines, note, ColumnRights(row));
        }
    }

    /// <summary>
    /// Right edges for columns 1 to 5 in page coordinates; a column with no child gives NaN rather
    /// than a position.
    /// </summary>
    private double[] ColumnRights(Grid grid)
    {
        return Enumerable.Range(1, 5)
            .Select(column =>
            {
                var cell = grid.Children.OfType<FrameworkElement>().FirstOrDefault(child => Grid.GetColumn(child) == column);
                return cell != null ? RightEdge(cell) : double.NaN;
            })
            .ToArray();
    }

    private double DrawnModelStatusCellWidth()
    {
        return DrawnModelStatusCell()?.ActualWidth ?? 0d;
    }

    /// <summary>
    /// Returns only the first model row's column 5 element, or null when no model row is drawn.
    /// </summary>
    private FrameworkElement DrawnModelStatusCell()
    {
        Grid row = GridRows(PageHost).FirstOrDefault(grid => grid.ColumnDefinitions.Count == 6 && !Kit.IsHeadRow(grid));
        if (row == null)
        {
            return null;
        }
        return row.Children.OfType<FrameworkElement>().FirstOrDefault(child => Grid.GetColumn(child) == 5);
    }

    private Button DrawnModelStatusPress()
    {
        // The first button found in any model row's status column.
        Button press = GridRows(PageHost)
            .Where(grid => grid.ColumnDefinitions.Count == 6 && !Kit.IsHeadRow(grid))
            .Select(grid => grid.Children.OfType<FrameworkElement>().FirstOrDefault(child => Grid.GetColumn(child) == 5))
            .OfType<FrameworkElement>()
            .SelectMany(Buttons)
            .FirstOrDefault();
        // When no row draws a button, a new empty SmallButton is returned so callers still get
        // padding and a label to read.
        return press ?? SmallButton(string.Empty, () => { });
    }

    private static double LaidOutWidth(TextBlock block, string word)
    {
        return block != null ? MeasuredWidth(block, block, word) : double.NaN;
    }

    /// <summary>
    /// Sets the block's text to word and measures element at unbounded size, so the result is the
    /// single-line width. The finally restores the old text and measures again, so DesiredSize
    /// matches the element's own text afterwards, even when measuring throws.
    /// </summary>
    private static double MeasuredWidth(FrameworkElement element, TextBlock block, string word)
    {
        string text = block.Text;
        var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
        try
        {
            block.Text = word;
            element.Measure(unbounded);
            return element.DesiredSize.Width;
        }
        finally
        {
            block.Text = text;
            element.Measure(unbounded);
        }
    }

    /// <summary>
    /// The head row's right edges for columns 1 to 5, as many as it draws, so a missing head
    /// shows as a short array rather than as an edge at zero.
    /// </summary>
    private double[] HeadRights()
    {
        if (GridRows(PageHost).FirstOrDefault(IsModelHeadRow) is not { } heads)
            return [];
        return Enumerable.Range(1, 5)
            .Select(column => heads.Children.OfType<FrameworkElement>().FirstOrDefault(child => InColumn(child, column)))
            .OfType<FrameworkElement>()
            .Select(RightEdge)
            .ToArray();
    }

    /// <summary>Where an element ends on the page, so cells and heads compare in one frame.</summary>
    private double RightEdge(FrameworkElement element) => Place(element, PageHost).X + element.ActualWidth;

    /// <summary>Every text a cell draws, in tree order; a cell that is itself a text gives its own.</summary>
    private static IEnumerable<string> CellTexts(FrameworkElement cell) =>
        (cell is TextBlock block ? new[] { block } : Texts(cell)).Select(TextOf);

    /// <summary>
    /// The text a status press draws its word in. A press not yet laid out has none, so a press
    /// label of its word stands in, measured as the kit measures every pressed word.
    /// </summary>
    private static TextBlock CellBlock(Button press) => Texts(press).FirstOrDefault() ?? Kit.PressLabel(ButtonLabel(press));

    /// <summary>
    /// Each head's single-line width against the width its column gives it, judged as the rail
    /// is. Half a pixel is allowed: columns are laid out to whole device pixels.
    /// </summary>
    private (bool, string, string) HeadingsFit()
    {
        if (GridRows(PageHost).FirstOrDefault(IsModelHeadRow) is not { } heads)
            return Fit.Judge([], 0.5);
        return Fit.Judge(heads.Children.OfType<FrameworkElement>()
            .Select(head => FitEntry(head, heads, Grid.GetColumn(head))), 0.5);
    }

    /// <summary>Every figure of every model row, accuracy to languages, against its column.</summary>
    private (bool, string, string) FiguresFit() =>
        Fit.Judge(GridRows(PageHost).Where(IsModelRow)
            .SelectMany(row => row.Children.OfType<FrameworkElement>()
                .Where(cell => Grid.GetColumn(cell) is >= 1 and <= 4)
                .Select(cell => FitEntry(cell, row, Grid.GetColumn(cell)))), 0.5);

    /// <summary>
    /// One cell's reading: its first text, the width it asks for on one line, and its column's
    /// laid-out width.
    /// </summary>
    private static Fit.Entry FitEntry(FrameworkElement cell, Grid row, int column)
    {
        // The entry's name pairs column and word, so column 2 gives "2:" followed by the word,
        // letting the log point at the cell.
        string word = CellTexts(cell).FirstOrDefault(IsWritten) ?? string.Empty;
        // Measuring at unbounded size asks for the width the text needs on one line, which is then
        // compared with the column's laid-out width.
        cell.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return new Fit.Entry($"{column}:{word}", word, cell.DesiredSize.Width, row.ColumnDefinitions[column].ActualWidth);
    }

    /// <summary>
    /// The drawn table against the page: its columns as laid out, with the name column asking
    /// for its widest name. The panel's edge and padding come off both sides of the page.
    /// </summary>
    private (bool, double, double, double) DrawnTableFit(double page)
    {
        if (GridRows(PageHost).FirstOrDefault(IsModelHeadRow) is not { } heads)
            return TableFit.Judge([], 0, 0, page, double.NaN);
        // The widest name any model row asks for, measured against the head row's first column;
        // NaN when there are no model rows.
        double nameWanted = GridRows(PageHost).Where(IsModelRow)
            .SelectMany(row => row.Children.OfType<FrameworkElement>().Where(cell => InColumn(cell, 0)))
            .Select(cell => FitEntry(cell, heads, 0).Wanted)
            .DefaultIfEmpty(double.NaN)
            .Max();
        return TableFit.Judge(heads.ColumnDefinitions.Select(column => column.ActualWidth),
            heads.ColumnSpacing, heads.Padding.Left + heads.Padding.Right,
            page - 2 * Place(heads, PageHost).X, nameWanted);
    }

    /// <summary>
    /// Opens a row's details as tapping it does, and reads the words the details panel shows
    /// under its title; closing gives nothing back.
    /// </summary>
    private string OpenModelDetails(string name, bool close)
    {
        // An unknown name gives an empty id, which behaves like closing.
        string id = EngineCatalog.All.Where(model => model.Name == name).Select(model => model.Id).FirstOrDefault() ?? string.Empty;
        _modelDetails = close ? string.Empty : id;
        Log.Write($"window: model details {(_modelDetails.Length == 0 ? "closed" : _modelDetails)}");
        // The page is rebuilt and laid out before the search, so the panel reflects the new
        // _modelDetails.
        BuildPage();
        PageScroll.UpdateLayout();
        if (_modelDetails.Length == 0)
            return string.Empty;
        // The details panel is a Border whose StackPanel starts with the model's name, compared
        // ignoring case; the remaining non-empty texts are joined with single spaces.
        Border? panel = Descendants(PageHost).OfType<Border>().FirstOrDefault(border =>
            border.Child is StackPanel stack && string.Equals(Texts(stack).FirstOrDefault()?.Text, name, StringComparison.OrdinalIgnoreCase));
        return panel == null ? string.Empty : string.Join(" ", Texts(panel).Skip(1).Select(TextOf).Where(IsWritten));
    }
}
