namespace Inmost.Core;

/// <summary>
/// The app's memory of where the trial stands — one value, read by every view that shows the
/// trial or decides whether dictation may run.
/// </summary>
public sealed record TrialState(TrialPhase Phase, int DaysLeft)
{
    /// <summary>Nothing known yet: the countdown shows seven days, optimistically.</summary>
    public static readonly TrialState Unknown = new(TrialPhase.Unknown, 0);

    /// <summary><c>true</c> when nothing may be dictated and the pill must point at subscribing.</summary>
    public bool Ended => Phase is TrialPhase.Ended;

    /// <summary><c>false</c> once the trial is over — dictation refuses with the pill's trial message.</summary>
    public bool CanDictate => Phase is not TrialPhase.Ended;

    /// <summary>"TRIAL · <c>n</c> DAYS LEFT" or "TRIAL ENDED".</summary>
    public string Summary => Phase switch
    {
        TrialPhase.Inside => $"TRIAL · {DaysLeft} DAY{(DaysLeft is 1 ? string.Empty : "S")} LEFT",
        TrialPhase.Ended => "TRIAL ENDED",
        _ => "TRIAL · 7 DAYS LEFT",
    };

    /// <summary>What the pill says when dictation is refused over it.</summary>
    public string Refusal => "Trial ended — sign in to keep dictating";
}
