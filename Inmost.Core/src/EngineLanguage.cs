using System.Globalization;

namespace Inmost.Core;

/// <summary>
/// One transcription language, exactly what the surfaces should show and store.
/// </summary>
public readonly record struct EngineLanguage(string Code, string Name)
{
    /// <summary>English, by its ISO 639-1 code.</summary>
    public const string English = "en";

    /// <summary>
    /// The engine's own name for a code, cleaned of its region qualifier.
    /// </summary>
    /// <remarks>
    /// <c>EnglishName</c> is <c>"Portuguese (Portugal)"</c> - a string every
    /// consumer would have to trim somewhere, and would get slightly different.
    /// An unknown code comes back as itself rather than as an exception.
    /// </remarks>
    public static string NameOf(string code)
    {
        // An empty code would otherwise resolve to the invariant culture instead of a language.
        if (code.Length is 0)
        {
            return string.Empty;
        }
        try
        {
            var name = CultureInfo.GetCultureInfo(code).EnglishName;
            // "Portuguese (Portugal)" becomes "Portuguese". A name that begins with " (" is kept
            // whole, since paren must be above 0.
            var paren = name.IndexOf(" (", StringComparison.Ordinal);
            return paren > 0 ? name[..paren] : name;
        }
        catch (CultureNotFoundException)
        {
            return code.ToUpperInvariant();
        }
    }

    /// <summary>Every code the engine named, lower-cased, named and sorted by name.</summary>
    public static EngineLanguage[] From(IEnumerable<string> codes)
    {
        var found = new List<EngineLanguage>();
        foreach (var code in codes)
        {
            // Only two- and three-letter codes; anything else is not a code.
            var clean = (code ?? string.Empty).Trim().ToLowerInvariant();
            // Codes are checked after trimming and lower-casing, so " EN " passes as "en".
            if (clean.Length < 2 || clean.Length > 3)
            {
                continue;
            }
            // Duplicates after cleaning are dropped, so "EN" and "en" give one entry.
            if (!found.Exists(language => language.Code == clean))
            {
                found.Add(new EngineLanguage(clean, NameOf(clean)));
            }
        }

        // Sorted by display name, not by code.
        found.Sort((left, right) => string.Compare(
            left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
        return [.. found];
    }
}
