namespace Inmost.Core;

/// <summary>
/// Does a table of known columns fit inside the panel it is to sit in.
/// </summary>
public static class TableFit
{
    // A column is laid out to whole pixels and the panel is not, so a table that asks for the panel's width
    // to the pixel was judged to overflow it by a fraction of one. Half a pixel is the smallest amount that
    // can be drawn at all, which makes it the right size for "could not fit".
    private const double SubPixel = 0.5;

    /// <param name="columns">Each column's content width, in panel coordinates, in the order declared.</param>
    /// <param name="spacing">Between two adjacent columns.</param>
    /// <param name="padding">Outside the two edge columns, together.</param>
    /// <param name="available">Usable width of the panel, after its own padding and scroller are accounted for.</param>
    /// <param name="nameWanted">
    /// What the first column would need to read by its own content alone, not the width it is allowed to take.
    /// </param>
    public static (bool Fits, double Needed, double NameWanted, double NameGiven) Judge(
        IEnumerable<double> columns, double spacing, double padding, double available, double nameWanted)
    {
        var cells = columns.ToList();
        // Spacing falls between columns only: 100, 200 and 50 with spacing 8 and padding 16 need
        // 350 + 16 + 16 = 382. Math.Max keeps an empty list from subtracting one spacing.
        var needed = cells.Sum() + Math.Max(0, cells.Count - 1) * spacing + padding;
        var given = cells.Count > 0 ? cells[0] : 0;
        // No columns, a panel of zero or less, or a NaN width never fits.
        var fits = available > 0 && cells.Count > 0 && !double.IsNaN(needed) && !double.IsNaN(nameWanted)
                   && needed <= available + SubPixel && nameWanted <= given + SubPixel;
        return (fits, needed, nameWanted, given);
    }
}
