using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using LormeDor.Configuration;

namespace LormeDor.Services.Notifications;

/// <summary>
/// One place every entry point registers its notification channels, so they all send alike.
/// </summary>
public static class NotificationRegistration
{
    /// <summary>
    /// Binds <see cref="NotificationConfig"/> from its section and registers the e-mail channel.
    /// </summary>
    public static IServiceCollection AddNotificationChannels(this IServiceCollection services,
        IConfiguration configuration) =>
        services.Configure<NotificationConfig>(configuration.GetSection(NotificationConfig.Section))
            .AddSingleton<INotificationService, SmtpNotificationService>();
}
