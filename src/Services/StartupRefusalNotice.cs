using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using LormeDor.Configuration;
using LormeDor.Services.BatteryControllers;
using LormeDor.Services.Messages;
using LormeDor.Services.Notifications;

namespace LormeDor.Services;

/// <summary>
/// Announces a refused startup through the notification channels, once per distinct reason.
/// </summary>
public static class StartupRefusalNotice
{
    /// <summary>
    /// Time allowed for lifting the residual pause before it is reported as possibly remaining.
    /// </summary>
    public static readonly TimeSpan ResidualPauseBudget = TimeSpan.FromSeconds(45);

    private const string MarkerFileName = ".startup-refused";
    private const string AnnouncedPrefix = "ANNOUNCED ";

    public static async Task AnnounceAsync(
        IConfiguration configuration,
        MessageCatalog messages,
        string stateDirectory,
        string reason,
        ResidualPause? residual = null)
    {
        var marker = Path.Combine(stateDirectory, MarkerFileName);
        // The residual-pause state is folded into the reason before the comparison. A change in
        // the pause state therefore counts as a new reason and is announced again.
        reason = messages.WithResidualPause(reason, residual ?? ResidualPauseIn(stateDirectory));

        try
        {
            // Only the stamped form "ANNOUNCED " + reason counts as announced. The bare reason
            // written below never matches it, so a refusal recorded but not sent is tried again.
            if (File.Exists(marker) && File.ReadAllText(marker).Trim() == AnnouncedPrefix + reason)
            {
                Log.Debug("This startup refusal has already been announced — not sending it again");
                return;
            }

            // The state directory may not exist yet at this point, and the marker write below
            // needs it.
            Directory.CreateDirectory(stateDirectory);
            // The bare reason is recorded before the send. If this write fails, nothing is sent.
            File.WriteAllText(marker, reason);
        }
        catch (Exception ex)
        {
            // Without the marker, announcing would repeat the mail at every restart.
            Log.Warning(ex, "Could not record the startup refusal — not sending the notification");
            return;
        }

        var announced = false;
        try
        {
            var services = new ServiceCollection();
            // dispose: false keeps the global Serilog logger alive when this provider is disposed
            // at the end of the block.
            services.AddLogging(logging => logging.AddSerilog(Log.Logger, dispose: false));
            services.AddNotificationChannels(configuration);
            services.AddMessageCatalog(messages);

            // This container holds only logging, the notification channels and the catalog, and
            // lives for this one send.
            await using var provider = services.BuildServiceProvider();
            var notificationService = provider.GetRequiredService<INotificationService>();
            // A false result is treated like an exception: the marker stays unstamped.
            announced = await notificationService.SendAlert(messages.StartupRefusedSubject, reason);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to send the startup failure notification");
        }

        if (!announced)
        {
            Log.Warning("The startup refusal could not be announced — it will be retried on the next start");
            return;
        }

        // Stamped only after a successful send, so a failed send is retried on the next start.
        try
        {
            File.WriteAllText(marker, AnnouncedPrefix + reason);
        }
        catch (Exception ex)
        {
            // Announced but not stamped — at most one repeated mail on a crash loop.
            Log.Debug(ex, "Could not record that the startup refusal was announced");
        }
    }

    /// <summary>
    /// What the installation left: a paused-state file means a pause may remain.
    /// </summary>
    public static ResidualPause ResidualPauseIn(string stateDirectory)
    {
        var store = new PausedStateStore(Microsoft.Extensions.Logging.Abstractions.NullLogger<PausedStateStore>.Instance, stateDirectory);
        // Only the existence of the paused-state file is checked. A leftover file reports
        // MayRemain even if no pause is active.
        return store.Exists() ? ResidualPause.MayRemain : ResidualPause.None;
    }

    /// <summary>
    /// Tries to lift the residual pause within <see cref="ResidualPauseBudget"/>.
    /// </summary>
    public static async Task<ResidualPause> LiftResidualPauseAsync(
        PausedStateStore pausedState,
        StartupPauseRecovery recovery)
    {
        if (!pausedState.Exists())
        {
            return ResidualPause.None;
        }

        try
        {
            // The recovery starts before the race. On timeout it keeps running in the background;
            // it is not cancelled.
            var recoveryTask = recovery.RunAsync();
            // WhenAny does not throw when the recovery faults. The await below rethrows, and the
            // catch turns that into MayRemain.
            if (await Task.WhenAny(recoveryTask, Task.Delay(ResidualPauseBudget)) != recoveryTask)
            {
                // Observe whatever lands after the budget — nobody is left awaiting the task.
                _ = recoveryTask.ContinueWith(
                    static t => t.Exception,
                    TaskScheduler.Default);

                Log.Error(
                    "Refusal: the residual pause could not be lifted within {Budget}s - it may remain",
                    ResidualPauseBudget.TotalSeconds);
                // MayRemain is reported even if the recovery succeeds later.
                return ResidualPause.MayRemain;
            }

            // No targets left → lifted; targets left → handed back.
            return (await recoveryTask).ResumeTargets is null
                ? ResidualPause.Lifted
                : ResidualPause.HandBack;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Refusal: failed to lift the residual pause - it may remain");
            return ResidualPause.MayRemain;
        }
    }

    public static void Clear(string stateDirectory)
    {
        try
        {
            // Failures are only logged. A leftover stamped marker silences a later refusal with
            // the identical reason.
            var marker = Path.Combine(stateDirectory, MarkerFileName);
            if (File.Exists(marker))
            {
                File.Delete(marker);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not clear the startup refusal marker");
        }
    }
}
