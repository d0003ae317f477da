using System.Text;

namespace Inmost.Core;

/// <summary>
/// Append-only diagnostic log under the user's AppData. Every write opens,
/// appends, and closes on its own, so the file can be copied at any time
/// and several processes can append at once.
/// </summary>
public static class Log
{
    /// <summary>Where this process appends.</summary>
    public static string FilePath { get; set; } = InmostPaths.LogFile;

    /// <summary>
    /// Also mirror each line on standard output.
    /// </summary>
    public static bool Echo { get; set; }

    /// Appends one timestamped line; never throws into the caller.
    public static void Write(string line)
    {
        // The timestamp is taken before the lock, so lines from contending threads can land
        // slightly out of time order.
        var written = $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} {line}";
        // The lock orders writers within this process only. Other processes are handled by the
        // share flags and the retry.
        lock (Gate)
        {
            // Up to 20 tries 10 ms apart, so a line can wait about 190 ms. An IOException on the
            // last try, or any other exception, drops the line.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    // A wiped logs folder must not eat every line for the rest of the session.
                    var directory = Path.GetDirectoryName(FilePath);
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                    using var stream = new FileStream(
                        FilePath, FileMode.Append, FileAccess.Write,
                        FileShare.ReadWrite | FileShare.Delete);
                    // No BOM, so appending to an existing file never inserts BOM bytes mid-file.
                    using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.Write(written + Environment.NewLine);
                    break;
                }
                catch (IOException) when (attempt < 19)
                {
                    // Another writer holds the file for a moment.
                    Thread.Sleep(10);
                }
                catch { break; }
            }
        }
        // Echo runs outside the lock, so console order can differ from file order.
        if (Echo) Console.WriteLine(written);
    }

    /// <summary>
    /// The file's last up-to-<paramref name="maxBytes"/> bytes decoded as
    /// UTF-8, cut back to the first whole line. Empty when the file is
    /// missing or unreadable.
    /// </summary>
    public static string Tail(int maxBytes, string? path = null)
    {
        path ??= FilePath;
        try
        {
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // A negative cap reads nothing. The count fits in an int because it never exceeds
            // maxBytes.
            var count = (int)Math.Min(stream.Length, Math.Max(0, maxBytes));
            if (count <= 0) return string.Empty;
            // Cut back to a whole line when the read starts mid-line: step back
            // one byte and drop the partial line the cut leaves behind.
            var dropFirst = false;
            if (stream.Length > count)
            {
                // E.g. a 100-byte file with count 40 checks byte 59. If that byte is not a
                // newline, the 40 bytes start mid-line.
                stream.Seek(-count - 1, SeekOrigin.End);
                dropFirst = stream.ReadByte() != '\n';
            }
            stream.Seek(-count, SeekOrigin.End);
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var got = stream.Read(buffer, read, count - read);
                if (got <= 0) break;
                read += got;
            }
            // A multi-byte character split at the start only decodes badly in the first line,
            // which is partial and gets dropped.
            var text = new UTF8Encoding(false).GetString(buffer, 0, read);
            if (!dropFirst) return text;
            var lineCut = text.IndexOf('\n');
            // With no newline, the whole tail is one partial line, so nothing whole remains.
            return lineCut < 0 ? string.Empty : text[(lineCut + 1)..];
        }
        catch
        {
            return string.Empty;
        }
    }

    /// Crude roll: when the file passes the cap, keep only the previous one next to it.
    public static void Rotate(long maxBytes = 4L * 1024 * 1024)
    {
        // Holding the lock keeps this process's writes from landing between the delete and the
        // move.
        lock (Gate)
        {
            try
            {
                var info = new FileInfo(FilePath);
                if (!info.Exists || info.Length < maxBytes) return;
                var previous = FilePath + ".1";
                // Clears the old copy first, because File.Move throws when the target exists.
                // Deleting a missing file does not throw.
                File.Delete(previous);
                File.Move(FilePath, previous);
            }
            catch { /* best effort */ }
        }
    }

    private static readonly object Gate = new();
}
