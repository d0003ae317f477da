namespace Inmost.Core;

/// <summary>
/// What the Troubleshooting page shows, and the rules that turn what it reads into words.
/// The inputs are simple data rather than live handles to the machinery, so the smoke test
/// fills them in with made up answers and judges the words that come back; the page itself
/// only reads this copy of the facts and never writes it.
/// </summary>
public static class Troubleshooting
{
    /// <summary>
    /// Why the page has none of the rows a Mac writes: there is no secure event input answer,
    /// accessibility grant or input monitoring grant at all.
    /// </summary>
    public const string AbsentNote =
        "Windows has no secure event input, accessibility or input monitoring grant, so there "
        + "are no rows for them here. One grant decides the microphone, and typing into "
        + "another app is a keystroke rather than a permission.";

    /// <summary>The Mac's rows that have no Windows counterpart, in the order they would have shown.</summary>
    public static readonly string[] AbsentIds =
        ["secure-input", "accessibility", "input-monitoring"];

    /// <summary>The groups, in the order the page writes them.</summary>
    public static readonly TroubleshootingGroup[] Groups =
    [
        TroubleshootingGroup.Grants,
        TroubleshootingGroup.Keys,
        TroubleshootingGroup.Engines,
        TroubleshootingGroup.Takes,
    ];

    /// <summary>The microphone row's pill and words.</summary>
    public static TroubleshootingCheck Microphone(GrantReading reading)
    {
        // Any reading beyond the three known ones becomes grey rather than red, so a value that
        // could not be taken is never shown as a denial.
        var outcome = reading switch
        {
            GrantReading.Granted => TroubleshootingOutcome.Pass("GRANTED"),
            // Windows keeps no per-app answer until one exists, so the machine-wide switch
            // decides. That is a green read, not a red one: the microphone really is available.
            GrantReading.NotAsked => TroubleshootingOutcome.Pass("MACHINE DECIDES"),
            GrantReading.Denied => TroubleshootingOutcome.Fail("DENIED"),
            _ => TroubleshootingOutcome.Unreadable("NOT CHECKED"),
        };

        // Each case here pairs with the same case above, so a new GrantReading needs both a pill
        // and words.
        var help = reading switch
        {
            GrantReading.Granted => "Windows allows the microphone for this app.",
            GrantReading.NotAsked => "Windows keeps no per-app answer for this app, so the machine-wide switch decides, and it is on. Nothing is blocking the microphone.",
            GrantReading.Denied => "Windows refuses the microphone to this app. Turn it on in Settings, Privacy and security, Microphone.",
            _ => "Inmost could not read the answer, so nothing about the microphone was observed.",
        };

        // The fix rides on every reading, but Action only offers it when the reading is Denied,
        // the one Fail case.
        return new TroubleshootingCheck(
            "microphone",
            "Microphone",
            TroubleshootingGroup.Grants,
            outcome,
            help,
            TroubleshootingFix.MicrophoneSettings);
    }

    /// <summary>One chord row as the page draws it.</summary>
    public static TroubleshootingCheck Chord(string id, string title, bool registered, Chord chord)
    {
        // A registered chord's pill is the chord itself, upper-cased. A refusal's pill is REFUSED,
        // and the help names the chord instead.
        var outcome = registered
            ? TroubleshootingOutcome.Pass(chord.Display.ToUpperInvariant())
            : TroubleshootingOutcome.Fail("REFUSED");
        var help = registered
            ? $"Windows registered {chord.Display} for this app."
            : $"Windows refused {chord.Display}. Another app is probably holding it; pick another chord on the Shortcuts page.";

        return new TroubleshootingCheck(
            id,
            title,
            TroubleshootingGroup.Keys,
            outcome,
            help,
            TroubleshootingFix.ShortcutsPage);
    }

    /// <summary>
    /// The engine's row, on the port the engine serves on.
    /// </summary>
    public static TroubleshootingCheck Server(bool ready, string model, string lastError)
    {
        // The same number appears in the pill and the help of every branch. The invariant culture
        // keeps its digits the same whatever the machine's locale.
        const int port = EngineContract.Port;
        var port_text = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (ready)
        {
            // The pill reads like "8020 · NAME", upper-cased, while the help keeps the name as the
            // catalog gives it.
            var name = EngineCatalog.NameOf(model).ToUpperInvariant();
            return new TroubleshootingCheck(
                "transcription-server",
                "Transcription server",
                TroubleshootingGroup.Engines,
                TroubleshootingOutcome.Pass($"{port_text} · {name}"),
                $"Serving {EngineCatalog.NameOf(model)} on port {port_text}, in this process tree.");
        }

        // An empty error and "not started", in any case, both mean no take has launched the engine
        // yet. That makes an unread row rather than a failure, so it needs no fix to press.
        if (string.IsNullOrWhiteSpace(lastError) || lastError.Equals("not started", StringComparison.OrdinalIgnoreCase))
        {
            return new TroubleshootingCheck(
                "transcription-server",
                "Transcription server",
                TroubleshootingGroup.Engines,
                TroubleshootingOutcome.Unreadable("NOT CHECKED"),
                $"No take has started the engine yet, so nothing is listening on port {port_text}. It starts on the first dictation.");
        }

        // The failure the engine host recorded is the row's whole message: it names what
        // went wrong and, where there is a way through, what to do.
        return new TroubleshootingCheck(
            "transcription-server",
            "Transcription server",
            TroubleshootingGroup.Engines,
            TroubleshootingOutcome.Fail(port_text + " · " + ServerWord(lastError)),
            lastError,
            TroubleshootingFix.ModelsPage);
    }

