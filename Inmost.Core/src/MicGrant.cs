namespace Inmost.Core;

/// <summary>
/// What Windows lets this process do about the microphone, as far as Inmost's own record says.
/// </summary>
/// <remarks>
/// Two signals are read: what the operator set in Settings, and whether a take that reached for
/// the microphone was refused there. A box Inmost has never used on this account stays
/// <see cref="GrantState.Unknown"/> or <see cref="GrantState.NotUsed"/>; the microphone is never
/// opened just to find out.
/// </remarks>
public static class MicGrant
{
    /// <summary>The registry's word for a granted microphone.</summary>
    public const string Allow = "Allow";

    /// <summary>The registry's word for a microphone set to refuse.</summary>
    public const string Deny = "Deny";

    /// <summary>
    /// Words that mark a captured reason as Windows refusing microphone access.
    /// </summary>
    /// <remarks>
    /// "0x80070005" is the HRESULT for access denied; "access is denied" is the .NET surface of
    /// the same refusal.
    /// </remarks>
    private static readonly string[] DeniedWords =
    [
        "0x80070005",
        "E_ACCESSDENIED",
        "UnauthorizedAccess",
        "access is denied",
        "access denied",
        "the microphone is denied"
    ];

    /// <summary>
    /// Reads the two signals together: the registry value decides when it says Allow or Deny,
    /// a clean capture stage is proof of consent, and a named ACCESSDENIED is proof of a refusal.
    /// </summary>
    public static GrantState Resolve(string? windowsValue, TakeTiming? last)
    {
        // The registry value wins only when it reads Allow or Deny, in any case. Any other value
        // falls through to what the last take shows.
        if (windowsValue is not null)
        {
            if (windowsValue.Equals(Deny, StringComparison.OrdinalIgnoreCase)) { return GrantState.Blocked; }
            if (windowsValue.Equals(Allow, StringComparison.OrdinalIgnoreCase)) { return GrantState.Allowed; }
        }

        // With no take on record, an absent registry value reads as NotUsed and an unrecognised
        // one as Unknown.
        if (last is null) { return windowsValue is null ? GrantState.NotUsed : GrantState.Unknown; }
        // A recorded capture stage means the microphone opened, and that is taken as consent.
        if (last.Stage("capture") is not null) { return GrantState.Allowed; }

        if (StoppedAtCapture(last, out var reason))
        {
            // A take that stopped at capture for a reason that names no refusal proves nothing
            // either way, so it reads NotUsed.
            return IsAccessDenied(reason) ? GrantState.Blocked : GrantState.NotUsed;
        }

        return GrantState.NotUsed;
    }

    /// <summary>The word a status board prints for this state.</summary>
    public static string Label(GrantState state) => state switch
    {
        GrantState.Allowed => "Allowed",
        GrantState.Blocked => "Blocked in Windows",
        GrantState.NotUsed => "Not used yet",
        _ => "Unknown"
    };

    /// <summary>Whether a captured reason names Windows refusing microphone consent.</summary>
    public static bool IsAccessDenied(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) { return false; }
        // This is a substring match that ignores case, so "failed: E_ACCESSDENIED (0x80070005)"
        // counts as a refusal.
        return DeniedWords.Any(word => reason.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether the last take opened the microphone and stopped there, and the reason it gave.
    /// </summary>
    public static bool StoppedAtCapture(TakeTiming last, out string reason)
    {
        // The reason stays empty when the take did not stop at capture, or when no "reason="
        // follows.
        reason = string.Empty;
        var detail = last.Detail ?? string.Empty;
        if (!detail.StartsWith("stage=capture", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Everything after the first "reason=" is the reason, trimmed. So "stage=capture reason=
        // access denied " gives "access denied".
        var at = detail.IndexOf("reason=", StringComparison.OrdinalIgnoreCase);
        reason = at < 0 ? string.Empty : detail[(at + "reason=".Length)..].Trim();
        return true;
    }
}
