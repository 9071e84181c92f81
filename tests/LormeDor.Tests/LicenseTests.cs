/*
 * Tests how licences are classified, how renewal problems are derived, how expiry e-mails are sent
 * and how renewal is retried. LicenseOutlook.Evaluate turns a licence, a flag, validity and the
 * current time into a kind and a whole number of days. LicenseExpiryNotifier mails once per stage
 * and keeps its marks in a state directory, so notifiers sharing a directory share what was
 * already sent. LicenseRenewalPolicy is driven through a sequence of calls whose outcomes depend
 * on the calls before them. A fixed Now keeps every day count reproducible.
 */
using Digital3D.Licensing.Models;
using netDumbster.smtp;
using LormeDor.Services;
using LormeDor.Services.Messages;
using static LormeDor.Tests.TestSupport;

namespace LormeDor.Tests;

public sealed class LicenseTests
{
    /// <summary>
    /// A fixed UTC instant; every expiry date and evaluation time is offset from it.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Fractional days are shown rounded up: 3.2 becomes 4 and 6.3 becomes 7. Negative days are
    /// shown as 0. A trial with 30 days left stays TrialActive even when invalid, while a
    /// subscription with 20 days left and invalid is Rejected.
    /// </summary>
    [Theory]
    [InlineData(LicenseType.Trial, 3.2, true, LicenseOutlookKind.TrialEnding, 4)]
    [InlineData(LicenseType.Trial, 0, true, LicenseOutlookKind.TrialEnded, 0)]
    [InlineData(LicenseType.Trial, 30, false, LicenseOutlookKind.TrialActive, 30)]
    [InlineData(LicenseType.Subscription, 6.3, true, LicenseOutlookKind.Nearing, 7)]
    [InlineData(LicenseType.Subscription, 20, true, LicenseOutlookKind.Active, 20)]
    [InlineData(LicenseType.Subscription, 20, false, LicenseOutlookKind.Rejected, 20)]
    [InlineData(LicenseType.Subscription, -2, false, LicenseOutlookKind.Over, 0)]
    public void EvaluateSortsTheLicence(LicenseType type, double daysLeft, bool valid, LicenseOutlookKind kind, int shownDays)
    {
        // The second argument is the flag that the next test shows separating None from Invalid
        // when there is no licence.
        var outlook = LicenseOutlook.Evaluate(new LicenseInfo { LicenseType = type, ExpirationDate = Now.AddDays(daysLeft) }, true, valid, Now);

        // TypeName must equal the enum member's name.
        Assert.Equal((kind, shownDays, type.ToString()), (outlook.Kind, outlook.DaysLeft, outlook.TypeName));
    }

    [Fact]
    public void NoLicenceIsNoneWithoutAFileAndInvalidWithOne()
    {
        Assert.Equal(LicenseOutlookKind.None, LicenseOutlook.Evaluate(null, false, true, Now).Kind);
        Assert.Equal(LicenseOutlookKind.Invalid, LicenseOutlook.Evaluate(null, true, true, Now).Kind);
    }

    [Fact]
    public void RenewalProblemComesFromTheStatusThenTheLastAttempt()
    {
        static LicenseRenewalResult Attempt(LicenseRenewalOutcome outcome) => new() { Outcome = outcome };
        var active = new SubscriptionStatus { IsActive = true, IsOnlineResult = true };

        // An inactive status that came from an online check gives NoSubscription even with no
        // attempt recorded.
        Assert.Equal(RenewalProblem.NoSubscription, LicenseOutlook.RenewalProblemFrom(new SubscriptionStatus { IsOnlineResult = true }, null));
        // When there is no status, the result is Offline whatever the last attempt's outcome was.
        Assert.Equal(RenewalProblem.Offline, LicenseOutlook.RenewalProblemFrom(null, Attempt(LicenseRenewalOutcome.NoSubscription)));
        // With an active status the problem comes from the last attempt: an unreachable server, a
        // failed token renewal and the device limit each map to their own problem.
        Assert.Equal(RenewalProblem.Offline, LicenseOutlook.RenewalProblemFrom(active, Attempt(LicenseRenewalOutcome.ServerUnreachable)));
        Assert.Equal(RenewalProblem.NotSignedIn, LicenseOutlook.RenewalProblemFrom(active, Attempt(LicenseRenewalOutcome.TokenRenewalFailed)));
        Assert.Equal(RenewalProblem.DeviceLimitReached, LicenseOutlook.RenewalProblemFrom(active, Attempt(LicenseRenewalOutcome.DeviceLimitReached)));
        // An active status with no attempt on record leaves the problem Unknown.
        Assert.Equal(RenewalProblem.Unknown, LicenseOutlook.RenewalProblemFrom(active, null));
    }

