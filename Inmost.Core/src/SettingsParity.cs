namespace Inmost.Core;

/// <summary>
/// How far each page of the Settings panel has come to match its page of the
/// Mac's, and what separates the two today, so the catch-up can be read off
/// without opening the Mac's source and this PC's side by side and checking
/// every row again by eye.
/// </summary>
/// <remarks>
/// The Mac and this PC do not speak to one another, so this is a record of
/// the last reading of the Mac's page files, kept beside this PC's own lines
/// section for section.  When the Mac's pages change, the record has to be
/// read again against them.
/// </remarks>
public sealed record SettingsParity(
    string Section,
    string MacPage,
    string[] MacLines,
    string[] WindowsLines,
    string Note,
    string[] Rows)
{
    /// <summary>
    /// Filled on the first read of All or Of. A mismatch between Pages and the rail therefore
    /// surfaces there, not when the type loads, and leaves this null.
    /// </summary>
    private static SettingsParity[]? _all;

    /// <summary>
    /// Every reading of the Mac's page files, one per section on this PC's
    /// rail and in the rail's order.
    /// </summary>
    public static IReadOnlyList<SettingsParity> All => _all ??= Build();

    /// <summary>The reading that belongs to a section, whatever its case.</summary>
    public static SettingsParity? Of(string section) =>
        All.FirstOrDefault(page => page.Section.Equals(section, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Pairs each page with a rail section by position alone. Pages must keep the rail's order,
    /// since a page carries no id of its own to check against.
    /// </summary>
    private static SettingsParity[] Build()
    {
        // Zip stops at the shorter list without complaint, so without this check a page or section
        // would silently drop out of All.
        if (Pages.Length != SettingsSection.All.Length)
        {
            // _all stays null after the throw, so every later read of All rebuilds and throws
            // again.
            throw new InvalidOperationException(
                $"The parity record has {Pages.Length} pages and the rail has {SettingsSection.All.Length} "
                + "sections; a page is missing or was left behind.");
        }

        // Section comes from the rail's id, not from MacPage. Permissions and troubleshooting can
        // both name TroubleshootingPage.swift and still stay apart.
        return SettingsSection.All
            .Zip(Pages, (section, page) => new SettingsParity(
                section.Id, page.MacPage, page.MacLines, page.WindowsLines, page.Note, page.Rows))
            .ToArray();
    }

    /// <summary>The page's native name beside the Mac's own.</summary>
    public string WindowsPage
    {
        get
        {
            // Only the first letter is raised, and an empty Section would throw here. For example,
            // "troubleshooting" gives "TroubleshootingPage".
            var initial = char.ToUpperInvariant(Section[0]);
            return $"{initial}{Section[1..]}Page";
        }
    }

    /// <summary>The Mac's lines this PC draws at the same words.</summary>
    public IReadOnlyList<string> Shared => Intersect(MacLines, WindowsLines);

    /// <summary>The Mac's lines this PC does not draw yet — the catch-up.</summary>
    public IReadOnlyList<string> OnlyOnMac => Difference(MacLines, WindowsLines);

    /// <summary>Lines this PC draws that the Mac's page does not — ours to keep.</summary>
    public IReadOnlyList<string> OnlyOnWindows => Difference(WindowsLines, MacLines);

    /// <summary>
    /// Keeps the left list's order and any repeats. With the case-blind match, Rewrite's "TIDYING
    /// THE TRANSCRIPT" and "Tidying the transcript" count as shared.
    /// </summary>
    private static string[] Intersect(string[] left, string[] right) =>
        left.Where(line => Contains(right, line)).ToArray();

    private static string[] Difference(string[] left, string[] right) =>
        left.Where(line => !Contains(right, line)).ToArray();

    /// <summary>
    /// Ordinal apart from case, so "Keep for" matches "Keep for" but not "Keep for:" or a different
    /// accent.
    /// </summary>
    private static bool Contains(string[] lines, string line) =>
        lines.Any(other => other.Equals(line, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The Mac's page files against this PC's pages, one entry per rail
    /// section in the rail's order.
    /// </summary>
    private static readonly (string MacPage, string[] MacLines, string[] WindowsLines, string Note, string[] Rows)[] Pages =
    [
        (
            "SettingsPagesInput.swift:DictationPage",
            ["CHANGE A SETTING", "WHERE THE WORDS GO", "Show the bubble while I dictate", "Model"],
            ["WHAT HEARS YOU", "Model", "CHANGE", "Long dictations", "Auto stop recording after", "Wake word", "The word"],
            "The Mac draws CHANGE A SETTING, WHERE THE WORDS GO and the Model row that names the engine in use " +
            "(A875, A950), so this PC's WHAT HEARS YOU panel, Long dictations and Wake word are bugs against W8 " +
            "until W57 moves them.",
            ["A533", "A475", "A595", "A198", "A875", "W57"]
        ),
        (
            "SettingsPagesModels.swift:RewritePage",
            ["TIDYING THE TRANSCRIPT", "Drop filler words", "Spoken punctuation", "Capitalize sentences and a lone “i”", "End with a period"],
            ["Rewrite model", "Rewrite style", "Tidying the transcript", "Drop filler words", "Spoken punctuation", "Capitalize sentences and a lone “i”", "End with a period", "Add a rule", "The rules", "On this PC"],
            "The Mac's TIDYING THE TRANSCRIPT panel and its switch labels are kept; the Rewrite model table, the Rewrite style row above the tidy-up switches on the model engine, The rules and On this PC are this PC's own because the Mac's style row has not landed.",
            ["A283", "A434", "A563", "A564"]
        ),
        (
            "SettingsPageAdvanced.swift:WordsGroup",
            ["STORED TRANSCRIPTS", "Save transcripts on this Mac", "Keep for", "CLEAR HISTORY", "NOTHING STORED"],
            ["Stored transcripts", "Save transcripts on this PC", "Keep for", "Clear history", "No dictations yet. The words of every dictation Inmost finishes are kept here.", "COPY"],
            "The Mac's STORED TRANSCRIPTS title and save switch are drawn in its Advanced drawer now, with this PC's words, its Keep for and clear press here as Forever, 7, 30 and 90 days and one press, and this PC draws no RECENT panel.",
            ["A281", "A570"]
        ),
        (
            "SettingsPageAdvanced.swift:BubbleGroup",
            ["LOOK", "POSITION"],
            ["Show or hide", "Show the bubble while I dictate", "Show the spectrum", "Look", "The color set", "Position", "Where it appears"],
            "The Mac draws LOOK and POSITION in its Advanced drawer now, and this PC's Show or hide, Show the spectrum, The color set and Where it appears stand in for the Mac's picture of the pill.",
            ["A535", "A536"]
        ),
        (
            "SettingsPageAdvanced.swift:KeysGroup",
            ["DICTATION", "OTHER KEYS", "THE KEY THAT CANCELS", "FEEDBACK KEY"],
            ["Dictation", "The chord that starts and stops a dictation", "Other keys", "The key that stops a dictation in progress", "Cancel a dictation", "The chord that pastes the last dictation", "Paste the last dictation", "The chord that opens feedback", "Feedback"],
            "The Mac's DICTATION and OTHER KEYS titles are kept with one panel per key here, and each row is named after what the key does rather than after the Mac's column title.",
            ["A541", "A275"]
        ),
        (
            "AccountPage.swift:AccountPage",
            ["Sign in with Apple", "Sign in with Google", "Send code", "Sign out"],
            ["Account", "SIGN IN WITH GOOGLE", "SEND CODE", "Email", "Code", "Google", "Plan", "This PC", "Sign out"],
            "The Mac's Sign in with Google and its code by mail are kept, Sign in with Apple is not drawn here, and the address and code boxes are this PC's own.",
            ["A282", "A423", "A501"]
        ),
        (
            "SettingsPageAdvanced.swift:AdvancedPage,DiagnosticsGroup,AppGroup",
            ["CRASH REPORTS", "Send crash reports", "Start at login", "Version", "Build"],
            ["Diagnostics", "The log", "The app", "Startup", "Start Inmost at login", "Put every setting back", "Recordings", "Kept transcripts", "Models", "Log", "Last take", "Version", "Build"],
            "The Mac's diagnostics figures are drawn here from this PC's own files, its median latency is the last take's total because no per-take timings are kept, CRASH REPORTS is not drawn, and the log folder and Put every setting back are this PC's own.",
            ["A460", "A571"]
        ),
        (
            "TroubleshootingPage.swift:TroubleshootingPage",
            ["MICROPHONE", "CHANGE IN SYSTEM SETTINGS", "GRANTS"],
            ["Microphone", "This app", "CHECK", "Open Windows settings", "Listed after Inmost captures audio."],
            "The Mac deleted its Permissions page and draws the grants as MICROPHONE and GRANTS on its checks (A876), while this PC still draws a Microphone row with CHECK and Open Windows settings on a page of its own.",
            ["A427", "A428", "A573", "A876"]
        ),
        (
            "TroubleshootingPage.swift:TroubleshootingPage",
            ["GRANTS", "THE KEYS", "ENGINES", "FIRST-RUN SETUP"],
            ["Grants", "The keys", "Engines", "The last take", "Microphone", "Recording from", "Set up again", "The Mac's three grants"],
            "The Mac's GRANTS, THE KEYS and ENGINES titles are this page's first three panels and its three grant rows are drawn as one NOT ON WINDOWS row inside GRANTS rather than as a panel of their own, Set up again and the Microphone panel are this PC's own.",
            ["A297", "A472", "A572"]
        ),
    ];
}
