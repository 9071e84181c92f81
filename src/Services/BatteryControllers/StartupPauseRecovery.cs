using Microsoft.Extensions.Logging;

namespace LormeDor.Services.BatteryControllers;

/// <summary>What is still paused after a recovery; null when nothing is left to resume.</summary>
public sealed record PauseRecoveryResult(IReadOnlyList<ITellarenController>? ResumeTargets);

/// <summary>
/// Resumes a battery that an earlier run left paused, before anything else touches the hub.
/// </summary>
public sealed class StartupPauseRecovery
{
    private readonly PausedStateStore _pausedState;
    private readonly ITellarenController _tellarenController;
    private readonly ILogger<StartupPauseRecovery> _logger;

    public StartupPauseRecovery(PausedStateStore pausedState, ITellarenController tellarenController,
        ILogger<StartupPauseRecovery> logger)
    {
        _pausedState = pausedState;
        _tellarenController = tellarenController;
        _logger = logger;
    }

    public async Task<PauseRecoveryResult> RunAsync()
    {
        if (!_pausedState.Exists())
        {
            return new PauseRecoveryResult(null);
        }

        try
        {
            await _tellarenController.ResumeBattery();
        }
        catch (Exception ex)
        {
            // The state stays, so the pause is handed back to whoever runs next.
            _logger.LogError(ex, "The battery left paused by the last run could not be resumed");
            return new PauseRecoveryResult([_tellarenController]);
        }

        _logger.LogInformation("The battery left paused by the last run was resumed");
        _pausedState.Delete();
        return new PauseRecoveryResult(null);
    }
}
