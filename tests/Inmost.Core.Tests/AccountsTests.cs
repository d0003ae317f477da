using Inmost.Core;
using Xunit;

namespace Inmost.Core.Tests;

public class AccountsTests
{
    // The saved account file as the app's store writes and loads it: WriteSignIn, then ReadSession
    // and ReadAccount on the same text.
    [Fact]
    public void SavedSessionReadsBackWithItsIdentities()
    {
        var session = new AccountSession("t-1", new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero));
        var view = new AccountView("a-1",
            [new AccountIdentity("email", "me@example.com"), new AccountIdentity("google", null)], "pro", "2027-01-01");

        var saved = Accounts.WriteSignIn(session, view);
        var account = Accounts.ReadAccount(saved);

        Assert.Equal(session, Accounts.ReadSession(saved));
        Assert.NotNull(account);
        Assert.Equal("pro", account.Plan);
        Assert.Equal([("email", "me@example.com"), ("google", (string?)null)],
            account.Identities.Select(identity => (identity.Provider, identity.Email)));
    }

    /// <summary>Job 15 as GoogleSignIn reads the fragment its landing page posts back: a finished
    /// sign-in is a session in the state the PC minted, a refused one says why.</summary>
    [Fact]
    public void GoogleHandbackReadsASessionOrARefusal()
    {
        var signedIn = AccountHandback.Read("#" + "token=t-1&expires_at=2026-12-31T08%3A00%3A00Z&state=s-1");
        Assert.Equal(new AccountHandback("t-1", "2026-12-31T08:00:00Z", "s-1", null), signedIn);
        Assert.True(signedIn.IsSession);

        var refused = AccountHandback.Read("#" + "error=access_denied&state=s-1");
        Assert.Equal((false, true, "s-1"), (refused.IsSession, refused.IsRefusal, refused.State));
        Assert.Equal("Google was not signed in, so the PC is not signed in either.", refused.Sentence);
    }

    [Theory]
    [InlineData(null, AccountRefusal.None)]
    [InlineData("expired", AccountRefusal.SignedOut)]
    [InlineData("no_session", AccountRefusal.SignedOut)]
    [InlineData("identity_taken", AccountRefusal.Taken)]
    [InlineData("too_many_codes", AccountRefusal.TooMany)]
    [InlineData("bad_email", AccountRefusal.BadAddress)]
    [InlineData("bad_code", AccountRefusal.BadCode)]
    [InlineData("email_failed", AccountRefusal.MailFailed)]
    [InlineData("server_on_fire", AccountRefusal.Refused)]
    public void ErrorCodesMapToRefusals(string? code, AccountRefusal expected) =>
        Assert.Equal(expected, Accounts.Refusal(code));
}
