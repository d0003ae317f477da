using Xunit;

namespace Inmost.Core.Tests;

/// <summary>Fresh folders under the system's temp folder, one per call, so tests running side by side never share a file.</summary>
public static class Scratch
{
    public static string Dir() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "inmost-test-" + Guid.NewGuid().ToString("N"))).FullName;
}

/// <summary>
/// Points INMOST_ROOT at a fresh folder for one test, for the Core calls that find their files
/// through InmostPaths as the app does, and Log at that folder's log, since Log reads its path once.
/// The variable is the process's, so every test that sets it belongs to this collection, which
/// runs alone. Log is left on the scratch path, so a line a server writes late never reaches the
/// user's own log.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class InmostRoot : IDisposable
{
    public const string Name = "INMOST_ROOT";

    private readonly string? _was = Environment.GetEnvironmentVariable(InmostPaths.RootVariable);

    public InmostRoot()
    {
        Environment.SetEnvironmentVariable(InmostPaths.RootVariable, Scratch.Dir());
        Log.FilePath = InmostPaths.LogFile;
    }

    public void Dispose()
    {
        Directory.Delete(InmostPaths.Root, recursive: true);
        Environment.SetEnvironmentVariable(InmostPaths.RootVariable, _was);
    }
}
