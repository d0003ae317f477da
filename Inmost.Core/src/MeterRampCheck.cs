using System.Globalization;
using System.Text.Json;

namespace Inmost.Core;

/// <summary>
/// Decides, from pixels, whether the logged meter colors are the ones on the screen.
/// </summary>
public static class MeterRampCheck
{
    /// <summary>
    /// How far one channel of a sampled pixel may sit from the same channel logged, out of 255.
    /// </summary>
    public const int Tolerance = 40;

    /// <summary>
    /// How many sampled slots must match the logged colors for the fill to count as following color.
    /// </summary>
    public const int MinimumMatches = 24;

    /// <summary>How many distinct colors a faithful fill shows across the slots.</summary>
    public const int MinimumColors = 10;

    /// <summary>
    /// The share of the logged colors' widest channel span the sampled colors must cover.
    /// </summary>
    public const double MinimumSpreadShare = 0.5;

    /// <summary>
    /// The reported height, as a share of the strip, under which a bar still carrying its color
    /// at the outer rows counts as a problem.
    /// </summary>
    public const double QuietHeight = 0.3;

    /// <summary>
    /// The reported height, as a share of the strip, from which a bar counts as tall.
    /// </summary>
    public const double TallHeight = 0.6;

    /// <summary>
    /// How far one channel of a pixel in an outer row may sit from the slot's logged color, out of 255.
    /// </summary>
    public const int EdgeTolerance = 48;

    /// <summary>
    /// Compares sampled pixels against the logged colors only.
    /// </summary>
    /// <param name="sampled">One color per slot, what the screen showed.</param>
    /// <param name="expected">One color per slot, what the history bar logged.</param>
    /// <param name="tolerance">The per channel difference, out of 255, that still counts as a match.</param>
    /// <param name="minimumMatches">How many slots must match for the column to count as following color.</param>
    /// <param name="minimumColors">How many distinct colors the slots must show.</param>
    /// <returns>One line per inconsistency, empty when the column follows the log.</returns>
    public static IReadOnlyList<string> Compare(
        IReadOnlyList<string> sampled,
        IReadOnlyList<string> expected,
        int tolerance = Tolerance,
        int minimumMatches = MinimumMatches,
        int minimumColors = MinimumColors)
        => Evaluate(new MeterSample { Sampled = sampled, Expected = expected }, tolerance, minimumMatches, minimumColors).Problems;

