using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LormeDor.Configuration;
using LormeDor.Services.Messages;
using LormeDor.Services.Notifications;

namespace LormeDor.Services.Assistant;

/// <summary>
/// The e-mail step of the setup: asks for the SMTP settings and sends a test
/// e-mail. After a test that fails the user may fix all fields and retry as often as
/// wanted — e-mail is only switched on by a test that passed, or when the user keeps the
/// settings anyway.
/// </summary>
public static class EmailSetupStep
{
    private const int DefaultPort = 587;
    private const string PasswordKey = "Notification:Password";
    private const int ImplicitTlsPort = 465;

    /// <summary>
    /// Runs the e-mail step against <paramref name="document"/>; <paramref name="sendTest"/>
    /// defaults to a real test send.
    /// </summary>
    public static async Task RunAsync(IAssistantConsole console, MessageCatalog messages,
        AppSettingsDocument document, SetupPrompts prompts, SendTestEmail? sendTest = null)
    {
        bool wasEnabled = document.Get("Notification:Enabled") is { } enabled
            && enabled.GetValueKind() == JsonValueKind.True;

        if (!prompts.AskYesNo(messages.SetupEmailQuestion, wasEnabled))
        {
            // Declining only writes false when it was on, so a file that never had the key stays
            // untouched.
            if (wasEnabled) document.Set("Notification:Enabled", false);
            console.Report(CheckLevel.Info, messages.SetupEmailSkipped);
            return;
        }

        sendTest ??= SendThroughDaemonAsync;

        EmailTestOutcome outcome;

        do
        {
            string host = prompts.Ask(messages.SetupEmailHost,
                document.GetString("Notification:SmtpHost") ?? "");

            document.Set("Notification:SmtpHost", host);

            // Trailing dot and case are ignored so "SMTP.GMAIL.COM." still triggers the hint.
            if (ApplicationPasswordHosts.Contains(host.Trim().TrimEnd('.'), StringComparer.OrdinalIgnoreCase))
                console.Report(CheckLevel.Info, messages.SetupEmailAppPassword);

            // A stored port outside 1 to 65535 or not a number falls back to 587.
            int port = prompts.AskNumber(messages.SetupEmailPort,
                int.TryParse(document.GetString("Notification:SmtpPort"),
                    System.Globalization.CultureInfo.InvariantCulture, out int currentPort)
                    && currentPort is > 0 and <= 65535
                        ? currentPort
                        : DefaultPort, 1, 65535);

            // Port 465 expects TLS from the first byte, which differs from the STARTTLS upgrade
            // used on 587.
            if (port == ImplicitTlsPort)
                console.Report(CheckLevel.Warning, messages.SetupEmailImplicitTlsPort);

            document.Set("Notification:SmtpPort", port);

            // Any stored value other than an explicit false, including none, defaults the answer
            // to yes.
            bool useSsl = prompts.AskYesNo(messages.SetupEmailSslQuestion,
                document.Get("Notification:UseSsl") is not { } ssl
                || ssl.GetValueKind() != JsonValueKind.False);

            document.Set("Notification:UseSsl", useSsl);

            string username = prompts.Ask(messages.SetupEmailUsername,
                document.GetString("Notification:Username") ?? "");

            document.Set("Notification:Username", username);

            // The secret file wins even when the config file also holds a password.
            string secretFile = document.GetString("SecretFile") ?? string.Empty;
            // Only checked when a secret file is configured; an empty path means the config file
            // holds the password.
            bool secretFileWins = secretFile.Length > 0 && prompts.SecretFileDefines(PasswordKey);

            if (secretFileWins)
                console.Report(CheckLevel.Warning, messages.SetupSecretFileWins(secretFile, PasswordKey));

            string password = prompts.AskSecret(messages.SetupEmailPassword);

            // An empty entry keeps the stored password rather than erasing it.
            if (password.Length > 0)
                prompts.SetSecret(document, PasswordKey, password);

            string from = prompts.Ask(messages.SetupEmailFrom,
                document.GetString("Notification:FromAddress") is { Length: > 0 } current ? current
                : username.Contains('@') ? username : string.Empty);

            document.Set("Notification:FromAddress", from);

            string to = prompts.Ask(messages.SetupEmailTo, document.GetString("Notification:ToAddress") ?? "");

            document.Set("Notification:ToAddress", to);

            var candidate = new NotificationConfig
            {
                Enabled = true,
                SmtpHost = host,
                SmtpPort = port,
                UseSsl = useSsl,
                Username = username,
                Password = document.GetString(PasswordKey) ?? "",
                FromAddress = from,
                ToAddress = to,
            };

            // The secret file wins and no password was entered here: a test would not
            // show whether the password the daemon uses works. Stop and say so before sending.
            if (secretFileWins && password.Length == 0)
            {
                // Sending would test a different password than the one the daemon will read, so
                // the loop ends here without a test.
                console.Report(CheckLevel.Warning, messages.SetupEmailSecretFilePassword(secretFile));

                if (prompts.AskYesNo(messages.SetupEmailKeepAnyway, false))
                    document.Set("Notification:Enabled", true);
                else
                    console.Report(CheckLevel.Info, messages.SetupEmailEnabledUnchanged);

                return;
            }

            console.WriteLine(messages.SetupTesting);

            // Every field is written to the document before sending, so a retry offers the last
            // typed values as defaults.
            outcome = await sendTest(candidate, messages);

            if (outcome.Sent)
            {
                console.Report(CheckLevel.Ok, messages.SetupEmailTestSent(to));
                // Enabled is only set true on a successful test or an explicit keep; a failed test
                // alone never turns it on.
                document.Set("Notification:Enabled", true);
                return;
            }

            console.Report(CheckLevel.Problem,
                messages.SetupEmailTestFailed(messages.SetupEmailFailure(outcome.Failure, outcome.Detail)));

        } while (prompts.AskYesNo(messages.SetupRetry, true));

        // Not switched on by a test that did not pass, unless the user keeps it anyway.
        if (prompts.AskYesNo(messages.SetupEmailKeepAnyway, false))
            document.Set("Notification:Enabled", true);
        else
            console.Report(CheckLevel.Info, messages.SetupEmailEnabledUnchanged);
    }

