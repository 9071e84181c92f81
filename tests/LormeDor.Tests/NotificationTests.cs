/*
 * Sends mail through the channel built by TestSupport.Channel to a netDumbster server, or to a
 * port with nothing listening, and checks the return values, subjects, recipient and logged
 * exceptions. The last test sends startup refusals through StartupRefusalNotice.AnnounceAsync with
 * a state directory, and checks that a repeated reason is not mailed twice.
 */
using netDumbster.smtp;
using LormeDor.Services;
using LormeDor.Services.Messages;
using static LormeDor.Tests.TestSupport;

namespace LormeDor.Tests;

public sealed class NotificationTests
{
    [Fact]
    public async Task AlertReachesTheServerWithTheAlertTag()
    {
        using var server = SimpleSmtpServer.Start(FreePort());

        // SendAlert returns true, and the subject is the alert tag, a space, then the given title.
        Assert.True(await Channel(Settings(server.Configuration.Port)).SendAlert("Battery", "Paused"));

        var mail = Assert.Single(server.ReceivedEmail);
        Assert.Equal($"{MessageCatalog.English.EmailAlertTag} Battery", mail.Subject);
        Assert.Equal("owner@home.test", mail.ToAddresses.Single().Address);
    }

    [Fact]
    public async Task DisabledChannelSendsNothing()
    {
        using var server = SimpleSmtpServer.Start(FreePort());

        // When Enabled is false, the send returns false and nothing reaches the server.
        Assert.False(await Channel(Settings(server.Configuration.Port, enabled: false)).SendInfo("Battery", "Paused"));
        Assert.Equal(0, server.ReceivedEmailCount);
    }

    [Fact]
    public async Task NothingListeningReturnsFalseAndLogsTheException()
    {
        var log = new List<Exception?>();

        // Without a listener the send returns false instead of throwing, and the System.Net.Mail
        // SmtpException is passed to the logger.
        Assert.False(await Channel(Settings(FreePort()), log).SendWarning("Battery", "Paused"));
        Assert.Contains(log, exception => exception is System.Net.Mail.SmtpException);
    }

    [Fact]
    public async Task RefusalIsAnnouncedOncePerReason()
    {
        using var server = SimpleSmtpServer.Start(FreePort());
        var settings = Settings(server.Configuration.Port);
        var state = NewDirectory();
        var messages = MessageCatalog.English;

        // The same refusal reason announced twice with the same state directory produces one mail;
        // a different reason produces a second. Every mail carries the alert tag.
        await StartupRefusalNotice.AnnounceAsync(settings, messages, state, messages.RefusedTrialExpired("https://buy.test"));
        await StartupRefusalNotice.AnnounceAsync(settings, messages, state, messages.RefusedTrialExpired("https://buy.test"));
        Assert.Equal(1, server.ReceivedEmailCount);

        await StartupRefusalNotice.AnnounceAsync(settings, messages, state, messages.RefusedLicenceUnreadable(state));
        Assert.Equal(2, server.ReceivedEmailCount);
        Assert.All(server.ReceivedEmail, mail => Assert.StartsWith(messages.EmailAlertTag, mail.Subject));
    }
}
