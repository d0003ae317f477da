using System.Diagnostics;
using Inmost.Core;

namespace Inmost_Windows.Host;

/// Reads Windows' microphone privacy consent so Inmost can tell the man when
/// the permission is the reason he hears nothing, and name that permission. The
/// facts live in the capability consent store: a per-user answer under
/// Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\
/// ConsentStore\microphone, overlaid by the switch at its root that refuses the
/// microphone to every app. WasapiCapture speaks WASAPI and never asks this, so
/// without this seam a refused microphone is indistinguishable from silence.
///
/// A desktop application is listed under NonPackaged rather than under its own
/// value: its subkey name is its path with every backslash replaced by a hash.
/// The reading is strictly read-only and asking is never attempted here,
/// because the question can only be put from a packaged identity, which an
/// unpackaged desktop application does not have.
internal static class MicPermission
{
    /// <summary>
    /// As an int this value is negative, and new nint sign-extends it on 64-bit. That sign-extended
    /// value is how Windows defines the predefined handle.
    /// </summary>
    private const int HkeyCurrentUser = unchecked((int)0x80000001);
    private const int KeyRead = 0x20019;
    private const int RegSz = 1;
    private const string ConsentStoreRoot =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// The current state of the consent. The answer at the root of the store is
    /// read before the app's own answer because it refuses every app.
    public static MicConsent Read()
    {
        try
        {
            var lockedOut = ReadValue(ConsentStoreRoot);
            // A refusal at the root decides the result whatever the app's own answer says.
            if (lockedOut is not null && lockedOut.Equals("Deny", StringComparison.OrdinalIgnoreCase))
                return MicConsent.Denied;

            var path = Environment.ProcessPath;
            // Without the process path, the app's subkey cannot be named.
            if (string.IsNullOrEmpty(path)) return MicConsent.Unknown;

            // For example, C:\Apps\Inmost.exe becomes C:#Apps#Inmost.exe.
            var subKey = ConsentStoreRoot + @"\NonPackaged\" + path.Replace('\\', '#');
            var answer = ReadValue(subKey);
            // No recorded answer means NotAsked. Any word other than Allow or Deny reads as
            // Unknown.
            return answer is null ? MicConsent.NotAsked
                : answer.Equals("Allow", StringComparison.OrdinalIgnoreCase) ? MicConsent.Granted
                : answer.Equals("Deny", StringComparison.OrdinalIgnoreCase) ? MicConsent.Denied
                : MicConsent.Unknown;
        }
        catch (Exception fault)
        {
            Log.Write($"permission: could not read the microphone consent "
                + $"({fault.GetType().Name})");
            return MicConsent.Unknown;
        }
    }

    /// The raw answer Windows holds for the microphone for this copy, or null
    /// when none is recorded. A refusal at the root of the store is returned
    /// first, because it overrides the app's own answer.
    public static string? Answer()
    {
        try
        {
            var lockedOut = ReadValue(ConsentStoreRoot);
            if (lockedOut is not null && lockedOut.Equals("Deny", StringComparison.OrdinalIgnoreCase))
                return "Deny";

            var path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path)) return null;
            // The raw word is returned unchanged here, unlike Read, which maps it onto MicConsent.
            return ReadValue(ConsentStoreRoot + @"\NonPackaged\" + path.Replace('\\', '#'));
        }
        catch (Exception fault)
        {
            Log.Write($"permission: could not read the microphone consent "
                + $"({fault.GetType().Name})");
            return null;
        }
    }

    /// The answer held at the root of the consent store, for every app, or
    /// null when there is none recorded.
    public static string? MachineAnswer()
    {
        try
        {
            return ReadValue(ConsentStoreRoot);
        }
        catch (Exception fault)
        {
            Log.Write($"permission: could not read the machine consent "
                + $"({fault.GetType().Name})");
            return null;
        }
    }

    /// Whether Windows has recorded an answer for this copy: the consent store
    /// lists an application only after Windows has seen it, and an unpackaged
    /// desktop application is absent until it opens the microphone once.
    public static bool IsRegistered()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path)) return false;
            var subKey = ConsentStoreRoot + @"\NonPackaged\" + path.Replace('\\', '#');
            // Any recorded string counts, whatever it says, and the root answer is not consulted
            // here.
            return ReadValue(subKey) is not null;
        }
        catch (Exception fault)
        {
            Log.Write($"permission: could not read whether Windows lists the app "
                + $"({fault.GetType().Name})");
            return false;
        }
    }

    public static string Label(MicConsent consent) => consent switch
    {
        MicConsent.Granted => MicGrant.Label(GrantState.Allowed),
        MicConsent.Denied => MicGrant.Label(GrantState.Blocked),
        MicConsent.NotAsked => MicGrant.Label(GrantState.NotUsed),
        _ => MicGrant.Label(GrantState.Unknown),
    };

    /// Opens Windows' microphone privacy page, the place a man goes when an
    /// application listed there asks and is silent. Returns whether the page
    /// was asked for, which is not whether anything minds.
    public static bool OpenSettings()
    {
        try
        {
            // With UseShellExecute the URI is handed to the shell. Without it, Process.Start would
            // try to run the URI as a file.
            Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone")
            {
                UseShellExecute = true,
            });
            Log.Write("permission: opened ms-settings:privacy-microphone");
            return true;
        }
        catch (Exception fault)
        {
            Log.Write($"permission: could not open the privacy page "
                + $"({fault.GetType().Name})");
            return false;
        }
    }

    /// Reads the string value Windows keeps in a consent key, or null when the
    /// key or the value is not there, which is the common case and not an
    /// error. The value is UTF-16 with no length prefix and carries what would
    /// be a terminating null, so the size Windows gives back is trimmed to the
    /// characters the word is made of.
    private static string? ReadValue(string subKey)
    {
        // Every nonzero status, not-found included, reads as "no answer".
        if (NativeMethods.RegOpenKeyExW(new nint(HkeyCurrentUser), subKey, 0, KeyRead, out var key)
            != 0)
        {
            return null;
        }
        try
        {
            var byteLength = 0;
            // With a null buffer, the first call reports only the type and the size in bytes.
            if (NativeMethods.RegQueryValueExW(key, "Value", nint.Zero, out var type, null, ref byteLength)
                != 0)
            {
                return null;
            }
            // Only string values are accepted, and 0 or 1 byte cannot hold even one UTF-16
            // character.
            if (type != RegSz || byteLength <= 1) return null;

            var buffer = new byte[byteLength];
            // The second call fills the buffer and sets byteLength to the count actually written.
            if (NativeMethods.RegQueryValueExW(key, "Value", nint.Zero, out _, buffer, ref byteLength) != 0)
                return null;
            return System.Text.Encoding.Unicode
                .GetString(buffer, 0, Math.Max(0, byteLength - sizeof(char)))
                .TrimEnd('\0');
        }
        finally
        {
            // The handle is closed on every path once the open has succeeded, including the early
            // returns.
            NativeMethods.RegCloseKey(key);
        }
    }
}
