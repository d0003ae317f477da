using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Inmost.Core;

/// <summary>One kept take, in the owner's words: what was dictated, and
/// when, so the previous twenty can be scanned and pasted back without dictating
/// again. It is what was said, in the history file beside the settings it belongs
/// to; nothing sends it anywhere.</summary>
public sealed record KeptTake(string Id, DateTimeOffset At, string Text)
{
    /// <summary>How long ago the take was dictated, in the words the owner gave for
    /// the list: "Just now", then minutes, then hours, then "Yesterday", then days,
    /// then the date.</summary>
    public string When(DateTimeOffset now)
    {
        // A take stamped later than now gives a negative span and reads "Just now".
        var ago = now - At;
        if (ago < TimeSpan.FromMinutes(1)) return "Just now";
        // Minutes are truncated, so 59.9 minutes reads "59 min ago".
        if (ago < TimeSpan.FromHours(1)) return $"{(int)ago.TotalMinutes} min ago";
        // Hours are truncated, so 1 h 59 min reads "1 hour ago" and 2 h reads "2 hours ago".
        if (ago < TimeSpan.FromDays(1)) return (int)ago.TotalHours is var h && h == 1 ? h + " hour ago" : h + " hours ago";
        if (ago < TimeSpan.FromDays(7))
        {
            // "Yesterday" means 24 to 48 hours ago, not the previous calendar day: 36 hours back
            // reads "Yesterday".
            var days = (int)ago.TotalDays;
            return days == 1 ? "Yesterday" : days + " days ago";
        }
        // A week or more shows the local month and day with no year, and the month is abbreviated
        // in English whatever the user's culture.
        return At.LocalDateTime.ToString("MMM d", CultureInfo.InvariantCulture);
    }
}

/// <summary>The kept takes on the Advanced tab: the twenty most recent,
/// newest first. The list lives in the history file beside the settings it belongs
/// to, nothing leaves this PC, and the oldest drops out when a new take arrives.
/// Clear empties the file.</summary>
public sealed class TakeHistory
{
    /// <summary>The file name inside the per-user settings folder.</summary>
    public const string FileName = "history.json";

    /// <summary>How many takes are kept: twenty, newest first.</summary>
    public const int Kept = 20;

    private readonly int _cap;

    /// <summary>A history over one file, twenty by default.</summary>
    public TakeHistory(string path, int cap = Kept)
    {
        Path = path;
        _cap = cap;
    }

    /// <summary>Where the list lives.</summary>
    public string Path { get; }

    /// <summary>The most takes the file keeps.</summary>
    public int Cap => _cap;

    /// <summary>The kept takes, newest first, trimmed to the cap and to
    /// <paramref name="retentionDays"/> when it is set, in one read.
    /// A missing, empty, or damaged file is read as no takes, and a list with takes
    /// older than the retention window is written back without them, so the file on
    /// disk keeps only what the surface shows.</summary>
    public IReadOnlyList<KeptTake> Load(int retentionDays = 0, DateTimeOffset? now = null, Action<string>? log = null)
    {
        // A missing file is read as no takes, and nothing is written.
        if (!File.Exists(Path)) return [];
        try
        {
            var entries = Read(Path);
            // Blank entries are hidden and the cap is applied before the retention window, so the
            // window only ever trims what would be shown.
            var shown = (entries ?? []).Where(entry => !string.IsNullOrWhiteSpace(entry.Text)).Take(_cap).ToList();
            // A damaged file (null) is never written back, so an unreadable list is left on disk
            // as it is.
            if (retentionDays <= 0 || entries is null) return shown.ToArray();
            var cutoff = (now ?? DateTimeOffset.Now) - TimeSpan.FromDays(retentionDays);
            var kept = shown.Where(entry => entry.At >= cutoff).ToList();
            // When nothing aged out, the file is not rewritten.
            if (kept.Count == shown.Count) return shown.ToArray();
            // The file is rewritten from the shown list, so blank entries and entries past the cap
            // also leave the file here.
            Write(kept, log);
            (log ?? Log.Write)($"history: dropped {shown.Count - kept.Count} take(s) older than {retentionDays} days");
            return kept.ToArray();
        }
        catch (Exception)
        {
            // Any other failure shows no takes rather than an error.
            return [];
        }
    }

