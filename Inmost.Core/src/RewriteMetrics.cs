namespace Inmost.Core;

/// <summary>
/// The text rewrite models considered, with their measured behavior.
/// </summary>
public static class RewriteMetrics
{
    /// <summary>One model's measured behavior.</summary>
    public sealed record Row(
        string Id,
        string Name,
        int Passed,
        int Rows,
        double? LatencyMs,
        double? SizeMb,
        string ChatModel,
        string Note,
        string MeasuredOn);

    /// <summary>Every measured model and rules-only.</summary>
    public static readonly IReadOnlyList<Row> All =
    [
        new("llama-3.1-8b", "Llama 3.1 8B Instruct", Passed: 21, Rows: 24, LatencyMs: 234, SizeMb: 4318, ChatModel: "mlx-community/Meta-Llama-3.1-8B-Instruct-4bit",
            Note: "The default for a Mac without Apple's model: the most accurate server model that fits an ordinary Mac.", MeasuredOn: "this Mac (Apple M5 Max 64GB)"),
        new("nemotron-bolt-e4b", "Nemotron 3.5 Bolt E4B", Passed: 22, Rows: 24, LatencyMs: 230, SizeMb: 7173, ChatModel: "mlx-community/NVIDIA-Nemotron-3.5-Bolt-E4B-OptiQ-4bit",
            Note: "NVIDIA's newest small Nemotron: the most accurate server model here, and the heaviest by far.", MeasuredOn: "this Mac (Apple M5 Max 64GB)"),
        new("qwen3-4b-instruct-2507", "Qwen3 4B Instruct 2507", Passed: 20, Rows: 24, LatencyMs: 177, SizeMb: 2174, ChatModel: "mlx-community/Qwen3-4B-Instruct-2507-4bit",
            Note: "The 2507 Instruct release: no thinking block, so the whole answer is the sentence. Half the memory of the 8B for one row less.", MeasuredOn: "this Mac (Apple M5 Max 64GB)"),
        new("qwen3-8b", "Qwen3 8B", Passed: 20, Rows: 24, LatencyMs: 286, SizeMb: 4410, ChatModel: "mlx-community/Qwen3-8B-4bit",
            Note: "The 8B Qwen3. Twice the memory of the 4B for the same score.", MeasuredOn: "this Mac (Apple M5 Max 64GB)"),
        new("qwen3-1.7b", "Qwen3 1.7B Instruct", Passed: 19, Rows: 24, LatencyMs: 116, SizeMb: 938, ChatModel: "mlx-community/Qwen3-1.7B-4bit",
            Note: "The smallest Qwen that is worth running: the fastest here, and it misses the fillers at the front of a sentence.", MeasuredOn: "this Mac (Apple M5 Max 64GB)"),
        new("gemma-3-4b", "Gemma 3 4B", Passed: 19, Rows: 24, LatencyMs: 196, SizeMb: 3281, ChatModel: "mlx-community/gemma-3-4b-it-4bit",
            Note: "Google's 4B: clean sentences, and it leaves some fillers where they were.", MeasuredOn: "this Mac (Apple M5 Max 64GB)"),
        new("llama-3.2-3b", "Llama 3.2 3B Instruct", Passed: 16, Rows: 24, LatencyMs: 151.34, SizeMb: 1741, ChatModel: "mlx-community/Llama-3.2-3B-Instruct-4bit",
            Note: "Better edits, more memory and latency. Only worth it once the small model is measured.", MeasuredOn: "this Mac (Apple M5 Max 64GB)"),
        new("rules-only", "Rules only", Passed: 17, Rows: 24, LatencyMs: 0.18, SizeMb: 0, ChatModel: "",
            Note: "Filler removal, spoken punctuation, dictionary and capitalization. No model, no latency.", MeasuredOn: "this Mac (Apple M5 Max 64GB)"),
    ];
}
