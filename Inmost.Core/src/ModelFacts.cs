namespace Inmost.Core;

/// <summary>
/// The two numbers a model is ranked by.
/// </summary>
/// <remarks>
/// <see cref="Accuracy"/> is the word error rate, lower is better. <see cref="Rtf"/> is the
/// real-time factor, and is <see langword="null"/> for a row that names no measure.
/// </remarks>
public readonly record struct ModelFacts(double? Accuracy, double? Rtf);
