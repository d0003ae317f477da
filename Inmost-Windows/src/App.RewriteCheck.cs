using System.Net;
using System.Net.Sockets;
using System.Threading;
using Inmost.Core;

namespace Inmost_Windows;

public partial class App
{
    /// <summary>
    /// Sends takes through the same rewrite path a dictation uses to a listener on a loopback
    /// port the check picks, which answers as the rewrite host does. A tidy of the sentence
    /// comes back as the tidy; an answer that turns the sentence round, and a port with nothing
    /// listening, leave the take as dictated. Each request has to arrive whole, carrying the
    /// chosen style's prompt and the sentence.
    /// </summary>
    private async void RunRewriteCheck()
    {
        _probeOnly = true;
        var code = 1;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var style = Settings!.ParsedRewriteStyle();
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            Log.Write($"rewrite-test: port={port} style={style.Id}");

            // One take, one request: the listener reads it and answers what the model said.
            async Task<(string Out, bool Heard)> Take(string text, Func<string, string> model)
            {
                var take = TakeRewriteAsync(text, port);
                bool heard;
                using (var client = await listener.AcceptTcpClientAsync(deadline.Token))
                using (var stream = client.GetStream())
                {
                    var (body, whole) = await ReadRequestAsync(stream);
                    var (system, user) = RewriteContract.ParseMessages(body);
                    heard = whole && system == RewriteClean.PromptFor(style) && user == RewriteClean.PromptText(text);
                    await WriteReplyAsync(stream, RewriteContract.AnswerJson(model(user), "rewrite-test"));
                }
                return (await take, heard);
            }

            // The model capitalises the sentence it was sent and ends it with a period.
            const string said = "um we ship the build on friday";
            static string Tidy(string user) => char.ToUpperInvariant(user[0]) + user[1..] + ".";
            var tidy = Tidy(RewriteClean.PromptText(said));
            var (tidied, tidyHeard) = await Take(said, Tidy);
            Log.Write($"rewrite-test: tidy out=\"{tidied}\" heard={tidyHeard} kept={tidied == tidy}");

            var (turned, turnedHeard) = await Take(said, _ => "We do not ship the build on Friday.");
            Log.Write($"rewrite-test: turned round out=\"{turned}\" heard={turnedHeard} dictated={turned == said}");

            listener.Stop();
            var unheard = await TakeRewriteAsync(said, port);
            Log.Write($"rewrite-test: nothing listening out=\"{unheard}\" dictated={unheard == said}");

            code = tidied == tidy && tidyHeard && turned == said && turnedHeard && unheard == said ? 0 : 1;
            Log.Write($"rewrite-test: verdict={(code == 0 ? "pass" : "fail")}");
        }
        catch (Exception e)
        {
            Log.Write($"rewrite-test: failed {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            listener.Stop();
            Shutdown(code);
        }
    }
}
