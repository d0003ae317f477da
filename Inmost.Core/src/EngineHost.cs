using System.IO;
using System.Linq;

namespace Inmost.Core;

/// <summary>Where the engine host is, so one known spelling serves everyone.</summary>
public static class EngineHost
{
    /// <summary>The engine host's file name.</summary>
    public const string FileName = "Inmost.Asr.exe";

    /// <summary>Where the host may be, in the order they are tried.</summary>
    public static IReadOnlyList<string> Candidates() =>
    [
        Path.Combine(InmostPaths.EngineDir, FileName),
        Path.Combine(AppContext.BaseDirectory, FileName),
        Path.Combine(AppContext.BaseDirectory, "engine", FileName),
    ];

    /// <summary>The first candidate that exists; null when none does.</summary>
    public static string? Located() => Candidates().FirstOrDefault(File.Exists);
}
