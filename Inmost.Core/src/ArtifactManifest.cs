using System.Security.Cryptography;
using System.Text;

namespace Inmost.Core;

/// <summary>
/// What is supposed to be in an install: every file below a directory with its SHA256,
/// one line per file, and a check of a directory against such a manifest.
/// </summary>
public static class ArtifactManifest
{
    /// <summary>The file in the directory it governs.</summary>
    public const string FileName = "manifest.txt";

    /// <summary>
    /// Writes the manifest of everything in the directory and returns where
    /// it went.
    /// </summary>
    public static string Write(string directory, string? path = null)
    {
        path ??= Path.Combine(directory, FileName);
        // Writing without a byte order mark keeps the file's bytes equal to what Digest hashes for
        // the same text, since GetBytes adds no preamble.
        File.WriteAllText(path, Text(directory), new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// The manifest of a directory's files and hashes, in an order that does
    /// not depend on the file system.
    /// </summary>
    /// <remarks>
    /// Lines are sorted ordinally; the manifest file itself is never listed.
    /// </remarks>
    public static string Text(string directory)
    {
        string root = Path.GetFullPath(directory);
        List<string> lines = [];
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // Paths are stored with '/' whatever the platform, so one manifest reads the same
            // everywhere; Verify turns them back into local separators.
            string relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            // The manifest cannot list itself, because writing it would change its own hash.
            if (string.Equals(relative, FileName, StringComparison.OrdinalIgnoreCase))
                continue;
            // Two spaces separate hash and path; hex has no spaces, so Verify's first double space
            // is always the boundary even if the path contains spaces.
            lines.Add(Hash(file) + "  " + relative);
        }
        // Every line starts with its hash, so this ordinal sort orders the lines by hash, not by
        // path, and does not depend on culture.
        lines.Sort(StringComparer.Ordinal);
        // An empty directory yields just "\n", which Verify reports as listing no files.
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// Compares the directory to a manifest in either direction: everything the manifest
    /// names must be there and match, and nothing may be there that the manifest
    /// does not name. Returns the problems; empty means the directory is exactly
    /// what was built.
    /// </summary>
    public static IReadOnlyList<string> Verify(string directory, string manifest)
    {
        string root = Path.GetFullPath(directory);
        List<string> problems = [];
        HashSet<string> named = new(StringComparer.OrdinalIgnoreCase);
        int confirmed = 0;
        // Dropping empty entries skips blank lines and the trailing newline that Text always
        // writes.
        foreach (string line in manifest.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Tolerates a manifest whose line endings were turned into CRLF.
            string text = line.TrimEnd('\r');
            int separator = text.IndexOf("  ", StringComparison.Ordinal);
            // A separator at 0 means an empty hash, and -1 means none at all; both are rejected.
            if (separator <= 0)
            {
                problems.Add("a manifest line has no hash and path: " + text);
                continue;
            }
            string expected = text[..separator];
            string relative = text[(separator + 2)..];
            // The set ignores case, so a file that differs from its entry only in case still
            // counts as named.
            named.Add(relative);
            string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
            {
                problems.Add(relative + " is listed but not in the install");
                continue;
            }
            // This counts files that were found, whether or not their hash matches.
            confirmed++;
            string actual = Hash(path);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                problems.Add(
                    $"{relative} is {actual[..12]} but the build wrote {expected[..Math.Min(12, expected.Length)]}");
        }
        // The second pass catches files the build never wrote, which the first pass cannot see.
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            if (string.Equals(relative, FileName, StringComparison.OrdinalIgnoreCase)) continue;
            if (!named.Contains(relative))
                problems.Add(relative + " is in the install but not in the build's manifest");
        }
        // A check run over nothing is not a check: a manifest with no entries, or
        // whose lines never matched a file, proves nothing and reads as "intact"
        // otherwise.
        if (named.Count == 0)
            problems.Add("the manifest lists no files");
        else if (problems.Count == 0 && confirmed == 0)
            problems.Add("the manifest's files were not checked");
        return problems;
    }

    /// <summary>One file's SHA256, in lowercase hexadecimal.</summary>
    public static string Hash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>The hash of a manifest's own contents, in lowercase hexadecimal.</summary>
    public static string Digest(string manifest) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(manifest)))
            .ToLowerInvariant();
}
