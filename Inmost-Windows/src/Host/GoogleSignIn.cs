using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Inmost.Core;

namespace Inmost_Windows.Host;

/// <summary>
/// Signing an Inmost account in with Google, done in the person's own browser.
///
/// The browser is opened on the sign-in page with the port of a listener on
/// 127.0.0.1 and a state that is fresh per run. When Google has answered, the
/// page sends the browser back to that listener. The answer arrives in the
/// URL fragment, which never reaches a server, so a small landing page moves
/// it into a POST body. The state inside it is compared before anything is
/// believed, and the session is only accepted once the account service has
/// confirmed it.
/// </summary>
public static class GoogleSignIn
{
    /// <summary>Where the browser opens.</summary>
    public const string PageUrl = "https://signin.example/google";

    /// <summary>The path the browser is sent back to with the answer in its
    /// fragment.</summary>
    public const string Landing = "/inmost-account";

    /// <summary>The path the landing page posts the fragment to.</summary>
    public const string Callback = "/inmost-account/claim";

    /// <summary>
    /// This is one deadline for the whole wait, not per connection. When it passes, WaitAsync
    /// returns null and the run ends as not finished.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromMinutes(5);

    /// <param name="Session">null unless the account service confirmed it.</param>
    /// <param name="View">What that service said about this account.</param>
    /// <param name="Refusal">
    /// Why the sign-in did not finish, already a sentence for the dialog.
    /// </param>
    public sealed record Result(
        AccountSession? Session,
        AccountView? View,
        string? Refusal);

    /// <summary>
    /// Runs the whole sign-in. Each way it can end is reported as a Result.
    /// This opens the person's browser, so nothing here happens without them
    /// choosing Google.
    /// </summary>
    public static async Task<Result> RunAsync()
    {
        // Port 0 lets the system pick a free port. The loopback address keeps the listener off the
        // network.
        var listener = new TcpListener(IPAddress.Loopback, port: 0);
        try { listener.Start(); }
        catch (SocketException error)
        {
            Log.Write($"google: no loopback port ({error.SocketErrorCode})");
            return new Result(null, null, "This PC would not open a port for the answer.");
        }

        using var _ = listener;
        // The port has to be read after Start, because only then is LocalEndpoint bound to the
        // port the system chose.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var state = State();
        // The port is digits and the state is base64url, so neither needs escaping in the query.
        var opened = Open($"{PageUrl}?port={port}&state={state}");
        if (!opened)
        {
            return new Result(null, null,
                "No browser would open, so Google cannot sign this PC in.");
        }

        var answered = await WaitAsync(listener, state, Patience);
        if (answered is null)
        {
            return new Result(null, null, "The browser did not finish the sign-in.");
        }
        var (handback, status) = answered.Value;

        // The page reported an error instead of a session.
        if (handback.Error is not null)
        {
            Log.Write($"google: the page said {handback.Error}");
            return new Result(null, null, handback.Sentence);
        }

        // An answer without a session ends here with what the page said.
        if (!handback.IsSession)
        {
            return new Result(null, null, handback.Sentence);
        }

        // A matching state is not enough on its own. The session is returned only after
        // ConfirmAsync hears from the account service.
        return await ConfirmAsync(handback);
    }

