using System.Globalization;

namespace Inmost.Core;

/// <summary>
/// Orders engine models for the model table and renders their accuracy and speed cells with
/// invariant-culture numbers.
/// </summary>
public static class ModelTable
{
    /// <summary>
    /// Accuracy outweighs speed 3 to 2: a model placed best on accuracy (1.0) and worst on speed
    /// (0.0) scores (3 + 0) / 5 = 0.6.
    /// </summary>
    const double AccuracyWeight = 3.0;
    const double SpeedWeight = 2.0;

    public static IReadOnlyList<EngineModel> Order(IEnumerable<EngineModel> models, ModelOrder order, Func<string, ModelFacts> facts)
    {
        var rows = models
            .Select(model => (Model: model, Facts: facts(model.Id)))
            .ToList();

        // The BestMix key asks for the blended best-mix ranking, not a single column.
        return order.Key == ModelSortKey.BestMix
            ? BestMix(rows)
            : ByColumn(rows, order);
    }

    static List<EngineModel> BestMix(List<(EngineModel Model, ModelFacts Facts)> rows)
    {
        // Rank, not scale, between the two columns: each figure becomes its
        // place among the known figures of its own column, the lowest figure
        // scoring highest.
        var accuracy = Places(rows.Select(row => row.Facts.Accuracy));
        // A smaller rtf is faster, so the lowest-first placing suits speed just as it suits error
        // rate.
        var speed = Places(rows.Select(row => row.Facts.Rtf));

        return rows
            .Select(row => (row.Model, Score: MixScore(row.Facts, accuracy, speed)))
            .OrderByDescending(row => row.Score ?? double.NegativeInfinity)
            .ThenBy(row => row.Model.Name, StringComparer.OrdinalIgnoreCase)
            .Select(row => row.Model)
            .ToList();
    }

    /// <summary>
    /// Known figures are spread evenly from 1 for the lowest to 0 for the highest, and equal
    /// figures share a place. For example, 4, 6 and 9 give 1, 0.5 and 0. A column with a single
    /// distinct figure places it at 0.
    /// </summary>
    static Dictionary<double, double> Places(IEnumerable<double?> figures)
    {
        var distinct = figures.Where(figure => figure.HasValue).Select(figure => figure!.Value).Distinct().OrderBy(figure => figure).ToList();
        var places = new Dictionary<double, double>();
        for (var index = 0; index < distinct.Count; index++)
        {
            var place = distinct.Count == 1 ? 1 : (double)index / (distinct.Count - 1);
            places[distinct[index]] = 1 - place;
        }
        return places;
    }

    static List<EngineModel> ByColumn(List<(EngineModel Model, ModelFacts Facts)> rows, ModelOrder order)
    {
        // Descriptive columns have one direction: the chevron turns the list
        // around instead of offering a second meaning.
        if (order.Key is ModelSortKey.Size or ModelSortKey.Languages)
            return rows
                .OrderBy(row => order.Key == ModelSortKey.Size
                    ? order.Descending ? -row.Model.DiskBytes : row.Model.DiskBytes
                    : order.Descending ? -row.Model.Languages : row.Model.Languages)
                .ThenBy(row => row.Model.Name, StringComparer.OrdinalIgnoreCase)
                .Select(row => row.Model)
                .ToList();

        // Rows missing the chosen figure stay after the ranked ones, by name, whichever way the
        // chevron points.
        var ranked = rows.Where(row => QualityScore(row.Facts, order) is not null).ToList();
        var unranked = rows.Where(row => QualityScore(row.Facts, order) is null).OrderBy(row => row.Model.Name, StringComparer.OrdinalIgnoreCase).Select(row => row.Model);
        var ordered = ranked
            .OrderBy(row => order.Descending ? -(QualityScore(row.Facts, order) ?? 0) : QualityScore(row.Facts, order))
            .ThenBy(row => row.Model.Name, StringComparer.OrdinalIgnoreCase)
            .Select(row => row.Model)
            .ToList();
        ordered.AddRange(unranked);
        return ordered;
    }

    static double? MixScore(ModelFacts facts, Dictionary<double, double> accuracy, Dictionary<double, double> speed)
    {
        var weighted = 0.0;
        var weight = 0.0;
        if (facts.Accuracy is { } wer && accuracy.TryGetValue(wer, out var qualityPlace))
        {
            weighted += qualityPlace * AccuracyWeight;
            weight += AccuracyWeight;
        }

        if (facts.Rtf is { } rtf && speed.TryGetValue(rtf, out var speedPlace))
        {
            weighted += speedPlace * SpeedWeight;
            weight += SpeedWeight;
        }

        // Only the columns a model has figures for count. With accuracy alone, the score is just
        // its accuracy place. With neither, it is null.
        return weight == 0 ? null : weighted / weight;
    }

    static double? QualityScore(ModelFacts facts, ModelOrder order)
        // Speed ranks by the speedup: smaller rtf is faster, so the multiple
        // is the figure that can be ranked the usual way up.
        => order.Key == ModelSortKey.Accuracy ? facts.Accuracy.HasValue ? 100.0 - facts.Accuracy.Value : null : SpeedOf(facts.Rtf);

    /// <summary>
    /// How many times faster than live a figure reports: two decimals below
    /// one, a whole multiple from there on.
    /// </summary>
    public static string SpeedCell(double? realtimeFactor) => SpeedOf(realtimeFactor) is { } speed
        ? Math.Round(speed * 100, MidpointRounding.AwayFromZero) < 100
            ? speed.ToString("0.00", CultureInfo.InvariantCulture) + "×"
            : Math.Round(speed, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + "×"
        : "—";

    /// <summary>
    /// The multiple itself, bigger the faster a model is. Undefined for a
    /// missing or non-positive figure.
    /// </summary>
    public static double? SpeedOf(double? realtimeFactor)
        => realtimeFactor is > 0 and var rtf ? 1.0 / rtf : null;

    /// <summary>
    /// An error rate of 12.34 renders as "87.7%". A missing one renders as a dash.
    /// </summary>
    public static string AccuracyCell(double? wordErrorRate)
        => wordErrorRate is { } wer ? (100.0 - wer).ToString("0.0", CultureInfo.InvariantCulture) + "%" : "—";

    /// <summary>
    /// Ids of the models lacking an accuracy figure, in input order.
    /// </summary>
    public static IReadOnlyList<string> MissingAccuracy(IEnumerable<EngineModel> models, Func<string, ModelFacts> facts)
        => models.Where(model => facts(model.Id).Accuracy is null).Select(model => model.Id).ToList();
}
