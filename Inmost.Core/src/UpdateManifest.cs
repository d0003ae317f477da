using System.Text.Json;
using System.Text.Json.Serialization;

namespace Inmost.Core;

/// <summary>
/// What the update site publishes about the latest Windows build. No connection, a server
/// error, a missing or unfilled file: every one of them is "no newer build found" and
/// nothing more.
///
/// <para>A manifest missing any one field is not acted on: <see cref="Parse"/> returns null
/// rather than half an offer.</para>
/// </summary>
public sealed class UpdateManifest
{
	/// <summary>
	/// The address a build reads its manifest from.
	/// </summary>
	public const string Address = "https://updates.example/windows.json";

	/// <summary>
	/// The build, e.g. <c>1.1</c>.
	/// </summary>
	[JsonPropertyName("latestVersion")]
	public string? LatestVersion { get; init; }

	/// <summary>
	/// The address of the whole-app zip.
	/// </summary>
	[JsonPropertyName("installerUrl")]
	public string? InstallerUrl { get; init; }

	/// <summary>
	/// SHA-256 of the zip's bytes.
	/// </summary>
	[JsonPropertyName("sha256")]
	public string? Sha256 { get; init; }

	/// <summary>"yyyy-MM-dd".</summary>
	[JsonPropertyName("released")]
	public string? Released { get; init; }

	/// <summary>True when all four fields are filled, which is the only state a build may act on.</summary>
	[JsonIgnore]
	public bool IsWhole =>
		!string.IsNullOrWhiteSpace(LatestVersion)
		&& !string.IsNullOrWhiteSpace(InstallerUrl)
		&& !string.IsNullOrWhiteSpace(Sha256)
		&& !string.IsNullOrWhiteSpace(Released);

	/// <summary>
	/// Names are matched without regard to case. Properties the site adds beyond these four are
	/// ignored by the serializer's default.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new() {
		PropertyNameCaseInsensitive = true,
	};

	/// <summary>
	/// The manifest in <paramref name="json"/> if it is a whole one, otherwise null — and null
	/// gets the same decision as a failed fetch: no update, no error.
	/// </summary>
	public static UpdateManifest? Parse(string? json) {
		// Blank text never reaches the serializer, which would throw on it.
		if (string.IsNullOrWhiteSpace(json)) return null;
		try {
			UpdateManifest? manifest = JsonSerializer.Deserialize<UpdateManifest>(json, Options);
			// A literal JSON null deserialises to null; the pattern rejects that as well as a
			// manifest missing any field.
			return manifest is { IsWhole: true } ? manifest : null;
		}
		catch (JsonException) { return null; }
	}

	/// <summary>
	/// Whether the published build is newer than the one running — numeric per
	/// component, so <c>1.10</c> beats <c>1.9</c>; an unparseable side is never newer.
	/// </summary>
	public static bool IsNewer(string? published, string? current) {
		// A missing version on either side is never newer, so no offer follows.
		if (string.IsNullOrWhiteSpace(published) || string.IsNullOrWhiteSpace(current)) return false;
		List<int> publishedParts = Parts(published), currentParts = Parts(current);
		// Parts gives nothing for any malformed component, so "1.2-beta" against "1.1" offers
		// nothing rather than comparing a prefix.
		if (publishedParts.Count == 0 || currentParts.Count == 0) return false;

		// The shorter version is padded with zeros. "1.2" equals "1.2.0", so it is not newer,
		// while "1.2.1" beats "1.2".
		for (int i = 0; i < Math.Max(publishedParts.Count, currentParts.Count); i++) {
			// The first component that differs decides.
			int publishedPart = i < publishedParts.Count ? publishedParts[i] : 0, currentPart = i < currentParts.Count ? currentParts[i] : 0;
			if (publishedPart != currentPart) return publishedPart > currentPart;
		}
		return false;
	}

	/// <summary>
	/// The numbers in "1.2.0", or none at all when any component is not a plain number.
	/// </summary>
	private static List<int> Parts(string version) {
		List<int> result = new();
		foreach (string piece in version.Split('.')) {
			// NumberStyles.None rejects signs, spaces and separators, so "-1", "+2" and " 2" fail.
			// So do the empty piece in "1..2" or after a trailing dot, and a number too large for
			// int.
			if (!int.TryParse(piece, System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out int n))
				return new();
			result.Add(n);
		}
		return result;
	}

	/// <summary>The update to offer: a whole manifest whose version is newer than <paramref name="current"/>, otherwise null.</summary>
	public static UpdateOffer? Offer(UpdateManifest? published, string? current) {
		// A manifest read back from the cache file never went through Parse, so wholeness is
		// checked again here.
		if (published is not { IsWhole: true }) return null;
		if (!IsNewer(published.LatestVersion, current)) return null;

		// The null-forgiving operators rest on IsWhole above.
		return new UpdateOffer(published.LatestVersion!, published.InstallerUrl!, published.Sha256!);
	}
}

/// <summary>
/// An available update, in the three facts the whole-app install needs.
/// </summary>
public sealed record UpdateOffer(string Version, string InstallerUrl, string Sha256) {
	/// <summary>The menu caption, "Install Update 1.2.0…".</summary>
	public string MenuTitle => "Install Update " + Version + "…";
}