    /// <summary>
    /// Opens url in the person's default browser.
    /// </summary>
    private static bool Open(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, which opens the default browser; without
            // it the URL would be started as a program. Disposing the Process object does not
            // close the browser.
            using var process = Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            // No default browser association, or the shell would not take it.
            Log.Write("google: no browser to open (" + error.GetType().Name + ")");
            return false;
        }
    }

    /// <summary>
    /// Reads connections until one carries a Google answer with our state on
    /// it, or the patience runs out. A request that is not the one we are
    /// waiting for is answered and passed over, so stray requests to the port
    /// do not end the sign-in.
    /// </summary>
    private static async Task<(AccountHandback, int)?> WaitAsync(
        TcpListener listener, string state, TimeSpan patience)
    {
        // Stray or repeated connections do not extend this deadline, so the loop ends at most five
        // minutes after it starts.
        using var giveUp = new CancellationTokenSource(patience);
        while (!giveUp.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(giveUp.Token); }
            catch (OperationCanceledException) { break; }
            catch (Exception error)
                when (error is SocketException or ObjectDisposedException or InvalidOperationException)
            { break; }

            using var exchange = client;
            // Each connection gets at most 10 seconds to deliver its request, and never more than
            // the overall deadline leaves.
            using var request = CancellationTokenSource.CreateLinkedTokenSource(giveUp.Token);
            request.CancelAfter(TimeSpan.FromSeconds(10));
            (string Method, string Target, string Body)? read;
            // A connection that sends nothing in its 10 seconds, as a browser's preconnect does,
            // or that resets mid-request is dropped, and the wait goes on.
            try { read = await ReadRequestAsync(exchange, request.Token); }
            catch (Exception error) when (error is OperationCanceledException or IOException or SocketException)
            { continue; }
            // An empty connection or a request line with no target is dropped without an answer.
            if (read is null) continue;
            var path = PathOf(read.Value.Target);

            // Serving the landing page does not end the wait. Its script then sends the POST this
            // loop is waiting for.
            if (path == Landing && read.Value.Method == "GET")
            {
                await AnswerAsync(exchange, 200, "text/html; charset=utf-8", LandingPage());
                continue;
            }

            if (path != Callback || read.Value.Method != "POST")
            {
                await AnswerAsync(exchange, 404, "text/plain; charset=utf-8",
                    "Nothing here. Finish the sign-in in the tab that opened.");
                continue;
            }

            // The landing script posts the fragment without its '#', so one is put back before
            // parsing.
            var handback = AccountHandback.Read("#" + read.Value.Body);
            // This is an ordinal comparison, and a claim with no state never equals a minted one.
            if (handback.State != state)
            {
                // A claim minted for some other run, or forged. Refused: the
                // body is not a credential the state did not vouch for.
                Log.Write("google: a claim arrived in a state this PC did not mint");
                await AnswerAsync(exchange, 400, "text/plain; charset=utf-8",
                    "That was not the sign-in this PC started.");
                continue;
            }

            // The landing script shows this text in the tab.
            var said = handback.IsSession ? "Signing this PC in..." : handback.Sentence;
            await AnswerAsync(exchange, 200, "text/plain; charset=utf-8", said);
            // The first claim carrying this run's state ends the wait, whether it holds a session
            // or an error.
            return (handback, 200);
        }

        Log.Write("google: nobody finished in the browser");
        return null;
    }

    /// <summary>
    /// The landing page. A fragment never reaches a server, so its script
    /// takes the fragment, removes it from the address bar and posts it to
    /// the callback, then shows what this app answered.
    /// </summary>
    private static string LandingPage()
    {
        // history.replaceState drops the fragment from the address bar and history before anything
        // is posted. An empty fragment is never posted.
        var script =
@"<script>
(async () => {
  const line = document.getElementById('line');
  const fragment = location.hash.startsWith('#') ? location.hash.slice(1) : location.hash;
  history.replaceState(null, '', location.pathname);
  if (!fragment) { line.textContent = 'Nothing arrived with this page. Start the sign-in again.'; return; }
  try {
    const answer = await fetch('__CALLBACK__', { method: 'POST', body: fragment });
    line.textContent = await answer.text();
  } catch (error) {
    line.textContent = 'This PC did not take the sign-in. Start it again.';
  }
})();
</script>".Replace("__CALLBACK__", Callback, StringComparison.Ordinal);
        return "<!doctype html><html><head><meta charset=\"utf-8\"><title>Inmost</title>"
            + "<style>body{font:16px/1.5 'Segoe UI',sans-serif;margin:3rem auto;max-width:34rem;"
            + "color:#202124}</style></head><body>"
            + "<p id=\"line\">Finishing sign-in...</p>" + script + "</body></html>";
    }

    /// <summary>
    /// The handed-back token is a thing this app believes only once the account
    /// service says so.
    /// </summary>
    private static async Task<Result> ConfirmAsync(AccountHandback handback)
    {
        // A token without a parseable date is a token this app cannot use,
        // whatever the account service says.
        if (!DateTimeOffset.TryParse(handback.ExpiresAt, out var expiresAt))
        {
            Log.Write("google: the session came back without a date this PC can read");
            return new Result(null, null, "The account service answered a session this app cannot read.");
        }

        var session = new AccountSession(handback.Token, expiresAt);
        var (view, refusal) = await AccountClient.MeAsync(session);
        if (view is null || refusal is not AccountRefusal.None)
        {
            Log.Write($"google: the session was not confirmed ({refusal})");
            return new Result(null, null, "The account service did not confirm the sign-in.");
        }
        return new Result(session, view, null);
    }

    // MARK: - Pieces

    /// <summary>
    /// Fresh per run, and usable both as the state value and inside a URL
    /// fragment without any escaping at all.
    /// </summary>
    public static string State() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Mapping '+' and '/' and dropping '=' gives the URL-safe alphabet.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Just enough HTTP/1.1 to read one request: the request line, headers, and
    /// a body the size the browser declared.
    /// </summary>
    private static async Task<(string Method, string Target, string Body)?> ReadRequestAsync(
        TcpClient client, CancellationToken cancel)
    {
        var stream = client.GetStream();
        // ASCII decoding turns each byte into one char, so counting chars below matches
        // Content-Length, which counts bytes.
        var reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false,
            bufferSize: 1024, leaveOpen: true);

        var request = await reader.ReadLineAsync(cancel);
        if (request is null) return null;
        // For "POST /inmost-account/claim HTTP/1.1", parts[0] is the method and parts[1] the
        // target.
        var parts = request.Split(' ');
        if (parts.Length < 2) return null;

        var length = 0;
        string? line;
        // The headers end at the first empty line. Null means the peer closed before that line.
        while ((line = await reader.ReadLineAsync(cancel)) is not null && line.Length > 0)
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            if (!line[..colon].Trim().Equals("content-length", StringComparison.OrdinalIgnoreCase))
                continue;
            // A missing or unreadable Content-Length leaves no body to read. When the header
            // repeats, the last one wins.
            int.TryParse(line[(colon + 1)..].Trim(), out length);
        }

        var body = new StringBuilder();
        var buffer = new char[2048];
        while (body.Length < length)
        {
            // This never asks for more than the declared length still owed.
            var read = await reader.ReadAsync(
                buffer.AsMemory(0, Math.Min(buffer.Length, length - body.Length)), cancel);
            // The peer closed early, so whatever body arrived is returned.
            if (read == 0) break;
            body.Append(buffer, 0, read);
        }
        return (parts[0], parts[1], body.ToString());
    }

    private static string PathOf(string target)
    {
        // "/inmost-account?x=1" gives "/inmost-account".
        var ends = target.IndexOfAny(new[] { '?', '#' });
        return ends < 0 ? target : target[..ends];
    }

    private static async Task AnswerAsync(TcpClient client, int status, string contentType, string body)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            // Content-Length is the UTF-8 byte count, not the char count. Connection: close
            // matches the one request served per connection.
            var head = $"HTTP/1.1 {status} {Reason(status)}\r\nContent-Type: {contentType}\r\n"
                + $"Content-Length: {bytes.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
            await stream.WriteAsync(bytes);
            await stream.FlushAsync();
        }
        catch (Exception error)
            when (error is IOException or SocketException or ObjectDisposedException)
        {
            // A browser that stopped reading is the browser's business.
        }
    }

    private static string Reason(int status) => status switch
    {
        200 => "OK",
        400 => "Bad Request",
        404 => "Not Found",
        _ => "Error",
    };
}
