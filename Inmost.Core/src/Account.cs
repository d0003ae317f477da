using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Inmost.Core;

/// <summary>Reading and writing what the account server answers with when a session is right, and the
/// words the UI reads back.</summary>
public static class Accounts
{
    /// <summary>Where the account server lives.</summary>
    public const string LicenseBase = "https://accounts.example";

    /// <summary>What a sign-in gives back: the token the apps carry, for how long, next to the account
    /// the UI can describe without making a second round trip.</summary>
    public static (AccountSession Session, AccountView View)? ReadSignIn(string json)
    {
        try
        {
            // The document is disposed on return, so every string is copied out of its elements
            // before then.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("token", out var token) || token.ValueKind != JsonValueKind.String
                || token.GetString() is not { Length: > 0 } value)
                return null;

            // A missing or unreadable expires_at does not reject the sign-in; the session is given
            // seven days from now instead.
            var when = root.TryGetProperty("expires_at", out var stamp) && When(stamp, out var seen)
                ? seen
                : DateTimeOffset.UtcNow.AddDays(7);
            var view = root.TryGetProperty("account", out var account) ? ReadAccountElement(account) : null;
            // A token without a readable account is dropped as a whole, so the caller never holds
            // a session it cannot describe.
            return view is null ? null : (new AccountSession(value, when), view);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Who the session belongs to and what they may do, or <c>null</c> when the answer does not
    /// describe an account.</summary>
    public static AccountView? ReadAccount(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            return root.TryGetProperty("account", out var account) ? ReadAccountElement(account) : null;
        }
        catch (JsonException)
        {
            return null; // not right, so nobody is read back in
        }
    }

    /// <summary>The session that was saved last. Expiry is not judged here: the caller checks
    /// <see cref="AccountSession.IsLive"/> against its own clock.</summary>
    public static AccountSession? ReadSession(string json)
    {
        // Blank input is turned away before parsing, so an empty saved file reads as no session.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("token", out var token) || token.ValueKind != JsonValueKind.String
                || token.GetString() is not { Length: > 0 } value)
                return null;
            // A missing or unreadable expiry becomes MinValue, which IsLive always reports as not
            // live.
            var when = root.TryGetProperty("expires_at", out var stamp) && When(stamp, out var seen)
                ? seen : DateTimeOffset.MinValue;
            return new AccountSession(value, when);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// With a null view, account is written as JSON null. ReadSession still reads the result back,
    /// but ReadSignIn and ReadAccount return null for it.
    /// </summary>
    public static string WriteSignIn(AccountSession session, AccountView? view) =>
        JsonSerializer.Serialize(new
        {
            token = session.Token,
            expires_at = session.ExpiresAt,
            account = view is null ? null : new
            {
                id = view.Id,
                identities = view.Identities.Select(identity => new
                {
                    email = identity.Email,
                    provider = identity.Provider,
                    email_address = identity.Email,
                }),
                license = new { id = view.Id, plan = view.Plan, until = view.Until },
            },
        });

    /// <summary>Maps an error code from the server to the refusal the UI shows. Any code this mapping
    /// does not know is a plain refusal.</summary>
    public static AccountRefusal Refusal(string? code) => code switch
    {
        null or "" => AccountRefusal.None,
        "no_session" or "expired" => AccountRefusal.SignedOut,
        "identity_taken" => AccountRefusal.Taken,
        "too_many_codes" or "too_many_accounts" => AccountRefusal.TooMany,
        "bad_email" => AccountRefusal.BadAddress,
        "bad_code" => AccountRefusal.BadCode,
        "email_failed" => AccountRefusal.MailFailed,
        _ => AccountRefusal.Refused,
    };

    /// <summary>
    /// None, and any value not listed, gives an empty sentence.
    /// </summary>
    public static string Sentence(AccountRefusal refusal) => refusal switch
    {
        AccountRefusal.SignedOut => "Signed out. Sign in again.",
        AccountRefusal.Taken => "That email is on another account.",
        AccountRefusal.TooMany => "Too many tries. Wait an hour.",
        AccountRefusal.BadAddress => "That does not look like an email.",
        AccountRefusal.BadCode => "That code is not right.",
        AccountRefusal.MailFailed => "The code could not be sent. Try again.",
        AccountRefusal.Refused => "Windows could not sign in.",
        AccountRefusal.Unreachable => "No answer. Check the connection.",
        _ => string.Empty,
    };

    public static string State(AccountView? view) => view is null ? "Not signed in" : "Signed in";

    /// <summary>
    /// Stamps that carry an offset are moved to offset zero, so 10:00+02:00 reads as 08:00+00:00.
    /// </summary>
    private static bool When(JsonElement element, out DateTimeOffset when)
    {
        when = default;
        return element.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(element.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out when);
    }

    private static AccountView? ReadAccountElement(JsonElement account)
    {
        // Anything but an object with a string id is not an account.
        if (account.ValueKind != JsonValueKind.Object) return null;
        if (!account.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String) return null;

        var identities = new List<AccountIdentity>();
        if (account.TryGetProperty("identities", out var ways) && ways.ValueKind == JsonValueKind.Array)
            foreach (var way in ways.EnumerateArray())
            {
                // A malformed entry or one without a provider is skipped, not allowed to fail the
                // whole account.
                if (way.ValueKind != JsonValueKind.Object) continue;
                var provider = way.TryGetProperty("provider", out var named) && named.ValueKind == JsonValueKind.String
                    ? named.GetString() ?? string.Empty : string.Empty;
                if (provider.Length == 0) continue;
                var email = way.TryGetProperty("email", out var address) && address.ValueKind == JsonValueKind.String
                    ? address.GetString() : null;
                identities.Add(new AccountIdentity(provider, email));
            }

        // Without a license object both stay null, and PlanLabel then reads "No plan".
        string? plan = null, until = null;
        if (account.TryGetProperty("license", out var right) && right.ValueKind == JsonValueKind.Object)
        {
            if (right.TryGetProperty("plan", out var name) && name.ValueKind == JsonValueKind.String)
                plan = name.GetString();
            if (right.TryGetProperty("until", out var ends) && ends.ValueKind == JsonValueKind.String)
                until = ends.GetString();
        }

        // GetString returns null only for a JSON null, and id is already known to be a string
        // here.
        return new AccountView(id.GetString() ?? string.Empty, identities, plan, until);
    }
}

