using SystemPath = global::System.IO.Path;

namespace Inmost.Core;

/// <summary>
/// The words the assistant answers to, and how a transcript is searched for one.
/// Free of interop and I/O.
/// </summary>
public static class WakeWords
{
	/// <summary>The choice's label.</summary>
	public const string Title = "Wake word";

	/// <summary>The word answered to out of the box.</summary>
	public const string Default = "Innie";

	/// <summary>The choices, first being <see cref="Default"/>, in menu order.</summary>
	public static readonly IReadOnlyList<string> All = new[] { "Innie", "Inmost" };

	/// <summary>Where <paramref name="word"/> is, or −1 when it is no choice — matched without regard to case.</summary>
	public static int IndexOf(string word) => All.ToList().FindIndex(known =>
		string.Equals(known, Trimmed(word), StringComparison.OrdinalIgnoreCase));

	/// <summary>True exactly when <paramref name="word"/> is one of <see cref="All"/>.</summary>
	public static bool Is(string word) => IndexOf(word) >= 0;

	/// <summary>The stored choice, or <see cref="Default"/> when it is no choice — including an unset or garbled one.</summary>
	public static string Chosen(string? stored) {
		// A null stored value is looked up as empty, matches no choice, and falls back to Default.
		int index = IndexOf(stored ?? string.Empty);
		return index < 0 ? Default : All[index];
	}

	/// <summary>The maximal letter-or-digit runs of <paramref name="transcript"/>, lower-cased, in order — the words an utterance holds.</summary>
	public static string[] WordsIn(string transcript) {
		string text = transcript ?? string.Empty;
		List<string> words = new();
		int start = -1;

		// The loop runs one step past the end so a word reaching the end of the text is still
		// closed. "Hey, Innie!" gives ["hey", "innie"].
		for (int i = 0; i <= text.Length; i++) {
			// An apostrophe is not a letter, so "Innie's" yields "innie" and "s" and counts as
			// heard.
			bool inside = i < text.Length && char.IsLetterOrDigit(text[i]);
			if (inside && start < 0) { start = i; continue; }
			if (inside || start < 0) continue;
			words.Add(text[start..i].ToLowerInvariant());
			start = -1;
		}
		return words.ToArray();
	}

	/// <summary>True exactly when the transcript holds <paramref name="word"/> as a WHOLE word, any case — and false for an unknown one.</summary>
	/// <remarks>
	/// Whole words and not a substring, so a longer word that merely contains the name does
	/// not count. Punctuation and spacing fall away, because a word is carved out of the
	/// whole transcript.
	/// </remarks>
	public static bool Heard(string transcript, string word) {
		// An unknown word returns false before any search.
		if (!Is(word)) return false;

		// Lower-cased invariantly to agree with WordsIn, so an ordinal comparison suffices.
		string wanted = Chosen(word).ToLowerInvariant();
		foreach (string spoken in WordsIn(transcript)) {
			if (string.Equals(spoken, wanted, StringComparison.Ordinal)) return true;
		}
		return false;
	}

	/// <summary>Trimmed, so a stray space cannot make a choice unrecognised.</summary>
	private static string Trimmed(string? word) => (word ?? string.Empty).Trim();
}
