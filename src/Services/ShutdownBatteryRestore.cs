using Microsoft.Extensions.Logging;
using LormeDor.Services.BatteryControllers;

namespace LormeDor.Services;

/// <summary>
/// Restores the battery during a host shutdown.
/// </summary>
public sealed class ShutdownBatteryRestore
{
    private const int MaxAttempts = 3;

    // The whole restore, the probe and every retry included, is bounded so a hub that never answers
    // cannot hold the shutdown open.
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(45);

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly ITellarenController _tellarenController;
    private readonly ILogger<ShutdownBatteryRestore> _logger;

    /// <summary>
    /// Volatile because the outcome is written by the restore and read by the announcer, which may
    /// run on another thread.
    /// </summary>
    private volatile ShutdownRestoreOutcome _outcome;

    /// <summary>What became of the single restore this run gets, read by whoever announces it.</summary>
    public ShutdownRestoreOutcome Outcome
    {
        get => _outcome;
        private set => _outcome = value;
    }

    /// <summary>Records that no restore was needed, so the announcement can stay silent instead of claiming the battery was left paused.</summary>
    public void RecordNotNeeded() => Outcome = ShutdownRestoreOutcome.NotNeeded;

    public ShutdownBatteryRestore(ITellarenController tellarenController, ILogger<ShutdownBatteryRestore> logger)
    {
        _tellarenController = tellarenController;
        _logger = logger;
    }

    /// <returns>
    /// True once the battery was resumed. False means the restore failed or did not finish in time,
    /// in which case the paused state will be reconciled at the next startup from the persisted state.
    /// </returns>
    public async Task<bool> RestoreAsync()
    {
        _logger.LogInformation("Shutdown detected - restoring battery output...");
        // Set to Failed before any await, so an announcer reading mid-restore never sees a stale
        // earlier value.
        Outcome = ShutdownRestoreOutcome.Failed;

        // One stopwatch spans the probe and every attempt, so the 45s budget is shared, not per
        // step.
        var elapsed = System.Diagnostics.Stopwatch.StartNew();

        var probe = _tellarenController.GetStatus();

        // Task.Delay here is not cancelled; it only loses the race and is left to expire.
        var finished = await Task.WhenAny(probe, Task.Delay(Budget)) == probe;
        // A probe still running after the timeout has its failure observed here, so it does not surface
        // as an unobserved task exception.
        if (!finished)
        {
            probe.ContinueWith(t => t.Exception, TaskScheduler.Default);
            _logger.LogError(
                "Hub did not answer within the {Budget}s budget - battery left as it is. The pause will be reconciled at next startup from the persisted state.",
                Budget.TotalSeconds);
            Outcome = ShutdownRestoreOutcome.Failed;
            return false;
        }

        // A null status is treated as an unreachable hub; only a completed, non-null probe lets a
        // resume be sent.
        if (await probe is null)
        {
            // Nothing reachable to write to now, so no attempt is sent and the retry loop below is skipped.
            _logger.LogError("Hub unreachable at shutdown - battery left as it is. The pause will be reconciled at next startup from the persisted state.");
            Outcome = ShutdownRestoreOutcome.Failed;
            return false;
        }

        var attempt = 1;

        while (attempt <= MaxAttempts)
        {
            // Recomputed per attempt, so a slow probe or slow failures shrink the wait given to
            // later attempts.
            var remaining = Budget - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                _logger.LogError(
                    "Restore budget of {Budget}s spent after {Attempt} attempt(s) - giving up so the shutdown completes; next startup will reconcile from the persisted state.",
                    Budget.TotalSeconds, attempt - 1);
                break;
            }

            var restore = _tellarenController.ResumeBattery();

            var stillRunning = await Task.WhenAny(restore, Task.Delay(remaining)) != restore;

            // An attempt that is still in flight when the budget runs out must not be retried, which would
            // send it twice.
            if (stillRunning)
            {
                _logger.LogError(
                    "Restore attempt {Attempt} still running after the {Budget}s budget - leaving it in flight; next startup will reconcile from the persisted state.",
                    attempt, Budget.TotalSeconds);
                restore.ContinueWith(t => t.Exception, TaskScheduler.Default);
                break;
            }

            try
            {
                await restore;
                _logger.LogInformation("Battery restored on shutdown (attempt {Attempt})", attempt);
                Outcome = ShutdownRestoreOutcome.Restored;
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to restore battery on shutdown (attempt {Attempt}/{Max})", attempt, MaxAttempts);
            }

            // With three attempts there are at most two retry sleeps, about 4s total.
            if (attempt >= MaxAttempts)
            {
                break;
            }

            // Sleep no longer than what is left of the budget.
            var left = Budget - elapsed.Elapsed;
            if (left <= TimeSpan.Zero)
            {
                break;
            }

            // Each sleep is capped at 2s; with 1.5s left it sleeps 1.5s, then the next loop finds
            // nothing left and stops.
            if (left > RetryDelay)
            {
                left = RetryDelay;
            }

            await Task.Delay(left);
            attempt++;
        }

        // Every attempt threw or the budget ran out.
        Outcome = ShutdownRestoreOutcome.Failed;
        return false;
    }
}
