namespace Inmost.Core;

/// <summary>
/// The words and limits the guard reads a text through.
///
/// The guard exists because the model, being asked to tidy, will sometimes
/// <b>write an answer</b> instead, and an answer is delivered into a text
/// field the instant it appears.
/// </summary>
public static class RewriteGuardVocabulary
{
    /// <summary>
    /// These limits are public const, so their values are compiled into every caller in another
    /// assembly; changing one means rebuilding those callers too.
    /// </summary>
    public const double MaximumRatio = 1.3;
    public const int ShortTextAllowance = 8;
    public const int AllowedNewContentWords = 2;
    /// <summary>
    /// FewerWordsMinimumRatio (0.35) sits below RewordMinimumRatio (0.5), and the reword range runs
    /// from 0.5 to 3.
    /// </summary>
    public const double FewerWordsMinimumRatio = 0.35;
    public const double RewordMinimumRatio = 0.5;
    public const double RewordMaximumRatio = 3d;

    /// <summary>Spelled-out numbers and the figures they stand for.</summary>
    public static readonly Dictionary<string, string> SpelledNumberValues = new()
    {
        ["billion"] = "1000000000",
        ["eight"] = "8",
        ["eighteen"] = "18",
        ["eighty"] = "80",
        ["eleven"] = "11",
        ["fifteen"] = "15",
        ["fifty"] = "50",
        ["five"] = "5",
        ["forty"] = "40",
        ["four"] = "4",
        ["fourteen"] = "14",
        ["hundred"] = "100",
        ["million"] = "1000000",
        ["nine"] = "9",
        ["nineteen"] = "19",
        ["ninety"] = "90",
        ["one"] = "1",
        ["seven"] = "7",
        ["seventeen"] = "17",
        ["seventy"] = "70",
        ["six"] = "6",
        ["sixteen"] = "16",
        ["sixty"] = "60",
        ["ten"] = "10",
        ["thirteen"] = "13",
        ["thirty"] = "30",
        ["thousand"] = "1000",
        ["three"] = "3",
        ["twelve"] = "12",
        ["twenty"] = "20",
        ["two"] = "2",
        ["zero"] = "0",
    };

    /// <summary>The spelt ordinal stated as figures.</summary>
    public static readonly Dictionary<string, string> OrdinalValues = new()
    {
        ["eighteenth"] = "18th",
        ["eighth"] = "8th",
        ["eleventh"] = "11th",
        ["fifteenth"] = "15th",
        ["fifth"] = "5th",
        ["first"] = "1st",
        ["fourteenth"] = "14th",
        ["fourth"] = "4th",
        ["nineteenth"] = "19th",
        ["ninth"] = "9th",
        ["seventeenth"] = "17th",
        ["seventh"] = "7th",
        ["sixteenth"] = "16th",
        ["sixth"] = "6th",
        ["tenth"] = "10th",
        ["third"] = "3rd",
        ["thirteenth"] = "13th",
        ["thirtieth"] = "30th",
        ["twelfth"] = "12th",
        ["twentieth"] = "20th",
    };
    /// <summary>
    /// Every word in these sets and dictionaries is lower case, and the default string comparer is
    /// case-sensitive, so "Monday" finds nothing unless the caller lowercases it first. Relative
    /// words such as today and tonight sit here beside the weekday names.
    /// </summary>
    public static readonly HashSet<string> DayWords = new()
    {
        "monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday",
        "today", "tomorrow", "tonight", "yesterday",
    };

    /// <summary>
    /// "may" and "march" are also ordinary words, and a lookup here alone matches the verb just as
    /// it matches the month.
    /// </summary>
    public static readonly HashSet<string> MonthNames = new()
    {
        "january", "february", "march", "april", "may", "june", "july", "august",
        "september", "october", "november", "december",
    };

    /// <summary>Words that come before a date.</summary>
    public static readonly HashSet<string> DateLeads = new()
    {
        "in", "on", "by", "until", "till", "before", "after", "since", "from",
        "through", "during", "this", "next", "last", "early", "late", "mid", "of", "every",
    };

    /// <summary>A number with one of these attached is a quantity, not a
    /// reference: "one minute" is not interchangeable with "3 minutes".</summary>
    public static readonly HashSet<string> UnitWords = new()
    {
        "minute", "minutes", "hour", "hours", "day", "days", "week", "weeks",
        "month", "months", "year", "years", "second", "seconds", "dollar", "dollars",
        "cent", "cents", "percent", "mile", "miles", "kilometer", "kilometers",
        "meter", "meters", "pound", "pounds", "kilogram", "kilograms", "gram", "grams",
        "ounce", "ounces", "liter", "liters", "gallon", "gallons", "degree", "degrees",
        "inch", "inches", "foot", "feet", "yard", "yards",
        "byte", "bytes", "kilobyte", "kilobytes", "megabyte", "megabytes",
        "gigabyte", "gigabytes", "terabyte", "terabytes", "kb", "mb", "gb", "tb",
        "millimeter", "millimeters", "centimeter", "centimeters",
        "km", "cm", "mm", "ml", "kg", "lb", "lbs", "oz", "mph",
    };