    /// <summary>
    /// Decides from pixels whether a meter's logged colors are the ones on screen.
    /// </summary>
    /// <param name="sample">What the screen showed and what the log recorded.</param>
    /// <param name="tolerance">The per channel difference, out of 255, that still counts as a match.</param>
    /// <param name="minimumMatches">How many slots must match for the meter to count as following color.</param>
    /// <param name="minimumColors">How many distinct colors the slots must show.</param>
    /// <param name="tallHeight">The height, as a share of the strip, from which a bar counts as tall.</param>
    /// <param name="edgeTolerance">How far one channel may sit from the reported slot's own color and still pass.</param>
    /// <param name="requireHeights">Whether the sample must carry heights and outer rows.</param>
    /// <param name="minimumSpreadShare">The share of the logged colors' widest channel span the sampled colors must cover.</param>
    /// <param name="quietHeight">The height, as a share of the strip, under which a bar must not carry its color at the outer rows.</param>
    /// <returns>One line per inconsistency, empty when every check passes.</returns>
    /// <remarks>
    /// The sampled colors are checked against the logged ones slot by slot, for how many distinct
    /// colors they show and for how much of the logged spread they cover. When heights are present,
    /// every tall bar must carry its logged color in both outer rows, and no quiet bar may carry it
    /// in either.
    /// </remarks>
    public static Result Evaluate(
        MeterSample sample,
        int tolerance = Tolerance,
        int minimumMatches = MinimumMatches,
        int minimumColors = MinimumColors,
        double tallHeight = TallHeight,
        int edgeTolerance = EdgeTolerance,
        bool requireHeights = false,
        double minimumSpreadShare = MinimumSpreadShare,
        double quietHeight = QuietHeight)
    {
        var sampled = sample.Sampled;
        var expected = sample.Expected;
        var problems = new List<string>();

        // An empty sample returns straight away with only this problem and zero counts, before the
        // lengths are compared, so an empty log is never reported as a length mismatch.
        if (sampled.Count == 0)
        {
            return new Result(0, 0, 0, 0, ["no pixels were sampled"]);
        }

        // Slots are paired by index, so lists of different lengths cannot be compared at all; no
        // slot check runs and every count stays zero.
        if (sampled.Count != expected.Count)
        {
            problems.Add($"sampled {sampled.Count} slots against {expected.Count} logged");
            return new Result(0, 0, 0, 0, problems);
        }

        var matched = 0;
        // Distinct colors are counted by their text, ignoring case only. "#FF0000" and "#ff0000"
        // count once, but "FF0000" or an alpha-prefixed form of the same color counts again.
        var colors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var firstWrong = -1;
        for (var i = 0; i < sampled.Count; i++)
        {
            colors.Add(sampled[i]);
            // A sampled or logged color that cannot be parsed never matches, so it counts against
            // the match total and can be the first wrong slot.
            if (Close(sampled[i], expected[i], tolerance))
            {
                matched++;
            }
            else if (firstWrong < 0)
            {
                firstWrong = i;
            }
        }

        // This is an absolute count rather than a share. With the default of 24, a sample with
        // fewer than 24 slots always fails here, even when every slot matched, and then firstWrong
        // is still -1 and the detail is left out.
        if (matched < minimumMatches)
        {
            var detail = firstWrong < 0 ? string.Empty : $", first at slot {firstWrong} (saw {sampled[firstWrong]}, logged {expected[firstWrong]})";
            problems.Add($"{matched} of {sampled.Count} slots matched the logged ramp{detail}");
        }

        if (colors.Count < minimumColors)
        {
            problems.Add($"{colors.Count} distinct colors across {sampled.Count} slots, which is a flat fill");
        }

        // For example, logged red ranges from 20 to 220 (span 200) and is the widest channel. If
        // the sampled red ranges from 60 to 160 (span 100), the share is 0.5 and it passes at the
        // default.
        var spread = SpreadShare(sampled, expected);
        if (spread < minimumSpreadShare)
        {
            problems.Add($"the sampled colors span {spread:0.00} of the logged ramp's spread, which is a flat fill rather than a gradient");
        }

        var tall = 0;
        var spanned = 0;
        var reached = 0;
        // A missing series only adds this problem; the checks above still stand and the bar checks
        // below are skipped.
        if (requireHeights && (sample.Heights.Count == 0 || sample.Above.Count == 0 || sample.Below.Count == 0))
        {
            problems.Add($"no heights or outer rows in the sample ({sample.Heights.Count} heights, {sample.Above.Count} above, {sample.Below.Count} below), so no bar height was proved");
        }

        // Heights drive the bar checks whenever they are present, even when requireHeights is
        // false.
        if (sample.Heights.Count > 0)
        {
            // All three per-slot series must line up with the sampled slots. On a mismatch the
            // match and color results are kept, but no bar is counted.
            if (sample.Heights.Count != sampled.Count || sample.Above.Count != sampled.Count || sample.Below.Count != sampled.Count)
            {
                problems.Add($"{sampled.Count} slots with {sample.Heights.Count} heights, {sample.Above.Count} above and {sample.Below.Count} below rows");
                return new Result(matched, 0, 0, colors.Count, problems) { Reached = 0, SpreadShare = spread };
            }

            for (var index = 0; index < sampled.Count; index++)
            {
                // A bar between the quiet and tall heights (0.3 up to 0.6 by default) is checked
                // by neither rule.
                if (sample.Heights[index] < tallHeight)
                {
                    // A null outer row never parses, so it can never count as reaching, and on a
                    // tall bar it always counts as short.
                    if (sample.Heights[index] < quietHeight
                        && (Close(sample.Above[index] ?? string.Empty, expected[index], edgeTolerance)
                            || Close(sample.Below[index] ?? string.Empty, expected[index], edgeTolerance)))
                    {
                        reached++;
                    }
                    continue;
                }

                tall++;
                if (Close(sample.Above[index] ?? string.Empty, expected[index], edgeTolerance)
                    && Close(sample.Below[index] ?? string.Empty, expected[index], edgeTolerance))
                {
                    spanned++;
                }
            }

            if (reached > 0)
            {
                problems.Add($"{reached} slots reported under {quietHeight:0.0} of the strip still carried their color eight pixels from the middle");
            }

            // Once heights are present, at least two tall bars are required to pass, so a sample
            // of only quiet bars always fails.
            if (tall < 2)
            {
                problems.Add($"{tall} slots were reported at two thirds height or more, so no bar edge was sampled");
            }
            else if (spanned < tall)
            {
                problems.Add($"{spanned} of {tall} tall bars stopped short of eight pixels from the middle row");
            }
        }

        return new Result(matched, tall, spanned, colors.Count, problems)
        {
            Reached = reached,
            SpreadShare = spread,
        };
    }

