using System.Net;
using System.Net.Mail;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LormeDor.Configuration;
using LormeDor.Services.Messages;

namespace LormeDor.Services.Notifications;

/// <summary>
/// The e-mail channel. A failed send is logged with its exception, which the setup's test send reads
/// to tell the user why.
/// </summary>
public sealed class SmtpNotificationService : INotificationService
{
    private readonly NotificationConfig _config;
    private readonly ILogger<SmtpNotificationService> _logger;
    private readonly MessageCatalog _messages;

    public SmtpNotificationService(IOptions<NotificationConfig> config, ILogger<SmtpNotificationService> logger,
        MessageCatalog messages)
    {
        _config = config.Value;
        _logger = logger;
        _messages = messages;
    }

    public Task<bool> SendInfo(string subject, string body) => SendAsync(subject, body);

    public Task<bool> SendWarning(string subject, string body) => SendAsync($"{_messages.EmailWarningTag} {subject}", body);

    public Task<bool> SendAlert(string subject, string body) => SendAsync($"{_messages.EmailAlertTag} {subject}", body);

    private async Task<bool> SendAsync(string subject, string body)
    {
        if (!_config.Enabled)
        {
            return false;
        }

        try
        {
            using var client = new SmtpClient(_config.SmtpHost, _config.SmtpPort) { EnableSsl = _config.UseSsl };
            if (!string.IsNullOrEmpty(_config.Username))
            {
                client.Credentials = new NetworkCredential(_config.Username, _config.Password);
            }

            using var message = new MailMessage { From = new MailAddress(_config.FromAddress), Subject = subject, Body = body };
            // MailAddressCollection.Add takes a comma-separated list as it stands.
            message.To.Add(_config.ToAddress);
            await client.SendMailAsync(message);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "E-mail \"{Subject}\" could not be sent", subject);
            return false;
        }
    }
}
