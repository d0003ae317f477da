using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Inmost.Core;

namespace Inmost_Windows.Host;

/// <summary>
/// The account server at <see cref="Accounts.LicenseBase"/>. It is the licence server: the plan this
/// PC dictates under comes only from its answers, read with Core's <see cref="Accounts"/> readers.
/// A refusal carries its code in <c>error</c> and is mapped through <see cref="Accounts.Refusal"/>;
/// a server that does not answer at all is <see cref="AccountRefusal.Unreachable"/>.
/// </summary>
public static class AccountClient
{
    // Every path and field the server is asked with, in one place. Requests are JSON; a signed-in
    // call carries "Authorization: Bearer <token>". A refused call answers a non-2xx status with
    // {"error": "<code>"}.

    /// <summary>POST {"email"}: mails a sign-in code to the address.</summary>
    private const string SendCodePath = "/send-code";

    /// <summary>POST {"email", "code"}: answers {"token", "expires_at", "account"}.</summary>
    private const string SignInPath = "/sign-in";

    /// <summary>GET with the session: answers {"account"}.</summary>
    private const string MePath = "/me";

    /// <summary>POST with the session: ends it on the server.</summary>
    private const string SignOutPath = "/sign-out";

    /// <summary>
    /// One client for every call. A timeout surfaces as TaskCanceledException, which counts as no
    /// answer.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<AccountRefusal> SendCodeAsync(string address)
    {
        var (_, refusal) = await SendAsync(HttpMethod.Post, SendCodePath, null, new { email = address });
        return refusal;
    }

    /// <summary>A reply that does not hold both a token and an account is not a sign-in.</summary>
    public static async Task<(AccountSession? Session, AccountView? View, AccountRefusal Refusal)> SignInAsync(
        string address, string code)
    {
        var (body, refusal) = await SendAsync(HttpMethod.Post, SignInPath, null, new { email = address, code });
        if (refusal != AccountRefusal.None) return (null, null, refusal);
        if (Accounts.ReadSignIn(body) is { } signedIn) return (signedIn.Session, signedIn.View, AccountRefusal.None);
        Log.Write("account: the sign-in answer held no session");
        return (null, null, AccountRefusal.Refused);
    }

    /// <summary>Asks the server who the session belongs to; only a readable account confirms it.</summary>
    public static async Task<(AccountView? View, AccountRefusal Refusal)> MeAsync(AccountSession session)
    {
        var (body, refusal) = await SendAsync(HttpMethod.Get, MePath, session, null);
        if (refusal != AccountRefusal.None) return (null, refusal);
        return Accounts.ReadAccount(body) is { } view ? (view, AccountRefusal.None) : (null, AccountRefusal.Refused);
    }

    /// <summary>Tells the server; the PC has already forgotten the session whatever it answers.</summary>
    public static async Task SignOutAsync(AccountSession session)
    {
        var (_, refusal) = await SendAsync(HttpMethod.Post, SignOutPath, session, null);
        Log.Write("account: the server was told of the sign-out (" + refusal + ")");
    }

    /// <summary>
    /// One exchange. A 2xx gives its body and no refusal; any other status is a refusal, a plain one
    /// when the body names no code.
    /// </summary>
    private static async Task<(string Body, AccountRefusal Refusal)> SendAsync(
        HttpMethod method, string path, AccountSession? session, object? fields)
    {
        try
        {
            using var request = new HttpRequestMessage(method, Accounts.LicenseBase + path);
            if (session is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            if (fields is not null)
                request.Content = new StringContent(JsonSerializer.Serialize(fields), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return (body, AccountRefusal.None);
            var refusal = Accounts.Refusal(ErrorCode(body));
            Log.Write($"account: {path} refused with {(int)response.StatusCode} ({refusal})");
            return (body, refusal == AccountRefusal.None ? AccountRefusal.Refused : refusal);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            Log.Write($"account: no answer to {path} ({error.GetType().Name})");
            return (string.Empty, AccountRefusal.Unreachable);
        }
    }

    /// <summary>The code in a refusal's <c>error</c>, or null when the body is not JSON or names none.</summary>
    private static string? ErrorCode(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var code) && code.ValueKind == JsonValueKind.String
                ? code.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
