namespace LormeDor.Services;

/// <summary>What the licence looks like now; see <see cref="LicenseOutlook.Evaluate"/>.</summary>
public enum LicenseOutlookKind
{
    None,
    Invalid,
    TrialActive,
    TrialEnding,
    TrialEnded,
    Active,
    Nearing,
    Rejected,
    Over,
}

/// <summary>Why a paid licence could not be renewed, as the user is told.</summary>
public enum RenewalProblem
{
    Unknown,
    NoSubscription,
    Offline,
    NotSignedIn,
    DeviceLimitReached,
}

/// <summary>What <see cref="LicenseRenewalPolicy"/> decides after one pass.</summary>
public enum LicenseCheckOutcome
{
    Renewed,
    Retry,
    Stop,
}
