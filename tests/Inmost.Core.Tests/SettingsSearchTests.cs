using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class SettingsSearchTests
{
    /// <summary>The entries as SettingsIndex.Record builds them while the pages draw, in drawing order; feedback is not on the rail.</summary>
    private static readonly SettingsEntry[] Index =
    [
        Record("shortcuts", "Dictation chord", "Ctrl+Alt+Space"),
        Record("advanced", "Start Inmost at login", "Off"),
        Record("dictation", "Model", "Whisper Tiny EN"),
        Record("dictation", "Language", "Automatic"),
        Record("feedback", "Send feedback", "Ctrl+Alt+F"),
    ];

    private static SettingsEntry Record(string section, string title, string detail) =>
        new(section, SettingsSection.Find(section)?.Label ?? section, title, detail);

    private static IEnumerable<string> Titles(string query) => SettingsSearch.Find(Index, query).Select(entry => entry.Title);

    /// <summary>Job 22 as the search box lists its hits: a word found in any case in a section's label, a title or a value, sections in rail order and titles in order within one.</summary>
    [Fact]
    public void SearchListsHitsInRailOrder() => Assert.Equal(["Language", "Model", "Dictation chord"], Titles("DICT"));

    /// <summary>Every word has to be in the same row, a blank query finds nothing, and a section off the rail comes last.</summary>
    [Theory]
    [InlineData("ctrl", "Dictation chord|Send feedback")]
    [InlineData("tiny login", "")]
    [InlineData("  ", "")]
    public void FindKeepsItsRules(string query, string titles) =>
        Assert.Equal(titles.Split('|', StringSplitOptions.RemoveEmptyEntries), Titles(query));
}
