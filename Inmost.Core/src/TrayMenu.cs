namespace Inmost.Core;

/// <summary>
/// The tray icon's right-click menu, as values: which rows it has and which work — the toggle's
/// title follows the current state.
/// </summary>
public sealed record TrayRow(TrayMenuAction? Action, string Title, bool Enabled)
{
    /// <summary>The separator line between groups of rows.</summary>
    public static TrayRow Separator { get; } = new(null, string.Empty, false);
}

/// <summary>The tray menu as data.</summary>
public static class TrayMenu
{
    /// <summary>The menu, top to bottom — an available update leads it, followed by a separator.</summary>
    public static IReadOnlyList<TrayRow> Rows(
        bool recording,
        bool hasLast,
        UpdateOffer? update) => [
        .. update is null ? Array.Empty<TrayRow>()
            : new[] { new TrayRow(TrayMenuAction.InstallUpdate, update.MenuTitle, true), TrayRow.Separator },
        new TrayRow(TrayMenuAction.Toggle, recording ? "Stop dictation" : "Start dictation", true),
        new TrayRow(TrayMenuAction.PasteLast, "Paste Last Dictation", hasLast),
        TrayRow.Separator,
        new TrayRow(TrayMenuAction.Settings, "Settings…", true),
        new TrayRow(TrayMenuAction.Feedback, "Send Feedback…", true),
        new TrayRow(TrayMenuAction.Quit, "Quit Inmost", true),
    ];
}
