using Digital3D.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using LormeDor.Configuration;
using LormeDor.Services;
using LormeDor.Services.Assistant;
using LormeDor.Services.BatteryControllers;
using LormeDor.Services.Messages;
using LormeDor.Services.Notifications;
using LormeDor.Services.Updates;

const string PurchaseUrl = "https://updates.example/buy";

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
try
{
    if (args is ["setup", ..])
    {
        return await SetupCommand.RunAsync(Path.GetFullPath("appsettings.json"));
    }

    // The secret file is added last, so it wins over appsettings.json.
    var settings = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory())
        .AddJsonFile("appsettings.json", optional: true);
    if (settings.Build()["SecretFile"] is { Length: > 0 } secretFile)
    {
        settings.AddJsonFile(secretFile, optional: true);
    }

    var configuration = settings.Build();
    var messages = MessageCatalog.From(configuration);
    var stateDirectory = AppIdentity.GetAppDataDirectory();
    using var loggerFactory = new SerilogLoggerFactory(Log.Logger);
    var hub = new TellarenController(configuration["Tellaren:Address"] ?? string.Empty);
    var pausedState = new PausedStateStore(loggerFactory.CreateLogger<PausedStateStore>(), stateDirectory);
    var recovery = new StartupPauseRecovery(pausedState, hub, loggerFactory.CreateLogger<StartupPauseRecovery>());

    var licensing = new LicenseManager(stateDirectory);
    var outlook = LicenseOutlook.Evaluate(licensing.CurrentLicense, licensing.LicenseFileExists,
        licensing.IsCurrentlyValid, DateTime.UtcNow);
    var refusal = outlook.Kind switch
    {
        LicenseOutlookKind.Invalid => messages.RefusedLicenceUnreadable(stateDirectory),
        LicenseOutlookKind.TrialEnded => messages.RefusedTrialExpired(PurchaseUrl),
        LicenseOutlookKind.None or LicenseOutlookKind.Over or LicenseOutlookKind.Rejected =>
            messages.RefusedSubscriptionUnverified(PurchaseUrl),
        _ => null,
    };
    if (refusal is not null)
    {
        var residual = await StartupRefusalNotice.LiftResidualPauseAsync(pausedState, recovery);
        await StartupRefusalNotice.AnnounceAsync(configuration, messages, stateDirectory, refusal, residual);
        Log.Error("Startup refused ({Kind}): {Reason}", outlook.Kind, refusal);
        return 1;
    }

    var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
    builder.Logging.AddSerilog(Log.Logger, dispose: false);
    builder.Services.AddNotificationChannels(configuration).AddMessageCatalog(messages)
        .Configure<UpdateConfig>(configuration.GetSection(UpdateConfig.Section));
    if (configuration.GetSection(UpdateConfig.Section).Get<UpdateConfig>()?.CheckEnabled ?? true)
    {
        builder.Services.AddHostedService<UpdateCheckService>();
    }

    using var host = builder.Build();
    var notifications = host.Services.GetRequiredService<INotificationService>();

    StartupRefusalNotice.Clear(stateDirectory);
    await recovery.RunAsync();
    await new LicenseExpiryNotifier(notifications, messages, stateDirectory, PurchaseUrl).CheckAsync(outlook,
        LicenseOutlook.RenewalProblemFrom(licensing.SubscriptionStatus, licensing.LastRenewal));

    await host.StartAsync();
    await host.WaitForShutdownAsync();

    var restore = new ShutdownBatteryRestore(hub, loggerFactory.CreateLogger<ShutdownBatteryRestore>());
    var wasPaused = pausedState.Exists();
    if (wasPaused)
    {
        // A battery back in service leaves no pause for the next start to lift.
        if (await restore.RestoreAsync())
        {
            pausedState.Delete();
        }
    }
    else
    {
        restore.RecordNotNeeded();
    }

    await ShutdownRestoreNotice.AnnounceAsync(restore.Outcome, wasPaused, notifications, messages);
    return 0;
}
finally
{
    await Log.CloseAndFlushAsync();
}
