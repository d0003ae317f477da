namespace Inmost.Core;

/// <summary>Did a proof row's on-screen readback match what it typed?</summary>
public static class TrayRowVerdict
{
    /// <summary>A row that did not run is OK; otherwise the readback must contain the typed sentence — nonempty there — and leave room for the probe that preceded it.</summary>
    public static bool Ok(bool ran, string box, string probe, string sentence) =>
        !ran || (sentence.Length > 0 && box.Contains(sentence, StringComparison.Ordinal) && box.Length >= probe.Length + sentence.Length);
}
