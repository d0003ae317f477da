using System.Diagnostics;

namespace Inmost.Core;

/// <summary>How the app starts the engine host.</summary>
/// <remarks>
/// A pure constructor for <see cref="ProcessStartInfo"/> so the one detail that
/// matters - no visible console window - can be asserted instead of discovered
/// in use.
/// </remarks>
public static class EngineLaunch
{
    /// <param name="modelPath">The model file (see <see cref="EngineCatalog"/>).</param>
    /// <param name="port">Where the host listens on loopback.</param>
    /// <param name="extra">Appended verbatim.</param>
    public static ProcessStartInfo StartInfo(
        string executable, string modelPath, int port, string workingDirectory,
        IEnumerable<string>? extra = null)
    {
        // Shell execute must be off, or neither redirection nor CreateNoWindow take effect.
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workingDirectory,
        };

        // ArgumentList passes each entry as one argument, so a model path with spaces arrives
        // intact.
        start.ArgumentList.Add("--model");
        start.ArgumentList.Add(modelPath);
        start.ArgumentList.Add("--port");
        start.ArgumentList.Add(port.ToString());
        // Extra arguments always follow the fixed model and port.
        if (extra is not null)
        {
            foreach (var argument in extra)
            {
                start.ArgumentList.Add(argument);
            }
        }

        return start;
    }

    /// <summary>True when the result keeps the child off a visible console.</summary>
    public static bool StartWindowless(ProcessStartInfo start) =>
        !start.UseShellExecute
        && start.CreateNoWindow
        && start.RedirectStandardInput
        && start.RedirectStandardOutput
        && start.RedirectStandardError;
}
