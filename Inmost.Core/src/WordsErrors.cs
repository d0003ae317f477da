/*
 * Keeps the short hyphenated error codes for the words file and its rules as constants, so every
 * caller compares against one spelling.
 */
namespace Inmost.Core;

public static class WordsError
{
    public const string WrongFormat = "wrong-format";
    public const string UnknownVersion = "unknown-version";
    public const string UnknownMatch = "unknown-match";
    public const string EmptyHeard = "empty-heard";
    public const string EmptyReplace = "empty-replace";
    public const string InvalidPattern = "invalid-pattern";
    public const string EmptyWord = "empty-word";
    public const string UsesBelowOne = "uses-below-one";
    public const string DuplicateWord = "duplicate-word";
    public const string WrongType = "wrong-type";
}

/// <summary>
/// WordsStore.AddRule returns these same four strings, written there as literals, among the errors
/// it gives when a rule is not added.
/// </summary>
public static class WordsRuleError
{
    public const string AlreadyThere = "already-there";
    public const string FileRefused = "file-refused";
    public const string FileUnreadable = "file-unreadable";
    public const string FileUnwritable = "file-unwritable";
}
