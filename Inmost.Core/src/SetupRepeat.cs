/*
 * Builds a four-row setup report from a snapshot of facts gathered elsewhere. Run hands each part
 * of Facts to its own row builder, in the order engine, model, microphone, startup, and wraps the
 * rows in a Result. Result then derives its headline and summary sentence from the rows' states
 * alone. Nothing is shared between calls; each report depends only on the Facts passed in. A row
 * is Ok, Missing or Unknown, and Unknown stays apart from Missing so that a value that could not
 * be read is never reported as absent.
 */
namespace Inmost.Core;

public sealed record SetupStep(string Id, string Title, SetupStepState State, string Value, string Help, TroubleshootingFix? Fix = null)
{
    public bool IsMissing => State == SetupStepState.Missing;
}

public static class SetupRepeat
{
    /// <summary>
    /// Same ids, in the same order, as the rows Run produces.
    /// </summary>
    public static readonly string[] StepIds = ["engine", "model", "microphone", "startup"];

    public sealed record Facts(bool EngineHostOnDisk, bool EngineReady, string EngineModel, ModelFolderReading Models, string ChosenModel, GrantReading Microphone, LoginReading Login);

    public sealed record Result(IReadOnlyList<SetupStep> Steps)
    {
        /// <summary>
        /// Filters again on every read, so each caller gets a fresh array that follows the current
        /// Steps.
        /// </summary>
        public IReadOnlyList<SetupStep> Missing => Steps.Where(step => step.IsMissing).ToArray();

        public bool AllOk => Steps.All(step => step.State == SetupStepState.Ok);

        public string Sentence
        {
            get
            {
                var missing = Missing;
                // Nothing is missing but some row was unread, so the text avoids claiming the
                // setup is complete.
                if (missing.Count == 0 && HasUnknown)
                    return "Some of the setup could not be read, so nothing is claimed about it.";
                if (missing.Count == 0)
                    return "Everything a dictation needs is in place.";
                var names = missing.Select(step => step.Title.ToLowerInvariant()).ToArray();
                // Joins lowercased titles into readable English: two missing rows titled Engine
                // and Model give "engine and model", and three give "engine, model and
                // microphone".
                var list = names.Length == 1 ? names[0] : string.Join(", ", names.Take(names.Length - 1)) + " and " + names[^1];
                return HasUnknown
                    ? $"Missing: {list}. Each one has its own row below; the rest could not be read."
                    : $"Missing: {list}. Each one has its own row below.";
            }
        }

        public bool HasUnknown => Steps.Any(step => step.State == SetupStepState.Unknown);

        /// <summary>
        /// Unknown outranks any missing count, so one Missing row beside one Unknown row reads "NOT
        /// CHECKED", while Sentence still names the missing one.
        /// </summary>
        public string Headline => HasUnknown ? "NOT CHECKED" : (Missing.Count == 0 ? "ALL SET" : Missing.Count == 1 ? "1 MISSING" : $"{Missing.Count} MISSING");
    }

    public static Result Run(Facts facts)
    {
        // A null snapshot throws ArgumentNullException instead of producing a report.
        ArgumentNullException.ThrowIfNull(facts);
        return new Result(
        [
            Engine(facts),
            Model(facts),
            Microphone(facts.Microphone),
            Startup(facts.Login)
        ]);
    }

    private static SetupStep Engine(Facts facts)
    {
        // A running engine is reported first, whether or not the host file was also found on disk.
        if (facts.EngineReady)
            return new SetupStep("engine", "Engine", SetupStepState.Ok, "ANSWERING", $"The engine is serving {EngineCatalog.NameOf(facts.EngineModel)} on port {EngineContract.Port}.");
        if (!facts.EngineHostOnDisk)
            return new SetupStep("engine", "Engine", SetupStepState.Missing, "NOT INSTALLED", $"Inmost.Asr.exe is not beside Inmost or in {InmostPaths.EngineDir}, so no take can transcribe. Reinstalling Inmost puts it back.");
        // The host being on disk counts as Ok even though it has not answered yet.
        return new SetupStep("engine", "Engine", SetupStepState.Ok, "INSTALLED", "The engine starts on the first dictation; nothing has been asked of it yet.");
    }

    private static SetupStep Model(Facts facts)
    {
        if (!facts.Models.WasRead)
        {
            // A blank problem text falls back to a generic reason so the help text never shows
            // empty parentheses.
            var why = string.IsNullOrWhiteSpace(facts.Models.Problem) ? "the folder could not be listed" : facts.Models.Problem;
            return new SetupStep("model", "Model", SetupStepState.Unknown, "NOT CHECKED", $"{InmostPaths.ModelsDir} could not be read ({why}), so nothing was listed.");
        }
        var ids = facts.Models.Ids;
        var onDisk = ids.Count == 0 ? "No model file is in the models folder." : $"On disk: {string.Join(", ", ids.Select(EngineCatalog.NameOf))}.";
        // A blank chosen model means cloud transcription, which is Ok whatever the folder holds.
        if (string.IsNullOrWhiteSpace(facts.ChosenModel))
            return new SetupStep("model", "Model", SetupStepState.Ok, "CLOUD", $"This copy transcribes in the cloud, so no model file is needed here. {onDisk}");
        // The id match ignores case, so "Base" on disk satisfies a chosen "base".
        if (!ids.Contains(facts.ChosenModel, StringComparer.OrdinalIgnoreCase))
            return new SetupStep("model", "Model", SetupStepState.Missing, "NOT INSTALLED", $"{EngineCatalog.NameOf(facts.ChosenModel)} is the model this copy is set to use, and it is not on disk. {onDisk}", TroubleshootingFix.ModelsPage);
        return new SetupStep("model", "Model", SetupStepState.Ok, "INSTALLED", $"{EngineCatalog.NameOf(facts.ChosenModel)} is on disk and is the model in use. {onDisk}");
    }

    /// <summary>
    /// Any GrantReading besides the three named ones becomes Unknown, not Missing.
    /// </summary>
    private static SetupStep Microphone(GrantReading reading) => reading switch
    {
        GrantReading.Granted => new SetupStep("microphone", "Microphone", SetupStepState.Ok, "GRANTED", "Windows allows the microphone for this app."),
        GrantReading.NotAsked => new SetupStep("microphone", "Microphone", SetupStepState.Ok, "MACHINE DECIDES", "Windows keeps no per-app answer for Inmost, so the machine-wide switch decides, and it is on."),
        GrantReading.Denied => new SetupStep("microphone", "Microphone", SetupStepState.Missing, "DENIED", "Windows refuses the microphone to this app. Turn it on in Settings, Privacy and security, Microphone.", TroubleshootingFix.MicrophoneSettings),
        _ => new SetupStep("microphone", "Microphone", SetupStepState.Unknown, "NOT CHECKED", "The microphone grant could not be read, so nothing about it was observed.")
    };

    /// <summary>
    /// Off is still Ok, because starting at login is optional; only an unreadable value becomes
    /// Unknown.
    /// </summary>
    private static SetupStep Startup(LoginReading reading) => reading switch
    {
        LoginReading.On => new SetupStep("startup", "Start at login", SetupStepState.Ok, "ON", "Windows starts Inmost in the tray when you sign in."),
        LoginReading.Off => new SetupStep("startup", "Start at login", SetupStepState.Ok, "OFF", "Inmost does not start itself when you sign in. That is your choice and this row leaves it alone."),
        _ => new SetupStep("startup", "Start at login", SetupStepState.Unknown, "NOT CHECKED", "The start-at-login value could not be read, so nothing is claimed about it.")
    };
}
