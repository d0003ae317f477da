namespace Inmost.Core;

/// <summary>
/// The undelivered reports, one file each. A report that was not delivered is written
/// here and re-sent later, so a refused or failed send does not lose it.
/// </summary>
public sealed class FeedbackOutbox
{
    private readonly Action<string> _log;

    public FeedbackOutbox(string directory, Action<string>? log = null)
    {
        Directory = directory;
        _log = log ?? Log.Write;
    }

    public string Directory { get; }

    /// <summary>Only an id that parses as a Guid gets a path, so the joined name cannot
    /// escape the directory.</summary>
    public string PathFor(string id)
    {
        if (!Guid.TryParse(id, out var parsed))
        {
            return string.Empty;
        }
        // Uses the parsed Guid's own text, so ids that differ only in case or braces map to one
        // file.
        return Path.Combine(Directory, parsed.ToString() + ".json");
    }

    /// <summary>Writes through a temp file and a move, so a crash between the two
    /// loses a report or keeps one, and never leaves half a JSON object behind.</summary>
    public bool Add(FeedbackPayload payload)
    {
        var path = PathFor(payload.Id);
        if (path.Length == 0)
        {
            _log("feedback: not queued, the report id is not an id");
            return false;
        }
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            // The .tmp suffix keeps a half-written file out of the "*.json" listing in Items.
            var temp = path + ".tmp";
            File.WriteAllText(temp, payload.ToJson());
            // overwrite lets a report kept again replace its earlier copy.
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception error)
        {
            _log("feedback: could not queue the report (" + error.GetType().Name + ")");
            return false;
        }
    }

    /// <summary>Oldest first, by the date written, then by id: flushing in a stable
    /// order is what makes two runs agree on what is left.</summary>
    public IReadOnlyList<FeedbackPayload> Items()
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return Array.Empty<FeedbackPayload>();
        }
        var items = new List<FeedbackPayload>();
        string[] files;
        try
        {
            files = System.IO.Directory.GetFiles(Directory, "*.json");
        }
        catch (Exception error)
        {
            _log("feedback: could not read the queue (" + error.GetType().Name + ")");
            return Array.Empty<FeedbackPayload>();
        }
        foreach (var file in files)
        {
            FeedbackPayload? payload;
            try
            {
                // A file that throws on read is skipped but left for the next flush. One that
                // parses to null is deleted below.
                payload = FeedbackPayload.FromJson(File.ReadAllText(file));
            }
            catch (Exception error)
            {
                _log("feedback: could not read a queued report (" + error.GetType().Name + ")");
                continue;
            }
            if (payload is null)
            {
                _log("feedback: dropping an unreadable queued file " + Path.GetFileName(file));
                try
                {
                    File.Delete(file);
                }
                catch
                {
                    // Already gone, or locked: the next flush sees it again.
                }
                continue;
            }
            items.Add(payload);
        }
        // CreatedAt is Stamp's fixed-width, zero-padded UTC text, so ordinal string order matches
        // time order.
        return items.OrderBy(p => p.CreatedAt, StringComparer.Ordinal)
                    .ThenBy(p => p.Id, StringComparer.Ordinal)
                    .ToList();
    }

    /// <summary>How many reports are waiting.</summary>
    public int Count() => Items().Count;

    public bool Remove(string id)
    {
        var path = PathFor(id);
        if (path.Length == 0)
        {
            return false;
        }
        try
        {
            // A missing file returns false without a log line, so removing an id that was never
            // queued stays quiet.
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }
        catch (Exception error)
        {
            _log("feedback: could not clear a sent report (" + error.GetType().Name + ")");
            return false;
        }
    }
}