    /// <summary>
    /// Sorts a failed test send into a cause, walking the inner exceptions.
    /// </summary>
    internal static EmailFailure Classify(Exception exception, bool useSsl = false)
    {
        // The cause of interest is often wrapped, so each inner exception is tried in turn and the
        // first that matches decides.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            switch (current)
            {
                // Codes 534 and 535 name a rejected login directly, whatever else the reply says.
                case System.Net.Mail.SmtpException smtp when (int)smtp.StatusCode is 534 or 535:
                    return EmailFailure.Authentication;

                // With SSL the connection was already upgraded, so a "start TLS first" answer
                // is a refusal of the credentials; without it, it is a TLS problem unless the
                // reply names an authentication code.
                case System.Net.Mail.SmtpException smtp:
                    // This must run before the text check and the TLS mapping below, or a
                    // credentials refusal over SSL would be reported as a TLS problem.
                    if (smtp.StatusCode == System.Net.Mail.SmtpStatusCode.MustIssueStartTlsFirst && useSsl)
                        return EmailFailure.Authentication;

                    // The status code alone can hide an authentication refusal, so the reply text
                    // is searched for the extended codes; ordinal match keeps it culture
                    // independent.
                    if (AuthenticationReplyCodes.Any(code => smtp.Message.Contains(code, StringComparison.Ordinal)))
                        return EmailFailure.Authentication;

                    if (smtp.StatusCode == System.Net.Mail.SmtpStatusCode.MustIssueStartTlsFirst)
                        return EmailFailure.Tls;

                    break;

                case System.Security.Authentication.AuthenticationException:
                    return EmailFailure.Tls;

                case System.Net.Sockets.SocketException:
                    return EmailFailure.Unreachable;
            }
        }

        // A null exception means the service failed without logging one, which is treated as a
        // connection that never came about; a non-null one no cause matched is Other.
        return exception == null ? EmailFailure.Unreachable : EmailFailure.Other;
    }

    /// <summary>
    /// Providers that issue an application password to use instead of the account password.
    /// </summary>
    private static readonly string[] ApplicationPasswordHosts =
    [
        "smtp.gmail.com", "smtp-mail.outlook.com", "smtp.office365.com", "outlook.office365.com",
        "smtp.mail.me.com",
    ];

    /// <summary>
    /// Extended status codes that, found in a reply's text, name an authentication problem.
    /// </summary>
    private static readonly string[] AuthenticationReplyCodes =
        ["5.7.0", "5.7.57", "5.7.8", "5.5.1"];

    /// <summary>
    /// Sends through a short-lived <see cref="SmtpNotificationService"/>, whether or not the
    /// e-mail alert is switched on in the settings.
    /// </summary>
    /// <returns>
    /// The outcome, with the message of the logged exception attached as its detail.
    /// </returns>
    private static async Task<EmailTestOutcome> SendThroughDaemonAsync(NotificationConfig config,
        MessageCatalog messages)
    {
        var capture = new FailureCapture();

        var service = new SmtpNotificationService(Options.Create(config), capture, messages);

        // A false result carries no exception itself; the cause comes only from what the service
        // logged into the capture.
        if (await service.SendInfo(messages.SetupEmailTestSubject, messages.SetupEmailTestBody))
        {
            return new EmailTestOutcome(Sent: true, Failure: EmailFailure.None);
        }

        return new EmailTestOutcome(Sent: false,
            Failure: Classify(capture.Exception, config.UseSsl),
            Detail: capture.Exception?.Message ?? "");
    }

    /// <summary>Keeps the exception the service logged, whatever the configured level discards.</summary>
    private sealed class FailureCapture : ILogger<SmtpNotificationService>
    {
        public Exception? Exception { get; private set; }

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null!;

        /// <summary>
        /// Every level is enabled so the failure is captured even when the host would filter that
        /// level out.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter) =>
            Exception = exception ?? Exception;
    }
}

/// <summary>What the e-mail step learned from one test send.</summary>
public readonly record struct EmailTestOutcome(bool Sent, EmailFailure Failure, string Detail = "");