/// <summary>How a Google sign-in went, as read back from the address it handed back.</summary>
/// <param name="Token">Set when Google let the PC in.</param>
/// <param name="ExpiresAt">The session's end as the server wrote it, or null when it did not.</param>
/// <param name="State">The value the PC sent, echoed back.</param>
/// <param name="Error">Set when the flow stopped.</param>
public sealed record AccountHandback(string? Token, string? ExpiresAt, string? State, string? Error)
{
    /// <summary>
    /// A token that comes with an error is not a session; IsRefusal wins.
    /// </summary>
    public bool IsSession => Token is { Length: > 0 } && Error is null;

    public bool IsRefusal => Error is { Length: > 0 };

    /// <summary>The sentence the window shows when the flow did not finish; a code this does not know
    /// yet still says something true.</summary>
    public string Sentence => Error switch
    {
        "access_denied" => "Google was not signed in, so the PC is not signed in either.",
        "identity_taken" => "That Google account belongs to another Inmost account.",
        "too_many_accounts" => "That identity already holds its share of Inmost accounts.",
        "bad_token" => "Google's answer was not one this app can accept.",
        "not_built" => "Signing in with Google is not set up on our side yet.",
        _ => "Google did not finish signing this PC in. Try it again.",
    };

    /// <summary>Reads an address or a bare fragment back: a finished sign-in will have a token, a refused
    /// one will have an <c>error</c>, and an empty input will have neither.</summary>
    public static AccountHandback Read(string? urlOrFragment)
    {
        if (string.IsNullOrWhiteSpace(urlOrFragment))
            return new AccountHandback(null, null, null, null);

        var fragment = urlOrFragment;
        // Only the text after the first '#' is read; with no '#' the whole input is taken as the
        // fragment.
        var at = fragment.IndexOf('#');
        if (at >= 0) fragment = fragment[(at + 1)..];

        // Names are matched exactly, so "Token" is not read as the token.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in fragment.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var cut = pair.IndexOf('=');
            // Pairs with no '=' or an empty name are ignored.
            if (cut <= 0) continue;
            var name = pair[..cut];
            // '+' is turned into a space before unescaping, so an encoded %2B stays a plus:
            // "a+b%2Bc" becomes "a b+c".
            var value = Uri.UnescapeDataString(pair[(cut + 1)..].Replace('+', ' '));
            // Empty values are dropped, so "error=" leaves Error null and does not block
            // IsSession. A later repeat of a name overwrites the earlier one.
            if (value.Length > 0) values[name] = value;
        }

        return new AccountHandback(
            values.GetValueOrDefault("token"), values.GetValueOrDefault("expires_at"),
            values.GetValueOrDefault("state"), values.GetValueOrDefault("error"));
    }
}

/// <summary>One way in the account can be signed in with, already mapped to the words a person reads.</summary>
public sealed record AccountIdentity(string Provider, string? Email)
{
    /// <summary>What the way in is, for people rather than for the wire.</summary>
    public string Label => Provider.ToLowerInvariant() switch
    {
        "email" => Email ?? "Email",
        "apple" => "Apple",
        "google" => "Google",
        _ => Provider,
    };
}

/// <summary>The account as the server describes it. <c>Plan</c> is what the plate shows and
/// <c>until</c> is the day it stops being true.</summary>
public sealed record AccountView(string Id, IReadOnlyList<AccountIdentity> Identities, string? Plan, string? Until)
{
    /// <summary>
    /// The first email identity's address comes first. If that identity has no address, the first
    /// identity's label is used, and with no identities at all the text is "Signed in".
    /// </summary>
    public string Address =>
        Identities.FirstOrDefault(identity => identity.Provider.Equals("email", StringComparison.OrdinalIgnoreCase))?.Email
        ?? Identities.FirstOrDefault()?.Label
        ?? "Signed in";

    /// <summary>
    /// Matching is on the lowered name, so "PRO" shows "Pro". Unknown plans are shown lowered, so
    /// "Team" shows "team".
    /// </summary>
    public string PlanLabel => Plan?.ToLowerInvariant() switch
    {
        "" or null => "No plan",
        "included" => "Included",
        "cloud" => "Cloud",
        "pro" => "Pro",
        var named => named,
    };
}

/// <summary>The token the apps authorise refreshes against. Equality is by value: a session written
/// and read straight back compares equal.</summary>
public sealed record AccountSession(string Token, DateTimeOffset ExpiresAt)
{
    /// <summary>Live means the token is not blank and has more than a minute left.</summary>
    public bool IsLive(DateTimeOffset now) => Token.Length > 0 && ExpiresAt > now.AddMinutes(1);

    /// <summary>
    /// The time is shown in the session's own offset, not converted to local time.
    /// </summary>
    public string Describe() => $"until {ExpiresAt:yyyy-MM-dd HH:mm}";
}
