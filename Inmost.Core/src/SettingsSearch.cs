namespace Inmost.Core;

/// <summary>
/// One row of the Settings panel reachable from search: the rail section it
/// lives under, what it is called, and a caption of what it does.
/// </summary>
public sealed record SettingsEntry(string SectionId, string SectionLabel, string Title, string Detail);

/// <summary>
/// The rules the Settings panel's Find box uses, held apart from the window
/// so they can be tested: every word of the query has to appear, without
/// regard to case, somewhere in the section's label, the row's title or the
/// row's caption.
/// </summary>
public static class SettingsSearch
{
    /// <summary>The query split into the words a row has to hold, lower-cased once.</summary>
    public static string[] Words(string? query) =>
        (query ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.ToLowerInvariant())
            .ToArray();

    /// <summary>A row holds every word: not any one, every one.</summary>
    public static bool Matches(SettingsEntry entry, string query)
    {
        var words = Words(query);
        // An empty or whitespace-only query matches no row rather than every row.
        if (words.Length == 0)
        {
            return false;
        }

        // The fields are joined with newlines. Words never hold whitespace, so a word cannot match
        // across the seam between two fields. Both sides are lower-cased invariantly, which lets
        // an ordinal Contains stand in for a case-blind one.
        var haystack = $"{entry.SectionLabel}\n{entry.Title}\n{entry.Detail}".ToLowerInvariant();
        foreach (var word in words)
        {
            // Substring, not whole word: "dict" finds "Dictation".
            if (!haystack.Contains(word, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Every catalog row the query holds, grouped by its section in the order
    /// the rail lists them and, within a section, by title, so a section's
    /// rows always share a group even if they are written apart in the catalog.
    /// </summary>
    public static IReadOnlyList<SettingsEntry> Find(IReadOnlyList<SettingsEntry> catalog, string query)
    {
        // Same empty-query rule as Matches, returned early without walking the catalog.
        if (Words(query).Length == 0)
        {
            return [];
        }

        // Rail position by id. This lookup is case-sensitive, unlike SettingsSection.Find, and
        // ToDictionary throws if two sections share an id.
        var order = SettingsSection.All
            .Select((section, index) => (section: section.Id, index))
            .ToDictionary(pair => pair.section, pair => pair.index, StringComparer.Ordinal);

        // A row whose SectionId is not on the rail sorts after every known section. Rows with
        // equal section and title keep catalog order, since LINQ ordering is stable.
        return catalog
            .Where(entry => Matches(entry, query))
            .OrderBy(entry => order.TryGetValue(entry.SectionId, out var index) ? index : int.MaxValue)
            .ThenBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}

/// <summary>
/// One selectable section of the Settings panel: its id, the words in the
/// left rail, its icon glyph, and the settings group the rail shows it under.
/// </summary>
public sealed record SettingsSection(string Id, string Label, string Glyph, string Group)
{
    public const string VoiceGroup = "Voice";
    public const string AppGroup = "App";

    /// <summary>The glyph font the pane loads for the icon.</summary>
    public const string GlyphFont = "Segoe MDL2 Assets";

    /// <summary>Every section, in the order the rail shows them.</summary>
    public static readonly SettingsSection[] All =
    [
        new("dictation", "Dictation", "\uE720", VoiceGroup),
        new("rewrite", "Rewrite", "\uE945", VoiceGroup),
        new("history", "History", "\uE81C", VoiceGroup),
        new("bubble", "Bubble", "\uE8BD", VoiceGroup),
        new("shortcuts", "Shortcuts", "\uE765", VoiceGroup),
        new("account", "Account", "\uE77B", AppGroup),
        new("advanced", "Advanced", "\uE713", AppGroup),
        new("permissions", "Permissions", "\uE72E", AppGroup),
        new("troubleshooting", "Troubleshooting", "\uE90F", AppGroup),
    ];

    /// <summary>The rail's group headings, in the order their rows appear.</summary>
    public static string[] Groups =>
        All.Select(section => section.Group).Distinct().ToArray();

    /// <summary>The section for an id, case-insensitive.</summary>
    public static SettingsSection? Find(string id) =>
        All.FirstOrDefault(section => section.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}
