namespace Inmost.Core;

using System;
using System.IO;
using System.Text;

// The person's spelling rules, read from the words file whenever it changed and
// written back whole when a rule is added.
public sealed class WordsStore
{
    public const string FileName = "words.json";

    /// <summary>
    /// Shared by reading and writing; false means no byte order mark.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false);
    WordsDocument _document = WordsDocument.Empty;
    bool _read;
    long _length;          // the file's length at the last read
    DateTime _written;

    public WordsStore(string path)
    {
        Path = path;
        var info = File.Exists(path) ? new FileInfo(path) : null;
        // _read starts false, so the first Current() reads the file whatever this holds.
        _written = info?.LastWriteTimeUtc ?? DateTime.MinValue;
    }

    public string Path { get; }
    public bool Exists { get; private set; }
    public string? Error { get; private set; }

    // Rereads the file only when its modification time or length changed since
    // the last read; otherwise the document already read is returned.
    public WordsDocument Current()
    {
        FileInfo? info = null;
        try
        {
            if (File.Exists(Path)) info = new FileInfo(Path);
        }
        catch (Exception) { info = null; }
        // An absent or unmeasurable file stamps as MinValue with length 0.
        DateTime written = info?.LastWriteTimeUtc ?? DateTime.MinValue;
        long length = info?.Length ?? 0L;
        if (_read && written == _written && length == _length) return _document;
        // Stamps are stored before reading, so an unreadable or refused file is not tried again
        // until its time or length changes.
        _read = true;
        _written = written;
        _length = length;
        Exists = info is not null;
        // An absent file is not an error: it simply holds no rules.
        if (info is null) { Error = null; _document = WordsDocument.Empty; return _document; }
        string? text = null;
        try { text = File.ReadAllText(Path, Utf8); }
        catch (Exception ex) { Error = "unreadable (" + ex.GetType().Name + ")"; _document = WordsDocument.Empty; return _document; }
        _document = RewriteSpelling.Read(text, out var error); Error = error;
        return _document;
    }

    // Add one rule and write the file back whole. Returns false and says why:
    // an empty side, a rule already there, a file that would not read, or a
    // write that failed.
    public bool AddRule(string heard, string replace, out string? error)
    {
        error = null;
        // Trimmed first, so a side of only spaces counts as empty.
        heard = heard.Trim(); replace = replace.Trim();
        if (heard.Length == 0) { error = "empty-heard"; return false; }
        if (replace.Length == 0) { error = "empty-replace"; return false; }

        // Read fresh rather than through Current(), so a rule added just before
        // this one is seen.
        var document = ReadNow(out var readError);
        if (readError is not null) { error = readError; return false; }

        WordsDocument next;
        try { next = document.WithFix(new WordsFix(heard, replace, false)); }
        catch (ArgumentException ex) { error = ex.Message; return false; }
        // Either sign that WithFix added nothing counts as a rule already there.
        if (ReferenceEquals(next, document) || next.Fixes.Count == document.Fixes.Count) { error = "already-there"; return false; }
        return Write(next, out error);
    }

    WordsDocument ReadNow(out string? error)
    {
        error = null;
        // No file yet reads as no rules, so the first rule creates the file.
        if (!File.Exists(Path)) return WordsDocument.Empty;
        string text;
        try { text = File.ReadAllText(Path, Utf8); }
        catch (Exception ex)
        {
            Log.Write("words: file unreadable (" + ex.GetType().Name + ") so no rule was added");
            error = "file-unreadable"; return WordsDocument.Empty;
        }
        var document = RewriteSpelling.Read(text, out var refused);
        if (refused is not null)
        {
            // a file that refuses to read would be replaced wholesale by the
            // rule, which is not what a rule means
            Log.Write("words: file refused (" + refused + ") so no rule was added");
            error = "file-refused"; return WordsDocument.Empty;
        }
        return document;
    }

    bool Write(WordsDocument document, out string? error)
    {
        error = null;
        // Write a sibling, then rename it over the file, so the words file only ever changes by a
        // whole replacement.
        var staged = Path + ".writing";
        try
        {
            File.WriteAllBytes(staged, Utf8.GetBytes(document.Encode()));
            File.Move(staged, Path, true);
        }
        catch (Exception ex)
        {
            Log.Write("words: write failed (" + ex.GetType().Name + ") so the file is unchanged");
            // Cleanup is best effort; its own failure must not hide the write error.
            try { if (File.Exists(staged)) File.Delete(staged); } catch (Exception) { }
            error = "file-unwritable"; return false;
        }
        _read = false; // the next read measures the file again rather than trusting the cache
        Log.Write($"words: rule added, file now holds {document.Fixes.Count} fix(es)");
        return true;
    }
}
