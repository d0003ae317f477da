using System.Collections.Generic;

namespace Inmost_Windows;

using Inmost.Core;

// One entry per section and title; recording the same title again replaces its entry. detail is
// the value as shown, so a search can find it.
public static class SettingsIndex
{
    private static readonly List<SettingsEntry> Entries = new();
    /// <summary>
    /// This must be set to the right section before that section's Record calls.
    /// </summary>
    public static string Section { get; set; } = string.Empty;

    public static void Record(string title, string detail)
    {
        // An empty title is not recorded at all.
        if (title.Length == 0) return;
        {
            // The label falls back to the section id when the section is not found, and a null
            // detail is stored as empty.
            var entry = new SettingsEntry(Section, SettingsSection.Find(Section)?.Label ?? Section, title, detail ?? string.Empty);
            // The match uses ordinal equality on id and title. A replaced entry keeps its position
            // in the list.
            var existing = Entries.FindIndex(row => entry.SectionId == row.SectionId && entry.Title == row.Title);
            if (existing >= 0) Entries[existing] = entry;
            else Entries.Add(entry);
        }
    }

    public static IReadOnlyList<SettingsEntry> All => Entries;
    public static void Clear() => Entries.Clear();
}
