using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Inmost.Core;

/// <summary>How long a take may stay on the microphone before it stops itself:
/// the longest auto-stop choice the owner can make, plus a margin,
/// so the cap is reached only when auto-stop and a push to stop have both been
/// ignored.</summary>
public static class TakeLimit
{
    /// <summary>The minutes added above the longest auto-stop choice.</summary>
    public const int MarginMinutes = 2;

    /// <summary>The longest auto-stop choice the owner can make is thirty minutes;
    /// the cap is that plus the margin.</summary>
    public const int DefaultMinutes = 30;

    /// <summary>The cap as the detector counts it, in seconds, worked out from the
    /// longest auto-stop choice a product will list: a product with a
    /// longer one raises the cap with it.</summary>
    public static int Seconds(IReadOnlyCollection<int> autoStopChoices)
    {
        // The search starts at thirty, so an empty list or only shorter choices still give (30 +
        // 2) × 60 = 1920 seconds.
        var longest = DefaultMinutes;
        foreach (var minutes in autoStopChoices)
        {
            if (minutes > longest) longest = minutes;
        }

        // A product listing 60 minutes gets (60 + 2) × 60 = 3720 seconds.
        return (longest + MarginMinutes) * 60;
    }

    /// <summary>What the seconds mean now: the time the take has been
    /// on the microphone has reached the cap.</summary>
    public static TakeEnd Decide(TimeSpan elapsed, TimeSpan cap) => elapsed >= cap ? TakeEnd.Stop : TakeEnd.Continue;
}

/// <summary>A named point a take passed, with the milliseconds from the take key
/// going down. The name says what happened, never what was said.</summary>
public sealed record TakeStage(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("at")] long AtMs);

/// <summary>How one take went, as the log line the owner pastes back reads it.
/// A stage report: 
/// <see cref="Outcome"/> is <see cref="Inserted"/> when the window took the text, else
/// <see cref="Failed"/>, and <see cref="Detail"/> names the stage or finding that
/// stopped it. The numbers are when each stage was reached, in the order the take
/// ran, so a take that stopped early lists fewer of them.</summary>
public sealed class TakeTiming
{
    /// <summary>The take reached the text box.</summary>
    public const string Inserted = "inserted";

    /// <summary>The take stopped before that.</summary>
    public const string Failed = "failed";

    /// <summary>The take key was pressed and the microphone was asked for.</summary>
    public const string PressStage = "press";

    /// <summary>The microphone was holding or drawing audio.</summary>
    public const string CaptureStage = "capture";

    /// <summary>The first buffer of the take arrived.</summary>
    public const string FirstBufferStage = "firstBuffer";

    /// <summary>The take key came up, or the take was ended another way.</summary>
    public const string ReleaseStage = "release";

    /// <summary>Recording stopped and the audio was handed to the transcriber.</summary>
    public const string StopStage = "stop";

    /// <summary>The transcriber answered.</summary>
    public const string AsrStage = "asr";

    /// <summary>The transcriber's words were ready to insert.</summary>
    public const string TextStage = "text";

    /// <summary>The local rewrite was asked for.</summary>
    public const string RewriteStartStage = "rewriteStart";

    /// <summary>The local rewrite answered.</summary>
    public const string RewriteAnswerStage = "rewriteAnswer";

    /// <summary>The window was asked for, given a moment to take each keyboard event, and released.</summary>
    public const string InsertStage = "insert";

    /// <summary>The window reported its text arriving.</summary>
    public const string PasteStage = "paste";

    /// <summary>The order a take's stages happen in, which is the order the log writes them
    /// in, whatever order they were reached.</summary>
    public static readonly IReadOnlyList<string> Order =
    [
        PressStage, CaptureStage, FirstBufferStage, ReleaseStage, StopStage,
        AsrStage, TextStage, RewriteStartStage, RewriteAnswerStage, InsertStage, PasteStage,
    ];

    /// <summary>
    /// Indented output is what ToJson and Save produce. Read uses default options, which still
    /// match through the JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// System.Text.Json creates the object through this constructor and then sets the init
    /// properties. Unset properties keep their defaults: outcome "failed", empty detail, no stages,
    /// no notes.
    /// </summary>
    public TakeTiming()
    {
    }

    /// <summary>
    /// How the take went. <see cref="Inserted"/> or <see cref="Failed"/>.
    /// </summary>
    [JsonPropertyName("outcome")]
    public string Outcome { get; init; } = Failed;

    /// <summary>
    /// What was reached, or what failed.
    /// </summary>
    [JsonPropertyName("detail")]
    public string Detail { get; init; } = string.Empty;

