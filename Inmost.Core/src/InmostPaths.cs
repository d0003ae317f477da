namespace Inmost.Core;

/// <summary>Paths under the per user application data folder.</summary>
public static class InmostPaths
{
    /// <summary>The default data folder under the local application data folder.</summary>
    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Inmost");

    /// <summary>
    /// The data folder; an environment variable overrides it for one process,
    /// falling back to the default when unset or not a valid path.
    /// </summary>
    public static string Root
    {
        get
        {
            var supplied = Environment.GetEnvironmentVariable(RootVariable);
            if (string.IsNullOrWhiteSpace(supplied)) return DefaultRoot;
            try
            {
                // A relative override resolves against the current directory, so the same value
                // can name different folders.
                return Path.GetFullPath(supplied);
            }
            catch (ArgumentException)
            {
                // A malformed override falls back to the default instead of throwing.
                return DefaultRoot;
            }
        }
    }

    /// <summary>
    /// Ignores case, so an override differing from the default only in letter case counts as the
    /// default.
    /// </summary>
    public static bool IsDefaultRoot => string.Equals(Root, DefaultRoot, StringComparison.OrdinalIgnoreCase);

    /// <summary>The single-instance mutex and pipe name: shared under the default root, distinct per override root.</summary>
    public static string SingleInstanceName => InstanceNameFor(Root);

    /// <summary>
    /// Any root other than the default gets a suffix from its key, so instances with different data
    /// folders do not share a mutex or pipe.
    /// </summary>
    public static string InstanceNameFor(string root) =>
        string.Equals(root, DefaultRoot, StringComparison.OrdinalIgnoreCase)
            ? DefaultInstanceName
            : DefaultInstanceName + "." + RootKey(root);

    public static string LogsDir => Path.Combine(Root, "logs");

    public static string LogFile => Path.Combine(LogsDir, "inmost.log");

    /// ASR model files.
    public static string ModelsDir => Path.Combine(Root, "models");

    /// Speech engine files.
    public static string EngineDir => Path.Combine(Root, "engine");

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    public static string HistoryFile => Path.Combine(Root, "history.json");

    public static string WordsFile => Path.Combine(Root, "words.json");

    /// <summary>The running executable, or the installed one when the process path is unknown.</summary>
    public static string Executable
    {
        get
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath)) return processPath;
            return Path.Combine(Root, "app", "Inmost.exe");
        }
    }

    /// <summary>The ASR token file.</summary>
    public static string TokenFile => Path.Combine(Root, "asr-token");

    /// <summary>The file recording when the trial started.</summary>
    public static string TrialFile => Path.Combine(Root, "trial-start");

    /// <summary>The account file.</summary>
    public static string AccountFile => Path.Combine(Root, "account.txt");

    /// <summary>The identifier of this installation used with feedback.</summary>
    public static string InstallIDFile => Path.Combine(Root, "feedback-install-id");

    /// <summary>Pending feedback submissions.</summary>
    public static string OutboxDir => Path.Combine(Root, "feedback-outbox");

    /// <summary>The update check cache.</summary>
    public static string UpdateFile => Path.Combine(Root, "updates", "windows.json");

    /// Dated take file under logs.
    public static string TakeFile(DateTime utc) =>
        Path.Combine(LogsDir, $"take-{utc:yyyyMMdd-HHmmss}.wav");

    /// <summary>Timing breakdown of the latest take.</summary>
    public static string TakeTimingFile => Path.Combine(LogsDir, "last-take.json");

    public static void EnsureFolders()
    {
        // Only these three are created; folders such as updates and feedback-outbox are not.
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(ModelsDir);
        Directory.CreateDirectory(EngineDir);
    }

    public const string RootVariable = "INMOST_ROOT";
    public const string DefaultInstanceName = "Inmost.Windows.SingleInstance";

    /// <summary>
    /// FNV-1a 32, hex, over the root's path after uppercasing.
    /// </summary>
    public static string RootKey(string root)
    {
        // The FNV-1a 32-bit offset basis and prime; the multiply wraps modulo 2^32 in the default
        // unchecked context.
        uint hash = 2166136261u;
        // Uppercasing first gives paths that differ only in case the same key, in line with the
        // case-insensitive comparison. The hash runs over UTF-16 code units, not bytes.
        foreach (var ch in root.ToUpperInvariant())
        {
            hash = (hash ^ ch) * 16777619u;
        }
        // Always eight lower case hex digits.
        return hash.ToString("x8");
    }
}
