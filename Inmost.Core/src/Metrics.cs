namespace Inmost.Core;

/// <summary>
/// Recorded word error rates for the transcription engines.
/// </summary>
public static class Metrics
{
    /// <summary>Word error rates by engine id.</summary>
    public static readonly IReadOnlyDictionary<string, double> WordErrorRate = new Dictionary<string, double>
    {
        ["qwen3-asr-1.7b"] = 1.67,
        ["voxtral-small-24b"] = 2.8,
        ["granite-speech-4.1-2b"] = 1.29,
        ["parakeet-tdt-v3"] = 2.13,
        ["apple-on-device"] = 7.33,
        ["cohere-transcribe-2b"] = 14.94,
        ["canary-qwen-2.5b"] = 5.63,
        ["whisper-large-v3-turbo"] = 2.63,
        ["cactus-needle-whistle"] = 4.31,
        ["distil-large-v3"] = 2.79,
        ["whisper-base"] = 5.33,
        ["whisper-base.en"] = 4.20,
        ["whisper-tiny"] = 8.07,
        ["whisper-tiny.en"] = 5.60,
        ["whisper-large-v3"] = 3.13,
        ["whisper-medium"] = 2.87,
        ["whisper-medium.en"] = 3.10,
        ["whisper-small"] = 3.30,
        ["whisper-small-en"] = 3.06,
        ["qwen3-asr-0.6b"] = 1.80,
        ["voxtral-mini"] = 2.51,
        ["moonshine-base"] = 3.00,
        ["nemotron-asr"] = 2.92,
        ["parakeet-tdt-ctc-110m"] = 2.56,
        ["parakeet-ctc-0.6b"] = 1.99,
        ["parakeet-rnnt-1.1b"] = 1.20,
        ["parakeet-tdt-1.1b"] = 1.31,
        ["canary-1b-v2"] = 2.39,
        ["cloud-mai-transcribe-2"] = 2.00,
    };

    /// <summary>The recorded word error rate for an engine, or null when none is recorded.</summary>
    public static double? WordErrorRateOf(string engine)
        => WordErrorRate.TryGetValue(engine, out var value) ? value : null;
}