    /// <summary>
    /// How much of the logged colors' widest channel span the sampled colors cover, in that channel.
    /// </summary>
    private static double SpreadShare(IReadOnlyList<string> sampled, IReadOnlyList<string> expected)
    {
        var widestChannel = 0;
        var widestSpan = 0;
        for (var channel = 0; channel < 3; channel++)
        {
            var span = Span(expected, channel);
            if (span > widestSpan)
            {
                widestSpan = span;
                widestChannel = channel;
            }
        }

        // When the logged colors have no span, or none of them parse, the share is 1 and the
        // spread check cannot fail.
        if (widestSpan <= 0)
        {
            return 1;
        }

        // Only the logged widest channel is measured in the sampled colors. If no sampled color
        // parses, the share is 0.
        return (double)Span(sampled, widestChannel) / widestSpan;
    }

    /// <summary>The distance between the lowest and the highest value of one channel, zero when nothing parses.</summary>
    private static int Span(IReadOnlyList<string> colors, int channel)
    {
        // These starting values stay crossed when nothing parses, which the return turns into 0. A
        // single parsed color also gives 0.
        var lowest = int.MaxValue;
        var highest = int.MinValue;
        foreach (var text in colors)
        {
            if (!TryParse(text, out var color))
            {
                continue;
            }

            var value = channel switch
            {
                0 => color.Red,
                1 => color.Green,
                _ => color.Blue,
            };
            if (value < lowest)
            {
                lowest = value;
            }

            if (value > highest)
            {
                highest = value;
            }
        }

        return highest < lowest ? 0 : highest - lowest;
    }

    /// <summary>Whether every channel of two hex colors lies within the tolerance of the other.</summary>
    /// <param name="sampled">The color the screen showed.</param>
    /// <param name="expected">The color the log recorded.</param>
    /// <param name="tolerance">The per channel difference, out of 255, that still counts as a match.</param>
    /// <returns>False when either color cannot be read.</returns>
    public static bool Close(string sampled, string expected, int tolerance = Tolerance)
    {
        if (!TryParse(sampled, out var seen) || !TryParse(expected, out var logged))
        {
            return false;
        }

        // The bound is inclusive. With a tolerance of 40, a channel of 200 matches 240 but not
        // 241.
        return Math.Abs(seen.Red - logged.Red) <= tolerance
            && Math.Abs(seen.Green - logged.Green) <= tolerance
            && Math.Abs(seen.Blue - logged.Blue) <= tolerance;
    }

