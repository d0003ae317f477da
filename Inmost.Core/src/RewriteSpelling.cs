namespace Inmost.Core;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// The pure skin over WordsDocument for the window that edits the sanitizer's rules.
/// All of it is testable without the machine: reading a file into a document, applying one
/// to an utterance, the sentence a row shows, and the words a refusal is shown as.
/// </summary>
public static class RewriteSpelling
{
    /// <summary>
    /// The document the file names, or the refusal — never a guess: a file that will not
    /// read is shown as one, so a rule added on top of it cannot become the whole file.
    /// </summary>
    public static WordsDocument Read(string? json, out string? error)
    {
        // The error is cleared first, so a caller never sees one left over from an earlier read.
        error = null;
        // A missing or blank file is a new, empty document, not a refusal.
        if (string.IsNullOrWhiteSpace(json)) return WordsDocument.Empty;
        if (WordsDocument.TryParse(json, out var document, out var refusal)) return document;
        // The refusal leaves with an empty document. Callers must check error before taking that
        // empty result as the file's contents.
        error = refusal;
        return WordsDocument.Empty;
    }

    /// <summary>
    /// One utterance through those rules — the sanitizer's exact step, so what the window
    /// shows is what clean output would contain. Empty utterances, and any utterance when
    /// there are no rules, pass through.
    /// </summary>
    public static string Apply(WordsDocument? document, string text)
    {
        if (document is null || document.Fixes.Count == 0 || text.Length == 0)
            return text;
        return document.Apply(text);
    }

    /// <summary>A row, read back in the words the window uses: heard, → what it writes.</summary>
    public static string Sentence(WordsFix fix) => fix.IsRegex
        ? fix.Heard + "  →  " + fix.Replace + "  (pattern)"
        : fix.Heard + "  →  " + fix.Replace;

    /// <summary>The rows the window lists, in file order.</summary>
    public static IReadOnlyList<string> Sentences(WordsDocument? document) => document is null
        ? []
        : [.. document.Fixes.Select(Sentence)];

    /// <summary>The window's title: how many rules the file holds, or that it was refused.</summary>
    public static string Caption(WordsDocument? document, string? error)
    {
        // A refusal outranks any count, so a refused file never reads as "No rules yet".
        if (!string.IsNullOrEmpty(error)) return "Refused";
        if (document is null || document.Fixes.Count == 0) return "No rules yet";
        // One rule is worded in the singular, as "1 rule"; any other count reads like "3 rules".
        return document.Fixes.Count == 1 ? "1 rule" : $"{document.Fixes.Count} rules";
    }

    /// <summary>
    /// The host's refusal code as the sentence the window shows. Unknown codes are
    /// the host's to invent, so they are shown with the code they arrived under.
    /// </summary>
    public static string Refusal(string? code) => code switch
    {
        null or "" => string.Empty,
        "empty-heard" => "Type what the rule hears.",
        "empty-replace" => "Type what the rule should write instead.",
        "invalid-pattern" => "That rule cannot be read as a pattern, so nothing was added.",
        "already-there" => "That rule is already in the list.",
        "file-refused" or "file-unreadable" =>
            "The words file cannot be read, so nothing was added.",
        "file-unwritable" => "The words file could not be written, so nothing changed.",
        _ => "The words file refused it: " + code + ".",
    };
}
