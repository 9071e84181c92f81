namespace LormeDor.Services.BatteryControllers;

/// <summary>What the hub reports of the battery.</summary>
public sealed record TellarenStatus(int ChargePercent, int MinSocPercent, int OutputLimitWatts, int HomeWatts);

/// <summary>The Tellaren hub, as the parts that pause and resume the battery see it.</summary>
public interface ITellarenController
{
    /// <summary>Null when the hub cannot be reached.</summary>
    Task<TellarenStatus?> GetStatus();

    /// <summary>Throws when the hub refuses.</summary>
    Task ResumeBattery();
}
