/*
 * Tests WeeklyActivity, which adds up charging sessions, leaks and timed samples into the current
 * period. CloseIfDue closes the period into a pending WeeklyReport at the Monday due time in the
 * given zone, then starts a new period. MarkDelivered clears the pending report only when it is
 * handed that same report. Closed reports are also rendered with the English weekly summary.
 */
using LormeDor.Services.Detection;
using LormeDor.Services.Messages;
using LormeDor.Services.Summary;

namespace LormeDor.Tests;

public sealed class WeeklyActivityTests
{
    // One hour ahead of UTC all year, so Monday 09:00 local is 08:00 UTC.
    private static readonly TimeZoneInfo Zone = TimeZoneInfo.CreateCustomTimeZone("UTC+1", TimeSpan.FromHours(1), "UTC+1", "UTC+1");
    /// <summary>
    /// Wednesday 9 December at 12:00 UTC, five days before the due time.
    /// </summary>
    private static readonly DateTime Wednesday = new(2026, 12, 9, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Monday 14 December at 08:00 UTC, which is 09:00 in the zone above.
    /// </summary>
    private static readonly DateTime MondayDue = new(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void SessionsAndSamplesAddUpInTheClosedReport()
    {
        var activity = WeeklyActivity.StartingAt(Wednesday);
        // The first session adds 10 kWh metered, 8 kWh to the vehicle, 2 leak episodes and 150 Wh.
        // The second session still counts as a charge, but its -1 values add nothing to the
        // totals, so the report shows 2 charges and 10 kWh.
        activity.RecordSession(new ChargingSessionSummary(10, 8), new BatteryLeak(2, 150));
        activity.RecordSession(new ChargingSessionSummary(-1, -1), new BatteryLeak(0, 0));
        // 8 h readable and not paused, plus 2 h unreadable and paused, gives 10 h monitored, 8 h
        // readable and 2 h paused; the -5 h sample is left out.
        activity.Sample(TimeSpan.FromHours(8), meterReadable: true, paused: false);
        activity.Sample(TimeSpan.FromHours(2), meterReadable: false, paused: true);
        activity.Sample(TimeSpan.FromHours(-5), meterReadable: true, paused: true);

        // One minute before the due time nothing closes and nothing is pending.
        Assert.Null(activity.CloseIfDue(MondayDue.AddMinutes(-1), Zone, "1.0.0"));
        Assert.Null(activity.Pending);
        // At the due time the period closes; the call returns the report that was pending before
        // it, and there was none.
        Assert.Null(activity.CloseIfDue(MondayDue, Zone, "1.0.0"));

        var report = activity.Pending!;
        Assert.Equal((Wednesday, MondayDue, 2, 10d, 8d, 2, 150d), (report.PeriodStartUtc, report.PeriodEndUtc, report.ChargeCount,
            report.MeteredKwh, report.VehicleKwh, report.LeakEpisodes, report.LeakWattHours));
        Assert.Equal((TimeSpan.FromHours(10), TimeSpan.FromHours(8), TimeSpan.FromHours(2)), (report.Monitored, report.MeterReadable, report.Paused));
        // The new period starts with empty counters.
        Assert.Equal(0, activity.Snapshot().ChargeCount);

        var lines = MessageCatalog.English.WeeklySummary(report, Zone).Split('\n');
        Assert.Equal(6, lines.Length);
        // 8 h readable out of 10 h monitored prints as 80.0.
        Assert.Contains("80.0", lines[3]);
        Assert.Contains("1.0.0", lines[5]);
    }

    [Fact]
    public void AfterALongGapThePeriodClosesAtTheLatestDueTime()
    {
        // The period starts one hour before a Monday due time.
        var activity = WeeklyActivity.StartingAt(MondayDue.AddHours(-1));

        // Sixteen days later the due times passed are +0, +7 and +14 days; the latest, +14, ends
        // the period and starts the next one.
        activity.CloseIfDue(MondayDue.AddDays(16), Zone, "1.0.0");

        Assert.Equal(MondayDue.AddDays(14), activity.Pending!.PeriodEndUtc);
        Assert.Equal(MondayDue.AddDays(14), activity.Snapshot().PeriodStartUtc);
    }

    [Fact]
    public void MarkDeliveredClearsOnlyTheSameReport()
    {
        var activity = WeeklyActivity.StartingAt(Wednesday);
        activity.CloseIfDue(MondayDue, Zone, "1.0.0");
        var first = activity.Pending!;

        // Closing again while the first report is still pending returns the first report, and the
        // new report becomes the pending one.
        Assert.Same(first, activity.CloseIfDue(MondayDue.AddDays(7), Zone, "1.0.0"));
        var second = activity.Pending!;
        // Marking the displaced first report as delivered leaves the second report pending.
        activity.MarkDelivered(first);
        Assert.Same(second, activity.Pending);

        activity.MarkDelivered(second);
        Assert.Null(activity.Pending);
    }
}
