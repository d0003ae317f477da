using Inmost.Core;
using Microsoft.Win32;

namespace Inmost_Windows.Host;

/// The per-user login item, the Windows form of open at login.
/// The Run key is the standard Windows mechanism for a
/// per-user program launched at sign-in: no administrator, no scheduled task,
/// no service, and it is removed by the same person who asked for it.
/// Everything here is best-effort: the registry can refuse, and a denied
/// write is a fact to record rather than a reason to stop the tray starting.
internal static class LoginItem
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "Inmost";

    /// The name a login item is written under. A copy running from a root other
    /// than the default one gets its own Run value, so the two copies do not
    /// race for the same login entry. The default configuration keeps the
    /// name the first version wrote.
    public static string OwnedValueName => InmostPaths.IsDefaultRoot
        ? ValueName
        : ValueName + "-gate";
    public const string BackgroundFlag = "--background";

    /// The command the item runs. The executable path is quoted because a
    /// per-user install under AppData\Local often sits inside a directory
    /// that has a space in its name.
    public static string Command => "\"" + InmostPaths.Executable + "\" "
        + BackgroundFlag;

    public static LoginReading Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            // A missing Run key reads as Unknown, not as NotConfigured.
            if (key is null) return LoginReading.Unknown;
            // Only a string value counts, and its command must mention the value name, ignoring
            // case. A value of another type, or a command naming something else, reads as not
            // configured.
            return key.GetValue(OwnedValueName) is string value
                    && value.Contains(ValueName, StringComparison.OrdinalIgnoreCase)
                ? LoginReading.On
                : LoginReading.Off;
        }
        catch (Exception fault)
        {
            Log.Write($"login: could not read the Run key {fault.GetType().Name}: "
                + fault.Message);
            return LoginReading.Unknown;
        }
    }

    public static bool IsEnabled() => Read() == LoginReading.On;

    /// Writes or removes the item and returns what is now true of it. A
    /// failure leaves the key as it was, and the caller is told nothing was
    /// changed only through the value read back, which is the truth Inmost
    /// acts on rather than the result of the attempt.
    public static bool Set(bool enabled)
    {
        try
        {
            // CreateSubKey opens the key writable, or creates it if it is absent.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, true);
            if (key is null)
            {
                Log.Write("login: CreateSubKey returned null, so the Run key is not "
                    + "writable");
                return IsEnabled();
            }
            if (enabled) key.SetValue(OwnedValueName, Command, RegistryValueKind.String);
            else key.DeleteValue(OwnedValueName, false);
            var realized = IsEnabled();
            Log.Write(enabled
                ? $"login: set on realized={realized} command={Command}"
                : $"login: set off realized={realized}");
            return realized;
        }
        catch (Exception fault)
        {
            Log.Write($"login: refused {fault.GetType().Name}: {fault.Message}");
            // After a refused write, the caller gets what the registry holds now, not what was
            // asked for.
            return IsEnabled();
        }
    }

    /// The capability check, run once against the real registry. It writes
    /// the item, removes it, and then restores whatever was there before.
    public static void SelfCheck()
    {
        var before = IsEnabled();
        var written = Set(true);
        // Set returns whether the item is on, so the negation is true only when removal took
        // effect.
        var removed = !Set(false);
        // Writing the earlier value back restores whichever choice the user had, on or off.
        Set(before);
        var restored = IsEnabled() == before;
        Log.Write(written && removed && restored
            ? "window: login item selfcheck ok: written, read back, removed, restored"
            : $"window: login item selfcheck FAILED: on={written} off={removed} "
                + $"restored={restored}");
    }
}
