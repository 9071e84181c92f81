using System.Net.Mail;
using System.Net.Sockets;
using LormeDor.Services.Assistant;

namespace LormeDor.Tests;

public sealed class ClassifyTests
{
    [Fact]
    public void FailedTestSendsAreSortedByCause()
    {
        var startTls = new SmtpException(SmtpStatusCode.MustIssueStartTlsFirst, "530 Must issue a STARTTLS command first");

        Assert.Equal(EmailFailure.Authentication, EmailSetupStep.Classify(new SmtpException((SmtpStatusCode)535, "535 bad credentials")));
        Assert.Equal(EmailFailure.Authentication, EmailSetupStep.Classify(startTls, useSsl: true));
        Assert.Equal(EmailFailure.Tls, EmailSetupStep.Classify(startTls));
        Assert.Equal(EmailFailure.Authentication, EmailSetupStep.Classify(new SmtpException(SmtpStatusCode.MustIssueStartTlsFirst, "530 5.7.0 Authentication required")));
        Assert.Equal(EmailFailure.Unreachable, EmailSetupStep.Classify(new SmtpException("Failure sending mail.", new IOException("wrapped", new SocketException()))));
        Assert.Equal(EmailFailure.Other, EmailSetupStep.Classify(new SmtpException(SmtpStatusCode.MailboxBusy, "450 busy")));
        Assert.Equal(EmailFailure.Unreachable, EmailSetupStep.Classify(null!));
    }
}