    /// <summary>The list in the file, or null when the file exists but cannot be
    /// trusted as a list: a person's records are not thrown away.</summary>
    private static List<KeptTake>? Read(string path)
    {
        try
        {
            var text = File.ReadAllText(path);
            // A blank file is an empty list, which Keep may write over. Content that deserializes
            // to null marks the file as not a list, and the caller refuses to overwrite it.
            return string.IsNullOrWhiteSpace(text)
                ? []
                : JsonSerializer.Deserialize<List<KeptTake>>(text, Json);
        }
        catch (Exception)
        {
            // Null means the file exists but is not a readable list. It is kept distinct from
            // empty so callers never overwrite it.
            return null;
        }
    }

    /// <summary>Add a take as the newest, dropping the oldest past the cap.
    /// Nothing is kept when the text is empty or the file cannot
    /// be read: a take is never added to a list that was never read.</summary>
    public bool Keep(string text, string id, DateTimeOffset at, Action<string>? log = null)
    {
        log ??= Log.Write;
        var kept = (text ?? string.Empty).Trim();
        // Whitespace-only dictations are not kept.
        if (kept.Length == 0) return false;

        var current = new List<KeptTake>();
        // With no file the list starts empty. An existing file must read cleanly before anything
        // is added to it.
        if (File.Exists(Path))
        {
            var read = Read(Path);
            if (read is null)
            {
                log("history: the file cannot be read, so this take is not kept and the file is left alone");
                return false;
            }
            current = read;
        }

        // The new take goes first, which keeps the list newest first.
        var next = new List<KeptTake>(current.Count + 1) { new(id, at, kept) };
        // An earlier take with the same Id is dropped, so keeping an Id again moves it to the top
        // instead of duplicating it.
        next.AddRange(current.Where(entry => entry.Id != id));
        // With a cap of 20 and 20 already kept, the list reaches 21 and the 21st, the oldest, is
        // removed.
        if (next.Count > _cap) next.RemoveRange(_cap, next.Count - _cap);
        return Write(next, log);
    }

    /// <summary>Write the list: a temp file then an atomic replace, so a crash
    /// mid-write never leaves a half-written list.</summary>
    private bool Write(IReadOnlyList<KeptTake> takes, Action<string>? log)
    {
        log ??= Log.Write;
        try
        {
            var directory = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The list is written to a sibling ".new" file and then moved over the real one. A
            // reader sees either the old list or the new one. A ".new" left by a crash is
            // overwritten on the next write.
            var temp = Path + ".new";
            File.WriteAllText(temp, JsonSerializer.Serialize(takes, Json));
            File.Move(temp, Path, overwrite: true);
            return true;
        }
        catch (Exception error)
        {
            log("history: could not write the list (" + error.GetType().Name + ")");
            return false;
        }
    }

    /// <summary>Keep a take, unless the person turned Save transcripts off.</summary>
    public bool Keep(Settings settings, string text, string id, DateTimeOffset at, Action<string>? log = null)
    {
        // With Save transcripts off, nothing is written and takes already kept stay as they are.
        if (settings.StoreTranscripts) return Keep(text, id, at, log);
        (log ?? Log.Write)("history: not kept, because the person turned Save transcripts off");
        return false;
    }

    /// <summary>Remove every kept take: the file goes when it exists.
    /// A file that cannot be removed leaves the list where it was, and is said so.</summary>
    public bool Remove(Action<string>? log = null)
    {
        log ??= Log.Write;
        try
        {
            // A missing file already counts as cleared.
            if (File.Exists(Path)) File.Delete(Path);
            return true;
        }
        catch (Exception error)
        {
            log("history: could not clear the list (" + error.GetType().Name + ")");
            return false;
        }
    }

    /// <summary>The group title the surface and the tests read:
    /// "Nothing kept" for an empty list, else how many takes are kept.</summary>
    public static string Title(IReadOnlyList<KeptTake> takes) => takes.Count == 0 ? "Nothing kept" : $"{takes.Count} kept";

    public string KeptSentence => $"Inmost keeps the last {_cap} dictations on this PC, newest first. "
        + "The oldest one goes when a new one arrives, and nothing in this list leaves this PC.";

    /// <summary>
    /// Property names are written exactly as declared (Id, At, Text). Reading is case-sensitive
    /// with these options, so renaming a record member stops existing files from loading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNamingPolicy = null,
    };
}
