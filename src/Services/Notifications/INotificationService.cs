namespace LormeDor.Services.Notifications;

/// <summary>
/// Where a message to the owner goes; every method answers true when a channel took the message.
/// </summary>
public interface INotificationService
{
    Task<bool> SendInfo(string subject, string body);
    Task<bool> SendWarning(string subject, string body);
    Task<bool> SendAlert(string subject, string body);
}
