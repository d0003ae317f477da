// Inmost.Rewrite: a stand-in for the rewrite model host the app starts (W/RewriteHost.cs), which is
// not in this code base. Core's RewriteServer does the serving; this host gives it an
// IRewriteModel over LLamaSharp with the gguf file it is given.

using System.Diagnostics;
using System.Text;
using Inmost.Core;
using LLama;
using LLama.Common;
using LLama.Sampling;

namespace Inmost.Rewrite;

/// <summary>
/// Started as <c>Inmost.Rewrite --model &lt;.gguf&gt; --port 8021 --idle-minutes 60</c>. What it
/// writes on its console is what the app forwards into its log.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var path = Arg(args, "--model");
        var port = int.TryParse(Arg(args, "--port"), out var given) ? given : RewriteContract.Port;
        var idle = int.TryParse(Arg(args, "--idle-minutes"), out var minutes)
            ? TimeSpan.FromMinutes(minutes)
            : RewriteContract.IdleTimeout;
        // Without a model there is nothing to serve: the app's wait for /health runs out.
        if (path is null || !File.Exists(path))
        {
            Console.Error.WriteLine($"rewrite: no model file at '{path}' (Inmost.Rewrite --model <.gguf> --port <port>)");
            return 1;
        }

        LlamaModel model;
        try
        {
            model = new LlamaModel(path);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine($"rewrite: could not load {path} ({error.GetType().Name}: {error.Message})");
            return 1;
        }

        using var server = new RewriteServer(model, port, EngineToken.Ensure());
        server.Start();
        Console.WriteLine($"rewrite: serving {model.ModelName} on 127.0.0.1:{server.Port}, loaded in {model.LoadSeconds:0.0}s");

        // Ends on /quit, or once no question has come for the idle time.
        while (!server.QuitRequested.IsCompleted && DateTime.UtcNow - model.LastAskedUtc < idle)
        {
            await Task.WhenAny(server.QuitRequested, Task.Delay(TimeSpan.FromSeconds(30)));
        }
        Console.WriteLine(server.QuitRequested.IsCompleted
            ? "rewrite: asked to quit"
            : $"rewrite: no question for {idle.TotalMinutes:0} minutes; stopping");
        return 0;
    }

    private static string? Arg(string[] args, string name)
    {
        var at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }
}

/// <summary>
/// One gguf loaded once; each question is answered in a fresh context through the model's own
/// chat template, so no take leaks into the next.
/// </summary>
internal sealed class LlamaModel : IRewriteModel
{
    private readonly LLamaWeights _weights;
    private readonly ModelParams _parameters;

    public LlamaModel(string path)
    {
        var clock = Stopwatch.StartNew();
        // A system note and one take, with an answer about as long: 4096 tokens hold that, where
        // the model's own training length could ask for gigabytes of cache.
        _parameters = new ModelParams(path)
        {
            ContextSize = 4096,
            Threads = Math.Max(1, Environment.ProcessorCount / 2),
        };
        _weights = LLamaWeights.LoadFromFile(_parameters);
        ModelName = Path.GetFileName(path);
        Threads = _parameters.Threads ?? 0;
        LoadSeconds = clock.Elapsed.TotalSeconds;
        // The idle time runs from the load until the first question.
        LastAskedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// The file name, not the path: RewriteHost compares file names, and RewriteServer writes
    /// this into its JSON as it is.
    /// </summary>
    public string ModelName { get; }
    public int Threads { get; }
    public double LoadSeconds { get; }
    public DateTime LastAskedUtc { get; private set; }

    public async Task<(string, double)> AnswerAsync(string system, string user, CancellationToken cancel = default)
    {
        LastAskedUtc = DateTime.UtcNow;
        var clock = Stopwatch.StartNew();
        var executor = new StatelessExecutor(_weights, _parameters) { ApplyTemplate = true, SystemMessage = system };
        var inference = new InferenceParams
        {
            // The bound RewriteClean.Payload asks for, and its temperature 0.
            MaxTokens = Math.Max(64, user.Length / 2),
            SamplingPipeline = new DefaultSamplingPipeline { Temperature = 0 },
        };
        var answer = new StringBuilder();
        await foreach (var piece in executor.InferAsync(user, inference, cancel))
        {
            answer.Append(piece);
        }
        return (answer.ToString().Trim(), clock.Elapsed.TotalSeconds);
    }
}
