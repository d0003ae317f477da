using System.Reflection;

namespace Inmost.Core;

/// <summary>How an app names its own version.
///
/// <para>Read from the assembly's version: three parts when a build number is set, otherwise two, so
/// the trailing revision is never shown.</para></summary>
public static class AppVersion
{
    public static string Of(Assembly assembly)
    {
        var version = assembly.GetName().Version;
        // An assembly without a version reads as "0".
        if (version is null) return "0";
        return version.Build >= 0 ? version.ToString(3) : version.ToString(2);
    }

    public static string Of<T>() => Of(typeof(T).Assembly);
}
