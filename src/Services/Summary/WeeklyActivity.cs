using LormeDor.Services.Detection;

namespace LormeDor.Services.Summary;

/// <summary>
/// What happened over a reporting period: how many charges there were, how much energy the meter and
/// the vehicle took, the battery leak episodes, and how much of the period was monitored, had a
/// readable meter, or was paused.
/// </summary>
public sealed record WeeklyReport(
    DateTime PeriodStartUtc,
    DateTime PeriodEndUtc,
    int ChargeCount,
    double MeteredKwh,
    double VehicleKwh,
    int LeakEpisodes,
    double LeakWattHours,
    TimeSpan Monitored,
    TimeSpan MeterReadable,
    TimeSpan Paused,
    string Version)
{
    public TimeSpan PeriodLength => PeriodEndUtc - PeriodStartUtc;
}

public sealed class WeeklyActivity
{
    public const DayOfWeek ReportDay = DayOfWeek.Monday;
    public const int ReportHour = 9;

    private WeeklyActivityState _state;
    private readonly object _lock = new();

    public WeeklyActivity(WeeklyActivityState state)
    {
        _state = state;
    }

    /// <summary>A fresh week, not loaded from disk.</summary>
    public static WeeklyActivity StartingAt(DateTime nowUtc) =>
        new(new WeeklyActivityState { PeriodStartUtc = nowUtc });

    /// <summary>A copy of the current state, for the caller to write to disk.</summary>
    public WeeklyActivityState Snapshot()
    {
        // An empty with-expression gives a separate record, so later changes to the live state do
        // not show up in the copy being written.
        lock (_lock) return _state with { };
    }

    /// <summary>The report of the last closed period, until it is marked delivered.</summary>
    public WeeklyReport? Pending
    {
        get { lock (_lock) return _state.Pending; }
    }

    public void RecordSession(ChargingSessionSummary summary, BatteryLeak leak)
    {
        lock (_lock)
        {
            if (summary is not null)
            {
                _state.ChargeCount++;
                // Negative session totals are clamped so they cannot lower the weekly energy sums.
                _state.MeteredKwh += Math.Max(0, summary.TotalKwh);
                _state.VehicleKwh += Math.Max(0, summary.AboveBaselineKwh);
            }

            if (leak.Any)
            {
                _state.LeakEpisodes += leak.EpisodeCount;
                _state.LeakWattHours += leak.WattHours;
            }
        }
    }

    /// <summary>
    /// Adds an elapsed stretch to the monitored time, and to the readable and paused time where they apply.
    /// </summary>
    public void Sample(TimeSpan elapsed, bool meterReadable, bool paused)
    {
        // Zero or negative stretches are ignored, so a clock that steps backwards never takes time
        // away from the counters.
        if (elapsed <= TimeSpan.Zero) return;

        lock (_lock)
        {
            _state.MonitoredTicks += elapsed.Ticks;
            if (meterReadable) _state.MeterReadableTicks += elapsed.Ticks;
            if (paused) _state.PausedTicks += elapsed.Ticks;
        }
    }

    /// <summary>
    /// If the period is over, close it: its report becomes <see cref="Pending"/> and a fresh period starts.
    /// Returns null while the period is still being counted; otherwise returns the report that was
    /// pending before, if there was one.
    /// </summary>
    public WeeklyReport? CloseIfDue(DateTime nowUtc, TimeZoneInfo localZone, string version)
    {
        lock (_lock)
        {
            var due = DueUtc(_state.PeriodStartUtc, localZone);
            if (nowUtc < due) return null;

            // After a long gap the new period starts at the latest due time that has already passed.
            var newStart = due;
            // Each step moves to the next due time after the last one, so newStart ends as the
            // latest due time not after nowUtc. Example: a period started Monday 08:00 and checked
            // sixteen days later closes at the third Monday 09:00, skipping the two weeks in
            // between.
            for (var d = DueUtc(newStart, localZone); d <= nowUtc; d = DueUtc(d, localZone))
                newStart = d;

            // The previous pending report is replaced below, so it is handed back to the caller
            // instead of being lost.
            var ended = _state.Pending;

            var report = new WeeklyReport(
                _state.PeriodStartUtc, newStart,
                _state.ChargeCount, _state.MeteredKwh, _state.VehicleKwh,
                _state.LeakEpisodes, _state.LeakWattHours,
                TimeSpan.FromTicks(_state.MonitoredTicks), TimeSpan.FromTicks(_state.MeterReadableTicks), TimeSpan.FromTicks(_state.PausedTicks),
                version);

            // Counters restart at zero for the new period. The report just closed becomes pending
            // until MarkDelivered sees this same instance.
            _state = new WeeklyActivityState { PeriodStartUtc = newStart, Pending = report };

            return ended;
        }
    }

    /// <summary>
    /// Clears the pending report once it has been delivered, unless a newer one has taken its place.
    /// </summary>
    public void MarkDelivered(WeeklyReport report)
    {
        lock (_lock)
        {
            // Reference equality, not record equality: a newer report with identical values must
            // not be cleared by the delivery of an older one.
            if (ReferenceEquals(_state.Pending, report))
                _state = _state with { Pending = null };
        }
    }

    /// <summary>
    /// The next Monday 09:00 after <paramref name="fromUtc"/>, as a wall clock time in the configured
    /// timezone. A time that falls in a daylight saving gap moves forward an hour.
    /// </summary>
    public static DateTime DueUtc(DateTime fromUtc, TimeZoneInfo localZone)
    {
        // The incoming value is treated as UTC whatever its Kind, so a value read back from disk
        // with Unspecified kind still converts.
        var localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc), localZone);
        var daysAhead = ((int)ReportDay - (int)localNow.DayOfWeek + 7) % 7;

        var due = localNow.Date.AddDays(daysAhead).AddHours(ReportHour);
        // On a Monday at or after 09:00 local time, daysAhead is 0, so the due time moves to the
        // following Monday.
        if (due <= localNow) due = due.AddDays(7);
        // A wall time inside a spring-forward gap cannot be converted to UTC, so it is shifted
        // past the gap first.
        if (localZone.IsInvalidTime(due)) due = due.AddHours(1);

        return TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(due, DateTimeKind.Unspecified), localZone);
    }
}
