namespace Inmost.Core;

/// <summary>What a piece of tester feedback is about.</summary>
/// <remarks>
/// Config stores the <see cref="FeedbackKinds.Id"/>, never the display text: display copy is meant
/// to change without touching anything that ships — which is why the strings live and are tested
/// here, outside the UI surfaces.
/// </remarks>
public enum FeedbackKind
{
    /// <summary>
    /// Bug comes first, so default(FeedbackKind), and a new draft's Kind, is Bug.
    /// </summary>
    Bug,
    Idea,
    Praise,
}

/// <summary>Config ids and button labels for <see cref="FeedbackKind"/>.</summary>
public static class FeedbackKinds
{
    /// <summary>Every kind, in the order the form lists them.</summary>
    public static readonly FeedbackKind[] All = [FeedbackKind.Bug, FeedbackKind.Idea, FeedbackKind.Praise];

    /// <summary>The value written to config.</summary>
    public static string Id(this FeedbackKind kind) => kind switch
    {
        FeedbackKind.Idea => "idea",
        FeedbackKind.Praise => "praise",
        _ => "bug",
    };

    /// <summary>Shown on the toggle button itself — must fit in a segmented bar, so no full sentences.</summary>
    public static string ShortLabel(this FeedbackKind kind) => kind switch
    {
        FeedbackKind.Idea => "Idea",
        FeedbackKind.Praise => "Worked well",
        _ => "Something broke",
    };

    /// <summary>Parses a config id; unknown values fall back to <see cref="FeedbackKind.Bug"/>.</summary>
    public static bool TryParse(string? text, out FeedbackKind kind)
    {
        // Case-insensitive, so "IDEA" parses. A null text matches nothing and falls through to
        // Bug.
        foreach (var candidate in All)
        {
            if (candidate.Id().Equals(text, StringComparison.OrdinalIgnoreCase))
            {
                kind = candidate;
                return true;
            }
        }

        // Bug is still written on a miss, but false tells the caller the text was not recognised.
        kind = FeedbackKind.Bug;
        return false;
    }
}