    /// <summary>
    /// Words whose removal turns a sentence into its opposite.
    /// </summary>
    public static readonly HashSet<string> NegationWords = new()
    {
        "not", "never", "no", "none", "nothing", "nobody", "neither", "nor",
    };

    /// <summary>The negating contractions and the stem left behind when the
    /// negation is dropped — <c>can't</c> is <c>can</c>.</summary>
    public static readonly Dictionary<string, string> NegationStems = new()
    {
        ["can't"] = "can",
        ["shan't"] = "shall",
        ["won't"] = "will",
    };

    /// <summary>
    /// The negating prefixes a written-out word carries — <c>un-clear</c>,
    /// <c>in-correct</c>, <c>im-proper</c>, <c>il-legal</c>, <c>ir-regular</c>,
    /// <c>dis-agree</c>, <c>non-stick</c>.
    /// </summary>
    public static readonly HashSet<string> NegatingPrefixes = new()
    {
        "un", "in", "im", "il", "ir", "dis", "non",
    };

    /// <summary>
    /// The shortened forms a dictating person may use, with the words they
    /// stand for.
    /// </summary>
    public static readonly Dictionary<string, string[]> Contractions = new()
    {
        ["cannot"] = ["can", "not"],
        ["cuz"] = ["because"],
        ["dunno"] = ["do", "not", "know"],
        ["gimme"] = ["give", "me"],
        ["gonna"] = ["going", "to"],
        ["gotta"] = ["got", "to"],
        ["kinda"] = ["kind", "of"],
        ["lemme"] = ["let", "me"],
        ["outta"] = ["out", "of"],
        ["sorta"] = ["sort", "of"],
        ["wanna"] = ["want", "to"],
    };

    /// <summary>
    /// "will" and "shall" are also the stems NegationStems leaves behind, so dropping the negation
    /// from "won't" leaves a word in this set.
    /// </summary>
    public static readonly HashSet<string> PromiseWords = new()
    {
        "will", "shall", "promise", "promises", "promised", "guarantee", "guarantees",
        "guaranteed", "commit", "commits", "committed", "swear", "swears", "swore",
        "vow", "vows", "pledge", "pledges", "pledged",
    };

    /// <summary>
    /// Pronouns that stand for a person.
    /// </summary>
    public static readonly HashSet<string> Pronouns = new()
    {
        "he", "him", "his", "she", "her", "hers", "they", "them", "their", "theirs",
        "himself", "herself", "themselves",
    };

    /// <summary>
    /// Common given names.
    /// </summary>
    public static readonly HashSet<string> GivenNames = new()
    {
        "alice", "amanda", "amy", "andrew", "angela", "anna", "anne", "anthony",
        "barbara", "ben", "benjamin", "beth", "brian", "carl", "carol", "catherine",
        "charlie", "chris", "christina", "christine", "christopher", "cindy",
        "claire", "dana", "daniel", "david", "diana", "diane", "donna", "dorothy",
        "edward", "elizabeth", "emily", "emma", "eric", "frank", "george", "greg",
        "hannah", "harry", "helen", "henry", "isabel", "jacob", "james", "jane",
        "janet", "jason", "jeff", "jennifer", "jerry", "jessica", "jim", "joan",
        "joe", "john", "johnny", "jonathan", "jordan", "jose", "joseph", "josh",
        "joshua", "julia", "julie", "justin", "karen", "kate", "katherine", "kathy",
        "keith", "kelly", "ken", "kevin", "kim", "larry", "laura", "lauren",
        "linda", "lisa", "louis", "lucas", "lucy", "maria", "marie", "marilyn",
        "martha", "martin", "mary", "matt", "matthew", "megan", "melissa", "michael",
        "michelle", "mike", "nancy", "nathan", "nicholas", "nicole", "olivia", "pam",
        "patricia", "patrick", "paul", "peter", "philip", "rachel", "ralph", "randy",
        "raymond", "rebecca", "richard", "rick", "robert", "roger", "ronald", "ruth",
        "ryan", "sally", "sam", "samantha", "sandra", "sara", "sarah", "scott",
        "sharon", "shirley", "sophia", "stephanie", "stephen", "steve", "steven",
        "susan", "thomas", "tim", "timothy", "tom", "tony", "tracy", "tyler",
        "victoria", "vincent", "virginia", "walter", "wayne", "william", "zachary",
    };
}