    /// <summary>
    /// When each stage was reached. Milliseconds measured with a monotonic clock, from
    /// the moment the take key went down, in the order the stages happened and never out
    /// of date by a clock being adjusted.
    /// </summary>
    [JsonPropertyName("stages")]
    public IReadOnlyList<TakeStage> Stages { get; init; } = [];

    /// <summary>
    /// Observations that are not stages the take passed through.
    /// </summary>
    [JsonPropertyName("notes")]
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>Whether the take reached the text box.</summary>
    [JsonIgnore]
    public bool DidInsert => Outcome == Inserted;

    /// <summary>The time the last reached stage happened, in milliseconds from the take key
    /// going down, or 0 when nothing was reached.</summary>
    [JsonIgnore]
    public long TotalMs => Stages.Count == 0 ? 0 : Stages.Max(stage => stage.AtMs);

    /// <summary>The recorded moment of the named stage, or null when the take never reached
    /// it.</summary>
    public TakeStage? Stage(string name) => Stages.FirstOrDefault(stage => stage.Name == name);

    /// <summary>Every stage and its millisecond, the readable view of <see cref="ToJson"/>.</summary>
    public string Describe() => string.Join(" · ", Stages.Select(stage => $"{stage.Name} {stage.AtMs} ms"));

    /// <summary>The stages and any notes on one line, in the order stages happen, never the
    /// order they were recorded in, so a late report still reads started to finished. This
    /// is what the log and the support report carry.</summary>
    public string Line()
    {
        // With no stages, this fixed text is returned and any notes are left off the line.
        if (Stages.Count == 0) return "timing: (nothing stamped)";
        // Stages are sorted by their place in Order. An example line is "timing: press=0
        // capture=14 release=900". OrderBy is stable, so names outside Order come last in the
        // order they were recorded.
        var stages = string.Join(" ", Stages.OrderBy(stage => Rank(stage.Name)).Select(stage => $"{stage.Name}={stage.AtMs}"));
        var notes = Notes.Count == 0 ? string.Empty : " notes=" + string.Join(",", Notes);
        return "timing: " + stages + notes;
    }

    private static int Rank(string name)
    {
        // Names not in Order rank int.MaxValue, placing them after every known stage.
        var index = Order.ToList().IndexOf(name);
        return index < 0 ? int.MaxValue : index;
    }

    /// <summary>The take's stages as one JSON object, with indentation, so a support report
    /// carries them and the tests read them back.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>The last take's stages off disk, or no record when there is none, or the
    /// file will not be read.</summary>
    public static TakeTiming? Read(string path, Action<string>? log = null)
    {
        log ??= Log.Write;
        try
        {
            // A missing file returns null without logging. A file whose content is JSON null also
            // yields null.
            return File.Exists(path) ? JsonSerializer.Deserialize<TakeTiming>(File.ReadAllText(path)) : null;
        }
        catch (Exception error)
        {
            log("take: could not read the last take's stages (" + error.GetType().Name + "): " + error.Message);
            return null;
        }
    }

    /// <summary>Keep the take's stages where the next process can read them.
    /// A failure is said and the take's own answer is unchanged, because a diagnostic
    /// file is not the text box.</summary>
    public void Save(string path, Action<string>? log = null)
    {
        log ??= Log.Write;
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(path, ToJson());
        }
        catch (Exception error)
        {
            // The failure is only logged. The caller's take result does not depend on this file.
            log("take: could not keep the last take's stages (" + error.GetType().Name + "): " + error.Message);
        }
    }
}

/// <summary>Where one take's stages are being recorded. A 
/// clock of its own rather than the instant, so a test runs a take under a moving
/// clock and a real one reads the monotonic tick count.</summary>
public sealed class TakeTrace
{
    private readonly Func<long> _clock;
    private readonly long _origin;
    private readonly object _gate = new();
    private readonly List<TakeStage> _stages = [];
    private readonly List<string> _notes = [];
    private bool _recorded;

    public TakeTrace(Func<long> clock, int take = 0)
    {
        _clock = clock;
        // The origin is read once, at construction, so every stamp is measured from when the trace
        // was created.
        _origin = clock();
        Take = take;
    }

    /// <summary>The take's number for reading the log. 0 marks a take that never
    /// announced its number.</summary>
    public int Take { get; }

    /// <summary>A trace on the system's monotonic millisecond clock, from the press.</summary>
    public static TakeTrace Start(int take) => new(() => Environment.TickCount64, take);

