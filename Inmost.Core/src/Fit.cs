namespace Inmost.Core;

/// <summary>
/// Judges whether the current engine fits this machine: each rung is measured,
/// and the verdict names the rungs that fell short.
/// </summary>
public static class Fit
{
    /// <summary>
    /// A rung whose wanted real-time factor exceeds what it was given plus
    /// `slack` fails; a rung with no measurement fails as "measured nothing".
    /// Returns <c>(ok, failed csv, detail)</c> where `ok` means at least one
    /// rung was measured and none failed, `failed` names the failing rungs,
    /// and `detail` is the space separated <c>rung wanted/given</c> list.
    /// </summary>
    public static (bool Ok, string Failed, string Detail) Judge(IEnumerable<Entry> entries, double slack)
    {
        var failed = new List<string>();
        var findings = new List<string>();
        foreach (var (label, word, wanted, given) in entries)
        {
            // An empty word, a zero or negative given, or a NaN marks the rung failed and adds no
            // finding, so a list with nothing measured is never ok.
            if (word.Length == 0 || given <= 0 || double.IsNaN(wanted) || double.IsNaN(given))
            {
                failed.Add(label + " measured nothing");
                continue;
            }
            findings.Add($"{label} {wanted:0.0}/{given:0.0}");
            // Slack widens the allowance, e.g. with given 3.0 and slack 0.5, wanted 3.4 passes and
            // wanted 3.6 fails.
            if (wanted > given + slack) failed.Add(label);
        }
        return (findings.Count > 0 && failed.Count == 0, string.Join(",", failed), string.Join(" ", findings));
    }

    /// <summary>
    /// How far the worst measured rung falls short, in x real time; 0 means
    /// every measured rung held.
    /// </summary>
    public static double Shortfall(IEnumerable<Entry> entries)
    {
        double worst = 0;
        foreach (var (_, word, wanted, given) in entries)
        {
            // Unmeasured rungs are skipped here, not counted, and slack is not applied.
            if (word.Length == 0 || given <= 0 || double.IsNaN(wanted) || double.IsNaN(given)) continue;
            // Starting at 0 means rungs that beat their given never produce a negative shortfall.
            worst = Math.Max(worst, wanted - given);
        }
        return worst;
    }

    public readonly record struct Entry(string Label, string Word, double Wanted, double Given);
}
