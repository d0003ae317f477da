namespace Inmost.Core;

/// <summary>
/// The random per-install id the relay groups reports by, and nothing more than that:
/// a file holding a uuid, kept across runs so a report can be read against its install.
/// No hardware, account, or network identifier feeds it.
/// </summary>
public static class FeedbackInstallID
{
    /// <summary>
    /// Returns the id in the file, making one and writing it if there is none. A file
    /// that cannot be read or written is survivable: the run gets an id in memory and
    /// the log says a number is no longer kept across runs, because the alternative
    /// is opening the form on an error.
    /// </summary>
    public static string Read(string path, Action<string>? log = null)
    {
        var say = log ?? Log.Write;
        try
        {
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path).Trim();
                // A file that is not a Guid falls through to a new id, which overwrites the file
                // below.
                if (Guid.TryParse(text, out var existing))
                {
                    // Returns the parsed Guid's standard text, so surrounding whitespace or a
                    // different Guid layout in the file do not change the id.
                    return existing.ToString();
                }
                say("feedback: the install id file is not an id, replacing it");
            }
        }
        catch (Exception error)
        {
            say("feedback: could not read the install id (" + error.GetType().Name + ")");
        }

        var fresh = Guid.NewGuid().ToString();
        try
        {
            var directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part, and CreateDirectory rejects an empty string.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // The trailing newline is removed again by the Trim on read.
            File.WriteAllText(path, fresh + Environment.NewLine);
        }
        catch (Exception error)
        {
            say("feedback: could not keep the install id (" + error.GetType().Name + "); " +
                "this run uses a new one");
        }
        return fresh;
    }
}
