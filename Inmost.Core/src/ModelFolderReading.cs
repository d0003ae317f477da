namespace Inmost.Core;

/// <summary>
/// The catalog ids whose file is in the models folder right now, read on the thread that asks —
/// the one place that turns a directory listing and its exceptions into a value a page can hold.
/// </summary>
/// <remarks>
/// A listing that fails names an unreadable path, and an unreadable path is not a set of files:
/// such a reading carries no ids and says why on <see cref="Problem"/>.
/// </remarks>
public sealed record ModelFolderReading(IReadOnlyList<string>? Ids, string? Problem)
{
    /// <summary>Whether the folder could be read at all.</summary>
    public bool WasRead => Ids is not null;

    /// <summary>
    /// The catalog ids whose file is in <paramref name="folder"/>, or a record whose
    /// <see cref="Ids"/> is <see langword="null"/> and whose <see cref="Problem"/> says why the
    /// folder could not be read.
    /// </summary>
    public static ModelFolderReading Read(string folder) => Read(folder, Directory.GetFiles);

    /// <summary>
    /// <see cref="Read(string)"/> with its directory listing made a seam, so a test can stand in
    /// for the listing.
    /// </summary>
    /// <remarks>
    /// A folder that is not there is the answer "nothing is downloaded", reached without
    /// touching the seam at all. A folder whose listing fails for another reason is reported on
    /// <see cref="Problem"/> rather than thrown, so reading the folder can never strand the page
    /// it was read for.
    /// </remarks>
    public static ModelFolderReading Read(string folder, Func<string, string[]> files)
    {
        try
        {
            // Directory.Exists returns false instead of throwing, so a path that cannot be reached
            // at all also reads as an empty folder.
            if (!Directory.Exists(folder))
            {
                return new ModelFolderReading([], null);
            }

            // Only the name part is kept, and names are compared ignoring case. An entry
            // "C:\m\X.BIN" matches a catalog file "x.bin", and duplicates collapse.
            var names = files(folder)
                .Select(entry => Path.GetFileName(entry))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Ids come out in catalog order, not listing order.
            return new ModelFolderReading(
                EngineCatalog.All.Where(model => names.Contains(model.FileName))
                    .Select(model => model.Id).ToArray(), null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            // Only these exception kinds become a Problem; any other escapes. A null Ids is what
            // separates this result from an empty folder.
            return new ModelFolderReading(null, error.Message);
        }
    }
}
