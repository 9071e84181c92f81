/*
 * Turns the recorded shutdown restore outcome into at most one message through the notification
 * service, an info notice for a restore and an alert for a pause that may remain, and waits a
 * bounded time for it. The result is true when nothing needed sending or the message left, and
 * false when an alert was due but could not be delivered.
 */
using LormeDor.Services.Messages;
using LormeDor.Services.Notifications;

namespace LormeDor.Services;

public static class ShutdownRestoreNotice
{
    // Bounded so a hanging SMTP / webhook call cannot hold the process open.
    public static readonly TimeSpan SendBound = TimeSpan.FromSeconds(10);

    public static async Task<bool> AnnounceAsync(
        ShutdownRestoreOutcome outcome,
        bool pauseMayRemain,
        INotificationService? notification,
        MessageCatalog messages)
    {
        Task<bool> send;
        switch (outcome)
        {
            case ShutdownRestoreOutcome.NotNeeded:
                return true;

            case ShutdownRestoreOutcome.NotStarted:
                // The restore had not started; only a hub that may have left a pause in force is worth an alert.
                if (!pauseMayRemain)
                {
                    Serilog.Log.Warning("Shutdown ended before the battery restore was decided - the hub was last seen in service, so nothing is announced");
                    return true;
                }

                Serilog.Log.Error("Shutdown ended before the battery restore could start - a pause may be left in force until the next start reconciles it");
                if (notification is null)
                {
                    // An alert is due here but there is no service to carry it, so the caller is
                    // told it was not announced.
                    return false;
                }

                send = notification.SendAlert(messages.BatteryStillPausedSubject, messages.ShutdownRestoreNotStarted());
                break;

            case ShutdownRestoreOutcome.Restored:
                if (notification is null)
                {
                    // A successful restore needs no alert, so having no service still counts as
                    // done.
                    return true;
                }

                send = notification.SendInfo(messages.BatteryOnSubject, messages.ShutdownBatteryRestored());
                break;

            // Failed and any other unlisted outcome fall here and get the still-paused alert.
            default:
                if (notification is null)
                {
                    return false;
                }

                send = notification.SendAlert(messages.BatteryStillPausedSubject, messages.ShutdownBatteryStillPaused());
                break;
        }

        try
        {
            // The send is already running when the bound starts; a send that takes 15s is given up
            // on after 10s and reported as false.
            if (await Task.WhenAny(send, Task.Delay(SendBound)) != send)
            {
                // The still-running send's eventual failure is observed so it does not surface as an
                // unobserved task exception.
                send.ContinueWith(t => t.Exception, TaskScheduler.Default);
                Serilog.Log.Error("The shutdown notification did not leave within {Bound}s ({Outcome})", SendBound.TotalSeconds, outcome);
                return false;
            }

            // The service's own false means every channel refused, which differs from a timeout or
            // a throw.
            if (await send)
            {
                return true;
            }

            Serilog.Log.Error("The shutdown notification was refused by every channel ({Outcome})", outcome);
            return false;
        }
        catch (Exception e)
        {
            // Failures while awaiting the send are logged as a warning and reported as not
            // announced.
            Serilog.Log.Warning(e, "Failed to send shutdown notification");
            return false;
        }
    }
}
