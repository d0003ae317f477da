namespace Inmost.Core;

using System.Globalization;

/// <summary>
/// How long a new installation gets before it stops, and the arithmetic that says where it is.
/// The pure part lives here so the smoke test can drive it without a file system, a clock, or
/// a build that knows how to expire.
/// </summary>
public static class Trial
{
    /// <summary>
    /// The trial's length in whole days.
    /// </summary>
    public const int Days = 7;

    /// <summary>The window itself. <see cref="Days" /> states it in the number Inmost prints.</summary>
    public static readonly TimeSpan Length = TimeSpan.FromDays(Days);

    /// <summary>
    /// Where a moment finds the trial. No first use recorded is the opening moments of the
    /// install and reads as inside the window.
    /// </summary>
    public static TrialState Read(DateTimeOffset? firstUse, DateTimeOffset now)
    {
        // With no stamp the count shows the full seven days, so a brand-new install and one whose
        // file could not be read look the same here.
        if (firstUse is not { } used)
        {
            return new TrialState(TrialPhase.Inside, Days);
        }

        var ends = used + Length;
        // The end moment itself already counts as ended. A first use at noon ends at noon seven
        // days later, not a tick after.
        if (now >= ends)
        {
            return new TrialState(TrialPhase.Ended, 0);
        }

        // The whole days left, always at least one and never more than the window itself. A
        // take inside the final partial day still owns that day, which matches what the notice
        // says: "7 days left" means the seven days counted from the first use.
        var left = (ends - now).TotalDays;
        // For example, 2.5 days after first use there are 4.5 days left, shown as 5. The upper
        // clamp matters when the stamp lies in the future, where the days left would exceed seven.
        return new TrialState(TrialPhase.Inside, Math.Min(Days, Math.Max(1, (int)Math.Ceiling(left))));
    }
}

/// <summary>
/// The first use, in a file of its own under the Inmost folder.
/// </summary>
public static class TrialClock
{
    /// <summary>The file's full path.</summary>
    public static string FilePath => InmostPaths.TrialFile;

    /// <summary>The recorded first use, or null when there is none or the file cannot be read.</summary>
    public static DateTimeOffset? Start()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            // RoundtripKind reads back the offset that the "O" format in Record wrote. Text that
            // does not parse counts as no first use, and Record will then write a new stamp over
            // it.
            return DateTimeOffset.TryParse(File.ReadAllText(FilePath).Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without this an unreadable file would count up forever and the lock screen would
            // never arrive, with nothing in the log to say why.
            Log.Write($"trial: the first take could not be read ({ex.GetType().Name}); nothing is counting down");
            return null;
        }
    }

    /// <summary>Where <paramref name="now" /> finds the install, by its recorded first use.</summary>
    public static TrialState Read(DateTimeOffset now) => Trial.Read(Start(), now);

    /// <summary>
    /// Writes the first use if none is recorded and returns the moment in force either way. A
    /// write that fails is logged rather than swallowed: a first use that never lands would
    /// leave the window open forever, which would be indistinguishable from anything else
    /// going wrong silently.
    /// </summary>
    public static DateTimeOffset Record(DateTimeOffset now)
    {
        // A stamp already present wins, so calling this on every launch never moves the start.
        if (Start() is { } existing)
        {
            return existing;
        }

        try
        {
            Directory.CreateDirectory(InmostPaths.Root);
            // Written in full, and as UTC, so the file compares the same wherever it is read.
            File.WriteAllText(FilePath, now.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write($"trial: the first take could not be written ({ex.GetType().Name})");
        }

        // Returned even when the write failed, so this session counts from now and the next launch
        // tries the write again.
        return now;
    }

    /// <summary>
    /// Clears the recorded first use.
    /// </summary>
    public static void Clear()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write($"trial: the first take could not be cleared ({ex.GetType().Name})");
        }
    }
}