    /// <summary>The stages stamped so far, in the order the take passed them.</summary>
    public IReadOnlyList<TakeStage> Stages
    {
        get
        {
            // Callers get a copy taken under the lock, so they can enumerate it while other
            // threads keep marking.
            lock (_gate) return [.. _stages];
        }
    }

    /// <summary>The observations taken so far.</summary>
    public IReadOnlyList<string> Notes
    {
        get
        {
            lock (_gate) return [.. _notes];
        }
    }

    /// <summary>Stamp a stage the first time it is reported, with the milliseconds since the
    /// press. A repeat keeps the first time, since the first is when the take
    /// got there, and a stage does not move backwards if the clock does.</summary>
    public void Mark(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        lock (_gate)
        {
            // Only the first report of a name counts. Later ones are ignored, not updated.
            if (_stages.Any(stage => stage.Name == name)) return;
            // A clock reading behind the origin stamps 0, never a negative time.
            var at = Math.Max(0, _clock() - _origin);
            // Stamps never decrease in recorded order. If the last stage was at 120 ms and the
            // clock now gives 110, this one is stamped 120.
            if (_stages.Count > 0) at = Math.Max(at, _stages[^1].AtMs);
            _stages.Add(new TakeStage(name, at));
        }
    }

    /// <summary>A named observation, read with the stages when the outcome is told.
    /// Nothing spoken and no name typed goes here.</summary>
    public void Note(string note)
    {
        if (string.IsNullOrWhiteSpace(note)) return;
        // Notes keep their order and duplicates. Only blank ones are dropped.
        lock (_gate) _notes.Add(note);
    }

    /// <summary>The first taker of the right to count a take's outcome, so a take that both
    /// inserted and says how it went is counted once.</summary>
    public bool ClaimRecord()
    {
        lock (_gate)
        {
            // Only the first caller ever gets true. Every later caller on this trace gets false.
            if (_recorded) return false;
            _recorded = true;
            return true;
        }
    }

    /// <summary>Whether a stage has been reached, for draining a take the person let go.</summary>
    public bool Reached(string name)
    {
        lock (_gate) return _stages.Any(stage => stage.Name == name);
    }

    /// <summary>The moment of a stage so far, or no record of it. What the success detector
    /// reads, so it does not take text as insertion before the window held it.</summary>
    public TakeStage? Stage(string name)
    {
        // The TakeStage record is a class, so an unreached stage yields null.
        lock (_gate) return _stages.FirstOrDefault(stage => stage.Name == name);
    }

    /// <summary>The outcome of a take the window accepted, with this trace's stages and notes.</summary>
    public TakeTiming Inserted(int chars) => Finish(TakeTiming.Inserted, $"chars={chars}");

    /// <summary>The outcome of a take that stopped at the named stage, with this trace's
    /// stages and notes. A stage that was never named still says how the take
    /// ended, so the reason never reads as the outcome itself.</summary>
    public TakeTiming FailedAt(string stage, string reason) => Finish(TakeTiming.Failed, "stage=" + (string.IsNullOrWhiteSpace(stage) ? "start" : stage) + " reason=" + reason);

    /// <summary>The outcome of a take with this trace's stages and notes, the single place a
    /// <see cref="TakeTiming"/> takes both, so the stages written to the log are the stages
    /// that were measured and nothing else.</summary>
    public TakeTiming Finish(string outcome, string detail)
    {
        lock (_gate)
        {
            // The lists are copied under the lock, so stages marked after this call do not change
            // the returned timing.
            return new TakeTiming { Outcome = outcome, Detail = detail, Stages = _stages.ToArray(), Notes = _notes.ToArray() };
        }
    }
}

/// <summary>The test-only push to talk key a driver may deliver: one
/// written for the whole process, named here rather than in either driver, so both
/// drivers read the same key.</summary>
public static class TestChord
{
    /// <summary>The variable a driver writes beside its own root.</summary>
    public const string Variable = "INMOST_TEST_CHORD";

    /// <summary>The key to listen for, or nothing when the process has none.</summary>
    public static Chord? Current => Resolve(Environment.GetEnvironmentVariable(Variable), InmostPaths.IsDefaultRoot);

    /// <summary>The test-only key: live only beside a process's own
    /// root, never in the person's own, and only when the text parses to a usable key.</summary>
    public static Chord? Resolve(string? text, bool personsOwnRoot)
    {
        // In the person's own root, the variable is ignored whatever it holds.
        if (personsOwnRoot || string.IsNullOrWhiteSpace(text)) return null;
        // Text that does not parse, or parses to an unusable chord, gives no key, and nothing is
        // logged.
        return Chord.TryParse(text, out var chord) && chord.IsUsable ? chord : null;
    }
}
