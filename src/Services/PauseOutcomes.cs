namespace LormeDor.Services;

/// <summary>What became of the battery restore at shutdown; NotStarted until a restore is decided.</summary>
public enum ShutdownRestoreOutcome
{
    NotStarted,
    NotNeeded,
    Restored,
    Failed,
}

/// <summary>What a refused start did about a pause an earlier run left in force.</summary>
public enum ResidualPause
{
    None,
    Lifted,
    HandBack,
    MayRemain,
}