    /// <summary>The same licence, seen <paramref name="daysLeft"/> days before it ends.</summary>
    private static LicenseOutlook Outlook(LicenseType type, double daysLeft) =>
        LicenseOutlook.Evaluate(new LicenseInfo { LicenseType = type, ExpirationDate = Now }, true, true, Now.AddDays(-daysLeft));

    [Fact]
    public async Task TrialDeadlineWarnsOncePerStage()
    {
        using var server = SimpleSmtpServer.Start(FreePort());
        // Mail goes to the local server, and the notifier keeps its sent marks in a fresh
        // directory.
        var notifier = new LicenseExpiryNotifier(Channel(Settings(server.Configuration.Port)), MessageCatalog.English, NewDirectory(), "https://buy.test");

        // Five and four days before the end count as the same stage, so only the first of these
        // two calls sends a mail.
        await notifier.CheckAsync(Outlook(LicenseType.Trial, 5), null);
        await notifier.CheckAsync(Outlook(LicenseType.Trial, 4), null);
        Assert.Equal(1, server.ReceivedEmailCount);

        // Half a day before the end is a later stage, so it sends one more mail, which carries the
        // warning tag.
        await notifier.CheckAsync(Outlook(LicenseType.Trial, 0.5), null);
        await notifier.CheckAsync(Outlook(LicenseType.Trial, 0.4), null);
        Assert.Equal(2, server.ReceivedEmailCount);
        Assert.StartsWith(MessageCatalog.English.EmailWarningTag, server.ReceivedEmail[1].Subject);
    }

    [Fact]
    public async Task FailedSendKeepsTheTrialMarkButNotThePaidOne()
    {
        // All three notifiers share this directory, so marks written by the first two are still
        // there for the third.
        var state = NewDirectory();
        var trial = Outlook(LicenseType.Trial, 5);
        var paid = Outlook(LicenseType.Subscription, 5);
        // Both notifiers here point at ports with nothing listening, so both sends fail.
        await new LicenseExpiryNotifier(Channel(Settings(FreePort())), MessageCatalog.English, state, "https://buy.test").CheckAsync(trial, null);
        await new LicenseExpiryNotifier(Channel(Settings(FreePort())), MessageCatalog.English, state, "https://buy.test").CheckAsync(paid, RenewalProblem.Offline);

        using var server = SimpleSmtpServer.Start(FreePort());
        var notifier = new LicenseExpiryNotifier(Channel(Settings(server.Configuration.Port)), MessageCatalog.English, state, "https://buy.test");
        // The trial mark survived its failed send, so the trial is not mailed again. The paid
        // licence's mark did not survive, so it is mailed once, and the repeated call sends
        // nothing more.
        await notifier.CheckAsync(trial, null);
        await notifier.CheckAsync(paid, RenewalProblem.Offline);
        await notifier.CheckAsync(paid, RenewalProblem.Offline);

        // The only mail is the paid licence's, with a subject built from the warning tag, a space
        // and the ending subject for its days left.
        Assert.Equal(MessageCatalog.English.EmailWarningTag + " " + MessageCatalog.English.LicenseEndingSubject(paid.DaysLeft), Assert.Single(server.ReceivedEmail).Subject);
    }

    [Fact]
    public void RenewalRetriesThenStopsUntilASuccess()
    {
        var policy = new LicenseRenewalPolicy();
        var inactive = new SubscriptionStatus();

        // A successful renewal with an inactive status gives Retry. The next recorded failure
        // gives Stop. An active status with a successful renewal gives Renewed, and an active
        // status with no renewal result gives Retry.
        Assert.Equal(LicenseCheckOutcome.Retry, policy.EvaluateReauthentication(inactive, new LicenseRenewalResult { Success = true }));
        Assert.Equal(LicenseCheckOutcome.Stop, policy.RecordFailure());
        Assert.Equal(LicenseCheckOutcome.Renewed, policy.EvaluateReauthentication(new SubscriptionStatus { IsActive = true }, new LicenseRenewalResult { Success = true }));
        Assert.Equal(LicenseCheckOutcome.Retry, policy.EvaluateReauthentication(new SubscriptionStatus { IsActive = true }, null));
    }
}
