using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Inmost.Core;

/// <summary>
/// A per-installation secret for the engine's loopback API (the Inmost.Asr host).
///
/// The app binds loopback, which keeps the engine off the network, but that does
/// not keep other local users out: on a multi-user machine any of them could read
/// and transcribe while we are running. A random token written to the app data
/// folder, readable by its owner only, closes that without changing the wire
/// contract.
///
/// Written by us on first launch rather than by the installer, so an in-place
/// update or a pre-existing install converge without a migration step.
/// </summary>
public static class EngineToken
{
    /// <summary>The token, creating it the first time this installation runs.</summary>
    /// <remarks>Empty if the file cannot be written - the loopback then stays open, which is the previous behaviour rather than a dead app.</remarks>
    public static string Ensure()
    {
        try
        {
            var file = InmostPaths.TokenFile;
            if (File.Exists(file))
            {
                var existing = File.ReadAllText(file).Trim();
                // A token shorter than 16 characters is treated as missing and replaced.
                if (existing.Length >= 16)
                {
                    return existing;
                }
            }

            // 24 random bytes become 48 lower-case hex characters.
            var bytes = RandomNumberGenerator.GetBytes(24);
            var token = Convert.ToHexString(bytes).ToLowerInvariant();
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(InmostPaths.Root);
            File.WriteAllText(file, token);

            try
            {
                // Owner only: not every local account can read it, and the engine is a child of this
                // process rather than its own account, so it reads the same way we do.
                if (OperatingSystem.IsWindows())
                {
                    var info = new FileInfo(file);
                    var security = info.GetAccessControl();
                    var owner = WindowsIdentity.GetCurrent().User;
                    // Drops inherited rules, so only the rule added below grants access.
                    security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                    if (owner is not null)
                    {
                        security.AddAccessRule(new FileSystemAccessRule(
                            owner,
                            FileSystemRights.FullControl,
                            AccessControlType.Allow));
                    }
                    info.SetAccessControl(security);
                }
            }
            catch
            {
                // A filesystem without ACLs still works; the token file is not the user's data.
            }

            // The token is returned even when the owner-only permission could not be set.
            return token;
        }
        catch (Exception error)
        {
            Log.Write($"engine: no token file ({error.GetType().Name}); loopback is unauthenticated");
            // Empty, not an exception: the app keeps running without a token.
            return string.Empty;
        }
    }
}
