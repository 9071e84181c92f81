namespace LormeDor.Configuration;

/// <summary>
/// The e-mail channel: the SMTP server to send through and who receives the messages.
/// </summary>
public class NotificationConfig
{
    public const string Section = "Notification";

    public bool Enabled { get; set; }
    public string SmtpHost { get; set; } = string.Empty;
    public int SmtpPort { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;

    /// <summary>
    /// One address, or several separated by commas.
    /// </summary>
    public string ToAddress { get; set; } = string.Empty;
}
