using System.IO;
using Inmost.Core;

namespace Inmost_Windows.Host;

/// <summary>
/// The session this PC signed in with, kept in the account file so the account page and the trial
/// gate read the same thing after a restart. The server is still the one that grants the plan: this
/// only remembers what it answered.
/// </summary>
public static class AccountSessionStore
{
    /// <summary>
    /// The saved session and the account it described, or null when nothing readable is saved. The
    /// view is read on its own, so a session saved without an account still loads; expiry is the
    /// caller's to judge.
    /// </summary>
    public static (AccountSession Session, AccountView? View)? Load()
    {
        string json;
        try
        {
            // A missing file is the signed-out state, not a fault.
            if (!File.Exists(InmostPaths.AccountFile)) return null;
            json = File.ReadAllText(InmostPaths.AccountFile);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Write("account: could not read the saved session (" + error.GetType().Name + ")");
            return null;
        }
        return Accounts.ReadSession(json) is { } session ? (session, Accounts.ReadAccount(json)) : null;
    }

    public static void Save(AccountSession session, AccountView? view)
    {
        try
        {
            Directory.CreateDirectory(InmostPaths.Root);
            File.WriteAllText(InmostPaths.AccountFile, Accounts.WriteSignIn(session, view));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Write("account: could not save the session (" + error.GetType().Name + ")");
        }
    }

    /// <summary>Forgets the session on this PC; a missing file already counts as cleared.</summary>
    public static void Clear()
    {
        try
        {
            if (File.Exists(InmostPaths.AccountFile)) File.Delete(InmostPaths.AccountFile);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Write("account: could not clear the saved session (" + error.GetType().Name + ")");
        }
    }
}
