namespace Inmost.Core;

/// <summary>One recognizer model the engine can load: the shape the model
/// catalog is read from.</summary>
public readonly record struct EngineModel(string Id, string Name, string FileName,
                                          long DiskBytes, int Languages, string Note)
{
    /// <summary>What this model occupies once a download finishes, read from
    /// the settled file when there is one and the catalog's size when there is
    /// not: what the engine page labels a Get button and the disk total draws.</summary>
    public string Disk
    {
        get
        {
            // The settled file's real size wins over the catalog's number once the download is in
            // place.
            var settled = Path.Combine(InmostPaths.ModelsDir, FileName);
            var bytes = File.Exists(settled) ? new FileInfo(settled).Length : DiskBytes;
            // Decimal units, unlike Diagnostics.Text: 77_691_713 bytes shows as "78 MB", and
            // 1_624_555_275 shows as "1.6 GB" here but "1.5 GB" on the Data page.
            return bytes < 1_000_000_000 ? $"{bytes / 1e6:0} MB" : $"{bytes / 1e9:0.0} GB";
        }
    }

    /// <summary>English-only models have no languages= dial and their tensor
    /// set is smaller, so they run on a PC that skips the multilingual path.</summary>
    public bool EnglishOnly => Languages <= 1;
}

/// <summary>
/// The speech model catalog and its presentation. The picker rows, the engine
/// page rows, the smallest engine's detection-only guard and the tray reads -
/// all of it is derived from the one table below, so adding a model is one
/// row and every surface that names models agrees on the name, the size and
/// the file.
/// </summary>
/// <remarks>
/// The file names are straight from ggml-org/whisper.cpp's download model
/// script, byte-for-byte. This engine downloads its own files, so this table
/// is the only place those names are spelled out.
/// </remarks>
public static class EngineCatalog
{
    /// <summary>The benchmarked word error rate for a model id, read through
    /// Metrics, or null for a model that has none.</summary>
    public static double? WordErrorRateOf(string id) => CatalogIds.TryGetValue(id, out var catalogId)
        ? Metrics.WordErrorRateOf(catalogId) : null;

    /// <summary>Every model the engine can load, in the order the picker lists
    /// them.</summary>
    public static readonly EngineModel[] All =
    [
        new("tiny", "Whisper Tiny", "ggml-tiny.bin", 77_691_713, 99,
            "The smallest thing that still recognizes speech, and the least accurate row here."),
        new("tiny.en", "Whisper Tiny EN", "ggml-tiny.en.bin", 77_704_715, 1,
            "Fast on any CPU, and the first-run fallback."),
        new("base", "Whisper Base", "ggml-base.bin", 147_951_465, 99,
            "Tiny footprint across 99 languages. Wording gets rougher, but it finishes fast."),
        new("base.en", "Whisper Base EN", "ggml-base.en.bin", 147_964_211, 1,
            "A step up from Tiny EN on accuracy, and still quick on an old PC."),
        new("small", "Whisper Small", "ggml-small.bin", 487_601_967, 99,
            "The multilingual small model, for a PC that cannot spare a gigabyte."),
        new("small.en", "Whisper Small EN", "ggml-small.en.bin", 487_614_201, 1,
            "Same path as the bigger models, smaller and faster, English only."),
        new("medium", "Whisper Medium", "ggml-medium.bin", 1_533_763_059, 99,
            "All 99 languages, in a smaller download than Large v3 Turbo."),
        new("medium.en", "Whisper Medium EN", "ggml-medium.en.bin", 1_533_774_781, 1,
            "Medium's accuracy, English only: no language detection, and the same download."),
        new("large-v3-turbo", "Whisper Large v3 Turbo", "ggml-large-v3-turbo.bin", 1_624_555_275, 99,
            "All 99 languages, and the row to pick when you dictate in more than one and want it quick."),
        new("large-v3", "Whisper Large v3", "ggml-large-v3.bin", 3_095_033_483, 99,
            "The full large model, slower than Turbo for a small accuracy gain on hard audio."),
    ];