    /// <summary>The models row, from what is on disk and what is chosen.</summary>
    public static TroubleshootingCheck Models(IReadOnlyList<string>? installed, string? chosen)
    {
        // Null means the folder could not be read. An empty list is a read that found nothing, and
        // the two are worded apart.
        if (installed is null)
        {
            return new TroubleshootingCheck(
                "models",
                "Installed models",
                TroubleshootingGroup.Engines,
                TroubleshootingOutcome.Unreadable("NOT CHECKED"),
                $"The models folder could not be read ({InmostPaths.ModelsDir}), so nothing was listed.");
        }

        // With two models this reads "On disk: A, B.", with the names as the catalog gives them.
        var on_disk = installed.Count == 0
            ? "No model is on disk."
            : $"On disk: {string.Join(", ", installed.Select(EngineCatalog.NameOf))}.";

        // No chosen value at all: nothing was set to be checked, so there is nothing to fail.
        if (string.IsNullOrEmpty(chosen))
        {
            return new TroubleshootingCheck(
                "models",
                "Installed models",
                TroubleshootingGroup.Engines,
                TroubleshootingOutcome.Pass($"{installed.Count} ON DISK"),
                on_disk);
        }

        // The match ignores case, so a chosen id that differs from the folder only in case still
        // counts as installed.
        if (!installed.Contains(chosen, StringComparer.OrdinalIgnoreCase))
        {
            return new TroubleshootingCheck(
                "models",
                "Installed models",
                TroubleshootingGroup.Engines,
                TroubleshootingOutcome.Fail("NOT INSTALLED"),
                $"The model Inmost is set to use, {EngineCatalog.NameOf(chosen)}, is not on disk. " + on_disk,
                TroubleshootingFix.ModelsPage);
        }

        return new TroubleshootingCheck(
            "models",
            "Installed models",
            TroubleshootingGroup.Engines,
            TroubleshootingOutcome.Pass("INSTALLED"),
            $"In use: {EngineCatalog.NameOf(chosen)}. {on_disk}");
    }

    /// <summary>
    /// The last take's row: the chord to the pasted text in steps, read off a take that
    /// really happened. A failed take is a Fail row pointing where the diagnostics live,
    /// because the row's one job is to say where that take stopped.
    /// </summary>
    public static TroubleshootingCheck LastTake(TakeTiming? timing)
    {
        // No timing at all means no take ran, which is unread rather than failed.
        if (timing is null)
        {
            return new TroubleshootingCheck(
                "last-take",
                "Last take",
                TroubleshootingGroup.Takes,
                TroubleshootingOutcome.Unreadable("NOT CHECKED"),
                "No take has been recorded since this copy was installed. One dictation is enough, and the chord stamps every stage.");
        }

        // A take that inserted passes with its total time, such as "412 MS". Each '=' in Detail
        // becomes a space, so "a=b" reads "a b".
        if (timing.DidInsert)
        {
            return new TroubleshootingCheck(
                "last-take",
                "Last take",
                TroubleshootingGroup.Takes,
                TroubleshootingOutcome.Pass($"{timing.TotalMs} MS"),
                $"{timing.Detail.Replace('=', ' ')} · {timing.Describe()}");
        }

        // The last stage stamped is where the take stopped. With none, the pill reads STOPPED AT
        // START and the help says nothing was stamped.
        var ended_at = timing.Stages.Count == 0 ? "START" : timing.Stages[^1].Name;
        var stages = timing.Stages.Count == 0 ? "nothing was stamped" : timing.Describe();
        return new TroubleshootingCheck(
            "last-take",
            "Last take",
            TroubleshootingGroup.Takes,
            TroubleshootingOutcome.Fail("STOPPED AT " + ended_at.ToUpperInvariant()),
            $"{timing.Detail.Replace('=', ' ')} · {stages}",
            TroubleshootingFix.AdvancedPage);
    }

    /// <summary>The page's rows, in the order the page draws them: grants, keys, engines, takes.</summary>
    public static TroubleshootingCheck[] Rows(TroubleshootingInputs inputs) =>
    [
        Microphone(inputs.Microphone),
        Chord("chord", "Dictation chord", inputs.ChordRegistered, inputs.Chord),
        Chord("feedback-chord", "Feedback chord", inputs.FeedbackChordRegistered, inputs.FeedbackChord),
        Server(inputs.EngineReady, inputs.EngineModel, inputs.EngineError),
        Models(inputs.Models, inputs.ChosenModel),
        LastTake(inputs.LastTake),
    ];

