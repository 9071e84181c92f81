namespace LormeDor.Services.Remote;

/// <summary>What the daemon reports when asked for its status from a chat.</summary>
public sealed record DaemonStatus(bool BatteryPaused, double? MeterWatts, int? ChargePercent);

/// <summary>What came of a pause or resume asked for by hand.</summary>
public enum ManualCommandOutcome
{
    Paused,
    Resumed,
    Unchanged,
    CoolingDown,
}
