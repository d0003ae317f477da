namespace Inmost.Core;

/// <summary>A sort key and the direction a tap on its header puts on next.</summary>
/// <remarks>
/// Accuracy, speed and languages open descending, while size and best mix open ascending. A
/// press on a new key starts from that key's own default; a repeat press toggles.
/// </remarks>
public readonly record struct ModelOrder(ModelSortKey Key, bool Descending)
{
    /// <summary>The order a fresh launch starts from: ACCURACY, descending.</summary>
    public static ModelOrder Default => new(ModelSortKey.Accuracy, Descending: true);

    /// <summary>The direction <see cref="Key"/> starts from when chosen fresh.</summary>
    public static bool DefaultDescending(ModelSortKey key) => key is
        ModelSortKey.Accuracy or ModelSortKey.Speed or ModelSortKey.Languages;

    /// <summary>
    /// The order after pressing <paramref name="key"/>'s header: a new key starts from its own
    /// default, a repeat press toggles.
    /// </summary>
    public ModelOrder Pressed(ModelSortKey key) =>
        Key == key ? new ModelOrder(key, !Descending) : new ModelOrder(key, DefaultDescending(key));

    /// <summary>What the header legend prints: the sort key's heading, then its direction.</summary>
    public string Caption => Key == ModelSortKey.BestMix ? "BEST MIX" : TitleOf(Key) + " " + (Descending ? "↓" : "↑");

    /// <summary>The heading word for a key.</summary>
    public static string TitleOf(ModelSortKey key) => key switch
    {
        ModelSortKey.BestMix => "BEST MIX",
        ModelSortKey.Accuracy => "ACCURACY",
        ModelSortKey.Speed => "SPEED",
        ModelSortKey.Size => "SIZE",
        ModelSortKey.Languages => "LANGS",
        _ => string.Empty
    };
}
