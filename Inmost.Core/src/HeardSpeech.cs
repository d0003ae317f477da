using System.Text;

namespace Inmost.Core;

/// <summary>
/// Decides what the whisper output actually heard. Pure string and number
/// work: no audio, no native code, no platform API.
/// </summary>
public static class HeardSpeech
{
    public readonly record struct Segment(string Text, double NoSpeech);

    /// <summary>
    /// Joins a take's segment texts and cleans the whole. Segments at or above
    /// the no-speech floor are cut; `inserted` joins the cut segments and the
    /// text removed by cleaning with " | "; empty when nothing was cut.
    /// </summary>
    public static (string Text, string Inserted) Keep(IReadOnlyList<Segment> segments, double audioSeconds)
    {
        var kept = new List<string>(segments.Count);
        var cut = new List<string>(segments.Count);
        foreach (var segment in segments)
        {
            var trimmed = (segment.Text ?? string.Empty).Trim();
            // Blank segments appear in neither the kept text nor the cut list.
            if (trimmed.Length == 0) continue;
            // At the floor counts as silence, e.g. 0.6 is cut and 0.59 kept.
            if (segment.NoSpeech >= NoSpeechFloor) cut.Add(trimmed);
            else kept.Add(trimmed);
        }
        // Cleaning runs on the joined text, so an ending split across segments still matches at
        // the close.
        var (text, inserted) = Clean(string.Join(" ", kept), audioSeconds);
        // Cleaning's removals are already " | "-joined and are added as one entry after the cut
        // segments.
        if (inserted.Length > 0) cut.Add(inserted);
        return (text, string.Join(" | ", cut));
    }

    /// <summary>
    /// Strips no-speech markers inside parentheses, brackets or asterisks, the
    /// known stock endings at the close, and a whole take that is only a quiet
    /// tick. `inserted` is the removed text joined with " | "; empty when
    /// nothing came off.
    /// </summary>
    public static (string Text, string Inserted) Clean(string text, double audioSeconds)
    {
        var candidate = (text ?? string.Empty).Trim();
        // Null or whitespace-only input gives two empty strings.
        if (candidate.Length == 0) return (string.Empty, string.Empty);
        var inserted = new List<string>();
        // Markers come off before endings are matched, so "Thanks for watching [Music]" loses
        // both.
        var stripped = StripMarkers(candidate, out var markers);
        if (markers.Count > 0)
        {
            inserted.AddRange(markers);
            candidate = stripped;
            // A take that was only markers comes back empty, with the markers as inserted.
            if (candidate.Length == 0) return (string.Empty, string.Join(" | ", inserted));
        }
        // Repeats so stacked endings all come off, e.g. "Like and subscribe. Thanks for watching."
        // loses both. Each cut is non-empty, so the text shrinks and the loop ends.
        while (true)
        {
            var cut = MatchEnding(candidate);
            if (cut.Length == 0) break;
            inserted.Add(cut);
            // Drops the punctuation and spaces left in front of the cut, so kept text does not end
            // on a dangling comma.
            candidate = candidate[..^cut.Length].TrimEnd(' ', '.', ',', '!', '?', ';', ':', '-', '—', '\n', '\r');
        }
        if (candidate.Length == 0) return (string.Empty, string.Join(" | ", inserted));
        var normalized = Normalized(candidate);
        // The short ticks count only when the audio length is known and at most two seconds, e.g.
        // "Thank you." on 1.5 s is dropped but on 3 s is kept.
        if (Array.Exists(QuietTicks, tick => tick == normalized)
            || (audioSeconds > 0 && audioSeconds <= TickSeconds && Array.Exists(ShortQuietTicks, tick => tick == normalized)))
        {
            inserted.Add(candidate);
            return (string.Empty, string.Join(" | ", inserted));
        }
        return (candidate, string.Join(" | ", inserted));
    }

    /// <summary>No-speech probability at or above which a segment is cut from the take.</summary>
    public const double NoSpeechFloor = 0.6;

    private const double TickSeconds = 2;

