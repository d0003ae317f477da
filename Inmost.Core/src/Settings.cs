using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Inmost.Core
{
    /// <summary>
    /// The user's choices, kept in the settings file.
    /// </summary>
    public sealed class Settings
    {
        /// <summary>
        /// These JSON names are the keys in the file. Changing one leaves the value in existing
        /// files unread, so that setting comes back as its initializer default.
        /// </summary>
        [JsonPropertyName("chord")]
        public string Chord { get; set; } = "Ctrl+Alt+Space";
        [JsonPropertyName("feedbackChord")]
        public string FeedbackChord { get; set; } = "Ctrl+Alt+F";
        [JsonPropertyName("pasteLastChord")]
        public string PasteLastChord { get; set; } = "Win+Alt+V";
        [JsonPropertyName("cancelKey")]
        public string CancelKey { get; set; } = "Escape";
        [JsonPropertyName("model")]
        public string Model { get; set; } = "tiny.en";
        /// <summary>
        /// Empty means automatic. Load and Save keep this either empty or a two or three letter
        /// lowercase code.
        /// </summary>
        [JsonPropertyName("language")]
        public string Language { get; set; } = string.Empty;
        [JsonPropertyName("wakeWordWord")]
        public string WakeWordWord { get; set; } = "Innie";
        [JsonPropertyName("wakeWord")]
        public bool WakeWord { get; set; }
        [JsonPropertyName("showBubble")]
        public bool ShowBubble { get; set; } = true;
        [JsonPropertyName("showMeter")]
        public bool ShowMeter { get; set; } = true;
        [JsonPropertyName("bubblePlacement")]
        public string Placement { get; set; } = "taskbar";
        [JsonPropertyName("bubbleOrigin")]
        public string BubbleOrigin { get; set; } = string.Empty;
        [JsonPropertyName("theme")]
        public string Theme { get; set; } = "cyberpunk";
        [JsonPropertyName("dropFillers")]
        public bool DropFillers { get; set; } = true;
        [JsonPropertyName("spokenPunctuation")]
        public bool SpokenPunctuation { get; set; } = true;
        [JsonPropertyName("capitalise")]
        public bool Capitalise { get; set; } = true;
        [JsonPropertyName("endWithPeriod")]
        public bool EndWithPeriod { get; set; } = true;
        [JsonPropertyName("rewriteEngine")]
        public string RewriteEngineId { get; set; } = "rules";
        [JsonPropertyName("rewritePort")]
        public int RewritePort { get; set; } = 8080;
        [JsonPropertyName("rewriteModel")]
        public string RewriteModel { get; set; } = string.Empty;
        [JsonPropertyName("rewriteStyle")]
        public string RewriteStyleId { get; set; } = RewriteStyle.Default.Id;
        [JsonPropertyName("storeTranscripts")]
        public bool StoreTranscripts { get; set; } = true;
        /// <summary>
        /// Zero means no timer here, and keep history below. Load does not repair values outside
        /// the choice lists; only the Parsed methods replace them.
        /// </summary>
        [JsonPropertyName("autoStopMinutes")]
        public int AutoStopMinutes { get; set; }
        [JsonPropertyName("historyRetentionDays")]
        public int HistoryRetentionDays { get; set; }

        /// <summary>
        /// Used only for writing. Never means a null property is still written as a JSON null, so
        /// every key appears in the file.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };

        /// <summary>Length of one timed recording, in minutes. Zero means there is no timer.</summary>
        public static readonly int[] AutoStopChoices = { 0, 2, 5, 10, 30 };

        /// <summary>How many days each transcript is kept. Zero means it is kept until it is erased.</summary>
        public static readonly int[] HistoryRetentionChoices = { 0, 7, 30, 90 };

        /// <summary>Falls back to the default rather than to nothing, because an unbound key is a worse failure than the default chord.</summary>
        public Chord ParsedChord() => TestChord.Current
            ?? (Inmost.Core.Chord.TryParse(Chord, out Chord chord) ? chord : Inmost.Core.Chord.Default);

        /// <summary>Falls back to the feedback default for the same reason: an empty box would leave the key with no job at all.</summary>
        public Chord ParsedFeedbackChord() =>
            Inmost.Core.Chord.TryParse(FeedbackChord, out Chord chord) ? chord : Inmost.Core.Chord.FeedbackDefault;

        /// <summary>
        /// The paste-last chord, with the same fallback as the chord because a
        /// setting that has to be repaired from a file nobody reads is not a
        /// setting, it is a trap.
        /// </summary>
        public Chord ParsedPasteLastChord() =>
            Inmost.Core.Chord.TryParse(PasteLastChord, out Chord chord) ? chord : Inmost.Core.Chord.PasteLastDefault;

        /// <summary>
        /// The cancel key, with the same fallback, read by the cancel parser
        /// rather than the ordinary one.
        /// </summary>
        public Chord ParsedCancelKey() =>
            Inmost.Core.Chord.TryParseCancel(CancelKey, out Chord chord) ? chord : Inmost.Core.Chord.CancelDefault;

        /// <summary>The place the bubble sits, falling back to above the taskbar.</summary>
        public BubblePlacement ParsedPlacement() =>
            BubblePlacements.TryParse(Placement, out BubblePlacement placement) ? placement : BubblePlacement.AboveTaskbar;

        /// <summary>The corner last chosen for the bubble, or nothing when there is none.</summary>
        public BubbleSpot? ParsedOrigin() =>
            BubbleOrigins.TryParse(BubbleOrigin, out BubbleSpot spot) ? spot : null;

        /// <summary>The colour set the bubble draws in.</summary>
        public Palette ParsedTheme() => Palettes.Parse(Theme);

        /// <summary>The four cleanup switches handed to the rules rewriter.</summary>
        public TextRules Rules() => new(DropFillers, SpokenPunctuation, Capitalise, EndWithPeriod);

        public RewriteEngine ParsedRewriteEngine() =>
            RewriteEngines.TryParse(RewriteEngineId, out RewriteEngine engine) ? engine : RewriteEngine.Rules;

        /// <summary>
        /// The chosen style, with the default behind it. This is where a file
        /// edited by hand that names one that no longer exists comes to rest,
        /// and where the string that would otherwise reach the prompt is not a
        /// string at all but one of the catalog's members.
        /// </summary>
        public RewriteStyle ParsedRewriteStyle() => RewriteStyle.Find(RewriteStyleId);

        /// <summary>
        /// Ports run from 1 to 65535. A zero, a negative number or 70000 all give 8080.
        /// </summary>
        public int ParsedRewritePort() => RewritePort is >= 1 and <= 65535 ? RewritePort : 8080;

        /// <summary>The kept retention, falling back to keeping when a file edited by hand names none of the choices.</summary>
        public int ParsedHistoryRetention() => HistoryRetentionChoices.Contains(HistoryRetentionDays) ? HistoryRetentionDays : 0;

        /// <summary>The kept auto stop, with the same quiet fallback as the retention above.</summary>
        public int ParsedAutoStop() => AutoStopChoices.Contains(AutoStopMinutes) ? AutoStopMinutes : 0;

        /// <summary>
        /// A language code, and never one that merely looks like one: a
        /// lowercase letter group of two or three and nothing else.
        /// </summary>
        public static string NormalizeLanguage(string language)
        {
            // Null counts as empty, and only ASCII a to z pass. Example: " EN " gives "en", "eng"
            // stays, and "en-US" and "e" give empty, which is automatic.
            string code = (language ?? string.Empty).Trim().ToLowerInvariant();
            if (code.Length is < 2 or > 3) return string.Empty;
            foreach (char c in code)
                if (c is < 'a' or > 'z') return string.Empty;
            return code;
        }

        /// <summary>
        /// Every field is a string, bool or int, so this shallow copy shares nothing that can
        /// change under the other instance.
        /// </summary>
        public Settings Copy() => (Settings)MemberwiseClone();

        /// <summary>
        /// Never throws and never returns null. A missing file, a file holding only null, or any
        /// read or parse failure gives fresh defaults. Any other bad field is repaired on its own
        /// and logged, so it costs only that value.
        /// </summary>
        public static Settings Load(string? path = null)
        {
            path ??= InmostPaths.SettingsFile;
            try
            {
                if (!File.Exists(path))
                    return new Settings();
                // A value of the wrong JSON type, such as a string for the port, throws here and
                // costs the whole file. Unknown keys are ignored, and absent keys keep their
                // initializer values.
                var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path));
                if (settings is null)
                    return new Settings();
                if (!Inmost.Core.Chord.TryParse(settings.Chord, out Chord chord))
                {
                    Log.Write($"settings: chord is not a chord, using {Inmost.Core.Chord.Default.Display}");
                    settings.Chord = Inmost.Core.Chord.Default.Display;
                }
                if (!Inmost.Core.Chord.TryParse(settings.FeedbackChord, out chord))
                {
                    Log.Write($"settings: feedback chord \"{settings.FeedbackChord}\" is not a chord, using {Inmost.Core.Chord.FeedbackDefault.Display}");
                    settings.FeedbackChord = Inmost.Core.Chord.FeedbackDefault.Display;
                }
                if (!Inmost.Core.Chord.TryParse(settings.PasteLastChord, out chord))
                {
                    Log.Write($"settings: the paste-last chord is not a chord, using {Inmost.Core.Chord.PasteLastDefault.Display}");
                    settings.PasteLastChord = Inmost.Core.Chord.PasteLastDefault.Display;
                }
                if (!Inmost.Core.Chord.TryParseCancel(settings.CancelKey, out chord))
                {
                    Log.Write($"settings: the cancel key is not a key, using {Inmost.Core.Chord.CancelDefault.Display}");
                    settings.CancelKey = Inmost.Core.Chord.CancelDefault.Display;
                }
                if (!BubblePlacements.TryParse(settings.Placement, out BubblePlacement placement))
                {
                    Log.Write("settings: placement is not a place, using the taskbar");
                    settings.Placement = "taskbar";
                }
                else if (placement == BubblePlacement.Custom
                         && !BubbleOrigins.TryParse(settings.BubbleOrigin, out _))
                {
                    // ParsedOrigin gives null when the corner does not parse, so custom is only
                    // kept together with a corner that does.
                    Log.Write("settings: placement is custom with no corner to go with it, using the taskbar");
                    settings.Placement = "taskbar";
                    settings.BubbleOrigin = string.Empty;
                }
                else if (!string.IsNullOrWhiteSpace(settings.BubbleOrigin)
                         && !BubbleOrigins.TryParse(settings.BubbleOrigin, out _))
                {
                    // A blank corner is left alone; only text that is not a corner is cleared.
                    Log.Write("settings: the dragged bubble corner is not a corner, using the chosen place");
                    settings.BubbleOrigin = string.Empty;
                    settings.Placement = placement == BubblePlacement.Custom ? "taskbar" : settings.Placement;
                }
                if (!Palettes.TryParse(settings.Theme, out _))
                {
                    Log.Write("settings: theme is not a color set, using cyberpunk");
                    settings.Theme = "cyberpunk";
                }
                if (!RewriteEngines.TryParse(settings.RewriteEngineId, out RewriteEngine engine))
                {
                    Log.Write($"settings: rewrite engine is not one of the two, using {RewriteEngines.ToId(RewriteEngine.Rules)}");
                    settings.RewriteEngineId = RewriteEngines.ToId(RewriteEngine.Rules);
                }
                else if (!settings.RewriteEngineId.Equals(RewriteEngines.ToId(engine), StringComparison.Ordinal))
                {
                    // A spelling that TryParse accepts but ToId would not write is rewritten to
                    // the written form without a log line, so the file settles on one spelling.
                    settings.RewriteEngineId = RewriteEngines.ToId(engine);
                }
                // Find returns Default on a miss, so a differing Id means the stored id was null,
                // unknown or in another case.
                RewriteStyle style = RewriteStyle.Find(settings.RewriteStyleId);
                if (!style.Id.Equals(settings.RewriteStyleId, StringComparison.Ordinal))
                {
                    Log.Write($"settings: rewrite style is not in the catalog, using {RewriteStyle.Default.Id}");
                    settings.RewriteStyleId = style.Id;
                }
                if (settings.RewritePort is < 1 or > 65535)
                {
                    Log.Write($"settings: rewrite port is not a port, using {settings.ParsedRewritePort()}");
                    settings.RewritePort = settings.ParsedRewritePort();
                }
                string language = NormalizeLanguage(settings.Language);
                // A null language compares equal to the empty code and stays null until Save
                // normalises it.
                if (!language.Equals(settings.Language ?? string.Empty, StringComparison.Ordinal))
                {
                    Log.Write("settings: language is not a code, using automatic");
                    settings.Language = language;
                }
                return settings;
            }
            catch (Exception ex)
            {
                Log.Write($"settings: unreadable ({ex.GetType().Name}), using defaults");
                return new Settings();
            }
        }

        /// <summary>
        /// Returns false instead of throwing. It normalises Language and RewriteStyleId on this
        /// instance before writing, so the file never holds a style outside the catalog. Other
        /// fields are written as they are.
        /// </summary>
        public bool Save(string? path = null)
        {
            path ??= InmostPaths.SettingsFile;
            try
            {
                Language = NormalizeLanguage(Language);
                RewriteStyleId = RewriteStyle.Find(RewriteStyleId).Id;
                string? directory = Path.GetDirectoryName(path);
                // A bare file name has no directory part, so the file goes in the current
                // directory and nothing is created.
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // Written aside and moved into place, because a settings file
                // cut off mid-write reads back as the defaults and loses every
                // choice in it.
                string temp = path + ".tmp";
                try
                {
                    // The temp file sits beside the target, so the move stays on one volume. A
                    // temp file left over from an earlier crash is simply overwritten.
                    File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
                    File.Move(temp, path, overwrite: true);
                }
                catch
                {
                    // A cleanup failure is swallowed so the rethrow carries the original exception
                    // to the outer catch, which logs it and returns false.
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                    throw;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Write($"settings: could not save ({ex.GetType().Name})");
                return false;
            }
        }
    }
}
