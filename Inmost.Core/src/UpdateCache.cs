using System.Text.Json;
using System.Text.Json.Serialization;

namespace Inmost.Core;

/// <summary>What we last learned from the update site, and when it was learned.</summary>
///
/// <remarks>
/// The answer is dated by calendar day: a cache whose date matches today is fresh, and the
/// site is asked again only once the date stops matching.
/// </remarks>
public sealed class UpdateCache
{
	/// <summary>The day the answer was learned, "yyyy-MM-dd".</summary>
	[JsonPropertyName("checked")]
	public string? Checked { get; init; }

	/// <summary>What the site said then: an offer, or nothing newer.</summary>
	[JsonPropertyName("manifest")]
	public UpdateManifest? Manifest { get; init; }
}

/// <summary>Reading and writing that cache, and the few decisions about it that are pure.</summary>
public static class UpdateCheck
{
	/// <summary>
	/// The manifest at <paramref name="address"/>, or null when there isn't one to act on.
	/// Null means <i>hold the last known answer</i>, never <i>there is no update</i>: the
	/// caller decides what an absence costs.
	/// </summary>
	public static async Task<UpdateManifest?> FetchAsync(
		HttpClient http, string address, CancellationToken cancel = default
	) {
		// Only transport failures and cancellation are caught here, which includes an HttpClient
		// timeout since that surfaces as TaskCanceledException. A body that is malformed or
		// incomplete becomes null inside Parse instead.
		try {
			using HttpResponseMessage answer = await http.GetAsync(address, cancel).ConfigureAwait(false);
			// A non-success status counts the same as no connection, so the caller keeps its last
			// known answer.
			if (!answer.IsSuccessStatusCode) return null;
			return UpdateManifest.Parse(await answer.Content.ReadAsStringAsync(cancel).ConfigureAwait(false));
		}
		catch (HttpRequestException) { return null; }
		catch (TaskCanceledException) { return null; }
	}

	/// <summary>
	/// Case-insensitive so property names differing only in case still bind; indented so the cache
	/// file reads easily by eye.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new() {
		PropertyNameCaseInsensitive = true,
		WriteIndented = true,
	};

	/// <summary>
	/// The cache at <paramref name="path"/>, or null when there is none or it is unreadable.
	/// Never throws for a missing, malformed or locked file.
	/// </summary>
	public static UpdateCache? Read(string path) {
		// A file that disappears between this check and the read still ends in the IOException
		// catch, since FileNotFoundException derives from it.
		if (!File.Exists(path)) return null;
		try {
			return JsonSerializer.Deserialize<UpdateCache>(File.ReadAllText(path), Options);
		}
		catch (JsonException) { return null; }
		catch (IOException) { return null; }
	}

	/// <summary>True exactly when <paramref name="cache"/> answers for <paramref name="today"/>.</summary>
	public static bool IsFresh(UpdateCache? cache, DateOnly today) =>
		cache != null
		&& string.Equals(cache.Checked, Day(today), StringComparison.Ordinal);

	/// <summary>
	/// The manifest to act by: what we just heard when the request answered, otherwise what
	/// we last heard.
	/// </summary>
	public static UpdateManifest? Kept(UpdateManifest? lastKnown, UpdateManifest? answered) =>
		answered ?? lastKnown;

	/// <summary>The day, laid out as <c>yyyy-MM-dd</c>.</summary>
	public static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>A dated copy of <paramref name="manifest"/>, as written to disk.</summary>
	public static string Text(UpdateManifest? manifest, DateOnly today) =>
		JsonSerializer.Serialize(new UpdateCache { Checked = Day(today), Manifest = manifest }, Options)
		+ Environment.NewLine;

	/// <summary>
	/// Writes the cache through a temporary file, creating its folder when there is one to create.
	/// </summary>
	public static void Record(string path, UpdateManifest? manifest, DateOnly today) {
		// GetDirectoryName yields null for a root and empty for a bare file name; in both cases
		// there is no folder to create.
		string? directory = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(directory)) _ = Directory.CreateDirectory(directory);

		// The temporary file sits beside the target, so the move stays on one volume. A reader
		// then sees either the old cache or the new one, never a half-written file, and a leftover
		// .tmp is simply overwritten next time.
		string temporary = path + ".tmp";
		// UTF8Encoding(false) writes no byte order mark.
		File.WriteAllText(temporary, Text(manifest, today), new System.Text.UTF8Encoding(false));
		File.Move(temporary, path, overwrite: true);
	}
}