    /// <summary>A group's title, as the page writes the headings.</summary>
    public static string Title(TroubleshootingGroup group) => group switch
    {
        TroubleshootingGroup.Grants => "Grants",
        TroubleshootingGroup.Keys => "The keys",
        TroubleshootingGroup.Engines => "Engines",
        _ => "The last take",
    };

    // The failure a host records is already a short sentence, so the few that repeat whole
    // get their own word and anything else reads as not ready.
    private static string ServerWord(string lastError)
    {
        // The first match wins, so order matters. A message holding both "did not answer" and
        // "serving" reads WRONG MODEL, because that test runs before the answering one.
        if (lastError.Contains("not installed", StringComparison.OrdinalIgnoreCase))
        {
            return "NO ENGINE HOST";
        }

        if (lastError.Contains("exited", StringComparison.OrdinalIgnoreCase))
        {
            return "EXITED";
        }

        if (lastError.Contains("did not start", StringComparison.OrdinalIgnoreCase))
        {
            return "NOT STARTED";
        }

        // The trailing space keeps words like "nothing" from counting, and both words must appear,
        // as in "not serving".
        if (lastError.Contains("not ", StringComparison.OrdinalIgnoreCase)
            && lastError.Contains("serving", StringComparison.OrdinalIgnoreCase))
        {
            return "WRONG MODEL";
        }

        if (lastError.Contains("did not answer", StringComparison.OrdinalIgnoreCase))
        {
            return "NOT ANSWERING";
        }

        // Any other recorded failure, including wording no test here knows, ends as this.
        return "NOT READY";
    }

    /// <summary>
    /// Everything a row is derived from, as data: a smoke test fills these in directly and a
    /// customer never does.
    /// </summary>
    public sealed record TroubleshootingInputs(
        GrantReading Microphone,
        bool ChordRegistered,
        Chord Chord,
        bool FeedbackChordRegistered,
        Chord FeedbackChord,
        bool EngineReady,
        string EngineModel,
        string EngineError,
        IReadOnlyList<string>? Models,
        string? ChosenModel,
        TakeTiming? LastTake);
}

/// <summary>
/// One row's reading as colour: a round pill and its word, nothing else. A pill never
/// stands alone here, because a colour on its own says nothing to a blind customer.
/// </summary>
public sealed record TroubleshootingOutcome(TroubleshootingKind Kind, string Detail)
{
    /// <summary>A Pass reading.</summary>
    public static TroubleshootingOutcome Pass(string detail) => new(TroubleshootingKind.Pass, detail);

    /// <summary>A Fail reading.</summary>
    public static TroubleshootingOutcome Fail(string detail) => new(TroubleshootingKind.Fail, detail);

    /// <summary>A row Inmost could not read this time. <c>NOT CHECKED</c> unless said otherwise.</summary>
    public static TroubleshootingOutcome Unreadable(string detail = "NOT CHECKED") =>
        new(TroubleshootingKind.Unreadable, detail);

    /// <summary>Convenience for the page, which colours Fail red.</summary>
    public bool IsFailure => Kind == TroubleshootingKind.Fail;

    /// <summary>Convenience for the page, which colours Pass green.</summary>
    public bool IsPass => Kind == TroubleshootingKind.Pass;
}

/// <summary>
/// One row on the Troubleshooting page: what is checked, the reading, and the one place to
/// press when it has failed.
/// </summary>
public sealed record TroubleshootingCheck
{
    public TroubleshootingCheck(
        string id,
        string title,
        TroubleshootingGroup group,
        TroubleshootingOutcome outcome,
        string help = "",
        TroubleshootingFix? fix = null)
    {
        // These checks run before any field is set, so every row that exists has an id, a title
        // and a worded reading.
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("a row needs an id", nameof(id));
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException($"{id} needs a title", nameof(title));
        }

        // A reading with no words would leave a bare colour, which a screen reader cannot say,
        // so refusing one is cheaper than shipping it.
        if (string.IsNullOrWhiteSpace(outcome.Detail))
        {
            throw new ArgumentException($"{id} needs a reading", nameof(outcome));
        }

        // Only Fail needs a place to press. Pass and Unreadable rows may leave the fix out.
        if (outcome.IsFailure && fix is null)
        {
            throw new ArgumentException($"{id} failed with nothing to press", nameof(fix));
        }

        Id = id;
        Title = title;
        Group = group;
        Outcome = outcome;
        Help = help;
        Fix = fix;
    }

    public string Id { get; }

    public string Title { get; }

    public TroubleshootingGroup Group { get; }

    public TroubleshootingOutcome Outcome { get; }

    public string Help { get; }

    /// <summary>
    /// Kept private so the page reaches it only through Action, which hides it while the row is not
    /// failing.
    /// </summary>
    private TroubleshootingFix? Fix { get; }

    /// <summary>
    /// The one place a customer goes when this row is the problem, or null when it is not.
    /// The press only takes the customer there; it does not switch the microphone or type a
    /// chord, so it is safe from wherever the checks are being viewed.
    /// </summary>
    public TroubleshootingFix? Action => Outcome.IsFailure ? Fix : null;
}
