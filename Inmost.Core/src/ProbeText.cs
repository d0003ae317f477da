using System.Globalization;

namespace Inmost.Core;

/// <summary>
/// The invariant-culture renderings probes report in, so the numbers a probe
/// prints read the same on every machine.
/// </summary>
public static class ProbeText
{
    /// <summary>One decimal place.</summary>
    public static string One(double value) => value.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>Two decimal places.</summary>
    public static string Two(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Comma-separated figures, each with one decimal place.
    /// </summary>
    public static string List(IEnumerable<double> values) =>
        string.Join(',', values.Select(One));

    /// <summary>Comma-separated colour words.</summary>
    public static string Colors(IEnumerable<string> colors) => string.Join(',', colors);
}
