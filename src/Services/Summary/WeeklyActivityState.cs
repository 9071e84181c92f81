namespace LormeDor.Services.Summary;

/// <summary>
/// The counters of the period in progress and the report still to deliver, written to disk so a restart
/// loses neither.
/// </summary>
public sealed record WeeklyActivityState
{
    public DateTime PeriodStartUtc { get; set; }
    public WeeklyReport? Pending { get; set; }
    public int ChargeCount { get; set; }
    public double MeteredKwh { get; set; }
    public double VehicleKwh { get; set; }
    public int LeakEpisodes { get; set; }
    public double LeakWattHours { get; set; }
    public long MonitoredTicks { get; set; }
    public long MeterReadableTicks { get; set; }
    public long PausedTicks { get; set; }
}
