using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LormeDor.Services.Messages;

/// <summary>
/// One place every entry point asks for its texts, so they cannot disagree about which language applies.
/// </summary>
public static class MessageRegistration
{
    /// <summary>
    /// Registers the catalog named by the configuration.
    /// </summary>
    public static IServiceCollection AddMessageCatalog(this IServiceCollection services,
        IConfiguration configuration) =>
        services.AddMessageCatalog(MessageCatalog.From(configuration));

    /// <summary>
    /// Registers a catalog that was already chosen by the caller.
    /// </summary>
    public static IServiceCollection AddMessageCatalog(this IServiceCollection services, MessageCatalog catalog)
    {
        // The instance passed in is registered as the single MessageCatalog, so every consumer
        // resolves the same language. Calling this twice leaves the later registration as the one
        // resolved.
        services.AddSingleton(catalog);
        return services;
    }
}