    /// <summary>Id to the benchmark id, for the entries whose model is
    /// benchmarked.</summary>
    private static readonly Dictionary<string, string> CatalogIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["tiny"] = "whisper-tiny",
        ["tiny.en"] = "whisper-tiny.en",
        ["base"] = "whisper-base",
        ["base.en"] = "whisper-base.en",
        ["small"] = "whisper-small",
        ["small.en"] = "whisper-small-en",
        ["medium"] = "whisper-medium",
        ["medium.en"] = "whisper-medium.en",
        ["large-v3"] = "whisper-large-v3",
        ["large-v3-turbo"] = "whisper-large-v3-turbo",
    };

    /// <summary>The model loaded at start, and the one a lone English engine
    /// can always fall back to: 75 MB, fast everywhere.</summary>
    public const string Default = "tiny.en";

    /// <summary>Case-insensitive id lookup.</summary>
    public static EngineModel? Find(string id)
    {
        foreach (var model in All)
        {
            if (model.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                return model;
            }
        }
        return null;
    }

    /// <summary>The picker row's label, or the id itself for one the build does
    /// not ship, so an unknown model shows a true name rather than blank.</summary>
    public static string NameOf(string id) => Find(id)?.Name ?? id;

    /// <summary>The Inmost id for the model the engine reports - which is the
    /// name it loaded, something like "ggml-base.en.bin" - so the chosen row
    /// and the badge on the live dot line up. "" when nothing is loaded.</summary>
    /// <remarks>
    /// The path's own name is read off, and matched by id OR file name, so
    /// whatever the engine writes the row it loaded states as. A name in no row
    /// comes back as itself, so the caller's loaded-differs-from-chosen badge
    /// still fires rather than matching nothing, which would read as "nothing
    /// is loaded".
    /// </remarks>
    public static string IdOf(string served)
    {
        // Empty maps to empty, so "nothing loaded" stays distinct from an unknown name, which
        // comes back as itself.
        if (served.Length == 0)
        {
            return string.Empty;
        }
        var file = served;
        try
        {
            file = Path.GetFileName(served); // strips any Windows-style directory prefix
        }
        catch (ArgumentException)
        {                                    // the name carried a character a path cannot
        }
        foreach (var model in All)
        {
            // The id is matched against the whole reported string, and the file name against the
            // name with its directory stripped.
            if (model.Id.Equals(served, StringComparison.OrdinalIgnoreCase)
                || model.FileName.Equals(file, StringComparison.OrdinalIgnoreCase))
            {
                return model.Id;
            }
        }
        // Returned unchanged, directory and all, so the caller's loaded-differs-from-chosen badge
        // still fires.
        return served;
    }

    /// <summary>Where a model's .bin lives under the local models folder.</summary>
    public static string PathOf(string id)
    {
        // An unknown id falls back to Default, then to the first row, so this never fails.
        // IsInstalled on an unknown id therefore answers for that fallback file.
        var model = Find(id) ?? Find(Default) ?? All[0];
        return Path.Combine(InmostPaths.ModelsDir, model.FileName);
    }

    /// <summary>Whether a model's file is there to load.</summary>
    public static bool IsInstalled(string id) => File.Exists(PathOf(id));

    /// <summary>The id to open the recognizer with: the preferred row when it
    /// is there, or the first installed row, so an odd bundle does not start
    /// with a missing-model error. Null when nothing is installed.</summary>
    public static string? Resolve(string preferred)
    {
        // Listing order decides the fallback: with only tiny and tiny.en on disk and the preferred
        // row missing, "tiny" wins.
        if (IsInstalled(preferred))
        {
            return preferred;
        }
        foreach (var model in All)
        {
            if (IsInstalled(model.Id))
            {
                return model.Id;
            }
        }
        return null;
    }

    /// <summary>All rows whose model is installed, in listing order - the same
    /// filter the models page's count draws.</summary>
    public static IReadOnlyList<string> Installed()
    {
        // The order of All is kept, so this list and Resolve's fallback agree on which row comes
        // first.
        var installed = new List<string>();
        foreach (var model in All)
        {
            if (IsInstalled(model.Id))
            {
                installed.Add(model.Id);
            }
        }
        return installed;
    }

    /// <summary>Whether a model can produce a transcript for a language
    /// request: English-only models answer "en" only, everything else takes
    /// anything. The plugin refuses an unrunnable pair, so a take is never a
    /// confident transcript in the wrong language.</summary>
    public static bool CanDo(string id, string language) =>
        language.Length == 0 || language.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? true
            : Find(id) is { } model && !model.EnglishOnly;

    /// <summary>The first multilingual model whose file is there, or null when
    /// there is none.</summary>
    public static EngineModel? MultilingualOnDisk()
    {
        // EngineModel is a struct, so FirstOrDefault yields a default value rather than null when
        // nothing matches. Its null Id is how no match is told apart from a match.
        var found = Enumerable.FirstOrDefault(All, model => !model.EnglishOnly && IsInstalled(model.Id));
        return found.Id is null ? null : found;
    }
}