    /// <summary>
    /// The endings a take ends with when the speaker did not. Order is the
    /// order they are looked for, so the longer spelling comes first.
    /// </summary>
    private static readonly string[] StockEndings =
    [
        "thank you very much for watching",
        "thanks for watching everyone",
        "thank you so much for watching",
        "thank you for watching and listening",
        "thanks for watching and see you next time",
        "please like and subscribe",
        "like and subscribe",
        "please subscribe to my channel",
        "thank you for your time",
        "thanks for your time",
        "thank you for watching",
        "thanks for watching",
        "thank you for listening",
        "thanks for listening",
        "see you next time",
        "subtitles by the amara org community",
        "subtitles by",
        "transcribed by",
        "transcription by",
        "amara org",
    ];

    /// <summary>
    /// A whole transcript this short and nothing else is the decoder's
    /// rendering of silence.
    /// </summary>
    private static readonly string[] QuietTicks = ["you", "bye"];

    /// <summary>
    /// Tick spellings a bit longer that only count as silence within two
    /// seconds of audio.
    /// </summary>
    private static readonly string[] ShortQuietTicks = ["thank you", "thanks", "thank you very much"];

    /// <summary>
    /// Markers whisper emits where no speech is audible, matched case
    /// insensitively as a whole phrase inside parentheses, brackets or asterisks.
    /// </summary>
    private static readonly string[] Markers =
        ["blank_audio", "silence", "inaudible", "noise", "background noise", "music", "laughter", "applause"];

    /// The first stock ending found at the close of the text, or empty.
    private static string MatchEnding(string text)
    {
        var words = Words(text);
        foreach (var ending in StockEndings)
        {
            // Endings are compared word by word with the normalized words, so case and punctuation
            // at the close do not block a match; "Amara.org" reads as "amara" "org".
            var target = ending.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Count < target.Length) continue;
            var start = words.Count - target.Length;
            var match = true;
            for (var step = 0; step < target.Length; step++)
            {
                if (words[start + step].Word != target[step]) { match = false; break; }
            }
            if (!match) continue;
            // The candidate never ends in whitespace and the suffix starts on a letter or digit,
            // so Trim changes nothing and the cut's length equals the suffix the caller slices
            // off.
            return text[words[start].Index..].Trim();
        }
        return string.Empty;
    }

    /// A phrase in parentheses, brackets or asterisks naming a gap in the audio, removed whatever its letter case.
    private static string StripMarkers(string text, out List<string> markers)
    {
        var removed = new List<string>();
        var output = new StringBuilder(text.Length);
        var position = 0;
        while (position < text.Length)
        {
            // An asterisk closes at the next asterisk; any other character has no closer and is
            // copied as is.
            char close = text[position] switch { '[' => ']', '(' => ')', '*' => '*', _ => '\0' };
            var end = close == '\0' ? -1 : text.IndexOf(close, position + 1);
            // The whole inner phrase must be a marker, so "[ Music ]" is removed but "[music
            // playing]" is kept. A non-marker opener is copied and the scan resumes at the next
            // character.
            if (end > position && Array.Exists(Markers, m => text[(position + 1)..end].Trim().ToLowerInvariant() == m))
            {
                removed.Add(text[position..(end + 1)]);
                position = end + 1;
                // Drop one space after a removed marker.
                if (position < text.Length && text[position] == ' ') position++;
                continue;
            }
            output.Append(text[position]);
            position++;
        }
        markers = removed;
        // Removing markers can leave spaces at either end.
        return output.ToString().Trim();
    }

    /// The transcript as lower case words joined by single spaces.
    private static string Normalized(string text)
        => string.Join(' ', Words(text).Select(word => word.Word));

    /// The transcript as lower case words with their starting positions.
    private static List<(string Word, int Index)> Words(string text)
    {
        var words = new List<(string, int)>(text.Length / 4);
        var start = -1;
        for (var position = 0; position < text.Length; position++)
        {
            // Apostrophes stay inside words, so "don't" is one word; any other symbol ends the
            // word.
            if (char.IsLetterOrDigit(text[position]) || text[position] == '\'')
            {
                start = start < 0 ? position : start;
                continue;
            }
            if (start < 0) continue;
            words.Add((text[start..position].ToLowerInvariant(), start));
            start = -1;
        }
        // Flushes a word that runs to the end of the text.
        if (start >= 0) words.Add((text[start..].ToLowerInvariant(), start));
        return words;
    }
}
