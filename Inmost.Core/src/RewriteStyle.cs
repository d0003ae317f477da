/*
 * Holds the fixed catalog of rewrite styles. Each style pairs an id and a label with a sample, a
 * prompt instruction, a guard note that spells out what may and may not change, and a guard class.
 * Settings stores only a style's id string, and Find turns it back into a catalog member. An
 * unknown or hand-edited id therefore comes to rest on the default instead of reaching a prompt as
 * raw text. The default is the one entry marked IsDefault, picked from the catalog once when the
 * type initializes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Inmost.Core
{
    /// <summary>
    /// Id is the key saved in the settings file, so renaming one sends every saved choice of it to
    /// the default on the next Load. Guard sets how far output may move from the words said:
    /// SameWords for plain, FewerWords for concise, and Reword for the rest. Example can be null,
    /// as the academic entry shows, so any reader of it has to allow for that.
    /// </summary>
    public sealed record RewriteStyle(string Id, string Label, string Example, string Instruction, string GuardNote, RewriteGuardClass Guard, bool IsDefault)
    {
        /// <summary>
        /// Ten entries, kept in this order; Default and Find both scan them front to back. This
        /// field has to stay declared above Default, because static fields initialize in text
        /// order, and Default would otherwise scan a list that is still null and fail the type
        /// initializer.
        /// </summary>
        public static readonly IReadOnlyList<RewriteStyle> All = new[]
        {
            new RewriteStyle("plain", "Plain",
                "the report is ready → The report is ready.",
                "Keep every word the speaker said. Add punctuation and capitals, correct nothing else.",
                "Keep every word in the order the speaker said it, so every clause stays and every joining word (and, but, so, because) stays where it was said. Apart from the fillers, false starts and doubled words these instructions name, add nothing, drop nothing, rephrase nothing, reorder nothing.",
                RewriteGuardClass.SameWords, false),
            new RewriteStyle("concise", "Concise",
                "i think we should probably go → i think we should go",
                "Drop hedges, filler phrases and repeated starts. Keep every fact, name and number.",
                "Allowed: drop hedges, filler phrases and repeated starts, and drop words that only decorate a sentence. Forbidden: adding any word that was not said, and dropping a name, a person, a number, a date, a unit or a negation. What is kept stays in the order the speaker said it.",
                RewriteGuardClass.FewerWords, true),
            new RewriteStyle("professional", "Professional",
                "we gotta fix this thing soon → We must resolve this matter promptly.",
                "Write it as a clear business message: complete sentences, no slang, no exclamation marks.",
                "Allowed: reword it as a clear business message, with complete sentences and no slang. Forbidden: dropping or changing a name, a person, a number, a date or a unit, a negation that appears or disappears, and adding a name, person, number, date, unit or promise that was not said.",
                RewriteGuardClass.Reword, false),
            new RewriteStyle("casual", "Casual",
                "that is a good idea → that’s a good idea",
                "Write it the way a friend would say it in a text: contractions, short sentences.",
                "Allowed: reword it the way a friend would say it in a text, with contractions and short sentences. Forbidden: dropping or changing a name, a person, a number, a date or a unit; a negation that appears or disappears; and adding a name, person, number, date, unit or promise nobody said.",
                RewriteGuardClass.Reword, false),
            new RewriteStyle("playful", "Playful",
                "the printer hates me → the printer despises me",
                "Keep the meaning and add a light, witty turn of phrase. Never a joke at someone's expense.",
                "Allowed: reword it with a light, witty turn of phrase. Forbidden: a joke at anyone's expense, a changed name, person, number, date or unit, a negation that appears or disappears, and adding a name, person, number, date, unit or promise the speaker did not say.",
                RewriteGuardClass.Reword, false),
            new RewriteStyle("academic", "Academic", null,
                "Write it as a journal sentence: precise nouns, no contractions, no rhetorical questions.",
                "Allowed: reword it as a journal sentence, with precise nouns and no contractions, keeping the sentence's structure and every term the speaker already used precisely. Forbidden: dropping or changing a name, a person, a number, a date or a unit, dropping a negation, and adding a name, person, number, date, unit, citation or promise that was not said.",
                RewriteGuardClass.Reword, false),
            new RewriteStyle("oldenglish", "1800s",
                "it pleases me → It doth please me",
                "Write it as an educated English letter from about 1800: long clauses, formal address, period spelling of ordinary words only.",
                "Allowed: reword it as an educated English letter of about 1800, with long clauses and period spelling of ordinary words. Forbidden: dropping or changing a name, a person, a number, a date or a unit, dropping a negation, and adding a name, person, number, date, unit or promise that was not said.",
                RewriteGuardClass.Reword, false),
            new RewriteStyle("florid", "Florid",
                "we need more time → we require additional duration",
                "Use the longest, most elaborate words that keep the meaning exact. Never obscure a fact.",
                "Allowed: reword it with the longest, most elaborate words that keep the meaning exact, so deliberate verbosity is allowed. Forbidden: obscuring a fact, dropping or changing a name, a person, a number, a date or a unit, dropping a negation, and adding a name, person, number, date, unit or promise that was not said.",
                RewriteGuardClass.Reword, false),
            new RewriteStyle("genz", "Gen Z",
                "we should hang out soon → we should link up soon",
                "Write it in current Gen Z internet speech: lowercase is fine, current slang only where it is unambiguous.",
                "Allowed: reword it in current Gen Z internet speech, and lowercase is fine in this style. Forbidden: slang that makes the meaning unclear, dropping or changing a name, a person, a number, a date or a unit, dropping a negation, and adding a name, person, number, date, unit or promise that was not said.",
                RewriteGuardClass.Reword, false),
            new RewriteStyle("boomer", "Boomer",
                "can you send it → please send it",
                "Write it the way a 1960s office letter would: \"please\", \"kindly\", full forms, no slang.",
                "Allowed: reword it as a 1960s office letter, with full forms and a please or a kindly where they fit. Forbidden: slang, dropping or changing a name, a person, a number, a date or a unit, dropping a negation, and adding a name, person, number, date, unit or promise that was not said.",
                RewriteGuardClass.Reword, false),
        };

        /// <summary>
        /// Exactly one entry above sets IsDefault, so this resolves to "concise". If none were
        /// marked, First would throw while the type initializes. If several were marked, the
        /// earliest in the list would win without any warning.
        /// </summary>
        public static readonly RewriteStyle Default = All.First(style => style.IsDefault);

        /// <summary>
        /// The match uses ==, which is ordinal and case-sensitive, so "Plain", "plain " and null
        /// all miss and return concise. Settings.Load relies on this: it compares the returned Id
        /// with the id it asked for, and treats any difference as a style that is not in the
        /// catalog. Save writes the resolved Id back for the same reason.
        /// </summary>
        public static RewriteStyle Find(string id) =>
            All.FirstOrDefault(style => style.Id == id) ?? Default;
    }
}
