/*
 * Checks which mail ShutdownRestoreNotice.AnnounceAsync sends for each shutdown outcome, and what
 * it returns when the channel is disabled or missing. In the theory, the alert column stands for
 * no mail (null), the still-paused alert (true) or the battery-on notice (false).
 */
using netDumbster.smtp;
using LormeDor.Services;
using LormeDor.Services.Messages;
using static LormeDor.Tests.TestSupport;

namespace LormeDor.Tests;

public sealed class ShutdownRestoreNoticeTests
{
    private static readonly MessageCatalog Messages = MessageCatalog.English;

    /// <summary>
    /// NotNeeded sends nothing even if a pause may remain. NotStarted sends the alert only when a
    /// pause may remain. Restored sends the battery-on notice, and Failed sends the alert.
    /// </summary>
    [Theory]
    [InlineData(ShutdownRestoreOutcome.NotNeeded, true, null)]
    [InlineData(ShutdownRestoreOutcome.NotStarted, false, null)]
    [InlineData(ShutdownRestoreOutcome.NotStarted, true, true)]
    [InlineData(ShutdownRestoreOutcome.Restored, true, false)]
    [InlineData(ShutdownRestoreOutcome.Failed, true, true)]
    public async Task EachOutcomeSendsItsMessage(ShutdownRestoreOutcome outcome, bool pauseMayRemain, bool? alert)
    {
        using var server = SimpleSmtpServer.Start(FreePort());

        // The result is true in every row, including the rows where no mail is due.
        Assert.True(await ShutdownRestoreNotice.AnnounceAsync(outcome, pauseMayRemain, Channel(Settings(server.Configuration.Port)), Messages));

        var expected = alert switch
        {
            true => $"{Messages.EmailAlertTag} {Messages.BatteryStillPausedSubject}",
            false => Messages.BatteryOnSubject,
            null => null,
        };
        // SingleOrDefault gives null when nothing was sent and throws if more than one mail
        // arrived.
        Assert.Equal(expected, server.ReceivedEmail.SingleOrDefault()?.Subject);
    }

    [Fact]
    public async Task RefusedOrMissingChannelIsReported()
    {
        // When the alert is due, a disabled channel and a missing channel both give false. A
        // Restored outcome with no channel still gives true.
        Assert.False(await ShutdownRestoreNotice.AnnounceAsync(ShutdownRestoreOutcome.Failed, true, Channel(Settings(FreePort(), enabled: false)), Messages));
        Assert.False(await ShutdownRestoreNotice.AnnounceAsync(ShutdownRestoreOutcome.Failed, true, null, Messages));
        Assert.True(await ShutdownRestoreNotice.AnnounceAsync(ShutdownRestoreOutcome.Restored, false, null, Messages));
    }
}
