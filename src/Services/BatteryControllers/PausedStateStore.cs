using Microsoft.Extensions.Logging;

namespace LormeDor.Services.BatteryControllers;

/// <summary>
/// The file in the state directory that says the battery was left paused, so the next start can
/// resume it whatever ended the run that paused it.
/// </summary>
public sealed class PausedStateStore
{
    public const string FileName = ".battery-paused";

    private readonly ILogger<PausedStateStore> _logger;
    private readonly string _path;

    public PausedStateStore(ILogger<PausedStateStore> logger, string stateDirectory)
    {
        _logger = logger;
        _path = Path.Combine(stateDirectory, FileName);
    }

    public bool Exists() => File.Exists(_path);

    public void Delete()
    {
        File.Delete(_path);
        _logger.LogInformation("Paused state cleared");
    }
}
