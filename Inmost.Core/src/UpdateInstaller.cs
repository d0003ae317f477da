using System.IO.Compression;
using SystemPath = global::System.IO.Path;

namespace Inmost.Core;

/// <summary>
/// The pieces of a whole-app install: where the downloaded zip goes, unpacking it, and the
/// argument list handed to install.ps1. Plain values, so a unit test can pin them.
/// </summary>
public static class UpdateInstaller
{
	/// <summary>The file the site serves.</summary>
	public const string ZipName = "Inmost-win-x64.zip";

	/// <summary>
	/// The leaf folder a downloaded update unpacks into, <c>Inmost-update-&lt;version&gt;</c>.
	/// </summary>
	public const string FolderPrefix = "Inmost-update-";

	/// <summary>The update folder for <paramref name="version"/> under <paramref name="temp"/>.</summary>
	public static string Folder(string temp, string version) =>
		SystemPath.Combine(temp, FolderPrefix + SafeName(version));

	/// <summary>Where the downloaded zip lives inside <paramref name="folder"/>.</summary>
	public static string ZipPath(string folder) => SystemPath.Combine(folder, ZipName);

	/// <summary>Where the unpacked app belongs inside <paramref name="folder"/> — install.ps1's <c>-From</c>.</summary>
	public static string AppPath(string folder) => SystemPath.Combine(folder, "app");

	/// <summary>
	/// True only for an absolute https address.
	/// </summary>
	public static bool IsWebAddress(string url) =>
		Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps;

	/// <summary>
	/// Unpacks <paramref name="zip"/> into <paramref name="destination"/>, replacing whatever
	/// a previous download for this version left behind.
	/// </summary>
	public static void Extract(string zip, string destination) {
		// The folder is emptied first, not extracted over, so files from an earlier unpack cannot
		// mix into the new app. After that, the overwrite flag only matters for names repeated
		// inside the zip itself.
		if (Directory.Exists(destination)) Directory.Delete(destination, true);
		_ = Directory.CreateDirectory(destination);
		ZipFile.ExtractToDirectory(zip, destination, true);
	}

	/// <summary>
	/// install.ps1's arguments for a whole-app install: <c>-NoPublish</c>/<c>-NoShortcut</c>,
	/// the install root, the process to wait for, and <c>-Start</c>.
	/// </summary>
	public static IReadOnlyList<string> InstallArguments(
		string script, string from, string installRoot, int waitFor
	) => new[] {
		"-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
		"-File", script,
		"-From", from, "-NoPublish", "-NoShortcut",
		"-InstallRoot", installRoot, "-WaitFor", waitFor.ToString(System.Globalization.CultureInfo.InvariantCulture),
		"-Start",
	};

	/// <summary>
	/// Only ASCII letters, digits, dots and dashes of <paramref name="version"/>, so a string
	/// like <c>1.2/../..</c> cannot leave the temp folder; "build" when nothing is left.
	/// </summary>
	private static string SafeName(string version) {
		// "1.2/../.." keeps "1.2....", one path segment. The prefix added by Folder is what stops
		// an all-dot result such as ".." from naming a parent folder.
		string safe = new string(version.Where(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-').ToArray());
		// An empty version, or one with no kept characters, still gets a distinct folder name.
		return safe.Length > 0 ? safe : "build";
	}
}