    /// <summary>Reads a #RRGGBB or #AARRGGBB color, ignoring the alpha.</summary>
    private static bool TryParse(string text, out (int Red, int Green, int Blue) color)
    {
        color = default;
        // Surrounding whitespace and any number of leading '#' characters are removed.
        var hex = text.Trim().TrimStart('#');
        if (hex.Length == 8)
        {
            // Eight digits are read as AARRGGBB, and the alpha pair is dropped. For example,
            // "#80FF8000" becomes "FF8000".
            hex = hex.Substring(2);
        }

        if (hex.Length != 6)
        {
            return false;
        }

        if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        // Continuing the example, "FF8000" gives red 255, green 128 and blue 0. Six hex digits
        // always fit in an int, so the value is never negative.
        color = ((value >> 16) & 255, (value >> 8) & 255, value & 255);
        return true;
    }

    /// <summary>
    /// What the screen showed and what the log recorded for one meter.
    /// </summary>
    public sealed class MeterSample
    {
        /// <summary>Reads one meter's series from a capture's sample JSON.</summary>
        /// <param name="json">The JSON the capture wrote.</param>
        /// <returns>The decoded series.</returns>
        public static MeterSample Read(string json)
        {
            // Every series is copied into arrays inside this call, because the elements become
            // unusable once the document is disposed.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            return new MeterSample
            {
                Sampled = Strings(root, "sampled"),
                Expected = Strings(root, "expected"),
                Above = NullableStrings(root, "above"),
                Below = NullableStrings(root, "below"),
                Heights = Numbers(root, "heights"),
            };
        }

        /// <summary>
        /// A JSON null becomes an empty string, which later fails to parse as a color. A number or
        /// other non-string item makes GetString throw.
        /// </summary>
        private static IReadOnlyList<string> Strings(JsonElement root, string name)
            => Items(root, name).Select(item => item.GetString() ?? string.Empty).ToArray();

        private static IReadOnlyList<string?> NullableStrings(JsonElement root, string name)
            => Items(root, name).Select(item => item.ValueKind == JsonValueKind.Null ? null : item.GetString()).ToArray();

        /// <summary>
        /// A non-number item makes GetDouble throw, so one malformed height fails the whole read.
        /// </summary>
        private static IReadOnlyList<double> Numbers(JsonElement root, string name)
            => Items(root, name).Select(item => item.GetDouble()).ToArray();

        /// <summary>
        /// A missing or non-array property reads as empty. For "sampled", that leads to the "no
        /// pixels" result.
        /// </summary>
        private static JsonElement[] Items(JsonElement root, string name)
            => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
                ? value.EnumerateArray().ToArray()
                : [];

        /// <summary>What was sampled under the bar, one color per position.</summary>
        public IReadOnlyList<string> Sampled { get; init; } = [];

        /// <summary>What the log recorded at the same positions.</summary>
        public IReadOnlyList<string> Expected { get; init; } = [];

        /// <summary>The color eight pixels above the middle row, one per slot.</summary>
        public IReadOnlyList<string?> Above { get; init; } = [];

        /// <summary>The color eight pixels below the middle row, one per slot.</summary>
        public IReadOnlyList<string?> Below { get; init; } = [];

        /// <summary>The reported height of each slot's bar, as a share of the strip.</summary>
        public IReadOnlyList<double> Heights { get; init; } = [];
    }

    /// <summary>Whether the screen followed the log, and what breaks when it does not.</summary>
    /// <param name="Matched">Slots whose screen color is within tolerance of the logged color.</param>
    /// <param name="Tall">Slots reported at the tall height or higher.</param>
    /// <param name="Spanned">Of those, slots colored at both outer rows.</param>
    /// <param name="Colors">How many distinct colors the screen showed across the slots.</param>
    /// <param name="Problems">One sentence per failed check.</param>
    public sealed record Result(int Matched, int Tall, int Spanned, int Colors, IReadOnlyList<string> Problems)
    {
        /// <summary>Whether the screen followed the log.</summary>
        public bool Passes => Problems.Count == 0;

        /// <summary>Slots reported under the quiet height that still carried their color at an outer row.</summary>
        public int Reached { get; init; }

        /// <summary>The share of the logged colors' widest channel span the sampled colors cover.</summary>
        public double SpreadShare { get; init; }
    }
}
