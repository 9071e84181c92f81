namespace LormeDor.Services.Detection;

/// <summary>The energy of one charging session: all the meter saw, and what lay above the house's baseline.</summary>
public sealed record ChargingSessionSummary(double TotalKwh, double AboveBaselineKwh);

/// <summary>The battery's discharge into the vehicle over a session.</summary>
public sealed record BatteryLeak(int EpisodeCount, double WattHours)
{
    public bool Any => EpisodeCount > 0;
}

/// <summary>A leak still going on: its average power and the energy it has taken so far.</summary>
public sealed record RecentLeak(double AverageWatts, double WattHours);

/// <summary>A pause that has not taken hold, or has not been lifted, for <see cref="Duration"/>.</summary>
public sealed record ProtectionStall(bool PauseWanted, TimeSpan Duration);
