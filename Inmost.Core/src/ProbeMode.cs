namespace Inmost.Core;

/// <summary>
/// Which modes a process may answer to.
/// </summary>
public static class ProbeMode
{
    /// <summary>
    /// Flags match only exactly and case-sensitively, so "--Mic-Probe" and "--mic-probe=1" ask for
    /// nothing.
    /// </summary>
    public static readonly string[] Flags =
    [
        "--mic-probe",
        "--capture-roll-test",
        "--meter-probe",
        "--ramp-check",
        "--manifest",
        "--artifact-verify",
        "--pill-place-test",
        "--update-test",
        "--escape-test",
        "--reset-probe",
        "--contrast-test",
        "--contrast-cold",
        "--heard-nothing-test",
        "--tray-double-click-test",
        "--dictation-test",
        "--pill-drop-test",
        "--setup-repeat-test"
    ];

    /// <summary>
    /// Whether the command line asks for one of the probe modes.
    /// </summary>
    public static bool IsProbeOnly(IEnumerable<string> commandLine) => Contains(commandLine, Flags);

    /// <summary>
    /// Whether the command line runs a harness: a probe or harness switch,
    /// and none of the switches that keep the tray.
    /// </summary>
    public static bool IsHarness(IEnumerable<string> commandLine)
        => (IsProbeOnly(commandLine) || Contains(commandLine, HarnessFlags)) && !Contains(commandLine, TrayFlags);

    /// <summary>Harness-only switches, which never have a product meaning.</summary>
    public static readonly string[] HarnessFlags = ["--pill-drag-test", "--pill-place-test"];

    /// <summary>Harness switches that run a product path while keeping its
    /// tray: the double-click check and the Escape check.</summary>
    public static readonly string[] TrayFlags = ["--escape-test", "--tray-double-click-test"];

    /// <summary>
    /// True when any argument equals any flag. An empty command line matches nothing.
    /// </summary>
    static bool Contains(IEnumerable<string> commandLine, string[] flags)
    {
        foreach (var argument in commandLine)
        {
            foreach (var flag in flags)
            {
                if (string.Equals(argument, flag, StringComparison.Ordinal))
                    return true;
            }
        }

        return false;
    }
}
