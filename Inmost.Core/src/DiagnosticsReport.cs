namespace Inmost.Core
{
    /// <summary>
    /// One row of the diagnostics report: its id, its value and its help text.
    /// </summary>
    public sealed record DiagnosticsRow(string Id, string Value, string Help);

    /// <summary>
    /// The report's measured numbers: recordings, history, models and log,
    /// with the version, the build and the last take's timing.
    /// </summary>
    public sealed record DiagnosticsNumbers(
        int Recordings,
        long RecordingBytes,
        int Kept,
        long HistoryBytes,
        int Models,
        long ModelBytes,
        long LogBytes,
        string Version,
        string Build,
        TakeTiming LastTake);
}
